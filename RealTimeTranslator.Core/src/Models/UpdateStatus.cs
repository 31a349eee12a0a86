/*
 * States an update check reports, including when an update is available.
 */
namespace RealTimeTranslator.Core.Models;

public enum UpdateStatus
{
    Idle,
    Checking,
    UpdateAvailable,
    Failed
}
