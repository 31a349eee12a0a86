/*
 * Bit flags, so modifier keys combine; for example, Control | Shift = 3.
 */
using System;

namespace RealTimeTranslator.Core.Models;

[Flags]
public enum VoiceShortcutModifiers
{
    None = 0
    , Control = 1
    , Shift = 2
    , Alt = 4
    , Windows = 8
}
