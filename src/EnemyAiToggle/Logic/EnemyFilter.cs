using System;
using System.Collections.Generic;
using System.Linq;

namespace EnemyAiToggle.Logic
{
    /// One config checkbox per creature species the game ships, named after the game's own identifier; decides which boxes start ticked and which name each box shows
    public static class EnemyFilter
    {
        /// Species that start unticked
        private static readonly string[] NotFrozenByDefault =
        {
            "None", "Robby", "Virginia", "Timmy", "PlayerRobby", "Helicopter",
            "Slug_Deprecated", "SpongeTest", "Rabbit", "Squirrel", "Turtle", "Shark", "Seagull", "Eagle", "Duck", "Moose", "Salmon", "Bat", "Deer", "Bluebird", "Hummingbird", "KillerWhale", "LandTurtle", "Raccoon", "Skunk",
        };

        /// Names shown instead of the game's identifier
        private static readonly Dictionary<string, string> KnownAs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Robby"] = "Kelvin",
        };

        /// Every entry of the game's creature type list becomes a checkbox except "None", which is not a creature
        public static bool IsListed(string typeId)
        {
            // The comparison ignores case, so "none" is left out as well.
            return !string.Equals(typeId, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// The checkbox label: the species' known name where there is one, else the game's own identifier
        public static string ShownName(string typeId) => KnownAs.TryGetValue(typeId, out var name) ? name : typeId;

        /// What a new install starts with ticked: every species not in NotFrozenByDefault
        public static bool FrozenByDefault(string typeId) => !NotFrozenByDefault.Contains(typeId, StringComparer.OrdinalIgnoreCase);

        /// Startup check of the rules above
        public static void SelfCheck()
        {
            // These pin known cases of the tables: Robby and Virginia start unticked, Billy and
            // Fingers start ticked. A failing case throws during Load and stops the plugin.
            if (FrozenByDefault("Robby")
                || FrozenByDefault("Virginia")
                || !FrozenByDefault("Billy")
                || !FrozenByDefault("Fingers"))
                throw new InvalidOperationException("EnemyFilter defaults are wrong.");
            // This also checks that names without a KnownAs entry fall back to the identifier
            // unchanged.
            if (IsListed("None")
                || !IsListed("Billy")
                || ShownName("Robby") != "Kelvin"
                || ShownName("Billy") != "Billy")
                throw new InvalidOperationException("EnemyFilter names are wrong.");
        }
    }
}
