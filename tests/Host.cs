/*
 * Shared test host. Its static constructor writes a settings file with DebugLog on into a fresh
 * temporary folder, makes that folder the working directory, loads the plug-in through the
 * chainloader while capturing its console output, and hooks every state machine's entries. Spawn
 * then replaces the boss, and the other helpers reach its AI, skills, machines and heading, step
 * the engine loop, change settings for a using block and capture console output. Everything is
 * static, so all tests share one plug-in and one boss at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ElvoNia;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

// The plug-in is loaded once per process and its state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvoNia.Tests
{
    /// <summary>The host's part for the tests: the plug-in loaded from a settings file, a boss, and the engine loop.</summary>
    internal static class Host
    {
        public static readonly BaseUnityPlugin Plugin;
        public static readonly string LoadLog;
        /// <summary>The states that the current boss's machines entered: (time, machine, state).</summary>
        public static readonly List<(float time, string machine, string state)> Entries = new List<(float, string, string)>();
        private static readonly List<GameObject> Spawned = new List<GameObject>();
        private static CharacterBody _boss;

        static Host()
        {
            // The GUID in the folder name gives each process a settings file of its own.
            string folder = Path.Combine(Path.GetTempPath(), "elvonia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "com.obbenor.elvonia.cfg"),
                "# written by the tests\n[General]\nDebugLog = true\n");
            Directory.SetCurrentDirectory(folder);
            BaseUnityPlugin plugin = null;
            // [0] takes the first plug-in the loader returns from the plug-in's assembly.
            LoadLog = Capture(() => plugin = Chainloader.LoadPlugins(typeof(ElvoNiaPlugin).Assembly)[0]);
            Plugin = plugin;
            // The check admits only the current boss's body, so entries of machines on other
            // objects, such as the master or the target, are not recorded.
            EntityStateMachine.stateEntered = machine =>
            {
                if (machine.GetComponent<CharacterBody>() == _boss)
                    Entries.Add((Time.time, machine.customName, machine.state.GetType().Name));
            };
        }

        /// <summary>Destroys the last boss and spawns a new one at the origin, its target at targetPosition.</summary>
        public static CharacterBody Spawn(Vector3 targetPosition, bool hurt = false)
        {
            // Destroying the last boss, its master and its target takes their components off the
            // live list, so their FixedUpdate stops.
            foreach (var go in Spawned) UnityEngine.Object.Destroy(go);
            Spawned.Clear();
            Entries.Clear();
            _boss = BrotherSpawner.Spawn(targetPosition, hurt);
            Spawned.Add(_boss.gameObject);
            Spawned.Add(_boss.master.gameObject);
            Spawned.Add(Target(_boss));
            return _boss;
        }

        public static BaseAI Ai(CharacterBody boss) { return boss.master.GetComponent<BaseAI>(); }

        /// <summary>
        /// currentEnemy is a reference, so this throws when the AI has no enemy. Call it before a
        /// test clears the enemy.
        /// </summary>
        public static GameObject Target(CharacterBody boss) { return Ai(boss).currentEnemy.gameObject; }

        public static SkillLocator Skills(CharacterBody boss) { return boss.GetComponent<SkillLocator>(); }

        public static EntityStateMachine Weapon(CharacterBody boss) { return Skills(boss).primary.stateMachine; }

        public static EntityStateMachine BodyMachine(CharacterBody boss) { return Skills(boss).utility.stateMachine; }

        public static Vector3 Forward(CharacterBody boss) { return boss.GetComponent<CharacterDirection>().forward; }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        /// <summary>
        /// Seconds round to whole 0.02 s frames: 0.56 gives 28 and 0.06 gives 3.
        /// </summary>
        public static void Run(float seconds) { Frames((int)Math.Round(seconds / Time.fixedDeltaTime)); }

        public static int Count(string state) { return Entries.FindAll(e => e.state == state).Count; }

        /// <summary>Sets a bound setting of the plug-in until the result is disposed.</summary>
        public static IDisposable Set<T>(string section, string key, T value)
        {
            // Binding a key that is already bound returns the entry the plug-in reads (LoaderTests
            // gets 0.6 for FreezeDelay despite a default of 0). The value passed as default
            // therefore does not override it, and setting Value changes the plug-in's setting.
            var entry = Plugin.Config.Bind(section, key, value, "");
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        public static string Capture(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // Console output is restored even when the action throws.
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        public static void AssertDirection(float x, float z, Vector3 actual)
        {
            // Three decimals and a zero height, so the direction must be horizontal and of unit
            // length.
            Assert.Equal(x, actual.x, 3);
            Assert.Equal(0f, actual.y, 3);
            Assert.Equal(z, actual.z, 3);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }
    }
}
