/*
 * Wraps a shared container registry to answer which containers a player may draw from. Find drops
 * destroyed entries and keeps containers that this client owns and that lie within the clamped
 * configured radius. It returns them nearest first.
 */
using System.Collections.Generic;
using ValheimMods.Common;
using UnityEngine;

namespace SupplyFromStorage
{
    internal static class NearbyStorage
    {
        internal static float Radius => StorageRange.Clamp(SupplyFromStoragePlugin.StorageRadius);

        private static readonly ContainerRegistry _registry = new ContainerRegistry();

        internal static void Initialize() => _registry.Initialize();
        /// <summary>
        /// Null containers are ignored, so this path never adds a null entry to the registry.
        /// </summary>
        internal static void Add(Container container) { if (container != null) _registry.Add(container); }
        internal static void Remove(Container container) => _registry.Remove(container);
        internal static void Clear() => _registry.Clear();

        internal static bool IsAccessible(Container container, Player player)
        {
            return ContainerRegistry.IsAccessible(container, player, Radius, false);
        }

        internal static List<Container> Find(Player player)
        {
            var result = new List<Container>();
            if (player == null) return result;

            _registry.PruneDestroyed(null);

            foreach (Container container in _registry.Containers)
            {
                // Containers that fail access or ownership are skipped before Load, so only
                // plausible sources are loaded.
                if (!IsAccessible(container, player) || !container.IsOwner()) continue;
                container.Load();
                // The same checks run again after Load. Only containers that still pass them once
                // loaded are returned.
                if (IsAccessible(container, player) && container.IsOwner()) result.Add(container);
            }

            Vector3 position = player.transform.position;
            result.Sort((left, right) =>
            {
                int distanceOrder = (left.transform.position - position).sqrMagnitude
                    .CompareTo((right.transform.position - position).sqrMagnitude);
                // Equal distances fall back to instance ID, so two chests at the same distance
                // keep the same relative order across calls.
                return distanceOrder != 0 ? distanceOrder : left.GetInstanceID().CompareTo(right.GetInstanceID());
            });
            return result;
        }
    }
}
