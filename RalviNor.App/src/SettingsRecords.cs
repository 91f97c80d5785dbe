using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Velopack;
using RalviNor.Core;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using RalviNor.Cleanup;
using RalviNor.Core.Help;
using RalviNor.Speech;
using Windows.Graphics;

namespace RalviNor.App;

/// <summary>
/// What a profile changes on top of the defaults. A field left empty keeps the behavior of
/// the case it modifies, instead of silently forcing that value for everything it catches.
/// </summary>
public sealed record CategoryOptions(string? OutputLanguage = null, string? CustomStyle = null, RalviNor.Core.OutputFormat? OutputFormat = null);

/// <summary>An input device pinned to the exact Windows endpoint.</summary>
public sealed record PreferredDevice(string Id, string Name);
/// <summary>
/// One keyboard combination. Stored as the virtual-key code plus the four modifiers.
/// </summary>
public sealed record KeyCombo(uint Key, bool Ctrl = false, bool Alt = false, bool Shift = false, bool Win = false)
{
    /// <summary>The F-row, F1 to F24.</summary>
    public static bool IsFunctionKey(uint vk) => vk is >= 0x70 and <= 0x87;
    /// <summary>
    /// A combination needs Ctrl, Alt or Win, or an F-key alone; Shift plus a plain key does not
    /// count, so ordinary typing cannot trigger it.
    /// </summary>
    public bool IsAllowed => Ctrl || Alt || Win || IsFunctionKey(Key);

    public string Label
    {
        get
        {
            var parts = new List<string>();
            if (Ctrl) parts.Add(L.T("Strg"));
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add(L.T("Umschalt"));
            if (Win) parts.Add("Win");
            // Modifiers are listed in a fixed order Ctrl, Alt, Shift, Win, so equal combinations
            // always read the same, e.g. "Strg+Umschalt+K".
            parts.Add(L.T(KeyName(Key)));
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Digits and letters map to their own characters. F-keys start at 0x70, so 0x70 gives F1 and
    /// 0x87 gives F24; the numpad starts at 0x60, so 0x63 gives "Num 3".
    /// </summary>
    private static string KeyName(uint vk) => vk switch
    {
        >= '0' and <= '9' or >= 'A' and <= 'Z' => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        >= 0x60 and <= 0x69 => $"Num {vk - 0x60}",
        0x20 => "Leertaste",
        0x0D => "Eingabe",
        0x09 => "Tab",
        0x08 => "Rücktaste",
        0x2E => "Entf",
        0x2D => "Einfg",
        0x24 => "Pos1",
        0x23 => "Ende",
        0x21 => "Bild↑",
        0x22 => "Bild↓",
        0x25 => "←",
        0x26 => "↑",
        0x27 => "→",
        0x28 => "↓",
        _ => Native.KeyText(vk) is { Length: > 0 } text ? text.ToUpperInvariant() : $"#{vk:X2}",
    };
}
