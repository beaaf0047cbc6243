using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace MonsterSounds
{
    // One line from monsters.txt.
    //   enemy name | sound file | volume | step distance | min walk speed | pitch variation | max hearing distance
    //
    // The sound field may list several files, separated by commas; one is picked at random for each step:
    //
    //   Slow Walker | Walk 1.wav, Walk 2.wav, Walk 3.wav
    //
    // The sound field may also be a wildcard, which then matches every audio file (.wav, .ogg, .mp3, .aiff) found in sounds\ or the plugin folder:
    //
    //   Slow Walker | Walker *.wav
    internal sealed class MonsterRule
    {
        public string NameMatch = "";
        public string[] SoundFiles = Array.Empty<string>();
        public float Volume = 0.35f;
        public float StepDistance = 1.8f;
        public float MinWalkSpeed = 0.4f;
        public float PitchVariation = 0.2f;
        public float MaxHearingDistance = 25f;

        // Set at startup to a checkbox bound from [Monsters] in the plugin's config. Null
        // while a rule is loaded before its config entries exist; IsEnabled then reads as on, matching
        // ConfigEntry's own default.
        public ConfigEntry<bool> Enabled;

        /// <summary>
        /// A rule counts as on until its checkbox is bound, so rules matched before BindToggles
        /// still play.
        /// </summary>
        public bool IsEnabled => Enabled == null || Enabled.Value;

        // The rule's sound files, comma-separated, for log messages and config descriptions.
        public string SoundLabel => string.Join(", ", SoundFiles);
    }

    /// <summary>
    /// Rules in file order; the first whose name is found inside an enemy's name wins, so broader
    /// names should come after narrower ones.
    /// </summary>
    internal sealed class MonsterRuleSet
    {
        private readonly List<MonsterRule> _rules = new List<MonsterRule>();
        private static string Template
        {
            get
            {
                // Reads the example rules file embedded in the assembly; only used when no rules
                // file exists on disk.
                using (var s = typeof(MonsterRuleSet).Assembly.GetManifestResourceStream("monsters.txt"))
                using (var r = new StreamReader(s))
                    return r.ReadToEnd();
            }
        }

        public int Count => _rules.Count;
        public IEnumerable<MonsterRule> All => _rules;

        public static MonsterRuleSet LoadOrCreate(string path)
        {
            if (!File.Exists(path))
            {
                // The template is written only when the file is missing, so an edited file is
                // never overwritten.
                File.WriteAllText(path, Template);
                Plugin.Log.LogInfo($"Created example rules file at {path}");
            }

            var set = new MonsterRuleSet();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # are comments.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                // Fields past the sound field are optional; any missing one keeps the default set
                // on MonsterRule.
                var parts = line.Split('|');
                if (parts.Length < 2)
                {
                    Plugin.Log.LogWarning($"Skipping malformed rule (need at least name|soundfile(s)): {raw}");
                    continue;
                }

                var rule = new MonsterRule
                {
                    NameMatch = parts[0].Trim(),
                    SoundFiles = ParseSoundFiles(parts[1])
                };

                // An empty name would match every enemy, since IndexOf of "" is always 0, so such
                // rules are dropped here.
                if (rule.NameMatch.Length == 0 || rule.SoundFiles.Length == 0)
                {
                    Plugin.Log.LogWarning($"Skipping rule with empty name or no sound files: {raw}");
                    continue;
                }

                // Out-of-range numbers are clamped, not rejected: a volume of 3 becomes 1, a step
                // distance of 0 becomes 0.1.
                rule.Volume = ParseFloat(parts, 2, rule.Volume, 0f, 1f);
                rule.StepDistance = ParseFloat(parts, 3, rule.StepDistance, 0.1f, 20f);
                rule.MinWalkSpeed = ParseFloat(parts, 4, rule.MinWalkSpeed, 0f, 10f);
                rule.PitchVariation = ParseFloat(parts, 5, rule.PitchVariation, 0f, 0.9f);
                rule.MaxHearingDistance = ParseFloat(parts, 6, rule.MaxHearingDistance, 2f, 200f);

                set._rules.Add(rule);
            }
            return set;
        }

        /// <summary>
        /// Substring, case-insensitive: a rule named "walker" matches "Slow Walker" and "Walker
        /// Boss". Returns null when nothing matches.
        /// </summary>
        public MonsterRule Match(string enemyName)
        {
            foreach (var rule in _rules)
                if (enemyName.IndexOf(rule.NameMatch, StringComparison.OrdinalIgnoreCase) >= 0)
                    return rule;
            return null;
        }

        // Every file any rule can play, for preloading - wildcards already expanded by ParseSoundFiles.
        public IEnumerable<string> AllSoundFiles() =>
            _rules.SelectMany(r => r.SoundFiles).Distinct(StringComparer.OrdinalIgnoreCase);

        // A rule's sound field, split on commas and with any wildcards expanded (see FindFiles).
        private static string[] ParseSoundFiles(string field)
        {
            // Duplicates are removed at the end, so "a.wav, A.WAV" yields one file; a wildcard
            // with no matches contributes nothing and may leave the rule empty.
            var files = new List<string>();
            foreach (var raw in field.Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0)
                    continue;
                // Names without * or ? are taken as given; whether they exist is only checked when
                // they are loaded.
                if (name.IndexOfAny(new[] { '*', '?' }) < 0)
                {
                    files.Add(name);
                    continue;
                }

                var matches = Plugin.FindFiles(name);
                if (matches.Length == 0)
                    Plugin.Log.LogWarning($"No sound files match '{name}' (looked in {Plugin.SoundsDir} and {Plugin.PluginDir})");
                files.AddRange(matches);
            }
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static float ParseFloat(string[] parts, int index, float fallback, float min, float max)
        {
            if (parts.Length <= index)
                return fallback;
            // Invariant culture, so "0.5" parses the same on every system locale and "0,5" falls
            // back to the default.
            if (!float.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
    }

    // Runs after the game has set up an enemy with its name. Any monster whose name matches a rule gets a
    // WalkSoundEmitter attached, which plays the rule's sound as it moves.
    [HarmonyPatch(typeof(EnemyParent), "Setup")]
    internal static class EnemyParentSetupPatch
    {
        /// <summary>
        /// Triple-underscore parameters are Harmony's way of reading the private fields enemyName
        /// and Enemy of EnemyParent.
        /// </summary>
        static void Postfix(string ___enemyName, Enemy ___Enemy)
        {
            var name = ___enemyName ?? "";
            if (Plugin.Debug.Value)
                Plugin.Log.LogInfo($"Enemy setup: '{name}'");

            var rule = Plugin.Rules.Match(name);
            if (rule == null)
                return;

            if (___Enemy == null)
            {
                Plugin.Log.LogWarning($"'{name}' matched '{rule.NameMatch}' but its Enemy reference was null; no sound attached.");
                return;
            }

            var host = ___Enemy.gameObject;
            // Setup may run more than once for the same enemy; this keeps it to one emitter and
            // one set of sounds.
            if (host.GetComponent<WalkSoundEmitter>() != null)
                return;

            // A switched-off rule still gets its emitter, so turning the setting back on works
            // without a respawn.
            host.AddComponent<WalkSoundEmitter>().Init(___Enemy, name, rule);
            var off = rule.IsEnabled ? "" : " (switched off in config)";
            Plugin.Log.LogInfo($"Attached '{rule.SoundLabel}' to '{name}' (matched '{rule.NameMatch}'){off}.");
        }
    }

    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static SoundLibrary Sounds;
        internal static MonsterRuleSet Rules;
        internal static string PluginDir;
        internal static string SoundsDir;

        // Config entries live in the plugin's own config file.
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> HostOnly;
        internal static ConfigEntry<bool> Debug;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. If false, no custom sounds play and every monster keeps the game's own sounds. Each monster also has its own switch under [Monsters].");
            HostOnly = Config.Bind("General", "HostOnly", false,
                "If true, only the host (or singleplayer) hears the sounds. If false, every player who has the mod hears the monsters near them.");
            // Defaults to on, so a new install logs enemy names for writing rules.
            Debug = Config.Bind("General", "Debug", true,
                "Log every enemy's name at spawn and each sound played. Turn off once it's working.");

            PluginDir = Path.GetDirectoryName(Info.Location);
            SoundsDir = Path.Combine(PluginDir, "sounds");
            Directory.CreateDirectory(SoundsDir);

            // A rules file in the plugin folder is used if there is none in sounds\; a new one is
            // created in sounds\.
            var rulesPath = FindFile("monsters.txt") ?? Path.Combine(SoundsDir, "monsters.txt");
            Rules = MonsterRuleSet.LoadOrCreate(rulesPath);
            Log.LogInfo($"Rules loaded from {rulesPath}");

            // Must run after the rules are loaded and before patching, so every emitter sees a
            // bound checkbox.
            BindToggles();

            Sounds = new SoundLibrary();
            // Loading is asynchronous; steps taken before a clip finishes loading are silent, not
            // errors.
            Sounds.Preload(Rules.AllSoundFiles());

            // Patching comes last so no enemy can be matched before Rules and Sounds exist.
            new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} loaded with {Rules.Count} rule(s).");
        }

        // One checkbox per rule, under [Monsters].
        private void BindToggles()
        {
            foreach (var rule in Rules.All)
                rule.Enabled = Config.Bind("Monsters", ConfigKey(rule.NameMatch), true,
                    $"Play '{rule.SoundLabel}' from monsters matching '{rule.NameMatch}'. Set to false to leave them with the game's own sounds.");
        }

        // A config section/key can't contain "= \n \t \\ \" ' [ ]" at all, and the rest are awkward. Swap
        // those for _ - the setting no longer reads like the name it toggles, but its description still names it.
        private static string ConfigKey(string nameMatch)
        {
            // "Slow=Walker" becomes "Slow_Walker". Two names that differ only in these characters
            // share one key.
            var key = nameMatch.ToCharArray();
            for (var i = 0; i < key.Length; i++)
                if ("=\n\t\\\"'[]".IndexOf(key[i]) >= 0)
                    key[i] = '_';
            return new string(key);
        }

        // First existing copy: sounds\ first, then plugins\ itself.
        internal static string FindFile(string name)
        {
            // Order matters: a file in sounds\ wins over one of the same name in the plugin
            // folder.
            foreach (var dir in new[] { SoundsDir, PluginDir })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        // Every audio file, in either directory, whose name matches a wildcard pattern (*, ?). Distinct and
        // case-insensitively sorted. Non-audio files are left out.
        internal static string[] FindFiles(string pattern)
        {
            var found = new List<string>();
            foreach (var dir in new[] { SoundsDir, PluginDir })
            {
                if (!Directory.Exists(dir))
                    continue;
                foreach (var path in Directory.GetFiles(dir, pattern))
                {
                    var name = Path.GetFileName(path);
                    // Names only, without directory, so a file in both folders counts once and is
                    // later resolved by FindFile to the sounds\ copy.
                    if (SoundLibrary.IsAudioFile(name) && !found.Contains(name, StringComparer.OrdinalIgnoreCase))
                        found.Add(name);
                }
            }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found.ToArray();
        }
    }

    // Loads audio files from the mod's sounds folder and keeps them as AudioClips, shared by every emitter.
    // Coroutines run on the plugin's own component.
    internal sealed class SoundLibrary
    {
        private readonly Dictionary<string, AudioClip> _clips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        public void Preload(IEnumerable<string> files)
        {
            foreach (var file in files)
                Plugin.Instance.StartCoroutine(Load(file));
        }

        public bool TryGetClip(string file, out AudioClip clip) => _clips.TryGetValue(file, out clip);

        private IEnumerator Load(string file)
        {
            var path = Plugin.FindFile(file);
            if (path == null)
            {
                Plugin.Log.LogWarning($"Sound file not found: '{file}' (looked in {Plugin.SoundsDir} and {Plugin.PluginDir})");
                yield break;
            }

            using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, GetAudioType(file)))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning($"Failed to load '{file}': {request.error}");
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(request);
                // Clips are keyed by the name written in the rules, the same string emitters look
                // up.
                clip.name = file;
                _clips[file] = clip;
                Plugin.Log.LogInfo($"Loaded sound '{file}'.");
            }
        }

        public static bool IsAudioFile(string file) => GetAudioType(file) != AudioType.UNKNOWN;

        private static AudioType GetAudioType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                case ".aiff":
                case ".aif": return AudioType.AIFF;
                default: return AudioType.UNKNOWN;
            }
        }
    }

    // Attached at runtime by EnemyParentSetupPatch once an enemy has been named and matched by the ruleset.
    // Positional audio is built by attaching an AudioSource at the host rather than wiring up the game's own.
    internal sealed class WalkSoundEmitter : MonoBehaviour
    {
        private const float TeleportStep = 1.5f;
        private MonsterRule _rule;
        private string _name = "";
        private Transform _follow;
        private AudioSource _source;
        private Vector3 _lastPos;
        private float _distance;
        private int _playCount;
        private int _lastClipIndex = -1;
        private bool _ready;
        /// <summary>
        /// Null if Enemy has no such field; Init then falls back to the enemy's own transform.
        /// </summary>
        private static readonly FieldInfo CenterField = AccessTools.Field(typeof(Enemy), "CenterTransform");
        private readonly List<int> _candidates = new List<int>();

        public void Init(Enemy enemy, string name, MonsterRule rule)
        {
            _name = name;
            _rule = rule;

            var center = CenterField?.GetValue(enemy) as Transform;
            _follow = center != null ? center : enemy.transform;

            // The AudioSource sits on a child of the tracked transform so it moves with the
            // monster and is removed in OnDestroy.
            var holder = new GameObject("MonsterSounds_Audio");
            holder.transform.SetParent(_follow, false);
            holder.transform.localPosition = Vector3.zero;

            _source = holder.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            // Fully 3D; no Doppler, so fast movement doesn't bend the pitch on top of
            // PitchVariation.
            _source.spatialBlend = 1f;
            _source.dopplerLevel = 0f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            // Full volume within 1.5 units, fading linearly to silence at MaxHearingDistance; a
            // rule's range should stay above this.
            _source.minDistance = 1.5f;
            _source.maxDistance = _rule.MaxHearingDistance;

            _lastPos = _follow.position;
            _ready = true;
            if (Plugin.Debug.Value)
                Plugin.Log.LogInfo($"WalkSoundEmitter ready for '{_name}' -> '{_rule.SoundLabel}', tracking '{_follow.name}'.");
        }

        private void Update()
        {
            if (!_ready)
                return;
            // Checked every frame, so a change to HostOnly or host status takes effect at once.
            if (Plugin.HostOnly.Value && !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            if (_follow == null)
                return;

            if (!Plugin.Enabled.Value || !_rule.IsEnabled)
            {
                if (_source.isPlaying)
                    _source.Stop();
                return;
            }

            var pos = _follow.position;
            var delta = pos - _lastPos;
            _lastPos = pos;

            // Horizontal only - a monster drifting or settling vertically isn't "walking" any more than a
            // small correction is. Big jumps are treated as a teleport.
            var horizontal = new Vector2(delta.x, delta.z).magnitude;
            // More than 1.5 units in one frame counts as a teleport: the partial step is discarded
            // and no sound plays.
            if (horizontal > TeleportStep)
            {
                _distance = 0f;
                return;
            }

            // The floor on deltaTime avoids dividing by zero on a zero-length frame.
            var speed = horizontal / Mathf.Max(Time.deltaTime, 0.0001f);
            // Slow movement neither plays nor accumulates, so creeping never builds up to a step.
            if (speed < _rule.MinWalkSpeed)
                return;

            _distance += horizontal;
            // A loop, since one frame can cover more than one step; e.g. 4.0 units at 1.8 per step
            // plays twice and carries 0.4. The second call is usually dropped because the first is
            // still playing.
            while (_distance >= _rule.StepDistance)
            {
                _distance -= _rule.StepDistance;
                PlayStep();
            }
        }

        private void PlayStep()
        {
            // Only one clip at a time per monster, on top of the distance gating: a step that arrives while
            // the previous clip is still playing is dropped. Monsters that stop and start would otherwise
            // stack them up in their ear, slower than a clip can play out.
            if (_source.isPlaying)
                return;

            // A rule can carry several clips; vary it per step and skip the one played last, on top
            // of the pitch change, or back-to-back repeats sound like the same footfall at a new speed.
            if (!TryPickClip(out var clip, out var file))
                return;

            var variation = _rule.PitchVariation;
            // With variation 0.2, pitch lands in 0.8 to 1.2.
            _source.pitch = 1f + UnityEngine.Random.Range(-variation, variation);
            _source.PlayOneShot(clip, _rule.Volume);
            // Only the first five steps per monster are logged, to keep the log readable.
            if (Plugin.Debug.Value && _playCount < 5)
            {
                _playCount++;
                Plugin.Log.LogInfo($"played '{file}' ({_name})");
            }
        }

        // A random clip, steering clear of the last one played - unless it's the only clip that's loaded.
        private bool TryPickClip(out AudioClip clip, out string file)
        {
            var files = _rule.SoundFiles;
            // A single file plays every step, repeats allowed; false until it is loaded.
            if (files.Length == 1)
            {
                file = files[0];
                return Plugin.Sounds.TryGetClip(file, out clip);
            }

            _candidates.Clear();
            for (var i = 0; i < files.Length; i++)
                if (i != _lastClipIndex && Plugin.Sounds.TryGetClip(files[i], out _))
                    _candidates.Add(i);

            int index;
            if (_candidates.Count > 0)
                index = _candidates[UnityEngine.Random.Range(0, _candidates.Count)];
            else if (_lastClipIndex >= 0 && Plugin.Sounds.TryGetClip(files[_lastClipIndex], out _))
                index = _lastClipIndex;
            else
            {
                clip = null;
                file = "";
                return false;
            }

            _lastClipIndex = index;
            file = files[index];
            return Plugin.Sounds.TryGetClip(file, out clip);
        }

        private void OnDestroy()
        {
            if (_source != null)
                Destroy(_source.gameObject);
        }
    }
}
