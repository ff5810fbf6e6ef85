namespace Landeza.Server.Common.Services
{
    /// <summary>
    /// Fan-out port for ban/removal. UsersService calls each registered handler after the
    /// built-in (in-service) cleanup completes. Downstreams register their own implementations
    /// to flip their <c>User.IsBanned</c> flag, sweep their collections, etc. Best-effort:
    /// handler exceptions are logged and swallowed so a missing downstream view doesn't break
    /// the host service's ban call.
    /// </summary>
    public interface IUserRemovedHandler
    {
        /// <summary>
        /// Exceptions thrown here are logged and swallowed by the caller, so a handler must not
        /// rely on failing the ban.
        /// </summary>
        Task OnUserRemoved(string userId, string userName, CancellationToken cancellationToken);
    }
}
