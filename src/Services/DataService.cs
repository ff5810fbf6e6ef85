/*
 * Serves data reads for the application: languages sorted by native name, a full dump of several
 * collections, and log entries parsed from compact JSON log files. GetLogs and DeleteOlderLogsThan
 * both work on the Logs folder under the content root, and each returns early when that folder
 * does not exist. GetLogs reads files newest first and parses each line with ParseCompactJsonLine.
 * It then returns the latest entries up to the requested count.
 */
using Landeza.Server.Common.Models.Data;
using System.Text.Json;
using Landeza.Server.Common.Models;
using MongoDB.Entities;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;

namespace Landeza.Server.Common.Services
{
    public class DataService(DbColl dbCollections,
        IOptionsMonitor<AppConfiguration> appConfiguration,
        IHostEnvironment env) : IDataService
    {
        public async Task<List<Language>> GetLanguages(CancellationToken cancellationToken)
        {
            return (await dbCollections.Languages.ExecuteAsync(cancellationToken))
                .OrderBy(l => l.NativeName)
                .ToList();
        }

        public async ValueTask<List<DbLog>> GetLogs(int? maxNumber, CancellationToken cancellationToken)
        {
            // A null maxNumber means 1000 entries.
            var limit = maxNumber ?? 1_000;
            var logsDir = Path.Combine(env.ContentRootPath, "Logs");

            if (!Directory.Exists(logsDir))
                return [];

            // Files are ordered by last write time, newest first, so the early stop below keeps
            // the most recent files.
            var compactFiles = new DirectoryInfo(logsDir)
                .GetFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            var entries = new List<DbLog>(limit);

            foreach (var file in compactFiles)
            {
                // The check runs only between files and each file is read to its end, so the list
                // can exceed twice the limit; with limit 1000, no further file is opened once 2000
                // entries are held, and the final sort and Take trim the list back to 1000.
                if (entries.Count >= (limit * 2))
                    break;

                // These share flags let a file be read while the logger still holds it open for
                // writing, or while it is being deleted.
                await using var stream = new FileStream(
                    file.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);

                using var reader = new StreamReader(stream);

                // ReadLineAsync returns null at the end of the file, which ends the loop.
                while (await reader.ReadLineAsync(cancellationToken) is { } line)
                {
                    if (ParseCompactJsonLine(line) is { } entry)
                        entries.Add(entry);
                }
            }

            // most recent first, capped at the caller's limit
            return entries
                .OrderByDescending(e => e.Timestamp)
                .Take(limit)
                .ToList();
        }

        private static DbLog? ParseCompactJsonLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;

            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                return new DbLog
                {
                    Timestamp = root.TryGetProperty("@t", out var t) && t.TryGetDateTime(out var dt) ? dt : DateTime.MinValue,
                    Level = root.TryGetProperty("@l", out var l) ? l.GetString() : "Information",
                    RenderedMessage = root.TryGetProperty("@m", out var m) ? m.GetString() : root.TryGetProperty("@mt", out var mt) ? mt.GetString() : string.Empty,
                    // @x holds the exception in the compact format
                    Exception = root.TryGetProperty("@x", out var x) ? x.GetString() : null,
                    Properties = root.TryGetProperty("SourceContext", out var sc) ? new DbLogProperties { SourceContext = sc.GetString() } : null
                };
            }
            catch (JsonException)
            {
                return null; // corrupted line, skip
            }
        }

        /// <summary>
        /// Each collection is loaded in full, one after another, with no filter.
        /// </summary>
        public async ValueTask<AllData> GetData(CancellationToken cancellationToken)
        {
            return new AllData()
            {
                Languages = await dbCollections.Languages.ExecuteAsync(cancellationToken),
                Users = await dbCollections.Users.ExecuteAsync(cancellationToken),
                UsersSettings = await dbCollections.UsersSettings.ExecuteAsync(cancellationToken),
                UsersDotations= await dbCollections.UsersDotations.ExecuteAsync(cancellationToken),
                EmailRecoveries = await dbCollections.EmailRecoveries.ExecuteAsync(cancellationToken),
                UserPolicies = await dbCollections.UsersPolicies.ExecuteAsync(cancellationToken),
                UsersStats = await dbCollections.UsersStats.ExecuteAsync(cancellationToken),
                UserGroups = await dbCollections.UsersGroups.ExecuteAsync(cancellationToken)
            };
        }

        /// <summary>
        /// Age is judged by each file's last write time, not by the entries' timestamps, so a file
        /// written after the cutoff stays whole even if it holds older entries.
        /// </summary>
        public ValueTask DeleteOlderLogsThan(Shared.LogsModels.LogsFilter logsFilter, CancellationToken ct = default)
        {
            var logsDir = Path.Combine(env.ContentRootPath, "Logs");

            if (!Directory.Exists(logsDir))
                return ValueTask.CompletedTask;

            // The date is converted to UTC so that it compares with LastWriteTimeUtc.
            var cutoff = logsFilter.DeleteBeforeDate.ToUniversalTime();

            foreach (var file in new DirectoryInfo(logsDir).GetFiles("*.json"))
            {
                if (file.LastWriteTimeUtc < cutoff)
                {
                    try { file.Delete(); }
                    catch { /* file may be locked by the active session */ }
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
