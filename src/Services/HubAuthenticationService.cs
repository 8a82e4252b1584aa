/*
 * Posts the credentials to auth/login through a fresh HubApiClient and reads the JSON reply as an
 * AuthResult; CurrentUserId keeps its UserId only on success and doubles as the login result,
 * while logging out just clears it.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorleVex.Models;

namespace TorleVex.Services
{
	/// <summary>
	/// Signs in against the companion service and keeps the signed-in user's id as the HUB user context.
	/// </summary>
	public sealed class HubAuthenticationService : IAuthenticationService, IHubUserContext
	{
		private readonly HubApiOptions _options;

		public HubAuthenticationService(HubApiOptions options)
		{
			// Null options fall back to the default base address.
			_options = options ?? new HubApiOptions();
		}

		public int? CurrentUserId { get; private set; }

		public async Task<bool> LoginAsync(string username, string password)
		{
			using (HubApiClient api = new HubApiClient(_options))
			{
				string body = await api.PostAsync("auth/login", new { username, password }).ConfigureAwait(false);
				AuthResult result = JsonConvert.DeserializeObject<AuthResult>(body);
				// A null reply or a failed one clears any earlier id.
				CurrentUserId = result != null && result.Success ? result.UserId : null;
				return CurrentUserId.HasValue;
			}
		}

		public Task LogoutAsync()
		{
			CurrentUserId = null;
			return Task.CompletedTask;
		}
	}
}
