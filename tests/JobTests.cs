/*
 * One test a job of the plug-in, each played as the example plays it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SupplyFromStorage.Tests
{
    public sealed class JobTests : PluginTest
    {
        [Fact]
        public void LoadWritesTheSettingsAndAppliesTheSixPatchesUntilDestroyed()
        {
            // Start with no config text lets the plug-in write its defaults, which the next lines
            // read back from the file.
            Start();
            string config = File.ReadAllText(ConfigPath);
            foreach (string setting in new[] { "Storage radius = 20", "Automatic fuel = True", "Automatic processing inputs = True", "Open key = F8" })
                Assert.Contains(setting, config);
            (System.Type, string)[] patched = [(typeof(Fireplace), "Interact"), (typeof(CookingStation), "OnAddFuelSwitch"), (typeof(Smelter), "OnAddFuel"),
                (typeof(Smelter), "OnAddOre"), (typeof(Container), "Awake"), (typeof(Container), "OnDestroyed")];
            // Each of the six patched methods must list the plug-in's GUID among the owners of its
            // Harmony patches.
            foreach (var (type, method) in patched)
                Assert.Contains(SupplyFromStoragePlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);

            // After World.Dispose the same world is reused with the patches gone, so the stub
            // Interact looks only at carried items, finds no Wood and adds nothing: fuel stays 0
            // and the chest keeps all 5.
            World.Dispose();
            Player.m_localPlayer = World.Player;
            World.Build("fire", "campfire", 2);
            World.Chest("chest", 3, ("Wood", 5));
            World.Fuel("fire");
            AssertShows("fire: fuel 0/10", "chest: Wood 5");
        }

        [Fact]
        public void CampfireTakesFuelFromAChestOncePerHoldInterval()
        {
            World.Build("fire", "campfire", 2);
            World.Chest("chest", 3, ("Wood", 5));
            // Three Wood leave the chest for this call, 5 down to 2, and the fuel goes from 0 to
            // 3.
            World.Fuel("fire", 2);
            AssertShows("fire: fuel 3/10", "chest: Wood 2");

            // A held repeat before the hold interval has passed since the last one adds nothing.
            Assert.False(((Fireplace)World.Stations["fire"].Station).Interact(World.Player, true, false));
            AssertShows("fire: fuel 3/10", "chest: Wood 2");
        }

        [Fact]
        public void OvenTakesFuelFromAChest()
        {
            World.Build("oven", "oven", 2);
            World.Chest("chest", 3, ("Wood", 5));
            // One Wood moves from the chest to the oven, so fuel goes 0 to 1 and the chest 5 to 4.
            World.Fuel("oven");
            AssertShows("oven: fuel 1/10", "chest: Wood 4");
        }

        [Fact]
        public void SmelterTakesCoalFromAChest()
        {
            World.Build("smelter", "smelter", 2);
            World.Chest("chest", 3, ("Coal", 5));
            World.Fuel("smelter");
            // Coal only fills the fuel, and the ore queue stays empty at 0 of 10.
            AssertShows("smelter: fuel 1/10, queue [] 0/10", "chest: Coal 4");
        }

        [Fact]
        public void SmelterTakesOreFromAChestUntilItsQueueIsFull()
        {
            World.Build("smelter", "smelter", 2);
            ((Smelter)World.Stations["smelter"].Station).m_maxOre = 2;
            World.Chest("chest", 3, ("CopperOre", 5));
            World.Input("smelter", 1);
            AssertShows("smelter: fuel 0/10, queue [CopperOre, CopperOre] 2/2", "chest: CopperOre 3");

            // With the queue at 2 of 2 the full check comes before any removal, so the press shows
            // $msg_itsfull and the chest keeps 3.
            World.Input("smelter");
            Assert.Contains("[Message] $msg_itsfull", Output);
            AssertShows("chest: CopperOre 3");
        }

        [Fact]
        public void PickerShowsEachInputWithItsInventoryAndStorageCounts()
        {
            World.Give("Wood", 3);
            World.Chest("chest", 3, ("FineWood", 10), ("RoundLog", 4));
            World.Build("kiln", "kiln", 2);
            World.Aim("kiln");
            World.Key(KeyCode.F8);
            // Each line reads carried / stored, in the kiln's input order: Wood 3 carried and 0
            // stored, FineWood 0 and 10, RoundLog 0 and 4.
            Assert.Equal(["$item_wood: 3 / 0", "$item_finewood: 0 / 10", "$item_roundlog: 0 / 4"], GUILayout.drawn.Where(line => line.StartsWith("$item")));

            // Escape closes the picker, so the next frame draws no item lines.
            World.Key(KeyCode.Escape);
            Assert.DoesNotContain(GUILayout.drawn, line => line.StartsWith("$item"));
        }

        [Fact]
        public void SelectedTypeIsInsertedFromTheInventoryFirst()
        {
            World.Give("Wood", 2);
            World.Give("FineWood", 1);
            World.Chest("chest", 3, ("FineWood", 5));
            World.Build("kiln", "kiln", 2);
            World.Aim("kiln");
            World.Key(KeyCode.F8);
            // Button finds the Select button drawn after the FineWood line, and clicking it makes
            // FineWood the chosen input.
            World.Click(Button("$item_finewood", "Select"));
            World.Key(KeyCode.Escape);
            // The first press takes the one carried FineWood and the second falls back to the
            // chest, 5 to 4, while the carried Wood is never touched.
            World.Input("kiln");
            World.Input("kiln");
            AssertShows("kiln: fuel 0/10, queue [FineWood, FineWood] 2/10", "chest: FineWood 4", "inventory: Wood 2");
        }

        [Fact]
        public void PickerEditsReachTheConfigAndSteerAutomaticE()
        {
            World.Chest("chest", 3, ("Wood", 5), ("FineWood", 5), ("RoundLog", 5));
            World.Build("kiln", "kiln", 2);
            World.Aim("kiln");
            World.Key(KeyCode.F8);
            // Wood goes to the exclusions and RoundLog moves above FineWood, which gives the order
            // Wood,RoundLog,FineWood with Wood after the bar.
            World.Click(Button("$item_wood", "Never auto-add"));
            World.Click(Button("$item_roundlog", "Move up"));
            World.Key(KeyCode.Escape);
            // Edits are saved under a section named for the station, with a key carrying the
            // player number 12345.
            Assert.Contains("[Charcoal Kiln preferences]", File.ReadAllText(ConfigPath));
            Assert.Contains("Player 12345 = Wood,RoundLog,FineWood|Wood", File.ReadAllText(ConfigPath));

            // Wood heads the order but is excluded, so RoundLog, the next one, is inserted.
            World.Input("kiln");
            AssertShows("kiln: fuel 0/10, queue [RoundLog] 1/10");
        }

        [Fact]
        public void HeldEKeepsItsTypeAndStopsWithAMessageWhenItRunsOut()
        {
            World.Chest("chest", 3, ("Wood", 2), ("FineWood", 5));
            World.Build("kiln", "kiln", 2);
            // Only two Wood exist, so the held E inserts two and then reports once that Wood ran
            // out, and it does not switch to FineWood.
            World.Input("kiln", 4);
            AssertShows("kiln: fuel 0/10, queue [Wood, Wood] 2/10", "chest: FineWood 5");
            Assert.Single(Regex.Matches(Output, @"No \$item_wood available"));

            // Once E is released, a new press chooses again.
            World.Input("kiln");
            // The new press picks FineWood, the only type left, as the third entry.
            AssertShows("kiln: fuel 0/10, queue [Wood, Wood, FineWood] 3/10");
        }

        [Fact]
        public void SettingsTurnFuelAutomationOffAndBoundTheStorageRadius()
        {
            // This config text turns fuel automation off and limits storage to a radius of 5, and
            // the chests are then placed at 3 and 8.
            Start("[Automation]\nAutomatic fuel = false\n[Storage]\nStorage radius = 5\n");
            World.Build("fire", "campfire", 2);
            World.Build("smelter", "smelter", 2);
            World.Chest("near", 3, ("Wood", 5));
            World.Chest("far", 8, ("CopperOre", 5));
            World.Fuel("fire");
            // With automation off the game's own Interact runs, finds no carried Wood and shows
            // its out-of message.
            Assert.Contains("[Message] $msg_outof $item_wood", Output);
            World.Input("smelter");
            // The far chest lies beyond the radius, so no ore reaches the smelter and neither
            // chest loses an item.
            AssertShows("fire: fuel 0/10", "smelter: fuel 0/10, queue [] 0/10", "near: Wood 5", "far: CopperOre 5");
        }
    }
}
