/*
 * Immutable outcome of a login attempt. Ok builds a success; Fail builds a failure carrying a
 * message plus lockout, expiry and forced-change flags. Init-only setters fix the values once the
 * object is created.
 */
using System.Windows;

namespace TorleVex.Models
{
    public sealed class AuthResult
    {
        public bool Success { get; init; }
        public int UserId { get; init; }
        public string Username { get; init; } = "";
        public string Message { get; init; } = "";
        public bool RequiresPasswordChange { get; init; }
        public bool IsLockedOut { get; init; }
        public bool PasswordExpired { get; init; }

        public static AuthResult Ok(int userId, string username) =>
            new AuthResult { Success = true, UserId = userId, Username = username };

        /// <summary>
        /// Fail leaves UserId at 0 and Username empty, so check Success before reading them.
        /// </summary>
        public static AuthResult Fail(string message, bool locked = false, bool expired = false, bool requireChange = false) =>
            new AuthResult { Success = false, Message = message, IsLockedOut = locked, PasswordExpired = expired, RequiresPasswordChange = requireChange };
    }
}
