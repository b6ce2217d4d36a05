using System;
using System.IO;
using System.Text.RegularExpressions;
using BoneLib;
using Host;
using UnityEngine;
using Xunit;

// The tests share the stand-ins' static state (Player, Time, Physics), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoClipMod.Tests
{
    /// <summary>A game started through the host, with its output captured and its own UserData folder.</summary>
    public sealed class Session : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter previous = Console.Out;

        public Session(string savedPreferences = null)
        {
            Folder = Directory.CreateTempSubdirectory("noclip-tests").FullName;
            if (savedPreferences != null) File.WriteAllText(PreferencesFile, savedPreferences);
            Console.SetOut(output);
            Restart();
        }

        public string Folder { get; }
        public Game Game { get; private set; }
        public string Log => output.ToString();
        public string PreferencesFile => Path.Combine(Folder, "MelonPreferences.cfg");
        public Vector3 Feet => Game.Feet.position;
        public int EnabledRigColliders => Array.FindAll(Game.RigColliders, c => c.enabled).Length;
        public bool ControllerRigEnabled => Player.ControllerRig.enabled;

        /// <summary>A new start of the game on the same UserData folder; its first frame builds the menu.</summary>
        public void Restart()
        {
            Game = new Game(Folder);
            Run("wait 0.1");
        }

        public void Run(params string[] commands)
        {
            foreach (string command in commands) Game.Execute(command);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Output(params string[] commands)
        {
            int start = output.GetStringBuilder().Length;
            Run(commands);
            return output.ToString().Substring(start);
        }

        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        /// <summary>NoClip and the Ground Detector together, by a double tap of left B.</summary>
        public void DoubleTap() => Run("press left-b", "wait 0.1", "press left-b", "wait 0.5");

        public void Dispose()
        {
            Console.SetOut(previous);
            Directory.Delete(Folder, true);
        }
    }
}
