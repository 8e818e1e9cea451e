using System.Windows.Input;

namespace Recap.Core;

/// <summary>
/// A global key combination. <see cref="Display"/> is also the text kept in the settings file,
/// and <see cref="Parse"/> turns it back.
/// </summary>
public sealed record Shortcut(ModifierKeys Modifiers, Key Key)
{
    /// <summary>The order in which Display names the modifiers.</summary>
    private static readonly (ModifierKeys Modifier, string Name)[] Names =
        [(ModifierKeys.Control, "Ctrl"), (ModifierKeys.Alt, "Alt"), (ModifierKeys.Shift, "Shift"), (ModifierKeys.Windows, "Win")];

    /// <summary>For example "Alt+Shift+L".</summary>
    public string Display =>
        string.Concat(Names.Where(n => Modifiers.HasFlag(n.Modifier)).Select(n => n.Name + "+")) + Key;

    /// <returns>The shortcut, or null for empty or unknown text.</returns>
    public static Shortcut? Parse(string? text)
    {
        var parts = text?.Split('+') ?? [];
        if (parts.Length == 0 || !Enum.TryParse<Key>(parts[^1], out var key) || key == Key.None) return null;
        var modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
        {
            var index = Array.FindIndex(Names, n => n.Name == part);
            if (index < 0) return null;
            modifiers |= Names[index].Modifier;
        }
        return new Shortcut(modifiers, key);
    }
}
