/*
 * Store for translation log entries under LogDirectory. Append adds one entry and ReadAllAsync
 * returns entries, optionally limited by maxEntries. Retention cleanup and full clearing run
 * asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface ITranslationLogger
{
    string LogDirectory { get; }

    void Append(TranslationLogEntry entry);
    Task<IReadOnlyList<TranslationLogEntry>> ReadAllAsync(int? maxEntries = null);
    Task PerformRetentionCleanupAsync();
    Task ClearAllAsync();
}
