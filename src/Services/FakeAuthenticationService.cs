/*
 * Accepts any login whose username and password are both non-blank, without checking any store,
 * and logs out immediately. Both calls finish synchronously.
 */
using System.Threading.Tasks;
using TorleVex.Models;
namespace TorleVex.Services
{
    public class FakeAuthenticationService : IAuthenticationService
    {
        public Task<bool> LoginAsync(string username, string password)
        {
            bool success = !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password);
            return Task.FromResult(success);
        }

        public Task LogoutAsync()
        {
            return Task.CompletedTask;
        }
    }
}
