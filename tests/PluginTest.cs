using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterSounds.Tests
{
    // Joins the plug-in as the example does. Its folder is where MonsterSounds.dll was built to; each test
    // writes its own rules, sounds and .cfg there, cleared before it starts, and reads the console.
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly List<GameObject> _objects = new List<GameObject>();

        protected PluginTest()
        {
            File.Delete(Path.Combine(PluginFolder, "monsters.txt"));
            File.Delete(Path.Combine(PluginFolder, MyPluginInfo.PLUGIN_GUID + ".cfg"));
            if (Directory.Exists(Path.Combine(PluginFolder, "sounds")))
                Directory.Delete(Path.Combine(PluginFolder, "sounds"), true);
            SemiFunc.IsClientOfAnotherHost = false;
            Console.SetOut(_output);
        }

        protected string Output => _output.ToString();

        // The clip of each step played so far, in order.
        protected List<string> Played => Output.Split('\n').Where(l => l.StartsWith("[audio"))
            .Select(l => l.Split('\'')[1]).ToList();

        protected static void Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

        protected static void Write(string path, byte[] data)
        {
            path = Path.Combine(PluginFolder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        // A silent 8 kHz, 8-bit mono WAV of the given length.
        protected static void WriteWav(string path, float seconds)
        {
            var samples = (int)(8000 * seconds);
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav, Encoding.ASCII);
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write("data".ToCharArray()); w.Write(samples); w.Write(new byte[samples]);
            Write(path, wav.ToArray());
        }

        protected void StartPlugin()
        {
            var host = new GameObject("BepInEx_Manager");
            _objects.Add(host);
            host.AddComponent<Plugin>();
        }

        protected GameObject Spawn(string name, bool withEnemy = true)
        {
            var enemy = new GameObject(name);
            _objects.Add(enemy);
            var parent = enemy.AddComponent<EnemyParent>();
            parent.Spawn(name, withEnemy ? enemy.AddComponent<Enemy>() : null);
            parent.Setup();
            return enemy;
        }

        // Starts the plug-in on one rule whose clips are silent WAVs of the given length, and spawns "Walker".
        protected GameObject StartWalker(string rule, float clipSeconds, params string[] clips)
        {
            foreach (var clip in clips)
                WriteWav("sounds/" + clip, clipSeconds);
            Write("sounds/monsters.txt", rule);
            StartPlugin();
            return Spawn("Walker");
        }

        // Frames of 0.1 s, the enemy moving by the given step along x in each.
        protected static void Walk(GameObject enemy, float perFrame, int frames)
        {
            for (var i = 0; i < frames; i++)
            {
                enemy.transform.position += new Vector3(perFrame, 0f, 0f);
                MonoBehaviour.RunFrame(0.1f);
            }
        }

        public void Dispose()
        {
            foreach (var o in _objects)
                UnityEngine.Object.Destroy(o);
            new Harmony(MyPluginInfo.PLUGIN_GUID).UnpatchAll(MyPluginInfo.PLUGIN_GUID);
            Console.SetOut(_console);
        }
    }
}
