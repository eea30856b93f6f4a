// Stand-in for the license server, which can't be had here: it reaches no network and refuses
// every activation, validation and deactivation.
using System.Xml.Linq;
using Localization;

namespace Licensing
{
	/// <summary>
	/// A server would answer an activation or validation with the signed license document; each
	/// refusal gives null (or false) and the reason.
	/// </summary>
	internal class LicenseServer
	{
		public XElement Activate(string serverUrl, ProxySettings proxySettings, string key, out string refusal)
		{
			refusal = Refuse(serverUrl);
			return null;
		}

		public XElement Validate(string serverUrl, ProxySettings proxySettings, string key, out string refusal)
		{
			refusal = Refuse(serverUrl);
			return null;
		}

		public bool Deactivate(string serverUrl, ProxySettings proxySettings, string key, out string refusal)
		{
			refusal = Refuse(serverUrl);
			return false;
		}

		private static string Refuse(string serverUrl)
		{
			return Localizer.Instance.GetText("License.ServerRefused(serverUrl)", serverUrl);
		}
	}
}
