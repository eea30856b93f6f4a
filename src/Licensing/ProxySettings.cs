namespace Licensing
{
	/// <summary>
	/// The proxy through which the license server is reached; an empty address means none.
	/// </summary>
	public class ProxySettings
	{
		public string Address { get; set; }
	}
}
