// Stand-in for the online advertisement service (startup messages and advertisements): it
// reaches no server and offers no advertisements, so the boxes that show them never open.
using System;
using System.Threading.Tasks;
using Licensing;
using Logging;
using Metrics;

namespace BMOnlineServices
{
	public class OnlineServiceConnection
	{
		public OnlineServiceConnection(Uri serviceUrl, Uri resourceDownloadUrl, ILogger logger)
		{
		}
	}
}

namespace BMOnlineServices.Resources
{
	public class Advertisement
	{
		public byte[] ImageData { get; set; }
		public DateTime LastUpdateTimestamp { get; set; }
	}

	public class ResourceManager
	{
		public ResourceManager(string cachePath, ILogger logger)
		{
		}

		public void LoadCachedResources(string embeddedResourceName)
		{
		}

		public Task CheckForOnlineUpdatesAsync(OnlineServiceConnection connection)
		{
			return Task.CompletedTask;
		}

		public Advertisement GetAdvertisement(string id)
		{
			return null;
		}
	}
}

namespace BadgeMakerShared
{
	public static class AdvertisementBox
	{
		public static void Show(BMOnlineServices.Resources.Advertisement advertisement, LicensingModel licensingModel, IMetrics metrics, Func<string, string> getAdvertisementUrl)
		{
		}
	}

	public class NewsBox : System.Windows.Window
	{
		public bool DoNotShowAgain { get; set; }

		public NewsBox(BMOnlineServices.Resources.Advertisement advertisement)
		{
		}
	}
}
