/*
 * Maps key presses to playback actions through the user's key bindings. A gesture is written as
 * the modifiers present, in the order "Ctrl+Alt+Shift+Win+", followed by the WPF Key name
 * ("Shift+Left", "Ctrl+W", "Space"); Format writes that form and TryParse reads it back. Unbound
 * actions (null or empty gestures) and gestures that do not parse match nothing; when two actions
 * share a gesture, the first in the binding table wins.
 */
using System.Windows.Input;
using MpcNe.Playback;

namespace MpcNe;

public sealed class KeyBindingResolver
{
    private static readonly (ModifierKeys Modifier, string Name)[] s_modifierNames =
    {
        (ModifierKeys.Control, "Ctrl"),
        (ModifierKeys.Alt, "Alt"),
        (ModifierKeys.Shift, "Shift"),
        (ModifierKeys.Windows, "Win"),
    };

    private readonly IReadOnlyDictionary<PlaybackAction, string?> _bindings;
    private readonly Dictionary<(ModifierKeys, Key), PlaybackAction> _actionsByGesture = new();

    public KeyBindingResolver(IReadOnlyDictionary<PlaybackAction, string?> bindings)
    {
        _bindings = bindings;
        foreach (var (action, gesture) in bindings)
        {
            if (gesture is not null && TryParse(gesture, out var modifiers, out var key))
            {
                _actionsByGesture.TryAdd((modifiers, key), action);
            }
        }
    }

    /// <summary>The action bound to the pressed key and the modifiers held now, or null.</summary>
    public PlaybackAction? Resolve(KeyEventArgs e)
    {
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        return _actionsByGesture.TryGetValue((Keyboard.Modifiers, key), out var action) ? action : null;
    }

    /// <summary>The gesture text bound to <paramref name="action"/>, or null when it has none.</summary>
    public string? GetGesture(PlaybackAction action) =>
        _bindings.TryGetValue(action, out var gesture) && !string.IsNullOrEmpty(gesture) ? gesture : null;

    public static string Format(ModifierKeys modifiers, Key key)
    {
        var prefix = string.Concat(s_modifierNames
            .Where(m => modifiers.HasFlag(m.Modifier))
            .Select(m => m.Name + "+"));
        return prefix + key;
    }

    /// <summary>Reads a gesture written by <see cref="Format"/> (names compared case-insensitively).</summary>
    public static bool TryParse(string gesture, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;
        var parts = gesture.Split('+', StringSplitOptions.TrimEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var index = Array.FindIndex(s_modifierNames, m => string.Equals(m.Name, parts[i], StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }
            modifiers |= s_modifierNames[index].Modifier;
        }
        var keyName = parts[^1];
        // Enum.TryParse also takes numbers; a gesture names its key.
        return keyName.Length > 0 && char.IsLetter(keyName[0])
               && Enum.TryParse(keyName, ignoreCase: true, out key) && key != Key.None;
    }
}
