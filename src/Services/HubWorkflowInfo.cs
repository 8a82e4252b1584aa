/*
 * A workflow row: its numeric Id and display Name.
 */
namespace TorleVex.Services
{
	public sealed class HubWorkflowInfo
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}
}
