using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Ai.Vail;
using UnityEngine;

namespace EnemyAiToggle.Patches
{
    /// Whenever a creature starts, freeze it if its type is ticked and enemy AI is off. Frozen = its VailActor switched off and, with StopAnimations, its animator switched off too
    [HarmonyPatch(typeof(VailActor), nameof(VailActor.Start))]
    public static class EnemyFreezer
    {
        internal static int FrozenCount => FrozenByUs.Count;
        /// True if this save-file creature is one this mod froze (brain actually off) right now; gates the "not safe to sleep" forgiveness to our own freezes
        internal static bool IsFrozen(WorldSimActor worldActor)
        {
            foreach (var entry in FrozenByUs.Values)
                if (entry.Actor != null && !entry.Actor.enabled && entry.Actor._worldSimUniqueId == worldActor._uniqueId) return true;
            return false;
        }

        // frozen actors identified by pointer, remembering if we switched their animator off
        private static readonly Dictionary<System.IntPtr, (VailActor Actor, bool AnimatorStopped)> FrozenByUs = new();

        public static void Postfix(VailActor __instance)
        {
            // A restarting actor is forgotten first, so Apply decides afresh and does not carry
            // over an animator flag from before.
            FrozenByUs.Remove(__instance.Pointer);
            Apply(__instance);
        }

        /// Re-checks every creature, inactive ones included, and forgets frozen ones that no longer exist
        public static void ApplyToAll()
        {
            int checkedCount = 0;
            // Passing true includes inactive objects, so creatures in disabled parts of the scene
            // are frozen or released too.
            foreach (var actor in Object.FindObjectsOfType<VailActor>(true))
            {
                Apply(actor);
                checkedCount++;
            }
            // Destroyed Unity objects compare equal to null. The keys are copied into a list so
            // removing them does not disturb the enumeration.
            foreach (var gone in FrozenByUs.Where(e => e.Value.Actor == null).Select(e => e.Key).ToList())
                FrozenByUs.Remove(gone);
            ModLog.Trace($"Enemy AI {(Plugin.EnemiesFrozen.Value ? "OFF" : "ON")}: {checkedCount} creature(s) checked, {FrozenByUs.Count} frozen by this mod, animations {(Plugin.StopAnimations.Value ? "stopped" : "kept")}");
        }

        private static void Apply(VailActor actor)
        {
            // a multiplayer guest's creatures run on the host, so the guest's game is left alone
            if (BoltNetwork.isClient)
            {
                if (ModLog.Changed(0, "guest", Plugin.EnemiesFrozen.Value ? 1 : 0))
                    ModLog.Trace("Multiplayer guest: creatures left to the host's AI (EnemiesFrozen " + Plugin.EnemiesFrozen.Value + " here changes nothing).");
                return;
            }
            string type = actor.TypeId.ToString();
            bool shouldFreeze = Plugin.EnemiesFrozen.Value && Plugin.IsTypeChosen(type);
            bool frozenByMe = FrozenByUs.TryGetValue(actor.Pointer, out var entry);
            // For an untracked actor the entry is default and AnimatorStopped is false. So a
            // release never switches on an animator this mod did not switch off.
            bool stopped = entry.AnimatorStopped;
            // When the wish matches what this mod already did, nothing changes. This keeps a
            // creature the game disabled itself from being re-enabled here.
            if (shouldFreeze == frozenByMe) return;

            // the game switched this creature's own AI off: its pause takes precedence and nothing is marked frozen
            if (shouldFreeze && !actor.enabled)
            {
                if (ModLog.Changed(actor.GetInstanceID(), "gameoff", 1))
                    ModLog.Trace($"{actor.name} ({actor.ClassId}/{type}) not frozen: the game switched its AI off itself.");
                return;
            }

            actor.enabled = !shouldFreeze;

            // Inactive children are searched too.
            var animator = actor.GetComponentInChildren<Animator>(true);
            if (shouldFreeze)
            {
                // An animator that was already off is recorded as not stopped, so releasing the
                // creature leaves it off.
                stopped = Plugin.StopAnimations.Value && animator != null && animator.enabled;
                if (stopped) animator.enabled = false;
                FrozenByUs[actor.Pointer] = (actor, stopped);
            }
            else
            {
                if (stopped && animator != null) animator.enabled = true;
                FrozenByUs.Remove(actor.Pointer);
            }
            ModLog.Trace($"{actor.name} ({actor.ClassId}/{type}) frozen={shouldFreeze}, animator {(animator == null ? "not found" : !stopped ? "untouched" : shouldFreeze ? "stopped" : "restarted")}");
        }
    }

    /// After the game lists the enemies near you for its sleep check, drops the creatures this mod has frozen (when FrozenAllowSleep is on) and returns the new count
    [HarmonyPatch(typeof(VailWorldSimulation), nameof(VailWorldSimulation.SleepCheckEnemies))]
    internal static class SleepCheck
    {
        /// Set when this sleep check ran; SleepInterrupted reads and resets it
        internal static bool Ran;

        private static void Postfix(ref Il2CppSystem.Collections.Generic.List<WorldSimActor> nearActors, ref int __result)
        {
            if (nearActors == null) { ModLog.Trace("Sleep check: the game gave no enemy list, nothing left out."); return; }
            int before = nearActors.Count;
            int removed = 0;
            // Walking backwards keeps the remaining indices valid while items are removed.
            if (Plugin.FrozenAllowSleep.Value)
                for (int i = nearActors.Count - 1; i >= 0; i--)
                    if (nearActors[i] != null && EnemyFreezer.IsFrozen(nearActors[i])) { nearActors.RemoveAt(i); removed++; }
            // The result becomes the trimmed list's count, so the game's number matches the
            // enemies kept.
            __result = nearActors.Count;
            Ran = true;
            Plugin.Logger.LogInfo($"Sleep check: the game counted {before} enemy(ies) near you, {removed} frozen by this mod left out{(Plugin.FrozenAllowSleep.Value ? "" : " (FrozenAllowSleep off)")}, {__result} kept.");
        }
    }

    /// Logs every sleep the game interrupts with the reason it gave, and warns when sleep was refused without this mod's sleep check while creatures are frozen
    [HarmonyPatch(typeof(Sons.Gameplay.SleepingManager), nameof(Sons.Gameplay.SleepingManager.InterruptSleep))]
    internal static class SleepInterrupted
    {
        /// <summary>
        /// __0 and __1 are the intercepted method's first two arguments, taken by position.
        /// </summary>
        private static void Prefix(int __0, string __1)
        {
            Plugin.Logger.LogInfo($"Sleep interrupted by the game after {__0} h: {__1}");
            if (!SleepCheck.Ran && Plugin.FrozenAllowSleep.Value && EnemyFreezer.FrozenCount > 0)
                Plugin.Logger.LogWarning($"Sleep refused without this mod's sleep check while {EnemyFreezer.FrozenCount} creature(s) are frozen: they may have been counted as a threat.");
            // Resetting the flag means each interrupt judges only the sleep check run since the
            // previous one.
            SleepCheck.Ran = false;
        }
    }
}
