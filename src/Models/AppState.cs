/*
 * Three session states; Expired is a separate value from LoggedOut.
 */
namespace TorleVex.Models;

public enum AppState
{
    LoggedOut,
    LoggedIn,
    Expired
}
