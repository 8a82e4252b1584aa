/*
 * Settings for the HUB file store: bucket name, AWS credentials and region, each read from the
 * environment when an instance is made.
 */
using System;
using Amazon;

namespace TorleVex.Services
{
	public sealed class HubStorageOptions
	{
		public string BucketName { get; set; } = "veltavex-hub";

		// Credentials and region come from the usual AWS environment variables.
		public string AccessKeyId { get; set; } = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID");
		public string SecretAccessKey { get; set; } = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY");
		/// <summary>
		/// Without AWS_REGION the region falls back to us-east-1; an unset key variable leaves its
		/// property null.
		/// </summary>
		public RegionEndpoint Region { get; set; } = RegionEndpoint.GetBySystemName(Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1");
	}
}
