/*
 * The input picker, drawn with the engine's immediate-mode GUI. Register returns the registration
 * that the plug-in drives. Update feeds the observe callback each frame while the local player is
 * alive; the key opens the picker when read gives a snapshot of the station aimed at, and closes
 * it, as do Escape, a null snapshot and enabled turning false. While open, the snapshot is read
 * again each frame so the counts stay current. Draw shows the hint and held-type lines while the
 * picker is closed, and the station's inputs with their inventory and storage counts while it is
 * open; with selection enabled, each input gets buttons to select it, move it up in the priority
 * and toggle "Never auto-add", and edits go to the save callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMods.Common.InputSelection
{
    public static class InputPickerPreview
    {
        public static InputPickerRegistration Register(Func<bool> enabled, Func<KeyCode> key,
            Func<Player, InputPreviewSnapshot?> read, InputPickerControls controls)
        {
            return new InputPickerRegistration(enabled, key, read, controls);
        }
    }

    public sealed class InputPickerRegistration : IDisposable
    {
        private readonly Func<bool> _enabled;
        private readonly Func<KeyCode> _key;
        private readonly Func<Player, InputPreviewSnapshot?> _read;
        private readonly InputPickerControls _controls;
        /// <summary>The snapshot shown while the picker is open; null while it is closed.</summary>
        private InputPreviewSnapshot? _open;
        private bool _disposed;

        internal InputPickerRegistration(Func<bool> enabled, Func<KeyCode> key,
            Func<Player, InputPreviewSnapshot?> read, InputPickerControls controls)
        {
            _enabled = enabled;
            _key = key;
            _read = read;
            _controls = controls;
        }

        public void Update()
        {
            Player? player = Player.m_localPlayer;
            if (_disposed || player == null || player.IsDead())
            {
                _open = null;
                return;
            }
            if (!_enabled() || _open != null && Input.GetKeyDown(KeyCode.Escape)) _open = null;
            else if (Input.GetKeyDown(_key())) _open = _open == null ? _read(player) : null;
            else if (_open != null) _open = _read(player);
            _controls.Observe(player, _open == null);
        }

        public void Draw()
        {
            if (_disposed) return;
            if (_open == null)
            {
                string? hint = _controls.Hint();
                string? held = _controls.HeldType();
                if (hint != null) GUILayout.Label(hint);
                if (held != null) GUILayout.Label("Holding E: " + held);
                if (_controls.Stopped()) GUILayout.Label("Stopped: release E to go on.");
                return;
            }

            GUILayout.Label(Localization.instance.Localize(_open.StationType) + ": inventory / nearby storage");
            bool selection = _controls.SelectionEnabled();
            InputPreferences? preferences = selection ? _controls.Preferences() : null;
            string? selected = _controls.Selected();
            List<string> ids = _open.Items.Select(entry => entry.Item.name).ToList();
            List<string> order = preferences?.Order(ids).ToList() ?? [];
            if (selection && preferences == null) GUILayout.Label("Preferences are invalid or unsaved; edits are unavailable (see the log).");
            if (selection && GUILayout.Button(Mark(selected == null) + "Automatic choice")) _controls.Select(null);
            foreach (InputPreviewItem entry in _open.Items)
            {
                string id = entry.Item.name;
                GUILayout.Label($"{Localization.instance.Localize(entry.Item.m_itemData.m_shared.m_name)}: {entry.InventoryCount} / {entry.StorageCount}");
                if (!selection) continue;
                if (GUILayout.Button(Mark(selected == id) + "Select " + id)) _controls.Select(id);
                if (preferences == null) continue;
                if (GUILayout.Button($"Move up (priority {order.IndexOf(id) + 1})")) _controls.Save(preferences.MoveUp(id, ids));
                if (GUILayout.Button(Mark(preferences.IsExcluded(id)) + "Never auto-add")) _controls.Save(preferences.ToggleExclusion(id));
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _open = null;
        }

        private static string Mark(bool on) => on ? "[x] " : "[ ] ";
    }
}
