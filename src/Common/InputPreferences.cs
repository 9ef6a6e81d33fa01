/*
 * One character's input preferences for one station type, kept in the config as
 * "priority|exclusions": two comma-separated lists of prefab IDs. The listed IDs come first, in
 * list order, then the rest in ordinal order. An excluded ID ("Never auto-add") is never chosen
 * automatically but can still be selected. IDs that no station knows are kept as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputPreferences
    {
        private readonly List<string> _priority;
        private readonly List<string> _exclusions;

        private InputPreferences(List<string> priority, List<string> exclusions)
        {
            _priority = priority;
            _exclusions = exclusions;
        }

        /// <summary>
        /// Throws FormatException for a value without exactly one '|', an empty ID, or an ID that
        /// one list repeats.
        /// </summary>
        public static InputPreferences Parse(string value)
        {
            string[] lists = value.Split('|');
            if (lists.Length != 2)
                throw new FormatException($"\"{value}\" must be priority|exclusions, with exactly one '|'.");
            return new InputPreferences(ParseList(lists[0], "priority"), ParseList(lists[1], "exclusion"));
        }

        public string Serialize() => string.Join(",", _priority) + "|" + string.Join(",", _exclusions);

        public IEnumerable<string> Order(IEnumerable<string> ids)
        {
            return ids.OrderBy(id => _priority.IndexOf(id) is int index && index >= 0 ? index : int.MaxValue)
                .ThenBy(id => id, StringComparer.Ordinal);
        }

        public bool IsExcluded(string id) => _exclusions.Contains(id);

        /// <summary>
        /// Swaps the ID with the one before it in the order of these IDs and the listed ones, which
        /// all become the new priority list.
        /// </summary>
        public InputPreferences MoveUp(string id, IEnumerable<string> ids)
        {
            List<string> order = Order(_priority.Union(ids)).ToList();
            int index = order.IndexOf(id);
            if (index > 0) (order[index - 1], order[index]) = (order[index], order[index - 1]);
            return new InputPreferences(order, _exclusions);
        }

        public InputPreferences ToggleExclusion(string id)
        {
            return new InputPreferences(_priority,
                IsExcluded(id) ? _exclusions.Where(excluded => excluded != id).ToList() : _exclusions.Append(id).ToList());
        }

        private static List<string> ParseList(string text, string listName)
        {
            var ids = new List<string>();
            if (text.Trim().Length == 0) return ids;
            foreach (string id in text.Split(',').Select(part => part.Trim()))
            {
                if (id.Length == 0) throw new FormatException($"The {listName} list \"{text}\" has an empty prefab ID.");
                if (ids.Contains(id)) throw new FormatException($"The {listName} list \"{text}\" repeats {id}.");
                ids.Add(id);
            }
            return ids;
        }
    }
}
