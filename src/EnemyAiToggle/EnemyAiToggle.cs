/*
 * Loads the mod: binds the settings, creates one [Frozen types] checkbox per creature species,
 * runs two one-time config migrations, applies the Harmony patches and installs a persistent
 * KeyWatcher. Each frame, KeyWatcher checks for the toggle key; on the host it flips
 * EnemiesFrozen, whose SettingChanged handler re-applies the freeze to every creature. The same
 * press builds a message through StateMessage, and OnGUI draws it centred near the top of the
 * screen until its time runs out. Ticking or unticking a species also re-applies the freeze at
 * once.
 */
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using EnemyAiToggle.Patches;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Sons.Ai.Vail;
using UnityEngine;

namespace EnemyAiToggle
{
    /// The toggle key (F8 by default) freezes the ticked enemy types in place; the on/off state is kept in the config
    [BepInPlugin("galteno.sotf.enemyaitoggle", "EnemyAiToggle", Version)]
    public class Plugin : BasePlugin
    {
        internal const string Version = "0.1.25";

        internal static ManualLogSource Logger;

        /// True = the BepInEx log gets every diagnostic step. False = only loading, version and errors.
        internal static ConfigEntry<bool> FullLogging;
        internal static ConfigEntry<bool> EnemiesFrozen;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<float> MessageSeconds;
        internal static ConfigEntry<string> MessageEnabled;
        internal static ConfigEntry<string> MessageDisabled;
        internal static ConfigEntry<string> MessageGuest;
        internal static ConfigEntry<float> MessageTop;
        internal static ConfigEntry<float> MessageMaxWidth;
        internal static ConfigEntry<bool> StopAnimations;

        internal static ConfigEntry<bool> FrozenAllowSleep;
        /// One checkbox per species in [Frozen types], named after the game's own identifier; True freezes it
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<bool>> ChosenTypes = new();

        /// Whether the species with this TypeId text is ticked
        internal static bool IsTypeChosen(string typeId) => ChosenTypes.TryGetValue(typeId, out var entry) && entry.Value;

        public override void Load()
        {
            Logger = Log;
            // Both checks throw if their built-in rules are wrong, so Load stops before any
            // setting is bound or any patch applied.
            Logic.EnemyFilter.SelfCheck();
            Logic.Texts.SelfCheck();

            EnemiesFrozen = Config.Bind("General", "EnemiesFrozen", false,
                "True = the types ticked in [Frozen types] stand still.");
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F8,
                "Key that toggles enemy AI.");
            StopAnimations = Config.Bind("General", "StopAnimations", true,
                "True = frozen creatures also stop animating (statue). False = only their AI stops.");
            FrozenAllowSleep = Config.Bind("General", "FrozenAllowSleep", true,
                "True = frozen creatures near you no longer make the game say it is not safe to sleep. False = the game counts them like any nearby enemy. Default: true.");

            // Every VailActorTypeId name except "None" becomes a key. For example, "Robby" is
            // labelled "Kelvin (Robby in the game files)" and starts unticked, while "Billy" is
            // labelled "Billy" and starts ticked.
            foreach (string type in System.Enum.GetNames(typeof(VailActorTypeId))
                .Where(Logic.EnemyFilter.IsListed))
            {
                string shown = Logic.EnemyFilter.ShownName(type);
                string label = shown == type ? type : shown + " (" + type + " in the game files)";
                ConfigEntry<bool> chosen = Config.Bind("Frozen types", type,
                    Logic.EnemyFilter.FrozenByDefault(type), "Freeze " + label + " when enemy AI is OFF.");
                // Changing a checkbox while enemies are frozen takes effect on live creatures
                // straight away.
                chosen.SettingChanged += (_, _) => EnemyFreezer.ApplyToAll();
                ChosenTypes[type] = chosen;
            }

            MessageEnabled = Config.Bind("Texts", "MessageEnabled", "",
                "Message shown when enemies move again. Empty = automatic, in the game's language.");
            MessageDisabled = Config.Bind("Texts", "MessageDisabled", "",
                "Message shown when the ticked types are frozen; {0} = their list. Empty = automatic, in the game's language.");
            MessageGuest = Config.Bind("Texts", "MessageGuest", "",
                "Message shown when a multiplayer guest presses the key (the host runs enemy AI, so only the host can freeze enemies). Empty = automatic, in the game's language.");
            MessageSeconds = Config.Bind("Texts", "MessageSeconds", 4f,
                "How long the on-screen message stays visible, in seconds. 0 = no message. Advised: 0 to 30.");
            MessageTop = Config.Bind("Texts", "MessageTop", 40f,
                "Distance of the message from the top of the screen, in pixels. Advised: 0 to 2000.");
            MessageMaxWidth = Config.Bind("Texts", "MessageMaxWidth", 900f,
                "Widest the message box gets, in pixels; longer text wraps onto more lines. Advised: 100 to 4000.");
            FullLogging = Config.Bind("Debug", "FullLogging", false,
                "True = the BepInEx log gets every step useful to diagnose a problem (decisions, values read, object aimed at, failures with their cause). False = only loading, version and errors.");

            // This runs before the patches are applied, so ModLog is ready before any EnemyFreezer
            // or sleep-check code can call it.
            ModLog.Init(Logger, FullLogging);

            // one-time move: message settings still found in the old [Message] section carry their value over to [Texts]
            foreach (var m in new ConfigEntryBase[] { MessageEnabled, MessageDisabled, MessageSeconds, MessageTop, MessageMaxWidth })
                SettingMove.Move(Config, "Message", m.Definition.Key, m);

            // one-time migration: the message default was 2 s and the on-screen message is now 4 s; a config still holding the old default is raised once, anything else is the player's number and is never touched
            string secondsFlag = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "galteno.sotf.enemyaitoggle.seconds-0.1.21.done");
            // The flag file is written whether or not the value was 2, so a 2 the player sets
            // later is never raised again.
            if (!System.IO.File.Exists(secondsFlag))
            {
                if (MessageSeconds.Value == 2f)
                {
                    MessageSeconds.Value = 4f;
                    Logger.LogInfo("Texts/MessageSeconds was the old default 2 s: set to the new default 4 s (once only).");
                }
                System.IO.File.WriteAllText(secondsFlag, "MessageSeconds default 2 -> 4 migrated once (see NOTES).");
            }

            // The toggle key only sets this value; the re-apply happens in this handler.
            EnemiesFrozen.SettingChanged += (_, _) => EnemyFreezer.ApplyToAll();

            new Harmony("galteno.sotf.enemyaitoggle").PatchAll();

            // The type must be registered with IL2CPP before AddComponent can create it.
            ClassInjector.RegisterTypeInIl2Cpp<KeyWatcher>();
            var watcher = new GameObject("EnemyAiToggle");
            Object.DontDestroyOnLoad(watcher);
            // DontDestroyOnLoad keeps the watcher alive across scene loads, and the hide flags
            // keep it out of the hierarchy and out of saves.
            watcher.hideFlags = HideFlags.HideAndDontSave;
            watcher.AddComponent<KeyWatcher>();

            Logger.LogInfo($"EnemyAiToggle {Version} loaded");
        }

        internal static string StateMessage()
        {
            // SelectedLocale can be null, and then a null locale is passed to Texts.Get.
            string locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code;
            // An empty setting means the automatic text for the locale; any other value is used
            // exactly as typed.
            string Pick(ConfigEntry<string> setting, string key) =>
                string.IsNullOrEmpty(setting.Value) ? Logic.Texts.Get(locale, key) : setting.Value;

            // the host runs the AI: a guest on a shared world has nothing to toggle here
            if (BoltNetwork.isClient) return Pick(MessageGuest, "Guest");
            if (!EnemiesFrozen.Value) return Pick(MessageEnabled, "Enabled");
            // These are the shown names of the ticked species. When the list is empty, WithTypes
            // also receives the localized "NoType" text.
            var chosen = ChosenTypes.Where(t => t.Value.Value).Select(t => Logic.EnemyFilter.ShownName(t.Key)).ToList();
            return Logic.Texts.WithTypes(Pick(MessageDisabled, "Disabled"), chosen,
                Logic.Texts.Get(locale, "NoType"));
        }
    }

    public class KeyWatcher : MonoBehaviour
    {
        /// <summary>
        /// This uses unscaled time, so the message still expires while the game is paused.
        /// </summary>
        private float _messageUntil;
        private string _message;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap instances of an injected type.
        /// </summary>
        public KeyWatcher(System.IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            if (!Input.GetKeyDown(Plugin.ToggleKey.Value)) return;
            // A guest's press changes nothing, but the guest still gets the log line and the guest
            // message.
            if (!BoltNetwork.isClient) Plugin.EnemiesFrozen.Value = !Plugin.EnemiesFrozen.Value;
            // The log reads the value after the flip, once SettingChanged has re-applied the
            // freeze.
            Plugin.Logger.LogInfo($"{Plugin.ToggleKey.Value} pressed: enemy AI {(Plugin.EnemiesFrozen.Value ? "OFF" : "ON")}{(BoltNetwork.isClient ? " (multiplayer guest: the host's game runs the AI, nothing changed here)" : "")}");
            _message = Plugin.StateMessage();
            // With 4 s at unscaled time 100, the message shows until 104. With 0 s the end time is
            // the current time, so OnGUI draws nothing.
            _messageUntil = Time.unscaledTime + Plugin.MessageSeconds.Value;
        }

        private void OnGUI()
        {
            if (Time.unscaledTime >= _messageUntil || string.IsNullOrEmpty(_message)) return;
            var content = new GUIContent(_message);
            var style = new GUIStyle(GUI.skin.box) { wordWrap = true };
            // The box takes the text's natural one-line width, capped at MessageMaxWidth. For
            // example, 1200 px of text with a 900 px cap gives a 900 px box, and CalcHeight then
            // wraps the text onto extra lines. The box is centred horizontally as (Screen.width -
            // width) / 2.
            float width = Mathf.Min(style.CalcSize(content).x, Plugin.MessageMaxWidth.Value);
            float height = style.CalcHeight(content, width);
            GUI.Box(new Rect((Screen.width - width) / 2f, Plugin.MessageTop.Value, width, height), content, style);
        }
    }
}
