/*
 * Supplies fuel and smelter input from nearby storage containers to stations the local player
 * interacts with, when the player has not brought the needed item. The TryHandle entry points
 * check the automation flags, local ownership, range and a per-station throttle, then call the
 * Transfer methods, which scan the given containers for a matching stack. ConsumeOne then removes
 * one unit, calls the station's add RPC and confirms by comparing fuel or queue size before and
 * after, restoring the item if the station did not take it. ReadyToCheck and Defer share the two
 * throttle dictionaries and one cleanup timer; Clear resets all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SupplyFromStorage;

/// <summary>
/// Holds no per-instance state; the throttles are static and keyed by station object reference, so
/// they persist until Clear is called.
/// </summary>
internal static class SupplyTransfer
{
    /// <summary>
    /// Pairs the prefab name, which IsItemAllowed and RPC_AddOre take, with the shared item name,
    /// which storage items are matched against.
    /// </summary>
    private sealed class AcceptedInput
    {
        internal AcceptedInput(string prefabName, string itemName)
        {
            PrefabName = prefabName;
            ItemName = itemName;
        }

        internal string PrefabName { get; }
        internal string ItemName { get; }
    }

    /// <summary>
    /// Maps a station to the realtimeSinceStartup value before which no new fuel attempt is made; a
    /// missing entry means the station may be tried now.
    /// </summary>
    private static readonly Dictionary<object, float> _fuelChecks = [];
    /// <summary>
    /// Kept separate from the fuel throttle so that a deferred fuel attempt does not delay input
    /// transfers to the same smelter, or the reverse.
    /// </summary>
    private static readonly Dictionary<object, float> _inputChecks = [];
    /// <summary>
    /// Used after NoItems, Full and NotReady, and also as the interval between throttle cleanups.
    /// </summary>
    private const float IdleRetryDelay = 5f;
    private const float StaleRetryDelay = 2f;
    /// <summary>
    /// Shared by both dictionaries, so each cleanup pass prunes only the dictionary being checked
    /// when the timer expires.
    /// </summary>
    private static float _nextCleanup;

    /// <summary>
    /// Setting _nextCleanup to zero makes the next ReadyToCheck call prune at once.
    /// </summary>
    internal static void Clear()
    {
        _fuelChecks.Clear();
        _inputChecks.Clear();
        _nextCleanup = 0f;
    }

    // Only the local owner of a station's network object transfers into it.
    private static bool HasLocalOwnership(ZNetView networkView) => networkView.IsOwner();

    // Adds one fuel item from eligible nearby storage when the player carries none and the fire
    // can be refilled. Alt never counts, and a held repeat only once the fire's hold interval has
    // passed; a handled repeat sets the last use time as Interact would. Returning true lets the
    // patch skip Interact, with result as its return value.
    internal static bool TryHandleFireplaceFuel(
        Fireplace fireplace, Humanoid user, bool hold, bool alt, out bool result)
    {
        // Any early return leaves result false and lets Interact run normally.
        result = false;
        // The room test needs space for a whole unit of fuel. For example, with a maximum of 10
        // and 9.5 fuel, 9.5 > 9 holds, so the fire is treated as full.
        if (alt || hold && Time.time - fireplace.m_lastUseTime < fireplace.m_holdRepeatInterval ||
            user is not Player player || !CanUse(fireplace, player) || !fireplace.m_canRefill ||
            fireplace.m_infiniteFuel || ReadFireplaceFuel(fireplace) > fireplace.m_maxFuel - 1) return false;

        var fuelName = fireplace.m_fuelItem?.m_itemData?.m_shared?.m_name;
        // The transfer lambda runs only after TryHandleFuelRequest's own checks pass, and it finds
        // storage again on each call.
        result = TryHandleFuelRequest(fireplace, user, null, fuelName,
            localPlayer => TransferFireplaceFuel(
                fireplace, localPlayer, NearbyStorage.Find(localPlayer)));
        // Only a handled hold updates the timestamp, so the repeat interval counts from the last
        // transfer.
        if (result && hold) fireplace.m_lastUseTime = Time.time;
        return result;
    }

    // Adds one fuel item from eligible nearby storage when the player carries none and the
    // station has room. Returning true lets the patch skip the vanilla method.
    internal static bool TryHandleCookingStationFuel(
        CookingStation station, Humanoid user, ItemDrop.ItemData item)
    {
        // This uses the same whole-unit room test as the fireplace, but reads the station's own
        // fuel getter.
        if (user is not Player player || !CanUse(station, player) ||
            !station.m_useFuel || station.GetFuel() > station.m_maxFuel - 1) return false;

        var fuelName = station.m_fuelItem?.m_itemData?.m_shared?.m_name;
        return TryHandleFuelRequest(station, user, item, fuelName,
            localPlayer => TransferCookingStationFuel(
                station, localPlayer, NearbyStorage.Find(localPlayer)));
    }

    /// <summary>
    /// Mirrors the cooking station path, except that no fuel-use flag is tested before the room
    /// check.
    /// </summary>
    internal static bool TryHandleSmelterFuel(Smelter smelter, Humanoid user, ItemDrop.ItemData item)
    {
        if (user is not Player player || !CanUse(smelter, player) ||
            smelter.GetFuel() > smelter.m_maxFuel - 1) return false;

        var fuelName = smelter.m_fuelItem?.m_itemData?.m_shared?.m_name;
        return TryHandleFuelRequest(smelter, user, item, fuelName,
            localPlayer => TransferSmelterFuel(
                smelter, localPlayer, NearbyStorage.Find(localPlayer)));
    }

    // Returning true skips the vanilla method; handledResult is then the interaction's result.
    internal static bool TryHandleSmelterInput(
        Smelter smelter, Humanoid user, ItemDrop.ItemData? item, out bool handledResult)
    {
        handledResult = false;
        // An item in hand, disabled automation or a non-local user leaves the vanilla method to
        // run.
        if (item != null || !SupplyFromStoragePlugin.ProcessingAutomationEnabled ||
            user != Player.m_localPlayer || user is not Player player)
            return false;

        // Input selection, where it applies, decides before the inventory-first check.
        if (ProcessorInputSelection.TryHandle(smelter, player, out handledResult)) return true;
        // If the player already carries matching input, the vanilla method queues it from the
        // inventory instead.
        if (HasProcessableInventoryItem(smelter, player)) return false;

        if (!CanUse(smelter, player))
        {
            Defer(_inputChecks, smelter, TransferResult.NotReady);
            return false;
        }

        // hasAccepted is computed before the throttle check. During the delay, the method still
        // skips vanilla whenever storage holds acceptable input, although handledResult stays
        // false.
        var storages = NearbyStorage.Find(player);
        var hasAccepted = HasAccessibleSmelterInput(smelter, player, storages);
        if (!ReadyToCheck(_inputChecks, smelter)) return hasAccepted;
        if (!hasAccepted)
        {
            Defer(_inputChecks, smelter, TransferResult.NoItems);
            return false;
        }

        // Do not consume storage when the queue is already full.
        if (smelter.GetQueueSize() >= smelter.m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            Defer(_inputChecks, smelter, TransferResult.Full);
            return true;
        }

        // On success, Defer removes the throttle entry, so the next interaction can transfer again
        // at once.
        var result = TransferSmelterInputs(smelter, player, storages);
        Defer(_inputChecks, smelter, result);
        if (result == TransferResult.Transferred)
        {
            handledResult = true;
            return true;
        }

        // A Failed transfer skips vanilla; NoItems, Full or NotReady from the transfer let it run.
        return result == TransferResult.Failed && hasAccepted;
    }

    internal static TransferResult TransferFireplaceFuel(
        Fireplace fireplace, Player player, IReadOnlyList<Container> sources)
    {
        if (!CanUse(fireplace, player) || !fireplace.m_canRefill ||
            fireplace.m_infiniteFuel || fireplace.m_fuelItem == null)
            return TransferResult.NotReady;

        var fuelName = fireplace.m_fuelItem.m_itemData?.m_shared?.m_name;
        // Fuel is read from the network object rather than a field, so the before/after
        // confirmation sees the networked value.
        return TransferFuel(fireplace, player, sources, fuelName, fireplace.m_maxFuel, () => ReadFireplaceFuel(fireplace),
            () => fireplace.RPC_AddFuel(player.GetPlayerID()));
    }

    internal static TransferResult TransferCookingStationFuel(
        CookingStation station, Player player, IReadOnlyList<Container> sources)
    {
        if (!CanUse(station, player) || !station.m_useFuel || station.m_fuelItem is null)
            return TransferResult.NotReady;

        var fuelName = station.m_fuelItem.m_itemData?.m_shared?.m_name;
        return TransferFuel(
            station, player, sources, fuelName, station.m_maxFuel, station.GetFuel,
            () => station.RPC_AddFuel(player.GetPlayerID()));
    }

    internal static TransferResult TransferSmelterFuel(
        Smelter smelter, Player player, IReadOnlyList<Container> sources)
    {
        if (!CanUse(smelter, player) || smelter.m_fuelItem is null) return TransferResult.NotReady;

        var fuelName = smelter.m_fuelItem.m_itemData?.m_shared?.m_name;
        return TransferFuel(
            smelter, player, sources, fuelName, smelter.m_maxFuel, smelter.GetFuel,
            () => smelter.RPC_AddFuel(player.GetPlayerID()));
    }

    // Only conversions whose input prefab the smelter allows are considered; that prefab name is
    // what gets queued, while storage items are matched by their item name.
    internal static TransferResult TransferSmelterInputs(
        Smelter smelter, Player player, IReadOnlyList<Container> sources)
    {
        // A smelter with no queue capacity or no conversions is reported as NotReady rather than
        // Full.
        if (!CanUse(smelter, player) || smelter.m_maxOre <= 0 || smelter.m_conversion is null)
            return TransferResult.NotReady;

        var accepted = new List<AcceptedInput>();
        // The list keeps conversion order and skips conversions without an input item or shared
        // data. Only inputs the smelter currently allows are kept.
        foreach (var conversion in smelter.m_conversion)
        {
            var inputItem = conversion?.m_from;
            if (inputItem == null || inputItem.m_itemData?.m_shared == null) continue;

            var prefabName = inputItem.name;
            var itemName = inputItem.m_itemData.m_shared.m_name;
            if (!string.IsNullOrEmpty(prefabName) && smelter.IsItemAllowed(prefabName))
                accepted.Add(new AcceptedInput(prefabName, itemName));
        }

        // NoItems here means that no input is accepted at all, not that storage is empty.
        if (accepted.Count == 0) return TransferResult.NoItems;
        if (smelter.GetQueueSize() >= smelter.m_maxOre) return TransferResult.Full;

        return TransferAcceptedInput(smelter, player, sources, accepted);
    }

    // Moves one item of that prefab into the station: from the player's inventory first, through
    // the game's own handler, else from the nearest accessible storage.
    internal static TransferResult TransferSelectedInput(
        Smelter smelter, Player player, IReadOnlyList<Container> sources, string prefabName)
    {
        // The first conversion whose input prefab name matches is used. A null smelter makes input
        // null, and the method returns NotReady before smelter is dereferenced.
        var input = smelter?.m_conversion?.FirstOrDefault(conversion => conversion?.m_from?.name == prefabName)?.m_from;
        if (!CanUse(smelter, player) || input?.m_itemData?.m_shared == null || !smelter!.IsItemAllowed(prefabName))
            return TransferResult.NotReady;
        if (smelter.GetQueueSize() >= smelter.m_maxOre) return TransferResult.Full;

        var itemName = input.m_itemData.m_shared.m_name;
        // Carried items are matched by shared item name, and only a stack with a positive count
        // counts.
        var carried = player.GetInventory()?.GetAllItems()
            .FirstOrDefault(item => item?.m_shared?.m_name == itemName && item.m_stack > 0);
        if (carried != null)
            return smelter.OnAddOre(smelter.m_addOreSwitch!, player, carried)
                ? TransferResult.Transferred : TransferResult.Failed;

        // Wrapping the one prefab in a list lets it reuse the storage search shared with automatic
        // input.
        return TransferAcceptedInput(smelter, player, sources, [new AcceptedInput(prefabName, itemName)]);
    }

    // The first stored item that matches an accepted input, nearest container first, goes in.
    private static TransferResult TransferAcceptedInput(
        Smelter smelter, Player player, IReadOnlyList<Container> sources, List<AcceptedInput> accepted)
    {
        foreach (var container in sources)
        {
            // Containers that are out of reach, not locally owned or without an inventory are
            // skipped.
            if (!TryGetInventory(container, player, out var inventory)) continue;

            // This walks a copy, so the removal inside ConsumeOne cannot change the collection
            // being enumerated.
            foreach (var item in inventory.GetAllItems().ToArray())
            {
                if (item is not { m_shared: not null } || item.m_stack <= 0) continue;

                // The method returns on the first match, so a failed attempt does not go on to try
                // other items or containers.
                foreach (var input in accepted)
                {
                    if (item.m_shared.m_name != input.ItemName) continue;

                    // Success requires the queue to grow by exactly one from this value; for
                    // example, a queue of 3 must read 4 afterwards.
                    var before = smelter.GetQueueSize();
                    return ConsumeOne(
                            container, inventory, player, smelter, item,
                            () => smelter.IsItemAllowed(input.PrefabName) &&
                                smelter.GetQueueSize() < smelter.m_maxOre,
                            () => smelter.RPC_AddOre(player.GetPlayerID(), input.PrefabName, false),
                            () => smelter.GetQueueSize() == before + 1)
                        ? TransferResult.Transferred : TransferResult.Failed;
                }
            }
        }

        return TransferResult.NoItems;
    }

    private static bool TryHandleFuelRequest(
        object station, Humanoid user, ItemDrop.ItemData? item, string? fuelName,
        Func<Player, TransferResult> transfer)
    {
        // The throttle is consulted last, because ReadyToCheck may prune entries. Carrying any
        // fuel, as HaveItem checks, leaves refuelling to vanilla.
        if (item != null || !SupplyFromStoragePlugin.FuelAutomationEnabled ||
            user != Player.m_localPlayer || user is not Player player ||
            string.IsNullOrEmpty(fuelName) || player.GetInventory() is not Inventory inventory ||
            inventory.HaveItem(fuelName, true) || !CanUse(station, player) ||
            !ReadyToCheck(_fuelChecks, station))
            return false;

        var result = transfer(player);
        // Every outcome updates the throttle: success clears it, and anything else delays the next
        // try.
        Defer(_fuelChecks, station, result);
        if (result != TransferResult.Transferred) return false;

        // The localization token is followed by the fuel's own name token, and the HUD resolves
        // both.
        player.Message(MessageHud.MessageType.Center, "$msg_added " + fuelName);
        return true;
    }

    /// <summary>
    /// HasFuelSpace rounds up: with a maximum of 10, 9.2 fuel gives ceil 10, which is not below 10,
    /// so the result is Full; 8.6 gives 9, which leaves room.
    /// </summary>
    private static TransferResult TransferFuel(
        object station, Player player, IReadOnlyList<Container> sources,
        string? fuelName, float maximumFuel, Func<float> getFuel, Action addFuel)
    {
        if (string.IsNullOrEmpty(fuelName)) return TransferResult.NotReady;
        if (!HasFuelSpace(getFuel(), maximumFuel)) return TransferResult.Full;

        foreach (var container in sources)
        {
            if (!TryGetInventory(container, player, out var inventory)) continue;

            foreach (var item in inventory.GetAllItems().ToArray())
            {
                // Only the first positive stack of the named fuel, in the first usable container,
                // is tried.
                if (item is not { m_shared: not null } || item.m_shared.m_name != fuelName ||
                    item.m_stack <= 0) continue;

                // Confirmation requires the fuel to rise strictly above this reading after the add
                // call.
                var beforeFuel = getFuel();
                return ConsumeOne(
                        container, inventory, player, station, item,
                        () => HasFuelSpace(getFuel(), maximumFuel),
                        addFuel,
                        () => getFuel() > beforeFuel)
                    ? TransferResult.Transferred : TransferResult.Failed;
            }
        }

        return TransferResult.NoItems;
    }

    private static bool ConsumeOne(
        Container container, Inventory inventory, Player player,
        object? station, ItemDrop.ItemData item, Func<bool> canInsert, Action insert,
        Func<bool> confirmed)
    {
        // Everything is checked again right before removal: the container is still reachable and
        // owned, its inventory is the same object, the item is still in it, the station is usable
        // and the insert condition holds. Any failure leaves storage untouched.
        if (!TryGetInventory(container, player, out var currentInventory) ||
            !ReferenceEquals(currentInventory, inventory) || !inventory.ContainsItem(item) ||
            item.m_stack <= 0 || !CanUse(station, player) || !canInsert())
        {
            SupplyFromStoragePlugin.Log.LogWarning(
                "Storage or machine state changed before transfer; no input was added.");
            return false;
        }

        // The stack size and total count are recorded so that RestoreItem can check that a
        // rejected transfer was fully undone.
        var originalStack = item.m_stack;
        var originalCount = CountItems(inventory, item.m_shared.m_name);
        // m_inUse stays set for the whole exchange and is cleared in finally on every path,
        // including a rethrow.
        container.m_inUse = true;
        try
        {
            if (!inventory.RemoveItem(item, 1))
            {
                SupplyFromStoragePlugin.Log.LogWarning(
                    "Storage item changed before transfer; no machine input was added.");
                return false;
            }

            // An exception from the insert call is held rather than thrown, because the station
            // may have changed state anyway; the confirmation decides the outcome.
            Exception? insertionError = null;
            try
            {
                insert();
            }
            catch (Exception ex)
            {
                // Whether the item was accepted is decided by the confirmation below.
                insertionError = ex;
            }

            bool wasConfirmed;
            try
            {
                wasConfirmed = confirmed();
            }
            catch (Exception confirmationError)
            {
                // The callback may or may not have mutated machine state. Do not restore and risk
                // duplicating an accepted item; leaving it consumed preserves conservation.
                SupplyFromStoragePlugin.Log.LogError(
                    $"Could not confirm machine transfer; storage item remains consumed to avoid duplicate insertion. {confirmationError}");
                return false;
            }

            // A confirmed insertion counts as success even if the callback threw, and the item
            // stays consumed.
            if (wasConfirmed)
            {
                if (insertionError != null)
                    SupplyFromStoragePlugin.Log.LogError(
                        $"Machine accepted the storage item, but its transfer callback threw after insertion. {insertionError}");
                return true;
            }

            bool restored;
            try
            {
                // This runs only when confirmation says the station did not take the item.
                restored = RestoreItem(inventory, item, originalStack, originalCount);
            }
            catch (Exception restorationError)
            {
                // If restoration throws after the storage item was removed, the item can
                // be lost entirely. Surface it instead of silently swallowing the error.
                SupplyFromStoragePlugin.Log.LogError(
                    $"Machine rejected an item and storage restoration threw. {restorationError}");
                // m_inUse is still cleared by finally before the exception leaves.
                throw;
            }

            // The result is false whether or not restoration succeeded; only the log text differs.
            SupplyFromStoragePlugin.Log.LogError(
                "Machine rejected a storage transfer; source item restoration " +
                (restored ? "succeeded" : "failed") + "." +
                (insertionError == null ? string.Empty : $" Transfer callback error: {insertionError}"));
            return false;
        }
        finally
        {
            container.m_inUse = false;
        }
    }

    /// <summary>
    /// Restoring the stack on the same instance undoes a partial removal if the instance is still
    /// present; otherwise the instance is added back. The final count must reach the original
    /// total, for example 5 of 5.
    /// </summary>
    private static bool RestoreItem(
        Inventory inventory, ItemDrop.ItemData item,
        int originalStack, int originalCount)
    {
        // Restore the removed instance with its original stack when it is no longer present.
        item.m_stack = originalStack;
        if (!inventory.ContainsItem(item) && !inventory.AddItem(item))
            return false;

        return CountItems(inventory, item.m_shared.m_name) >= originalCount;
    }

    /// <summary>
    /// Totals every stack with that shared name; the checked addition throws on overflow instead of
    /// wrapping.
    /// </summary>
    private static int CountItems(Inventory inventory, string itemName)
    {
        var count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_shared == null || item.m_shared.m_name != itemName) continue;

            checked { count += item.m_stack; }
        }

        return count;
    }

    private static float ReadFireplaceFuel(Fireplace fireplace)
    {
        // Fuel is read from the network data object, and 0 is used when no value is stored.
        return fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }

    /// <summary>
    /// inventory is only meaningful when this returns true; callers ignore it otherwise.
    /// </summary>
    private static bool TryGetInventory(Container container, Player player, out Inventory inventory)
    {
        inventory = null!;
        if (!NearbyStorage.IsAccessible(container, player) || !container.IsOwner()) return false;

        inventory = container.GetInventory();
        return inventory != null;
    }

    /// <summary>
    /// Matches by name only and does not ask IsItemAllowed, so any carried item matching a
    /// conversion input counts.
    /// </summary>
    private static bool HasProcessableInventoryItem(Smelter smelter, Player player)
    {
        if (smelter?.m_conversion is null || player?.GetInventory() is not Inventory inventory)
            return false;

        var items = inventory.GetAllItems();
        foreach (var conversion in smelter.m_conversion)
        {
            var itemName = conversion?.m_from?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(itemName)) continue;
            if (items.Any(item => item?.m_shared?.m_name == itemName && item.m_stack > 0))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A read-only version of the filter used by TransferSmelterInputs. It reports whether any
    /// reachable, owned container holds a positive stack of an allowed input, without checking
    /// queue space.
    /// </summary>
    private static bool HasAccessibleSmelterInput(
        Smelter smelter, Player player, IReadOnlyList<Container> sources)
    {
        if (smelter?.m_conversion is null) return false;

        foreach (var container in sources)
        {
            if (!TryGetInventory(container, player, out var inventory)) continue;

            foreach (var item in inventory.GetAllItems())
            {
                if (item is not { m_shared: not null } || item.m_stack <= 0) continue;

                foreach (var conversion in smelter.m_conversion)
                {
                    // The pattern requires the conversion's input item with shared data, binding
                    // both names for the checks that follow.
                    if (conversion?.m_from is not { m_itemData.m_shared: { } sharedItem } inputItem ||
                        sharedItem.m_name != item.m_shared.m_name ||
                        string.IsNullOrEmpty(inputItem.name) ||
                        !smelter.IsItemAllowed(inputItem.name)) continue;

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A station is usable only if it exists, is active, has a valid network view owned locally and
    /// is within range of the player.
    /// </summary>
    private static bool CanUse(Smelter? smelter, Player player)
    {
        return smelter != null && smelter.isActiveAndEnabled && smelter.m_nview != null &&
            smelter.m_nview.IsValid() && HasLocalOwnership(smelter.m_nview) &&
            InRange(smelter.transform.position, player);
    }

    private static bool CanUse(CookingStation? station, Player player)
    {
        return station != null && station.isActiveAndEnabled && station.m_nview != null &&
            station.m_nview.IsValid() && HasLocalOwnership(station.m_nview) &&
            InRange(station.transform.position, player);
    }

    private static bool CanUse(Fireplace? fireplace, Player player)
    {
        return fireplace != null && fireplace.isActiveAndEnabled && fireplace.m_nview != null &&
            fireplace.m_nview.IsValid() && HasLocalOwnership(fireplace.m_nview) &&
            InRange(fireplace.transform.position, player);
    }

    /// <summary>
    /// Lets the shared helpers accept any station type; null or any other type is never usable.
    /// </summary>
    private static bool CanUse(object? station, Player player)
    {
        return station switch
        {
            Smelter smelter => CanUse(smelter, player),
            CookingStation cookingStation => CanUse(cookingStation, player),
            Fireplace fireplace => CanUse(fireplace, player),
            _ => false
        };
    }

    private static bool InRange(Vector3 position, Player player)
    {
        // 400 is 20 squared, so the reach is 20 units measured without a square root. A null
        // player is out of range.
        return player != null &&
            (position - player.transform.position).sqrMagnitude <= 400f;
    }

    // Room for at least one more whole unit of fuel.
    private static bool HasFuelSpace(float fuel, float maximum)
        => Math.Ceiling(fuel) < maximum;

    private static bool ReadyToCheck(Dictionary<object, float> checks, object station)
    {
        // A null station is never ready, so no throttle entry is made for it.
        if (station is null) return false;

        var now = Time.realtimeSinceStartup;
        if (now >= _nextCleanup)
        {
            // Entries whose time has passed are dropped so the dictionary does not keep stations
            // that are no longer used.
            foreach (var pair in checks.Where(pair => pair.Value <= now).ToArray())
                checks.Remove(pair.Key);

            _nextCleanup = now + IdleRetryDelay;
        }

        // A station is ready when it has no entry or its retry time has been reached.
        return !checks.TryGetValue(station, out var nextCheck) || now >= nextCheck;
    }

    private static void Defer(Dictionary<object, float> checks, object? station, TransferResult result)
    {
        // Success removes the entry, so the next request is not delayed.
        if (result == TransferResult.Transferred)
        {
            checks.Remove(station!);
            return;
        }

        // Realtime is used, so the delays are unaffected by game time scale: a Failed result is
        // retried after 2 seconds and every other result after 5.
        var retryDelay = result == TransferResult.Failed ? StaleRetryDelay : IdleRetryDelay;
        checks[station!] = Time.realtimeSinceStartup + retryDelay;
    }

    /// <summary>
    /// Failed means a matching item was found but the checked transfer did not complete; the other
    /// values mean nothing was attempted.
    /// </summary>
    internal enum TransferResult { Transferred, NoItems, Full, NotReady, Failed }
}
