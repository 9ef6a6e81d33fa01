/*
 * Each test starts the plug-in in a world of its own, built by the example's World, with the config
 * in a temporary working folder and the console captured, and destroys the plug-in after. Tests run
 * one at a time: the plug-in keeps static state and Harmony patches are global.
 */
using System;
using System.IO;
using System.Linq;
using SupplyFromStorage.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupplyFromStorage.Tests
{
    public abstract class PluginTest : IDisposable
    {
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly string _folder = Directory.CreateTempSubdirectory("supplyfromstorage").FullName;
        private World? _world;

        protected World World => _world ??= Start();

        protected string ConfigPath => Path.Combine(_folder, "BepInEx", "config", SupplyFromStoragePlugin.PluginGuid + ".cfg");

        /// <summary>What the run printed: log lines and the player's messages.</summary>
        protected string Output => _output.ToString();

        /// <summary>Starts the plug-in, with this config file text when one is given.</summary>
        protected World Start(string? config = null)
        {
            Directory.SetCurrentDirectory(_folder);
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, config);
            }
            Console.SetOut(_output);
            return _world = new World();
        }

        /// <summary>Asserts the lines of the example's "show" that describe these stations, chests or the inventory.</summary>
        protected void AssertShows(params string[] lines)
        {
            var shown = World.Describe().ToList();
            foreach (string line in lines) Assert.Contains(line, shown);
        }

        /// <summary>The number of the first button with this label drawn after the picker's line for that item.</summary>
        protected static int Button(string item, string label)
        {
            string line = GUILayout.drawn.SkipWhile(text => !text.StartsWith(item)).First(text => text.StartsWith('[') && text.Contains(label));
            return int.Parse(line[1..line.IndexOf(']')]);
        }

        public void Dispose()
        {
            _world?.Dispose();
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }
    }
}
