using Avalonia.Input;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.UI.ViewModels;

/// <summary>
/// Windows の仮想キーコードでショートカットを表示し、Avalonia のキーを仮想キーコードに変換します。
/// </summary>
public static class VoiceShortcutKey
{
    /// <summary>
    /// Names covers only codes outside the digit, letter, numpad and function-key ranges that
    /// Format handles arithmetically.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x14] = "CapsLock",
        [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down", [0x29] = "Select",
        [0x2A] = "Print", [0x2B] = "Execute", [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x5D] = "Menu", [0x6A] = "Num *", [0x6B] = "Num +", [0x6C] = "Separator", [0x6D] = "Num -",
        [0x6E] = "Num .", [0x6F] = "Num /", [0x90] = "NumLock", [0x91] = "ScrollLock",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'", [0xDF] = "OEM8", [0xE2] = "OEM102",
    };

    /// <summary>
    /// Lists the keys outside the contiguous ranges ToVirtualKey computes. Any key missing here
    /// converts to 0 through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<Key, int> VirtualKeys = new()
    {
        [Key.Back] = 0x08, [Key.Tab] = 0x09, [Key.Enter] = 0x0D, [Key.Pause] = 0x13, [Key.CapsLock] = 0x14,
        [Key.Space] = 0x20, [Key.PageUp] = 0x21, [Key.PageDown] = 0x22, [Key.End] = 0x23,
        [Key.Home] = 0x24, [Key.Left] = 0x25, [Key.Up] = 0x26, [Key.Right] = 0x27, [Key.Down] = 0x28,
        [Key.Select] = 0x29, [Key.Print] = 0x2A, [Key.Execute] = 0x2B, [Key.PrintScreen] = 0x2C,
        [Key.Insert] = 0x2D, [Key.Delete] = 0x2E, [Key.Apps] = 0x5D, [Key.Multiply] = 0x6A, [Key.Add] = 0x6B,
        [Key.Separator] = 0x6C, [Key.Subtract] = 0x6D, [Key.Decimal] = 0x6E, [Key.Divide] = 0x6F,
        [Key.NumLock] = 0x90, [Key.Scroll] = 0x91, [Key.OemSemicolon] = 0xBA, [Key.OemPlus] = 0xBB,
        [Key.OemComma] = 0xBC, [Key.OemMinus] = 0xBD, [Key.OemPeriod] = 0xBE, [Key.OemQuestion] = 0xBF,
        [Key.OemTilde] = 0xC0, [Key.OemOpenBrackets] = 0xDB, [Key.OemPipe] = 0xDC, [Key.OemCloseBrackets] = 0xDD,
        [Key.OemQuotes] = 0xDE, [Key.Oem8] = 0xDF, [Key.OemBackslash] = 0xE2,
    };

    /// <summary>例: Ctrl+Shift+F8。</summary>
    public static string Format(int virtualKey, VoiceShortcutModifiers modifiers)
    {
        // Modifiers are always written in the order Ctrl, Shift, Alt, Win, whatever the flag
        // combination.
        var parts = new List<string>();
        if ((modifiers & VoiceShortcutModifiers.Control) != 0) parts.Add("Ctrl");
        if ((modifiers & VoiceShortcutModifiers.Shift) != 0) parts.Add("Shift");
        if ((modifiers & VoiceShortcutModifiers.Alt) != 0) parts.Add("Alt");
        if ((modifiers & VoiceShortcutModifiers.Windows) != 0) parts.Add("Win");
        // Digit and letter codes equal their ASCII characters, so 0x41 prints "A". Numpad 0x60
        // prints "Num 0", 0x70 to 0x87 print F1 to F24, and an unlisted code such as 0xFF prints
        // "0xFF".
        parts.Add(virtualKey switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
            >= 0x60 and <= 0x69 => $"Num {virtualKey - 0x60}",
            >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
            _ => Names.TryGetValue(virtualKey, out var name) ? name : $"0x{virtualKey:X2}",
        });
        // With no modifiers the result is just the key name, for example "F8".
        return string.Join("+", parts);
    }

    /// <summary>Avalonia のキーを仮想キーコードに変換します。対応するコードがなければ 0 です。</summary>
    public static int ToVirtualKey(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => 0x30 + (key - Key.D0),
        >= Key.A and <= Key.Z => 0x41 + (key - Key.A),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (key - Key.F1),
        _ => VirtualKeys.GetValueOrDefault(key),
    };

    /// <summary>Meta (Windows キー) を含む押下中の修飾キーを変換します。</summary>
    public static VoiceShortcutModifiers ToModifiers(KeyModifiers modifiers) =>
        ((modifiers & KeyModifiers.Control) != 0 ? VoiceShortcutModifiers.Control : 0)
        | ((modifiers & KeyModifiers.Shift) != 0 ? VoiceShortcutModifiers.Shift : 0)
        | ((modifiers & KeyModifiers.Alt) != 0 ? VoiceShortcutModifiers.Alt : 0)
        | ((modifiers & KeyModifiers.Meta) != 0 ? VoiceShortcutModifiers.Windows : 0);
}
