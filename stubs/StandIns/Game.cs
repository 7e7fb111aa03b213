// Stand-in for the game: its creature types and actors, the world simulation's sleep check,
// sleep interruption, multiplayer state, and the game's actions that the start and tests drive.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;
using Object = UnityEngine.Object;

/// The game's network session
public static class BoltNetwork
{
    /// True while this game joined another player's game as a guest
    public static bool isClient { get; set; }
}

namespace Sons.Ai.Vail
{
    public enum VailActorTypeId
    {
        None, Robby, Virginia, Timmy, PlayerRobby, Helicopter, Slug_Deprecated, SpongeTest, Rabbit, Squirrel, Turtle, Shark, Seagull,
        Eagle, Duck, Moose, Salmon, Bat, Deer, Bluebird, Hummingbird, KillerWhale, LandTurtle, Raccoon, Skunk, Billy, Fingers,
    }

    /// A creature's AI
    public class VailActor : MonoBehaviour
    {
        public VailActor(IntPtr pointer) : base(pointer) { }

        public VailActorTypeId TypeId;
        public int ClassId;
        public int _worldSimUniqueId;

        /// The AI's set-up has nothing to do here; patches on it run as in the game
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }

    /// A creature as the world simulation keeps it, also while it is far away
    public class WorldSimActor
    {
        public int _uniqueId;
    }

    public class VailWorldSimulation
    {
        /// Lists the enemies near the player for the sleep check and returns their count
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SleepCheckEnemies(Il2CppSystem.Collections.Generic.List<WorldSimActor> nearActors)
        {
            // No distances here: every live creature counts as near.
            foreach (var actor in Object.FindObjectsOfType<VailActor>(true))
                nearActors.Add(StandIns.Game.World[actor._worldSimUniqueId]);
            return nearActors.Count;
        }
    }
}

namespace Sons.Gameplay
{
    public class SleepingManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InterruptSleep(int hours, string reason) =>
            Console.WriteLine($"[Game] Sleep interrupted after {hours} h: {reason}");
    }
}

namespace StandIns
{
    /// The game's actions: creatures come and go, the player sleeps, and frames pass
    public static class Game
    {
        internal static readonly Dictionary<int, WorldSimActor> World = new();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// A creature appears: a body with its AI and animator, and its place in the world simulation; it starts in the next frame
        public static VailActor Spawn(string typeId)
        {
            var type = Enum.Parse<VailActorTypeId>(typeId, true);
            int id = World.Count + 1;
            var body = new GameObject($"{type} #{id}");
            body.AddComponent<Animator>();
            var actor = body.AddComponent<VailActor>();
            actor.TypeId = type;
            actor.ClassId = (int)type;
            actor._worldSimUniqueId = id;
            World[id] = new WorldSimActor { _uniqueId = id };
            return actor;
        }

        /// The first creature of this type is destroyed, so it leaves the world
        public static void Kill(string typeId) =>
            Object.Destroy(Object.FindObjectsOfType<VailActor>(true).First(a => a.TypeId.ToString() == typeId).gameObject);

        public static void List()
        {
            foreach (var actor in Object.FindObjectsOfType<VailActor>(true))
                Console.WriteLine($"[Game] {actor.name}: {actor.TypeId}, AI {(actor.enabled ? "on" : "off")}, animator {(actor.GetComponentInChildren<Animator>(true).enabled ? "on" : "off")}");
        }

        /// The player tries to sleep: the game refuses while enemies are near
        public static void Sleep()
        {
            if (VailWorldSimulation.SleepCheckEnemies(new Il2CppSystem.Collections.Generic.List<WorldSimActor>()) > 0)
                SleepingManager.InterruptSleep(0, "not safe to sleep, enemies are near");
            else Console.WriteLine("[Game] The player slept.");
        }

        /// One frame: Start once, then Update, then OnGUI, on every enabled behaviour of a live object
        public static void Frame(params KeyCode[] pressed)
        {
            Input.Pressed = pressed;
            Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
            foreach (var behaviour in Enabled().Where(b => !b.Started))
            {
                behaviour.Started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Enabled()) Call(behaviour, "Update");
            foreach (var behaviour in Enabled()) Call(behaviour, "OnGUI");
        }

        private static IEnumerable<MonoBehaviour> Enabled() => Object.FindObjectsOfType<MonoBehaviour>(true).Where(b => b != null && b.enabled);

        /// Unity finds these messages by name, private ones too
        private static void Call(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
