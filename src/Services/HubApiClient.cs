/*
 * Sends JSON POST requests to the companion service and returns the reply text. SelectAsync posts
 * an SQL string to the query path through PostAsync and turns the JSON reply into rows, each a
 * dictionary from column name to text. PostAsync throws on any non-success status. One HttpClient,
 * built in the constructor with the options' base address, serves every call until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TorleVex.Services
{
	/// <summary>
	/// Talks to the companion service over HTTPS; its certificate is self-signed, as in
	/// LocalServiceBootstrapper.
	/// </summary>
	public sealed class HubApiClient : IDisposable
	{
		private readonly HttpClient _http;

		public HubApiClient(HubApiOptions options)
		{
			HttpClientHandler handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (_, _, _, _) => true
			};
			_http = new HttpClient(handler) { BaseAddress = new Uri(options.BaseUrl) };
		}

		public async Task<List<Dictionary<string, string>>> SelectAsync(string sql)
		{
			// The anonymous object serializes as a JSON object with a single property named sql.
			string body = await PostAsync("query", new { sql }).ConfigureAwait(false);
			return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(body);
		}

		// A failed request throws with the service's message.
		internal async Task<string> PostAsync(string path, object payload)
		{
			using (StringContent content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
			using (HttpResponseMessage response = await _http.PostAsync(path, content).ConfigureAwait(false))
			{
				string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
				{
					// The status code and the reply body both go into the message, so the caller
					// sees the service's own error text.
					throw new HttpRequestException($"HUB request failed ({(int)response.StatusCode}): {body}");
				}
				return body;
			}
		}

		public void Dispose()
		{
			_http.Dispose();
		}
	}
}
