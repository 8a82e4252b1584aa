/*
 * A client row: its numeric Id and display Name.
 */
namespace TorleVex.Services
{
	public sealed class HubClientInfo
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}
}
