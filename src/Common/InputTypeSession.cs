/*
 * The input choice shared by every supported station. Each frame Observe records the station aimed
 * at and the use button; a new press or a release clears the held type and the stop. Resolve gives
 * the explicit selection, else the type locked while E is held, else the first candidate in
 * preference order that is not excluded. Stop reports true once per press, so each press shows one
 * message.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputTypeSession
    {
        private readonly bool _lockHeldType;
        private bool _held;
        private bool _blocked;

        public InputTypeSession(bool lockHeldType) => _lockHeldType = lockHeldType;

        /// <summary>The station aimed at in this frame, or null.</summary>
        public object? Context { get; private set; }

        /// <summary>The explicitly selected prefab, or null for automatic choice.</summary>
        public string? Selected { get; private set; }

        public string? HeldType { get; private set; }

        public bool IsStopped { get; private set; }

        public bool CanInsert => Context != null && !_blocked && !IsStopped;

        public void Observe(object? station, bool held, bool pressed, bool blocked)
        {
            Context = station;
            _blocked = blocked;
            _held = held;
            if (pressed || !held)
            {
                HeldType = null;
                IsStopped = false;
            }
        }

        public void Select(string? prefab) => Selected = prefab;

        public string? Resolve(InputPreferences preferences, IEnumerable<string> candidates)
        {
            if (Selected != null) return Selected;
            if (_held && HeldType != null) return HeldType;
            string? type = preferences.Order(candidates).FirstOrDefault(candidate => !preferences.IsExcluded(candidate));
            if (_lockHeldType && _held) HeldType = type;
            return type;
        }

        public bool Stop()
        {
            if (IsStopped) return false;
            IsStopped = true;
            return true;
        }

        public void Clear()
        {
            Context = null;
            Selected = null;
            HeldType = null;
            IsStopped = false;
            _held = false;
            _blocked = false;
        }
    }
}
