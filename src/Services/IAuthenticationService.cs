/*
 * Contract for asynchronous sign-in, which reports success as a bool, and sign-out.
 */
using System.Threading.Tasks;

namespace TorleVex.Services;

public interface IAuthenticationService
{
    Task<bool> LoginAsync(string username, string password);
    Task LogoutAsync();
}
