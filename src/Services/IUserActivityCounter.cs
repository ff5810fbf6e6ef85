namespace Landeza.Server.Common.Services
{
    /// <summary>
    /// Fan-out port for per-user activity counting. Composition root registers implementations
    /// for every feature that wants to contribute; <c>UserStatsWorker</c> sums across all of
    /// them per (user, transmitter group) when computing the dashboard stats panel.
    /// </summary>
    public interface IUserActivityCounter
    {
        /// <summary>
        /// Returned keys are counter names; the caller sums values across all registered counters
        /// for the given user and groups.
        /// </summary>
        Task<Dictionary<string, long>> Count(
            string userId,
            IReadOnlyCollection<Guid> groupIds,
            CancellationToken cancellation);
    }
}
