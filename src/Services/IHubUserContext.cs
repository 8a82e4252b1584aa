/*
 * Exposes the current user's id as a nullable int, so it may hold no value.
 */
namespace TorleVex.Services;

public interface IHubUserContext
{
    int? CurrentUserId { get; }
}
