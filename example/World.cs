/*
 * The example host's world: it plays the mod loader's and the game's part around the plug-in on
 * the stand-ins of stubs/. It adds the plug-in to a game object as the loader does (Awake runs),
 * places the local player at the origin, chests and stations along one line, and plays E and keys
 * a frame at a time: the plug-in's Update, then the station's own handler, then its OnGUI. The
 * tests compile this file in too, so they drive the plug-in as the example does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SupplyFromStorage;
using UnityEngine;

namespace SupplyFromStorage.Example
{
    public sealed class World : IDisposable
    {
        /// <summary>Time between two repeats of a held E.</summary>
        public const float HoldInterval = 0.2f;
        private const float FrameTime = 1f / 60f;

        private readonly Dictionary<string, ItemDrop> _prefabs = [];
        private readonly GameObject _host;

        public World()
        {
            _host = new GameObject("BepInEx_Manager");
            _host.AddComponent<SupplyFromStoragePlugin>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_playerID = 12345;
            Player.m_localPlayer = Player;
        }

        public Player Player { get; }
        public Dictionary<string, Container> Chests { get; } = [];
        /// <summary>Each station by name: a Fireplace, CookingStation or Smelter, and what E on its fuel aims at.</summary>
        public Dictionary<string, (MonoBehaviour Station, GameObject FuelSlot)> Stations { get; } = [];

        /// <summary>A stack of the item that the prefab of this name drops; the player knows its material.</summary>
        private ItemDrop.ItemData Item(string prefab, int count)
        {
            ItemDrop drop = Prefab(prefab);
            return new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_stack = count, m_dropPrefab = drop.gameObject };
        }

        public void Give(string prefab, int count) => Player.GetInventory().AddItem(Item(prefab, count));

        public Container Chest(string name, float metres, params (string Prefab, int Count)[] items)
        {
            Container chest = Place<Container>(name, metres);
            foreach (var (prefab, count) in items) chest.GetInventory().AddItem(Item(prefab, count));
            Chests[name] = chest;
            return chest;
        }

        /// <summary>Places a station of that kind; false for an unknown kind.</summary>
        public bool Build(string name, string kind, float metres)
        {
            switch (kind)
            {
                case "campfire":
                    Fireplace fire = Place<Fireplace>(name, metres);
                    fire.m_fuelItem = Prefab("Wood");
                    fire.m_holdRepeatInterval = HoldInterval;
                    Stations[name] = (fire, fire.gameObject);
                    return true;
                case "oven":
                    CookingStation oven = Place<CookingStation>(name, metres);
                    oven.m_name = "$piece_oven";
                    oven.m_fuelItem = Prefab("Wood");
                    Stations[name] = (oven, Slot(oven, "fuel"));
                    return true;
                case "smelter": return Processor(name, metres, "$piece_smelter", "Coal", "CopperOre", "TinOre", "IronOre", "SilverOre", "CopperScrap", "BronzeScrap", "IronScrap");
                case "blastfurnace": return Processor(name, metres, "$piece_blastfurnace", "Coal", "BlackMetalScrap", "FlametalOreNew", "GoldOre");
                case "kiln": return Processor(name, metres, "$piece_charcoalkiln", null, "Wood", "FineWood", "RoundLog");
                case "refinery": return Processor(name, metres, "$piece_eitrrefinery", "Sap", "Softtissue");
                case "windmill": return Processor(name, metres, "$piece_windmill", null, "Barley");
                case "spinningwheel": return Processor(name, metres, "$piece_spinningwheel", null, "Flax");
                case "ram": return Processor(name, metres, "$tool_batteringram", null, "Wood", "FineWood", "RoundLog", "Blackwood");
                default: return false;
            }
        }

        /// <summary>E on the station's fuel slot, held for that many repeats, then let go.</summary>
        public void Fuel(string name, int repeats = 0)
        {
            var (station, slot) = Stations[name];
            Use(slot, hold => _ = station switch
            {
                Fireplace fire => fire.Interact(Player, hold, false),
                CookingStation oven => oven.OnAddFuelSwitch(slot.GetComponent<Switch>()!, Player, null!),
                Smelter smelter => smelter.OnAddFuel(slot.GetComponent<Switch>()!, Player, null!),
                _ => false
            }, repeats);
        }

        /// <summary>E on the station's input slot, held for that many repeats, then let go.</summary>
        public void Input(string name, int repeats = 0)
        {
            var smelter = (Smelter)Stations[name].Station;
            Use(smelter.m_addOreSwitch!.gameObject, _ => smelter.OnAddOre(smelter.m_addOreSwitch, Player, null!), repeats);
        }

        /// <summary>Aims at the station's input slot without pressing anything.</summary>
        public void Aim(string name)
        {
            Player.m_hovering = ((Smelter)Stations[name].Station).m_addOreSwitch!.gameObject;
            Frame();
        }

        public void Key(KeyCode key)
        {
            UnityEngine.Input.keyDown = key;
            Frame();
        }

        /// <summary>Clicks the picker's button of that number, then draws the picker again.</summary>
        public void Click(int number)
        {
            GUILayout.clicked = number;
            Frame();
            Frame();
        }

        public void Wait(float seconds)
        {
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
        }

        /// <summary>One frame: the plug-in's Update, the station's handler, then the plug-in's OnGUI.</summary>
        public void Frame(Action? handler = null, bool held = false, bool pressed = false)
        {
            Wait(FrameTime);
            ZInput.s_held.Clear();
            ZInput.s_down.Clear();
            if (held) ZInput.s_held.Add("Use");
            if (pressed) ZInput.s_down.Add("Use");
            _host.SendMessage("Update");
            handler?.Invoke();
            GUILayout.BeginFrame();
            _host.SendMessage("OnGUI");
            UnityEngine.Input.keyDown = KeyCode.None;
            GUILayout.clicked = 0;
        }

        public IEnumerable<string> Describe()
        {
            foreach (var (name, (station, _)) in Stations)
            {
                yield return station switch
                {
                    Fireplace fire => $"{name}: fuel {fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)}/{fire.m_maxFuel}",
                    CookingStation oven => $"{name}: fuel {oven.GetFuel()}/{oven.m_maxFuel}",
                    Smelter smelter => $"{name}: fuel {smelter.GetFuel()}/{smelter.m_maxFuel}, queue [{string.Join(", ", smelter.m_queue)}] {smelter.GetQueueSize()}/{smelter.m_maxOre}",
                    _ => name
                };
            }
            foreach (var (name, chest) in Chests) yield return $"{name}: {Contents(chest.GetInventory())}";
            yield return "inventory: " + Contents(Player.GetInventory());
        }

        /// <summary>Destroys the plug-in as the loader does when the game closes, then the world.</summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(_host);
            Player.m_localPlayer = null;
        }

        private void Use(GameObject slot, Action<bool> handler, int repeats)
        {
            Player.m_hovering = slot;
            Frame(() => handler(false), held: true, pressed: true);
            for (int repeat = 0; repeat < repeats; repeat++)
            {
                Wait(HoldInterval);
                Frame(() => handler(true), held: true);
            }
            Frame();
        }

        private bool Processor(string name, float metres, string type, string? fuel, params string[] inputs)
        {
            Smelter smelter = Place<Smelter>(name, metres);
            smelter.m_name = type;
            smelter.m_fuelItem = fuel == null ? null : Prefab(fuel);
            smelter.m_conversion = inputs.Select(input => new Smelter.ItemConversion { m_from = Prefab(input) }).ToList();
            smelter.m_addOreSwitch = Slot(smelter, "input").GetComponent<Switch>();
            Stations[name] = (smelter, Slot(smelter, "fuel"));
            return true;
        }

        private ItemDrop Prefab(string name)
        {
            if (!_prefabs.TryGetValue(name, out ItemDrop? drop))
            {
                drop = new GameObject(name).AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                _prefabs[name] = drop;
            }
            Player.m_knownMaterial.Add(drop.m_itemData.m_shared.m_name);
            return drop;
        }

        private static T Place<T>(string name, float metres) where T : MonoBehaviour, new()
        {
            var gameObject = new GameObject(name);
            gameObject.transform.position = new Vector3(metres, 0f, 0f);
            gameObject.AddComponent<ZNetView>();
            return gameObject.AddComponent<T>();
        }

        /// <summary>A child object with a Switch, as a station's fuel or input slot.</summary>
        private static GameObject Slot(Component station, string slot)
        {
            var gameObject = new GameObject(station.name + " " + slot);
            gameObject.transform.parent = station.transform;
            gameObject.AddComponent<Switch>();
            return gameObject;
        }

        private static string Contents(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().Select(item => $"{item.m_dropPrefab?.name} {item.m_stack}"));
    }
}
