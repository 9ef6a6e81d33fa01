/*
 * The callbacks through which the picker reads and changes the plug-in's selection state.
 * Observe is called each frame with allowed = the picker is closed.
 */
using System;

namespace ValheimMods.Common.InputSelection
{
    public sealed record InputPickerControls(
        Func<bool> SelectionEnabled,
        Func<InputPreferences?> Preferences,
        Action<InputPreferences> Save,
        Func<string?> Selected,
        Action<string?> Select,
        Action<Player, bool> Observe,
        Func<string?> Hint,
        Func<string?> HeldType,
        Func<bool> Stopped);
}
