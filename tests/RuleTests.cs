/*
 * The rules and error paths that the jobs rest on: which storage is used and in what order, how
 * preferences are read, and what blocks an insertion.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimMods.Common.InputSelection;
using Xunit;

namespace SupplyFromStorage.Tests
{
    public sealed class RuleTests : PluginTest
    {
        [Fact]
        public void CarriedFuelAndInputAreUsedBeforeStorage()
        {
            World.Give("Wood", 1);
            World.Give("Barley", 1);
            World.Chest("chest", 3, ("Wood", 5), ("Barley", 5));
            World.Build("fire", "campfire", 2);
            World.Build("mill", "windmill", 2);
            World.Fuel("fire");
            World.Input("mill");
            // Carried Wood and Barley go in first, which leaves the inventory line empty and the
            // chest full.
            AssertShows("fire: fuel 1/10", "mill: fuel 0/10, queue [Barley] 1/10", "chest: Wood 5, Barley 5", "inventory: ");
        }

        [Fact]
        public void StorageThePlayerCouldNotOpenIsSkipped()
        {
            // These four chests each fail one check: one is private with another creator, one is
            // owned by another peer, one is in use and one is destroyed.
            World.Chest("private", 1, ("Wood", 5)).m_private = true;
            World.Chest("remote", 1.5f, ("Wood", 5)).m_nview.m_owner = false;
            World.Chest("busy", 2, ("Wood", 5)).m_inUse = true;
            UnityEngine.Object.Destroy(World.Chest("destroyed", 2.5f, ("Wood", 5)).gameObject);
            World.Chest("open", 6, ("Wood", 5));
            World.Build("fire", "campfire", 2);
            World.Fuel("fire");
            // Only the open chest at 6, the farthest of all, gives up Wood.
            AssertShows("fire: fuel 1/10", "private: Wood 5", "remote: Wood 5", "busy: Wood 5", "destroyed: Wood 5", "open: Wood 4");
        }

        [Fact]
        public void TheNearestChestIsUsedFirst()
        {
            // Creation order does not decide which chest is used, since near is made second and
            // still supplies the Wood.
            World.Chest("far", 6, ("Wood", 5));
            World.Chest("near", 3, ("Wood", 5));
            World.Build("fire", "campfire", 2);
            World.Fuel("fire");
            AssertShows("far: Wood 5", "near: Wood 4");
        }

        /// <summary>
        /// Each value breaks the form order|exclusions, with no bar, two bars, an empty id or a
        /// repeated id.
        /// </summary>
        [Theory]
        [InlineData("Wood,FineWood")]
        [InlineData("Wood|FineWood|RoundLog")]
        [InlineData("Wood,,FineWood|")]
        [InlineData("|RoundLog,RoundLog")]
        public void PreferencesRejectMalformedValues(string value)
        {
            Assert.Throws<FormatException>(() => InputPreferences.Parse(value));
        }

        [Fact]
        public void PreferencesKeepUnknownIdsThroughEdits()
        {
            InputPreferences preferences = InputPreferences.Parse("Wood,Mystery|Other");
            // Unknown ids such as Mystery and Other survive a parse and serialize round trip.
            Assert.Equal("Wood,Mystery|Other", preferences.Serialize());
            // Wood is listed, so it leads, and the unlisted FineWood and RoundLog follow in the
            // order shown, not in the order given.
            Assert.Equal(["Wood", "FineWood", "RoundLog"], preferences.Order(["RoundLog", "FineWood", "Wood"]));
            string[] kiln = ["Wood", "FineWood", "RoundLog"];
            // MoveUp puts RoundLog above FineWood in the kiln's order but keeps Mystery in its
            // place, and ToggleExclusion appends Wood after Other.
            Assert.Equal("Wood,Mystery,RoundLog,FineWood|Other,Wood", preferences.MoveUp("RoundLog", kiln).ToggleExclusion("Wood").Serialize());
        }

        [Fact]
        public void InvalidPreferencesBlockInsertionWithAMessage()
        {
            // This value has an empty id, one of the forms Parse rejects, so the kiln takes
            // nothing and the chest keeps 5.
            Start("[Charcoal Kiln preferences]\nPlayer 12345 = Wood,,FineWood|\n");
            World.Chest("chest", 3, ("Wood", 5));
            World.Build("kiln", "kiln", 2);
            World.Input("kiln");
            Assert.Contains("[Message] Station preferences are invalid or unavailable", Output);
            AssertShows("kiln: fuel 0/10, queue [] 0/10", "chest: Wood 5");
        }

        [Fact]
        public void OnlyExcludedCandidatesGiveTheNeverAutoAddMessage()
        {
            // An empty order with Wood excluded leaves the only candidate barred, so nothing moves
            // and the Never auto-add message appears.
            Start("[Charcoal Kiln preferences]\nPlayer 12345 = |Wood\n");
            World.Chest("chest", 3, ("Wood", 5));
            World.Build("kiln", "kiln", 2);
            World.Input("kiln");
            Assert.Contains("[Message] Items set to Never auto-add (F8)", Output);
            AssertShows("kiln: fuel 0/10, queue [] 0/10", "chest: Wood 5");
        }

        [Fact]
        public void WithSelectionOffThePreviewShowsKilnCountsAloneAndNoOtherStation()
        {
            Start("[Input selection]\nEnabled = false\n[Input selection preview]\nEnabled = true\n");
            World.Chest("chest", 3, ("Wood", 5), ("CopperOre", 5));
            World.Build("kiln", "kiln", 2);
            World.Build("smelter", "smelter", 2);
            World.Aim("kiln");
            World.Key(KeyCode.F8);
            // With selection off and the preview on, the kiln picker still lists counts but draws
            // no buttons.
            Assert.Contains("$item_wood: 0 / 5", GUILayout.drawn);
            Assert.DoesNotContain(GUILayout.drawn, line => line.StartsWith('['));

            World.Key(KeyCode.Escape);
            World.Aim("smelter");
            World.Key(KeyCode.F8);
            // Only the kiln gets a preview here, so aiming at the smelter draws nothing at all.
            Assert.Empty(GUILayout.drawn);
        }
    }
}
