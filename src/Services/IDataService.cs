/*
 * Declares the data-access contract: languages, logs with an optional cap, one aggregate of all
 * data, and log deletion driven by a filter.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using MongoDB.Entities;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Services.EmbeddedMongo;
using Landeza.Server.Common.Services.ResourceFetching;
using Landeza.Shared;

namespace Landeza.Server.Common.Services
{
    public interface IDataService
    {
        public Task<List<Language>> GetLanguages(CancellationToken cancellationToken);
        /// <summary>
        /// A null maxNumber leaves the count unbounded.
        /// </summary>
        public ValueTask<List<DbLog>> GetLogs(int? maxNumber, CancellationToken cancellationToken);
        public ValueTask<AllData> GetData(CancellationToken cancellationToken);
        /// <summary>
        /// The token defaults to a new CancellationToken, which never cancels, so callers may leave
        /// it out.
        /// </summary>
        public ValueTask DeleteOlderLogsThan(
            Shared.LogsModels.LogsFilter logsFilter,
            CancellationToken ct = new()
        );
    }
}
