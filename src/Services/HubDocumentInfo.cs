/*
 * One stored version of a workflow document: name, version text, creator, publisher, dates and
 * comments. The publish fields are nullable, so an unpublished version can leave them null.
 */
using System;

namespace TorleVex.Services
{
	public sealed class HubDocumentInfo
	{
		public string Name { get; set; }
		public string Version { get; set; }
		public DateTime CreatedDate { get; set; }
		public bool? IsPublished { get; set; }
		public string Comments { get; set; }
		public int? CreatedById { get; set; }
		public string CreatedByName { get; set; }
		public DateTime? PublishedDate { get; set; }
		public int? PublishedById { get; set; }
		public string PublishedByName { get; set; }
	}
}
