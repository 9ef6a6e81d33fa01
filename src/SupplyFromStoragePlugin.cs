/*
 * Loads the plugin's settings, applies every Harmony patch in the assembly, then checks that the
 * six station and storage patches actually attached; if any did not, it removes all of them and
 * stays uninitialized. Once initialized, Update registers the input picker when either the preview
 * or selection is enabled, and disposes it when both are off. The picker's callbacks come back
 * here: ObserveInput reads the use button, loads that character's preferences for the aimed
 * station type and feeds the shared session, while SavePreferences writes edits to the config. A
 * failed bind, save or parse clears the shared preferences, which blocks automatic insertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMods.Common.InputSelection;

namespace SupplyFromStorage
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class SupplyFromStoragePlugin : BaseUnityPlugin
    {
        public const string PluginName = "SupplyFromStorage";
        public const string PluginAuthor = "Jalrivia";
        public const string PluginGuid = "jalrivia.valheim.supplyfromstorage";
        public const string PluginVersion = "1.0.3";

        private const string StorageRadiusDescription =
            "How far, in meters, SupplyFromStorage searches for storage around you (a sphere centred on your character). Allowed range: 1 to 100.\n" +
            "Applies to both 'Automatic fuel' and 'Automatic processing inputs'. Only storage you could normally open is used.";

        private const string AutomaticFuelDescription =
            "When you press E on a machine's fuel slot and have no accepted fuel in your inventory, add one accepted fuel item from accessible storage within 'Storage radius'.\n" +
            "Covers:\n" +
            "- Campfires, bonfires, hearths, fireplaces, braziers, torches and other fires.\n" +
            "- Cooking-station and Stone Oven fuel, and the Frost Foundry's liquid frost. Never cooking ingredients or Foundry casts.\n" +
            "- Smelter and Blast Furnace fuel (coal), and Eitr Refinery fuel (sap).\n" +
            "- Hot Tub (wood) and Frost Kiln (ice).\n" +
            "Your inventory is always used first. Disabling this does not affect 'Automatic processing inputs'.";

        private const string AutomaticProcessingInputsDescription =
            "When you press E on a machine's input slot and have no accepted input in your inventory, add one accepted item from accessible storage within 'Storage radius'.\n" +
            "Covers:\n" +
            "- Ore and scrap for the Smelter and Blast Furnace.\n" +
            "- Wood, Fine Wood or Core Wood for the Charcoal Kiln.\n" +
            "- Barley for the Windmill and flax for the Spinning Wheel.\n" +
            "- Soft Tissue for the Eitr Refinery (sap uses its separate fuel slot).\n" +
            "- Wood, Fine Wood, Core Wood or Ashwood for the Battering Ram engine.\n" +
            "Each machine's own accepted-item list decides what can be added. Your inventory is used first unless optional input selection is enabled for the Charcoal Kiln, Smelter, Blast Furnace or Battering Ram engine. Disabling this also disables input selection and restores vanilla inventory handling; it does not affect 'Automatic fuel'.";

        /// <summary>
        /// Static so the static properties below can read them; before Awake binds them, each
        /// property returns its own fallback (false, or 20 metres).
        /// </summary>
        private static ConfigEntry<bool> _automaticFuel;
        private static ConfigEntry<bool> _automaticProcessingInputs;
        private static ConfigEntry<float> _storageRadius;
        private static ConfigEntry<bool> _inputSelectionEnabled;
        private static ConfigEntry<KeyCode> _previewKey;
        /// <summary>
        /// Maps a preference entry to the value that could not be saved. While the entry still
        /// holds exactly that value, LoadPreferences keeps preferences null; once the value
        /// changes, the entry is dropped and the value is parsed again. A later successful save
        /// drops it too.
        /// </summary>
        private readonly Dictionary<ConfigEntry<string>, string> _failedPreferenceSaves = new Dictionary<ConfigEntry<string>, string>();
        private Harmony _harmony;
        private InputPickerRegistration _inputPreview;
        private ConfigEntry<bool> _previewEnabled;
        private bool _initialized;
        private bool _previewInitializationFailed;
        /// <summary>
        /// Cache of the current binding. The player ID and station type select the entry,
        /// _loadedPreferences is the last string parsed so an unchanged value is not parsed every
        /// frame, and _selectionPlayer tracks the Player object itself.
        /// </summary>
        private ConfigEntry<string> _processorPreferences;
        private long _preferencePlayer;
        private string _loadedPreferences;
        private string _preferenceStationType;
        private Player _selectionPlayer;

        internal static ManualLogSource Log { get; private set; }
        internal static bool FuelAutomationEnabled => _automaticFuel?.Value ?? false;
        internal static bool ProcessingAutomationEnabled => _automaticProcessingInputs?.Value ?? false;
        internal static float StorageRadius => _storageRadius?.Value ?? 20f;
        // Selection also requires the existing Automatic processing inputs gate.
        internal static bool InputSelectionEnabled => (_inputSelectionEnabled?.Value ?? false) && ProcessingAutomationEnabled;
        /// <summary>
        /// Unlike the properties above there is no fallback, so this requires Awake to have bound
        /// _previewKey.
        /// </summary>
        internal static string InputPickerKeyName => _previewKey.Value.ToString();

        private void Awake()
        {
            Log = Logger;
            // AcceptableValueRange holds the radius between 1 and 100 metres.
            _storageRadius = Config.Bind(
                "Storage",
                "Storage radius",
                20f,
                new ConfigDescription(StorageRadiusDescription, new AcceptableValueRange<float>(1f, 100f)));
            _automaticFuel = Config.Bind("Automation", "Automatic fuel", true, AutomaticFuelDescription);
            _automaticProcessingInputs = Config.Bind(
                "Automation",
                "Automatic processing inputs",
                true,
                AutomaticProcessingInputsDescription);
            _previewEnabled = Config.Bind(
                "Input selection preview",
                "Enabled",
                false,
                "Experimental, non-consuming Charcoal Kiln input grid. Alone, it does not change E behavior. The separate Input selection setting enables real selection and preferences.");
            _previewKey = Config.Bind(
                "Input selection preview",
                "Open key",
                KeyCode.F8,
                "Keyboard key for the kiln preview or enabled Charcoal Kiln/Smelter/Blast Furnace/Battering Ram input picker. Aim at the material input or ram engine-loading input, not a separate fuel or operating interaction. Escape closes it. Choose a key not used by other mods.");
            _inputSelectionEnabled = Config.Bind(
                "Input selection",
                "Enabled",
                true,
                "Enable selected-type insertion, separate per-character/per-station-type priorities/exclusions and held-E type locking for the Charcoal Kiln, Smelter, Blast Furnace and Battering Ram engine while Automatic processing inputs is enabled. Type priority applies across inventory and storage; inventory wins within the chosen type. Separate fuel callbacks and other stations stay unchanged. Uses the preview Open key. Existing enabled selection also enables the ram engine.");
            // Shared static state is reset before patching, so patches that run right away start
            // from empty caches.
            NearbyStorage.Initialize();
            SupplyTransfer.Clear();
            _harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class in this assembly, including patches the check
            // below does not list.
            _harmony.PatchAll(typeof(SupplyFromStoragePlugin).Assembly);

            // All six must have a prefix or postfix owned by this GUID and declared by the
            // expected patch class. On any miss every patch is removed, and _initialized stays
            // false, so Update and the picker never run.
            if (!IsRegistered(typeof(Fireplace), nameof(Fireplace.Interact), typeof(FireplaceInteractPatch)) ||
                !IsRegistered(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch), typeof(CookingStationFuelPatch)) ||
                !IsRegistered(typeof(Smelter), nameof(Smelter.OnAddFuel), typeof(SmelterFuelPatch)) ||
                !IsRegistered(typeof(Smelter), nameof(Smelter.OnAddOre), typeof(SmelterInputPatch)) ||
                !IsRegistered(typeof(Container), nameof(Container.Awake), typeof(ContainerCreatedPatch)) ||
                !IsRegistered(typeof(Container), nameof(Container.OnDestroyed), typeof(ContainerDestroyedPatch)))
            {
                _harmony.UnpatchSelf();
                Log.LogError("SupplyFromStorage: one or more station/storage patches were not registered; automation is disabled.");
                return;
            }

            _initialized = true;
            Log.LogInfo($"{PluginName} {PluginVersion} loaded; E interactions add one accepted fuel or processing input from nearby accessible storage ({NearbyStorage.Radius:0.#}m); input selection enabled={InputSelectionEnabled}.");
        }

        private void Update()
        {
            // _previewInitializationFailed is never reset, so a single registration exception
            // disables the picker until restart.
            if (!_initialized || _previewInitializationFailed)
            {
                return;
            }

            // With both preview and selection off, the picker and session are dropped so no stale
            // selection or held type survives re-enabling; the next enabled frame registers a
            // fresh picker.
            if (!InputSelectionEnabled && !_previewEnabled.Value)
            {
                _inputPreview?.Dispose();
                _inputPreview = null;
                ProcessorInputSelection.Session.Clear();
                return;
            }

            if (_inputPreview == null)
            {
                try
                {
                    // Every setting is passed as a lambda, so later config changes take effect
                    // without registering again. The hint lambda returns null whenever the session
                    // has no station context.
                    _inputPreview = InputPickerPreview.Register(
                        () => _previewEnabled.Value || InputSelectionEnabled,
                        () => _previewKey.Value,
                        ProcessorInputPreview.Read,
                        new InputPickerControls(
                            () => InputSelectionEnabled,
                            () => ProcessorInputSelection.Preferences,
                            SavePreferences,
                            () => ProcessorInputSelection.Session.Selected,
                            prefab => ProcessorInputSelection.Session.Select(prefab),
                            ObserveInput,
                            () => (ProcessorInputSelection.Session.Context != null
                                ? $"{_previewKey.Value}: choose / preferences"
                                : null),
                            () => ProcessorInputSelection.Session.HeldType,
                            () => ProcessorInputSelection.Session.IsStopped));
                    Log.LogInfo($"{PluginName}: processor input picker registered (Charcoal Kiln, Smelter, Blast Furnace, Battering Ram); " +
                        $"selection enabled={InputSelectionEnabled}, open key {_previewKey.Value}.");
                }
                catch (Exception exception)
                {
                    _previewInitializationFailed = true;
                    Log.LogError($"{PluginName}: input picker initialization failed until restart. " +
                        "Controlled processor insertion is blocked when selection is enabled; other automation is unchanged. " + exception);
                    return;
                }
            }

            // Without a usable local player, the session and the whole preference binding are
            // dropped. Zeroing _preferencePlayer makes the next LoadPreferences call bind the
            // entry again, for example after death or a character change.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.InCutscene())
            {
                ProcessorInputSelection.Session.Clear();
                _preferencePlayer = 0;
                _preferenceStationType = null;
                _processorPreferences = null;
                _loadedPreferences = null;
                _selectionPlayer = null;
                ProcessorInputSelection.Preferences = null;
            }
            // Runs even on a frame where the reset above happened.
            _inputPreview?.Update();
        }

        private void OnGUI()
        {
            _inputPreview?.Draw();
        }

        private void OnDisable()
        {
            // Patches remain applied; since _inputPreview is null, Update registers a new picker
            // when the component runs again.
            _inputPreview?.Dispose();
            _inputPreview = null;
            ProcessorInputSelection.Session.Clear();
        }

        private void OnDestroy()
        {
            // Full teardown: picker, session, transfer and storage caches, then every patch. Log
            // is cleared only if it still refers to this plugin's logger.
            _inputPreview?.Dispose();
            ProcessorInputSelection.Session.Clear();
            SupplyTransfer.Clear();
            NearbyStorage.Clear();
            _harmony?.UnpatchSelf();
            if (Log == Logger) { Log = null; }
        }

        /// <summary>
        /// Picker callback; the allowed flag is passed to the session inverted, as its fourth
        /// argument.
        /// </summary>
        private void ObserveInput(Player player, bool allowed)
        {
            if (!InputSelectionEnabled)
            {
                ProcessorInputSelection.Session.Clear();
                return;
            }
            // Keyboard "Use" and controller "JoyUse" both count, both for held (type locking) and
            // for the press of this frame.
            bool held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            bool pressed = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
            Smelter station = ProcessorInputPreview.GetStation(player);
            // Preferences are loaded before Observe, so the session works with the entry for the
            // station type it is aimed at in this frame.
            LoadPreferences(player, station == null ? null : station.m_name);
            ProcessorInputSelection.Session.Observe(station, held, pressed, !allowed);
        }

        private void LoadPreferences(Player player, string stationType)
        {
            // A different Player object resets everything, even when it carries the same player
            // ID.
            if (_selectionPlayer != player)
            {
                _selectionPlayer = player;
                _preferencePlayer = 0;
                _preferenceStationType = null;
                _loadedPreferences = null;
                _processorPreferences = null;
                ProcessorInputSelection.Session.Clear();
                ProcessorInputSelection.Preferences = null;
            }
            long playerId = player.GetPlayerID();
            // ID 0 or an unsupported station type clears preferences and the cached station type,
            // so the next supported station binds again even when it is the same type as before.
            if (playerId == 0 || !ProcessorInputSelection.Supports(stationType))
            {
                ProcessorInputSelection.Preferences = null;
                _preferenceStationType = null;
                ProcessorInputSelection.PreferenceStationType = null;
                return;
            }
            // Binds again only when the player or the station type changes. The session is cleared
            // only for a new player, so moving between station types keeps the current selection.
            if (playerId != _preferencePlayer || stationType != _preferenceStationType)
            {
                bool newPlayer = playerId != _preferencePlayer;
                _preferencePlayer = playerId;
                _preferenceStationType = stationType;
                ProcessorInputSelection.PreferenceStationType = stationType;
                _loadedPreferences = null;
                _processorPreferences = null;
                ProcessorInputSelection.Preferences = null;
                if (newPlayer)
                {
                    ProcessorInputSelection.Session.Clear();
                }
                try
                {
                    // Section per station type, key per character. Player ID 12345 gives the key
                    // "Player 12345"; invariant culture keeps the digits the same in every locale.
                    // Binding can write the config file, which is why IO errors are caught here.
                    _processorPreferences = Config.Bind(
                        ProcessorInputSelection.PreferenceSection(stationType),
                        "Player " + playerId.ToString(CultureInfo.InvariantCulture),
                        ProcessorInputSelection.DefaultPreferences(stationType),
                        "Per-character, per-station-type priority|exclusions. Comma-separated prefab IDs; RoundLog is Core Wood. " +
                        "Empty priority uses ordinal prefab order. Exclusions affect automatic E from inventory AND storage, not explicit selection. Edit in the picker. Unknown IDs are preserved.");
                }
                catch (IOException exception) { PreferenceSaveFailed(exception); }
                catch (UnauthorizedAccessException exception) { PreferenceSaveFailed(exception); }
            }
            // Null after a failed bind; preferences stay null until the player or the station type
            // changes.
            if (_processorPreferences == null) { return; }
            if (_failedPreferenceSaves.TryGetValue(_processorPreferences, out string failedValue))
            {
                if (_processorPreferences.Value == failedValue)
                {
                    ProcessorInputSelection.Preferences = null;
                    return;
                }
                _failedPreferenceSaves.Remove(_processorPreferences);
            }
            // An unchanged value skips parsing. _loadedPreferences is set before parsing, so an
            // invalid value is logged once rather than every frame.
            if (_processorPreferences.Value == _loadedPreferences) { return; }
            _loadedPreferences = _processorPreferences.Value;
            try
            {
                ProcessorInputSelection.Preferences = InputPreferences.Parse(_loadedPreferences);
            }
            catch (FormatException exception)
            {
                // Null preferences block automatic insertion until the value is corrected.
                ProcessorInputSelection.Preferences = null;
                Log.LogError("Invalid " + ProcessorInputSelection.PreferenceSection(stationType) + " for the current character; automatic station insertion is blocked. " + exception.Message);
            }
        }

        private void SavePreferences(InputPreferences preferences)
        {
            if (_processorPreferences == null)
            {
                Log.LogError("Cannot save station preferences without an initialized player configuration.");
                return;
            }
            try
            {
                // The value is set in memory before Save. If Save throws, PreferenceSaveFailed
                // records this new value, so it stays blocked until the setting changes or a
                // later save succeeds.
                _processorPreferences.Value = preferences.Serialize();
                Config.Save();
                _failedPreferenceSaves.Remove(_processorPreferences);
                // Keeps LoadPreferences from parsing again the string just written; the object it
                // came from is used directly.
                _loadedPreferences = _processorPreferences.Value;
                ProcessorInputSelection.Preferences = preferences;
            }
            catch (IOException exception) { PreferenceSaveFailed(exception); }
            catch (UnauthorizedAccessException exception) { PreferenceSaveFailed(exception); }
        }

        private void PreferenceSaveFailed(Exception exception)
        {
            // Records the value for the check in LoadPreferences. After a failed bind the entry is
            // null, so nothing is recorded and only the null preferences block insertion.
            _loadedPreferences = _processorPreferences?.Value;
            ProcessorInputSelection.Preferences = null;
            if (_processorPreferences != null) { _failedPreferenceSaves[_processorPreferences] = _processorPreferences.Value; }
            Log.LogError($"Could not persist station preferences; automatic insertion is blocked until restart/config correction. {exception}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Could not save station preferences. Insertion blocked; check the log.");
        }

        /// <summary>
        /// Method not found or no patch info returns false. Only prefixes and postfixes are
        /// checked.
        /// </summary>
        private static bool IsRegistered(Type targetType, string methodName, Type patchType)
        {
            var method = AccessTools.Method(targetType, methodName);
            var info = method == null ? null : Harmony.GetPatchInfo(method);
            return info != null && info.Prefixes.Concat(info.Postfixes).Any(patch =>
                patch.owner == PluginGuid && patch.PatchMethod.DeclaringType == patchType);
        }
    }
}
