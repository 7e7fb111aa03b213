/*
 * Tests the plugin by loading it into a freshly emptied simulated world, spawning actors,
 * advancing frames with optional key presses and editing config entries, then checking which
 * actors and animators are enabled and what was written to the console. Load must run first in
 * every test, because it resets the static world, the Harmony patches, host mode, the locale and
 * the console redirection. Every assertion on text reads the shared _out buffer, and Boxes narrows
 * it to on-screen message lines.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using EnemyAiToggle;
using EnemyAiToggle.Logic;
using HarmonyLib;
using Sons.Ai.Vail;
using StandIns;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using Object = UnityEngine.Object;

namespace EnemyAiToggle.Tests
{
    /// The plugin's state is static, so every test runs in this one class, one after another
    public class PluginTests
    {
        /// <summary>
        /// Serves as both the Harmony id and the config file name, which is Id plus ".cfg" inside
        /// Paths.ConfigPath.
        /// </summary>
        private const string Id = "galteno.sotf.enemyaitoggle";
        /// <summary>
        /// xUnit builds a new class instance for each test, so this buffer starts empty per test;
        /// tests clear it by hand only when they need a later assertion to see new output alone.
        /// </summary>
        private readonly StringWriter _out = new();
        private Plugin _plugin;

        /// Loads the plugin as the loader does, in an empty world, with its config in dir (new unless given)
        private string Load(string cfg = null, string dir = null)
        {
            // A fresh temporary directory means no config file exists unless cfg is written, so
            // the plugin creates one with defaults; passing dir reuses an earlier file, as the
            // last reload test does.
            dir ??= Directory.CreateTempSubdirectory().FullName;
            if (cfg != null) File.WriteAllText(Path.Combine(dir, Id + ".cfg"), cfg);
            Paths.ConfigPath = dir;
            // Removes patches left by an earlier Load, so patches are not applied twice.
            new Harmony(Id).UnpatchAll(Id);
            // The true argument includes inactive objects, so no actor from a previous test
            // survives.
            foreach (var o in Object.FindObjectsOfType<Object>(true)) Object.Destroy(o);
            BoltNetwork.isClient = false;
            LocalizationSettings.SelectedLocale = null;
            // Redirected before the plugin is constructed so its "loaded" log line is captured.
            System.Console.SetOut(_out);
            _plugin = new Plugin();
            _plugin.Load();
            return dir;
        }

        /// <summary>
        /// Writes the value as a user editing the file would; the tests expect the plugin to react
        /// at once, without a frame.
        /// </summary>
        private void Set(string section, string key, string value) =>
            _plugin.Config[new ConfigDefinition(section, key)].SetSerializedValue(value);

        /// <summary>
        /// One frame after spawning lets the plugin see the new actor, which is how a creature
        /// spawned while frozen gets frozen.
        /// </summary>
        private static VailActor Spawn(string type)
        {
            var actor = Game.Spawn(type);
            Game.Frame();
            return actor;
        }

        /// <summary>
        /// Includes inactive children, so a disabled animator is still found.
        /// </summary>
        private static Animator Animator(VailActor actor) => actor.GetComponentInChildren<Animator>(true);

        private string Boxes() => string.Join("\n", _out.ToString().Split('\n').Where(l => l.StartsWith("[Screen]")));

        [Fact]
        public void Load_WritesConfigAndLogsLoaded()
        {
            string cfg = File.ReadAllText(Path.Combine(Load(), Id + ".cfg"));
            foreach (string section in new[] { "[General]", "[Frozen types]", "[Texts]", "[Debug]" }) Assert.Contains(section, cfg);
            // Expects one "Freeze" entry per VailActorTypeId name except one.
            Assert.Equal(System.Enum.GetNames<VailActorTypeId>().Length - 1, Regex.Matches(cfg, "## Freeze ").Count);
            Assert.Contains("## Freeze Kelvin (Robby in the game files) when enemy AI is OFF.\nRobby = false", cfg);
            Assert.Contains("Billy = true", cfg);
            Assert.Contains("[Info: EnemyAiToggle] EnemyAiToggle 0.1.25 loaded", _out.ToString());
        }

        [Fact]
        public void ToggleKey_FreezesTickedTypesAndFreesThem()
        {
            Load();
            VailActor billy = Spawn("Billy"), robby = Spawn("Robby");
            Game.Frame(KeyCode.F8);
            Assert.False(billy.enabled || Animator(billy).enabled);
            // Robby is not ticked by default, so the key leaves it running while Billy stops.
            Assert.True(robby.enabled && Animator(robby).enabled);
            Assert.Contains("F8 pressed: enemy AI OFF", _out.ToString());
            Game.Frame(KeyCode.F8);
            Assert.True(billy.enabled && Animator(billy).enabled);
        }

        [Fact]
        public void Creatures_FrozenAtStart_GamePauseAndStillAnimatorKept_AnimationsOptional()
        {
            Load();
            VailActor paused = Spawn("Billy"), still = Spawn("Billy");
            paused.enabled = false;
            Animator(still).enabled = false;
            Game.Frame(KeyCode.F8);
            VailActor late = Spawn("Billy");
            Assert.False(late.enabled || Animator(late).enabled);
            Game.Frame(KeyCode.F8);
            // This actor was disabled before freezing, so unfreezing must not switch it on.
            Assert.False(paused.enabled);
            Assert.True(still.enabled);
            // The animator was already off, so only the actor itself is restored.
            Assert.False(Animator(still).enabled);
            Assert.True(late.enabled && Animator(late).enabled);

            // With StopAnimations off, the next freeze disables the actor but leaves its animator
            // running.
            Set("General", "StopAnimations", "false");
            Game.Frame(KeyCode.F8);
            Assert.False(late.enabled);
            Assert.True(Animator(late).enabled);
        }

        [Fact]
        public void Settings_ApplyAtOnce_AndDestroyedCreaturesAreForgotten()
        {
            Load();
            Set("Debug", "FullLogging", "true");
            VailActor first = Spawn("Billy"), second = Spawn("Billy");
            Set("General", "EnemiesFrozen", "true");
            Assert.False(first.enabled);
            Set("Frozen types", "Billy", "false");
            Assert.True(first.enabled && second.enabled);
            Set("Frozen types", "Billy", "true");
            Assert.False(first.enabled || second.enabled);
            // After one Billy is destroyed, toggling Fingers forces a recheck; the log counting 1
            // creature shows the destroyed one was dropped.
            Game.Kill("Billy");
            Set("Frozen types", "Fingers", "false");
            Assert.Contains("1 creature(s) checked, 1 frozen by this mod", _out.ToString());
        }

        [Fact]
        public void Sleep_FrozenLeftOut_UnlessFrozenAllowSleepOff_AndWarnsWithoutSleepCheck()
        {
            Load();
            Spawn("Billy");
            Game.Frame(KeyCode.F8);
            Game.Sleep();
            // The frozen Billy is left out of the nearby-enemy count, so sleep proceeds.
            Assert.Contains("counted 1 enemy(ies) near you, 1 frozen by this mod left out, 0 kept.", _out.ToString());
            Assert.Contains("[Game] The player slept.", _out.ToString());

            Set("General", "FrozenAllowSleep", "false");
            _out.GetStringBuilder().Clear();
            Game.Sleep();
            // With FrozenAllowSleep off, the frozen Billy counts, and the game stops sleep at 0
            // hours.
            Assert.Contains("[Info: EnemyAiToggle] Sleep interrupted by the game after 0 h: not safe to sleep", _out.ToString());
            Assert.DoesNotContain("slept", _out.ToString());

            Set("General", "FrozenAllowSleep", "true");
            Spawn("Robby");
            Game.Sleep();
            Assert.DoesNotContain("[Warning", _out.ToString());
            // Calling InterruptSleep directly skips the plugin's own check, and a warning is
            // expected because Billy is still frozen.
            Sons.Gameplay.SleepingManager.InterruptSleep(2, "attacked");
            Assert.Contains("[Warning: EnemyAiToggle] Sleep refused without this mod's sleep check while 1 creature(s) are frozen", _out.ToString());
        }

        [Fact]
        public void Guest_ChangesNothing_AndGetsTheGuestMessage()
        {
            Load();
            VailActor billy = Spawn("Billy");
            // Acting as a client, neither the key nor a config change may freeze anything, and the
            // stored setting stays false.
            BoltNetwork.isClient = true;
            Game.Frame(KeyCode.F8);
            Assert.True(billy.enabled);
            Assert.Equal("false", _plugin.Config[new ConfigDefinition("General", "EnemiesFrozen")].GetSerializedValue());
            Assert.Contains("Multiplayer guest: the host runs enemy AI", Boxes());
            Set("General", "EnemiesFrozen", "true");
            Assert.True(billy.enabled && Spawn("Billy").enabled);
        }

        [Fact]
        public void MessageBox_FitsWrapsCentresAndExpires()
        {
            Load();
            Set("Texts", "MessageTop", "25");
            Set("Texts", "MessageMaxWidth", "300");
            Set("Texts", "MessageSeconds", "0.2");
            Set("Texts", "MessageDisabled", "Frozen");
            Set("Texts", "MessageEnabled", "Enemies walk and hunt again now, beware");
            Game.Frame(KeyCode.F8);
            // Width 60 fits the short text on one line; x=930 means (1920−60)/2, so the box is
            // centred on a 1920-wide screen at MessageTop 25.
            Assert.Equal("[Screen] box x=930 y=25 width=60 height=20: Frozen", Boxes());
            _out.GetStringBuilder().Clear();
            Game.Frame(KeyCode.F8);
            // The long text reaches MessageMaxWidth 300, so it wraps to two lines (height 40) and
            // x becomes (1920−300)/2 = 810.
            Assert.Equal("[Screen] box x=810 y=25 width=300 height=40: Enemies walk and hunt again now, beware", Boxes());

            // Waiting 300 ms passes the 0.2 s lifetime, so the frame removes the old box;
            // MessageSeconds 0 then suppresses the next box entirely.
            Thread.Sleep(300);
            _out.GetStringBuilder().Clear();
            Game.Frame();
            Set("Texts", "MessageSeconds", "0");
            Game.Frame(KeyCode.F8);
            Assert.Empty(Boxes());
        }

        [Fact]
        public void MessageText_GameLanguage_PlayersOwn_AndNoType()
        {
            Load();
            // With a German locale, the default text and the list of frozen type names come out in
            // German.
            LocalizationSettings.SelectedLocale = new Locale("de-DE");
            Game.Frame(KeyCode.F8);
            Assert.EndsWith(": Gegner-KI AUS, eingefroren: Billy, Fingers.", Boxes());
            LocalizationSettings.SelectedLocale = null;
            Game.Frame(KeyCode.F8);
            Assert.EndsWith(": Enemy AI ON: creatures move again.", Boxes());
            Set("Texts", "MessageDisabled", "Stop: {0}");
            Set("Frozen types", "Billy", "false");
            Set("Frozen types", "Fingers", "false");
            Game.Frame(KeyCode.F8);
            // With no type ticked, a custom text's {0} is filled with "no type ticked".
            Assert.EndsWith(": Stop: no type ticked", Boxes());
        }

        [Fact]
        public void OldSettings_MoveToTexts_AndTwoSecondsRaisedOnce()
        {
            // A legacy [Message] section is moved into [Texts] with its values kept.
            string dir = Load("[Message]\nMessageEnabled = Go\nMessageSeconds = 3\n");
            string cfg = File.ReadAllText(Path.Combine(dir, Id + ".cfg"));
            Assert.DoesNotContain("[Message]", cfg);
            Assert.Contains("MessageEnabled = Go", cfg);
            Assert.Contains("MessageSeconds = 3", cfg);
            dir = Load("[Texts]\nMessageSeconds = 2\n");
            // A stored value of 2 is raised to 4 on load, but after the user sets 2 again a reload
            // keeps 2, so the raise happens only once.
            Assert.Contains("MessageSeconds = 4", File.ReadAllText(Path.Combine(dir, Id + ".cfg")));
            Set("Texts", "MessageSeconds", "2");
            Load(dir: dir);
            Assert.Equal("2", _plugin.Config[new ConfigDefinition("Texts", "MessageSeconds")].GetSerializedValue());
        }

        [Fact]
        public void FullLogging_OnlyWhileOn_AndOneStateReportedOnce()
        {
            Load();
            // The actor is disabled before freezing, so it counts as switched off by the game, not
            // frozen.
            Spawn("Billy").enabled = false;
            Game.Frame(KeyCode.F8);
            // Nothing is logged while FullLogging is off.
            Assert.DoesNotContain("creature(s) checked", _out.ToString());
            Set("Debug", "FullLogging", "true");
            Set("Frozen types", "Fingers", "false");
            Set("Frozen types", "Fingers", "true");
            Assert.Contains("creature(s) checked", _out.ToString());
            // Two rechecks run, yet the same actor's state is reported only once.
            Assert.Single(Regex.Matches(_out.ToString(), "not frozen: the game switched its AI off itself"));
        }

        [Fact]
        public void EnemyFilter_NamesIgnoreCase()
        {
            // Lookups ignore case: "robby" resolves to Robby, which is not frozen by default and
            // is shown as Kelvin.
            Assert.False(EnemyFilter.IsListed("none"));
            Assert.False(EnemyFilter.FrozenByDefault("robby"));
            Assert.Equal("Kelvin", EnemyFilter.ShownName("robby"));
        }
    }
}
