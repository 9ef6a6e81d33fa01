/*
 * Keeps the game's containers as they are created and destroyed, so nearby storage is found without
 * searching the scene, and answers whether a player could open one of them: a live container with
 * a valid network view, inside the radius around the player, that the player and any ward allow
 * and that nobody is using.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common
{
    public sealed class ContainerRegistry
    {
        private readonly List<Container> _containers = new List<Container>();

        public IReadOnlyList<Container> Containers => _containers;

        public void Initialize() => _containers.Clear();

        public void Clear() => _containers.Clear();

        public void Add(Container container)
        {
            if (!_containers.Contains(container)) _containers.Add(container);
        }

        public void Remove(Container container) => _containers.Remove(container);

        /// <summary>
        /// Drops the containers that the engine has destroyed (they compare equal to null), handing
        /// each to removed when one is given.
        /// </summary>
        public void PruneDestroyed(Action<Container>? removed = null)
        {
            foreach (Container container in _containers.FindAll(container => container == null))
            {
                _containers.Remove(container);
                removed?.Invoke(container);
            }
        }

        public static bool IsAccessible(Container container, Player player, float radius, bool flash)
        {
            if (container == null || player == null || container.m_nview == null || !container.m_nview.IsValid()) return false;
            Vector3 position = container.transform.position;
            return (position - player.transform.position).sqrMagnitude <= radius * radius &&
                container.CheckAccess(player.GetPlayerID()) &&
                PrivateArea.CheckAccess(position, 0f, flash, false) &&
                !container.IsInUse();
        }
    }
}
