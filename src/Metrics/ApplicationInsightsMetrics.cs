/*
 * Sends events and exceptions to Application Insights, tagged with an anonymous user id, a
 * per-instance session id and the OS name. Every tracking and flushing call does nothing while
 * IsEnabled is false, so callers can report freely and the flag alone decides what is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Metrics
{
	public interface IMetrics
	{
		bool IsEnabled { get; set; }
		void Event(string name, Dictionary<string, object> properties);
		void Exception(Exception exception, string kind, Dictionary<string, object> properties);
		void Send();
	}

	/// <summary>
	/// Tracks nothing until IsEnabled is set, which follows the user's consent. The anonymous user
	/// id is made once and kept in userIdFilePath.
	/// </summary>
	public class ApplicationInsightsMetrics : IMetrics
	{
		private readonly TelemetryClient _client;

		public bool IsEnabled { get; set; }

		public ApplicationInsightsMetrics(string instrumentationKey, string userIdFilePath, string osName, bool developerMode)
		{
			var configuration = new TelemetryConfiguration(instrumentationKey);
			configuration.TelemetryChannel.DeveloperMode = developerMode;
			_client = new TelemetryClient(configuration);
			// The id file is written only when missing, so the same user id is reused across runs;
			// it is trimmed when read.
			if (!File.Exists(userIdFilePath))
			{
				File.WriteAllText(userIdFilePath, Guid.NewGuid().ToString());
			}
			_client.Context.User.Id = File.ReadAllText(userIdFilePath).Trim();
			// A new session id per instance groups one run's telemetry.
			_client.Context.Session.Id = Guid.NewGuid().ToString();
			_client.Context.Device.OperatingSystem = osName;
		}

		public void Event(string name, Dictionary<string, object> properties)
		{
			if (IsEnabled)
			{
				_client.TrackEvent(name, ToStrings(properties));
			}
		}

		public void Exception(Exception exception, string kind, Dictionary<string, object> properties)
		{
			if (IsEnabled)
			{
				var strings = ToStrings(properties);
				// Kind is added last, so it overrides any property also named Kind.
				strings["Kind"] = kind;
				_client.TrackException(exception, strings);
			}
		}

		public void Send()
		{
			if (IsEnabled)
			{
				// Flush sends buffered telemetry now instead of waiting for the channel.
				_client.Flush();
			}
		}

		private static Dictionary<string, string> ToStrings(Dictionary<string, object> properties)
		{
			// Values become strings through Convert.ToString, so a null value gives an empty
			// string; a null dictionary gives an empty one.
			return properties?.ToDictionary(pair => pair.Key, pair => Convert.ToString(pair.Value)) ?? new Dictionary<string, string>();
		}
	}
}
