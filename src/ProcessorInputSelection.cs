/*
 * Chooses which input to insert into supported Smelter-type stations and builds the preview of
 * inputs available from the player and nearby storage. TryHandle collects inputs that are allowed,
 * discovered and held either by the player or in an accessible owned container. The shared session
 * then resolves one input against the loaded preferences, and the transfer helper moves it; any
 * failure shows a centre message. Preferences and their station type are set elsewhere and must
 * match the station before anything is inserted. Read counts each input in the player's inventory
 * and in nearby sources for the hovered station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMods.Common.InputSelection;

namespace SupplyFromStorage
{
    internal static class ProcessorInputSelection
    {
        /// <summary>
        /// The smelter preview lists ores before scraps in this order, which is separate from its
        /// insertion priority below.
        /// </summary>
        private static readonly string[] _smelterDisplayOrder = ["CopperOre", "TinOre", "IronOre", "SilverOre", "CopperScrap", "BronzeScrap", "IronScrap"];
        private static readonly string[] _smelterDefaultPriority = ["CopperOre", "CopperScrap", "TinOre", "BronzeScrap", "IronOre", "IronScrap", "SilverOre"];
        private static readonly string[] _blastFurnaceDefaultPriority = ["BlackMetalScrap", "FlametalOreNew", "GoldOre"];
        private static readonly string[] _kilnDefaultPriority = ["Wood", "FineWood", "RoundLog"];
        private static readonly string[] _ramDefaultPriority = ["Wood", "FineWood", "RoundLog", "Blackwood"];

        internal static InputPreferences? Preferences { get; set; }

        internal static string? PreferenceStationType { get; set; }

        /// <summary>
        /// Maps a station's name token to its config section. A null result means the station gets
        /// no input selection, which Supports relies on.
        /// </summary>
        internal static string? PreferenceSection(string? stationType) => stationType switch
        {
            "$piece_charcoalkiln" => "Charcoal Kiln preferences",
            "$piece_smelter" => "Smelter preferences",
            "$piece_blastfurnace" => "Blast Furnace preferences",
            "$tool_batteringram" => "Battering Ram preferences",
            _ => null
        };

        /// <summary>
        /// Joins the default priority with commas and appends a bar; for example, the kiln gives
        /// "Wood,FineWood,RoundLog|" and an unsupported type gives just "|".
        /// </summary>
        internal static string DefaultPreferences(string stationType)
        {
            return string.Join(",", GetDefaultPriority(stationType)) + "|";
        }

        internal static bool Supports(string? stationType) => PreferenceSection(stationType) != null;

        /// <summary>
        /// Finds the conversion whose source prefab has this name and checks that the player knows
        /// its material. A prefab with no match or a missing material name counts as undiscovered.
        /// </summary>
        internal static bool IsDiscovered(Smelter station, Player player, string prefabName)
        {
            string? material = station.m_conversion?.FirstOrDefault(conversion => conversion?.m_from?.name == prefabName)?.m_from?.m_itemData?.m_shared?.m_name;
            return !string.IsNullOrEmpty(material) && player.IsMaterialKnown(material);
        }

        /// <summary>
        /// Names not found in the order get int.MaxValue and sort last, and OrderBy keeps their
        /// original relative order. On a smelter, TinOre (index 1) sorts before IronScrap (index
        /// 6). With no order the items come back unchanged.
        /// </summary>
        internal static IEnumerable<InputPreviewItem> OrderPreviewItems(string? stationType, IEnumerable<InputPreviewItem> items)
        {
            string[] displayOrder = stationType == "$piece_smelter" ? _smelterDisplayOrder : GetDefaultPriority(stationType);
            if (displayOrder.Length == 0) return items;
            return items.OrderBy(entry =>
            {
                var index = Array.IndexOf(displayOrder, entry.Item.name);
                return index >= 0 ? index : int.MaxValue;
            });
        }

        /// <summary>
        /// A single session is shared by every station, which is why TryHandle checks that its
        /// Context is the station being used.
        /// </summary>
        internal static InputTypeSession Session { get; } = new InputTypeSession(true);

        /// <summary>
        /// Returns false to leave the game's handling alone when selection is off or the station is
        /// unsupported. Otherwise it returns true, and result is true only when an input was
        /// actually transferred.
        /// </summary>
        internal static bool TryHandle(Smelter station, Player player, out bool result)
        {
            result = false;
            if (!SupplyFromStoragePlugin.InputSelectionEnabled || !Supports(station?.m_name)) return false;
            // If the session cannot insert or belongs to another station, the call is still
            // consumed but nothing is inserted.
            if (!Session.CanInsert || !ReferenceEquals(Session.Context, station)) return true;

            // Preferences must belong to this exact station type, so a mismatch blocks insertion
            // rather than applying another station's order.
            if (Preferences == null || PreferenceStationType != station.m_name)
            {
                Notify(player, "Station preferences are invalid or unavailable. Automatic insertion is blocked; check the log/config.");
                return true;
            }

            List<Container> sources = NearbyStorage.Find(player);
            // A candidate must be allowed by the station, discovered, and present in the player's
            // inventory or in a source that is still accessible and owned when this runs.
            var candidates = (station.m_conversion ?? Enumerable.Empty<Smelter.ItemConversion>())
                .Where(conversion => conversion?.m_from != null)
                .Select(conversion => conversion!.m_from!.name)
                .Where(name => !string.IsNullOrEmpty(name) && station.IsItemAllowed(name) && IsDiscovered(station, player, name))
                .Where(name => InputPreviewItem.Count(player.GetInventory(), name) > 0 ||
                    sources.Any(source => NearbyStorage.IsAccessible(source, player) && source.IsOwner() &&
                        InputPreviewItem.Count(source.GetInventory(), name) > 0))
                .ToList();
            string? selected = Session.Resolve(Preferences, candidates);
            // A null selection means either no candidates or every candidate is excluded by
            // preference, and the message below tells these cases apart.
            if (selected == null)
            {
                Notify(player, candidates.Count == 0
                    ? "$msg_noprocessableitems"
                    : "Items set to Never auto-add (" + SupplyFromStoragePlugin.InputPickerKeyName + ")");
                return true;
            }

            // Discovery is checked again for the resolved name before any items are moved.
            if (!IsDiscovered(station, player, selected))
            {
                Notify(player, "Selected input is not discovered or no longer accepted. Release use before trying again.");
                return true;
            }

            SupplyTransfer.TransferResult transfer = SupplyTransfer.TransferSelectedInput(station, player, sources, selected);
            // Only Transferred counts as success. Full and NoItems get their own messages, and any
            // other outcome gets the unavailable message.
            result = transfer == SupplyTransfer.TransferResult.Transferred;
            if (!result)
            {
                string message = transfer == SupplyTransfer.TransferResult.Full ? "$msg_itsfull" :
                    transfer == SupplyTransfer.TransferResult.NoItems
                        ? "No " + GetInputDisplayName(station, selected) + " available. Release use before trying again."
                        : "Station input stopped: station or source is unavailable. Release use before trying again.";
                Notify(player, message);
            }
            return true;
        }

        private static string[] GetDefaultPriority(string? stationType)
        {
            return stationType switch
            {
                "$piece_smelter" => _smelterDefaultPriority,
                "$piece_blastfurnace" => _blastFurnaceDefaultPriority,
                "$piece_charcoalkiln" => _kilnDefaultPriority,
                "$tool_batteringram" => _ramDefaultPriority,
                _ => Array.Empty<string>()
            };
        }

        private static string GetInputDisplayName(Smelter station, string prefabName)
        {
            string? material = station.m_conversion?.FirstOrDefault(conversion => conversion?.m_from?.name == prefabName)?.m_from?.m_itemData?.m_shared?.m_name;
            // Uses a generic label when no matching conversion or material name is found.
            return !string.IsNullOrEmpty(material) ? Localization.instance.Localize(material) : "selected item";
        }

        private static void Notify(Player player, string message)
        {
            // Stop is always called, and the message is shown only when it returns true.
            if (Session.Stop()) player.Message(MessageHud.MessageType.Center, message);
        }
    }

    internal static class ProcessorInputPreview
    {
        /// <summary>
        /// Kilns preview even when input selection is disabled, while other supported stations need
        /// it enabled. The hover must be on the station's ore switch, and 400 is a squared
        /// distance, so the limit is 20 m.
        /// </summary>
        internal static Smelter? GetStation(Player? player)
        {
            if (player == null || player.GetInventory() == null) return null;
            GameObject hover = player.GetHoverObject();
            var station = hover != null ? hover.GetComponentInParent<Smelter>() : null;
            if (station == null || !ProcessorInputSelection.Supports(station.m_name) ||
                !SupplyFromStoragePlugin.InputSelectionEnabled && station.m_name != "$piece_charcoalkiln" ||
                !station.isActiveAndEnabled || station.m_nview == null || !station.m_nview.IsValid() || !station.m_nview.IsOwner() ||
                station.m_addOreSwitch == null || hover!.GetComponentInParent<Switch>() != station.m_addOreSwitch ||
                station.m_conversion == null ||
                (station.transform.position - player.transform.position).sqrMagnitude > 400f ||
                !PrivateArea.CheckAccess(station.transform.position, 0f, false, false))
            {
                return null;
            }
            return station;
        }

        internal static InputPreviewSnapshot? Read(Player player)
        {
            Smelter? station = GetStation(player);
            if (station == null) return null;
            List<Container> sources = NearbyStorage.Find(player);
            var items = new List<InputPreviewItem>();
            var names = new HashSet<string>();
            // The names set lists a prefab only once even if several conversions use it.
            // sourceCount sums every accessible owned container, so 10 and 5 ore in two chests
            // gives 15.
            foreach (Smelter.ItemConversion? conversion in station.m_conversion!)
            {
                ItemDrop? from = conversion?.m_from;
                if (from?.m_itemData?.m_shared == null || string.IsNullOrEmpty(from.name) ||
                    !station.IsItemAllowed(from.name) || !names.Add(from.name) ||
                    !player.IsMaterialKnown(from.m_itemData.m_shared.m_name)) continue;
                var sourceCount = 0;
                foreach (Container source in sources)
                {
                    if (NearbyStorage.IsAccessible(source, player) && source.IsOwner())
                        sourceCount += InputPreviewItem.Count(source.GetInventory(), from.name);
                }
                items.Add(new InputPreviewItem(from, InputPreviewItem.Count(player.GetInventory(), from.name), sourceCount));
            }
            return new InputPreviewSnapshot(station, station.m_name,
                ProcessorInputSelection.OrderPreviewItems(station.m_name, items).ToList());
        }
    }
}
