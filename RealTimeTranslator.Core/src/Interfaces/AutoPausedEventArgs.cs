/*
 * Event data for an automatic pause, carrying the silence duration it was given when constructed.
 */
using System;

namespace RealTimeTranslator.Core.Interfaces;

public sealed class AutoPausedEventArgs : EventArgs
{
    public AutoPausedEventArgs(TimeSpan silenceDuration)
    {
        SilenceDuration = silenceDuration;
    }

    public TimeSpan SilenceDuration { get; }
}
