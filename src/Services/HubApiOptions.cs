namespace TorleVex.Services
{
	public sealed class HubApiOptions
	{
		// The companion service, at the address LocalServiceBootstrapper probes.
		public string BaseUrl { get; set; } = "https://localhost:18080";
	}
}
