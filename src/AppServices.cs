/*
 * Process-wide static slots for the user context and hub service, which stay null until something
 * assigns them.
 */
using TorleVex.Services;

namespace TorleVex
{
    public static class AppServices
    {
        public static IHubUserContext UserContext { get; set; }
        public static HubService Hub { get; set; }
    }
}
