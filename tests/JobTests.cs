/*
 * Checks the plugin end to end through PluginTest helpers. Each test writes files into the plugin
 * folder, starts the plugin, and then spawns enemies or walks them frame by frame. It then checks
 * the console Output, the Played record, the rules, the loaded sounds and the saved config. The
 * tests cover finding or creating the rules file, parsing and wildcard expansion, clip loading,
 * attaching emitters on spawn, step timing, and the on, off and host-only switches.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MonsterSounds.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void NewInstallCreatesTheRulesFileFromTheTemplateAndLoadsIt()
        {
            // No rules file is written beforehand, so the plugin is expected to create one under
            // sounds from its template, load it with zero rules and warn about nothing.
            StartPlugin();

            var created = Path.Combine(PluginFolder, "sounds", "monsters.txt");
            Assert.True(File.Exists(created));
            Assert.Contains($"Rules loaded from {created}", Output);
            Assert.Contains("loaded with 0 rule(s).", Output);
            Assert.DoesNotContain("[Warning", Output);
        }

        [Fact]
        public void RulesInThePluginFolderAreUsedAndEachGetsASwitch()
        {
            // A rules file in the plugin folder itself is expected to win over sounds, so no
            // template is created. The rule named Slow=Walker becomes the config key Slow_Walker,
            // because an equals sign in a key would split the line when the config is read back.
            Write("monsters.txt", "Slow=Walker | a.wav\nSpider | b.wav\n");
            StartPlugin();

            Assert.Contains($"Rules loaded from {Path.Combine(PluginFolder, "monsters.txt")}", Output);
            Assert.False(File.Exists(Path.Combine(PluginFolder, "sounds", "monsters.txt")));
            var config = File.ReadAllText(Path.Combine(PluginFolder, "MonsterSounds.cfg"));
            Assert.Contains("[Monsters]", config);
            Assert.Contains("Slow_Walker = True", config);
            Assert.Contains("Spider = True", config);
        }
    }

    public class RulesFileTests : PluginTest
    {
        [Fact]
        public void FieldsAreParsedClampedOrDefaultedAndBadLinesSkipped()
        {
            // The comment line and the blank line are passed over silently. The line without a
            // sound field, the one with an empty name and the one whose sound list holds only
            // blanks are the three expected to be reported as skipped.
            Write("sounds/monsters.txt", string.Join("\n",
                "# comment | x.wav", "", "Slow Walker | a.wav | 3 | 0 | 0,5 | 0.1 | 1000", "no sound field",
                " | b.wav", "Empty | , ", "walker | b.wav, B.WAV , c.wav"));
            StartPlugin();

            var rules = Plugin.Rules.All.ToList();
            Assert.Equal(new[] { "Slow Walker", "walker" }, rules.Select(r => r.NameMatch));
            // Out-of-range values are pulled into range and unreadable ones fall back to defaults:
            // volume 3 becomes 1, step distance 0 becomes 0.1, '0,5' keeps the default 0.4, and
            // hearing distance 1000 becomes 200.
            var slow = rules[0];
            Assert.Equal(new[] { 1f, 0.1f, 0.4f, 0.1f, 200f },
                new[] { slow.Volume, slow.StepDistance, slow.MinWalkSpeed, slow.PitchVariation, slow.MaxHearingDistance });
            var walker = rules[1];
            // Sound names are trimmed and compared without case, so B.WAV is dropped as a repeat
            // of b.wav.
            Assert.Equal(new[] { "b.wav", "c.wav" }, walker.SoundFiles);
            Assert.Equal(new[] { 0.35f, 1.8f, 0.4f, 0.2f, 25f },
                new[] { walker.Volume, walker.StepDistance, walker.MinWalkSpeed, walker.PitchVariation, walker.MaxHearingDistance });
            Assert.Equal(3, Output.Split('\n').Count(l => l.Contains("Skipping")));
        }

        [Fact]
        public void WildcardsExpandToAudioFilesOfBothFoldersOnce()
        {
            // Step * should find Step 2.wav in both folders but list it once, add Step 1.ogg, pass
            // over the non-audio Step notes.txt, and return the names sorted.
            WriteWav("sounds/Step 2.wav", 0.1f);
            WriteWav("Step 2.wav", 0.1f);
            WriteWav("Step 1.ogg", 0.1f);
            Write("sounds/Step notes.txt", "");
            Write("sounds/monsters.txt", "Walker | Step *\nGhost | Float *.wav");
            StartPlugin();

            Assert.Equal(new[] { "Step 1.ogg", "Step 2.wav" }, Plugin.Rules.Match("Walker").SoundFiles);
            Assert.Contains("No sound files match 'Float *.wav'", Output);
            // A rule whose only pattern matches nothing is reported and dropped, which leaves one
            // rule.
            Assert.Equal(1, Plugin.Rules.Count);
        }

        [Fact]
        public void MatchIsCaseInsensitiveSubstringAndTheFirstRuleWins()
        {
            Write("sounds/monsters.txt", "Slow Walker | a.wav\nwalker | b.wav");
            StartPlugin();

            // Matching is by substring regardless of case, in file order: Big SLOW WALKER contains
            // both names but takes the first rule, while Walker Boss contains only walker.
            Assert.Equal("Slow Walker", Plugin.Rules.Match("Big SLOW WALKER").NameMatch);
            Assert.Equal("walker", Plugin.Rules.Match("Walker Boss").NameMatch);
            Assert.Null(Plugin.Rules.Match("Spider"));
        }
    }

    public class SoundLoadingTests : PluginTest
    {
        [Fact]
        public void WavInSoundsIsLoadedUnderTheRuleNameAndBadFilesLeaveNoClip()
        {
            WriteWav("sounds/Walk 1.wav", 0.5f);
            Write("sounds/Fake.wav", "not audio");
            Write("sounds/monsters.txt", "Walker | Walk 1.wav, Fake.wav, Missing.wav");
            StartPlugin();

            // Clips are looked up by file name, and the length comes from the WAV data. A
            // non-audio file and a missing file each log a message and leave no clip.
            Assert.True(Plugin.Sounds.TryGetClip("Walk 1.wav", out var clip));
            Assert.Equal("Walk 1.wav", clip.name);
            Assert.Equal(0.5f, clip.length, 3);
            Assert.False(Plugin.Sounds.TryGetClip("Fake.wav", out _));
            Assert.False(Plugin.Sounds.TryGetClip("Missing.wav", out _));
            Assert.Contains("Failed to load 'Fake.wav'", Output);
            Assert.Contains("Sound file not found: 'Missing.wav'", Output);
        }
    }

    public class SpawnTests : PluginTest
    {
        [Fact]
        public void OnlyAMatchingEnemyWithAnEnemyReferenceGetsOneEmitter()
        {
            Write("sounds/monsters.txt", "Walker | a.wav");
            StartPlugin();

            var walker = Spawn("Slow Walker");
            // Running Setup a second time must not attach a second emitter, which is why exactly
            // one attach message is expected.
            walker.GetComponent<EnemyParent>().Setup();
            var spider = Spawn("Spider");
            // Here the enemy reference is left empty, which is expected to be reported and skipped
            // even though the name matches.
            var broken = Spawn("Broken Walker", withEnemy: false);

            Assert.NotNull(walker.GetComponent<WalkSoundEmitter>());
            Assert.Single(Output.Split('\n'), l => l.Contains("Attached 'a.wav' to 'Slow Walker'"));
            Assert.Null(spider.GetComponent<WalkSoundEmitter>());
            Assert.Null(broken.GetComponent<WalkSoundEmitter>());
            Assert.Contains("'Broken Walker' matched 'Walker' but its Enemy reference was null", Output);
        }
    }

    public class FootstepTests : PluginTest
    {
        [Fact]
        public void WalkingPlaysAStepEachStepDistanceAndCarriesTheRest()
        {
            // The rule sets volume 0.5, step distance 1, minimum speed 0.4 and pitch variation
            // 0.2, and a.wav is made 0.05 seconds long.
            var walker = StartWalker("Walker | a.wav | 0.5 | 1 | 0.4 | 0.2", 0.05f, "a.wav");

            // Four moves of 0.3 cover 1.2, which is one step with 0.2 carried over. Three more
            // bring that to 1.1, so exactly one more step plays.
            Walk(walker, 0.3f, 4);
            Assert.Single(Played);
            Walk(walker, 0.3f, 3);
            Assert.Equal(2, Played.Count);

            var line = Output.Split('\n').First(l => l.StartsWith("[audio"));
            Assert.Contains("volume 0.50", line);
            // The pitch is the last word of the audio line and must lie within 1 plus or minus
            // 0.2.
            var pitch = float.Parse(line.Substring(line.LastIndexOf(' ')), CultureInfo.InvariantCulture);
            Assert.InRange(pitch, 0.8f, 1.2f);
        }

        [Fact]
        public void CreepingAndTeleportsPlayNothing()
        {
            var walker = StartWalker("Walker | a.wav | 0.5 | 1 | 0.5", 0.05f, "a.wav");

            // Thirty moves of 0.04 add up to 1.2 but stay below the minimum speed. The 1.6 move
            // counts as a teleport and clears the 0.9 walked before it, so neither 0.9 reaches a
            // step.
            Walk(walker, 0.04f, 30);
            Walk(walker, 0.9f, 1);
            Walk(walker, 1.6f, 1);
            Walk(walker, 0.9f, 1);
            Assert.Empty(Played);
        }

        [Fact]
        public void StepsWhileAClipPlaysAreDroppedAndNoClipPlaysTwiceInARow()
        {
            WriteWav("sounds/long.wav", 0.25f);
            var walker = StartWalker("Walker | long.wav, a.wav, b.wav | 0.5 | 1", 0.05f, "a.wav", "b.wav");

            // long.wav lasts 0.25 seconds and the other clips 0.05. The 80 to 160 range leaves
            // room for steps dropped while a clip still plays.
            Walk(walker, 1f, 200);
            Assert.InRange(Played.Count, 80, 160);
            for (var i = 1; i < Played.Count; i++)
                Assert.NotEqual(Played[i - 1], Played[i]);
        }
    }

    public class SwitchTests : PluginTest
    {
        [Fact]
        public void SwitchingOffStopsTheClipAndSwitchingOnPlaysAgain()
        {
            var walker = StartWalker("Walker | a.wav | 0.5 | 1", 10f, "a.wav");
            // The global switch and the rule's own switch are each tried with the same walk.
            var switches = new[] { Plugin.Enabled, Plugin.Rules.All.Single().Enabled };

            // Two moves of 0.5 make one step, which starts the ten-second clip.
            Walk(walker, 0.5f, 2);
            foreach (var toggle in switches)
            {
                // The ten-second clip is playing: only a switch that stopped it lets the next step play.
                var before = Played.Count;
                toggle.Value = false;
                Walk(walker, 0.5f, 4);
                Assert.Equal(before, Played.Count);
                // The first frame back covers all the ground walked while off, so it counts as a teleport.
                toggle.Value = true;
                Walk(walker, 0.5f, 3);
                Assert.Equal(before + 1, Played.Count);
            }
        }

        [Fact]
        public void HostOnlyFromTheConfigSilencesAClient()
        {
            // HostOnly is read from a config written before start, while the plugin runs as a
            // client of another host.
            Write("MonsterSounds.cfg", "[General]\nHostOnly = true\n");
            SemiFunc.IsClientOfAnotherHost = true;
            var walker = StartWalker("Walker | a.wav | 0.5 | 1", 10f, "a.wav");

            Walk(walker, 0.5f, 4);
            Assert.Empty(Played);
            SemiFunc.IsClientOfAnotherHost = false;
            // Once it is no longer a client, three moves of 0.5 give exactly one step.
            Walk(walker, 0.5f, 3);
            Assert.Single(Played);
        }
    }
}
