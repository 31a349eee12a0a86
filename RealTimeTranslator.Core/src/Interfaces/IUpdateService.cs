/*
 * Update checker contract: new settings arrive through UpdateSettings, StartAsync begins
 * background work, and CheckForUpdateAsync runs a check on demand. Each change of status is raised
 * through StatusChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IUpdateService
{
    event EventHandler<UpdateStatusChangedEventArgs>? StatusChanged;

    void UpdateSettings(UpdateSettings settings);
    Task StartAsync(CancellationToken cancellationToken);
    Task CheckForUpdateAsync(CancellationToken cancellationToken);
}
