using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using SideLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunesRedone.Tests
{
    /// <summary>
    /// Starts the stand-in game and both plug-ins once per test run, the way the host does: the
    /// chainloader finds them in the mod's assembly, then SideLoader loads its packs.
    /// Everything written to standard output is kept, so tests can read the mod's log.
    /// </summary>
    public sealed class PluginFixture
    {
        static readonly StringBuilder Captured = new StringBuilder();
        public readonly List<BaseUnityPlugin> Plugins;
        public readonly Character Player;

        public PluginFixture()
        {
            Console.SetOut(new Tee(Console.Out));
            GameWorld.Start("MainMenu");
            Plugins = Chainloader.Start(typeof(RunicBarrier.RunicBarrierPlugin).Assembly);
            SL.LoadPacks();
            GameWorld.LoadScene("TestScene");
            Player = GameWorld.SpawnCharacter("Player", Vector3.zero, true, false);
            FrameLoop.Tick();
            StartLog = Log();
        }

        /// <summary>The log of the start alone.</summary>
        public static string StartLog { get; private set; }

        /// <summary>The log so far; pass a mark from <see cref="Mark"/> to read only what came after it.</summary>
        public static string Log(int from = 0) { lock (Captured) return Captured.ToString(from, Captured.Length - from); }
        public static int Mark() { lock (Captured) return Captured.Length; }

        sealed class Tee : TextWriter
        {
            readonly TextWriter _out;
            public Tee(TextWriter o) { _out = o; }
            public override Encoding Encoding { get { return _out.Encoding; } }
            public override void Write(char value) { lock (Captured) Captured.Append(value); }
            public override void Write(string value) { lock (Captured) Captured.Append(value); }
            public override void WriteLine(string value) { lock (Captured) Captured.Append(value).Append('\n'); }
        }
    }

    [CollectionDefinition("Plugins")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }
}
