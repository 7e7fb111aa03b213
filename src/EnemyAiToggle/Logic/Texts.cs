using System;
using System.Collections.Generic;
using System.Linq;

namespace EnemyAiToggle.Logic
{
    /// The automatic on-screen messages in the game's language; English where the table has no such language
    public static class Texts
    {
        /// The keys every language must have
        private static readonly string[] Keys = { "Enabled", "Disabled", "Guest", "NoType" };

        /// Texts by language code; "Disabled" lists the frozen types in {0}
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new()
            {
                ["Enabled"] = "Enemy AI ON: creatures move again.",
                ["Disabled"] = "Enemy AI OFF, frozen: {0}.",
                ["Guest"] = "Multiplayer guest: the host runs enemy AI, so only the host can freeze enemies.",
                ["NoType"] = "no type ticked",
            },
            ["de"] = new()
            {
                ["Enabled"] = "Gegner-KI AN: Kreaturen bewegen sich wieder.",
                ["Disabled"] = "Gegner-KI AUS, eingefroren: {0}.",
                ["Guest"] = "Mehrspieler-Gast: Der Host steuert die Gegner-KI, daher kann nur der Host Gegner einfrieren.",
                ["NoType"] = "kein Typ angehakt",
            },
            ["fr"] = new()
            {
                ["Enabled"] = "IA ennemie ACTIVÉE : les créatures bougent à nouveau.",
                ["Disabled"] = "IA ennemie DÉSACTIVÉE, figés : {0}.",
                ["Guest"] = "Invité multijoueur : l'hôte gère l'IA ennemie, seul l'hôte peut donc figer les ennemis.",
                ["NoType"] = "aucun type coché",
            },
        };

        /// The text for this key in the locale's language, e.g. "de-DE" falls back to "de"
        public static string Get(string locale, string key)
        {
            // A locale the table lacks, whole or by its language part, and null (no language
            // selected) both give English.
            if (locale == null
                || (!Table.TryGetValue(locale, out var texts) && !Table.TryGetValue(locale.Split('-')[0], out texts)))
                texts = Table["en"];
            return texts[key];
        }

        /// The format with {0} replaced by the types' list, or by noType when none is chosen
        public static string WithTypes(string format, List<string> types, string noType)
        {
            // Replace rather than string.Format, so a player's own text with other braces or
            // without {0} comes back as it is.
            return format.Replace("{0}", types.Count == 0 ? noType : string.Join(", ", types));
        }

        /// Startup check of the table above
        public static void SelfCheck()
        {
            // Every language has every key, and every "Disabled" text has room for the list.
            if (Table.Values.Any(t => Keys.Any(k => !t.ContainsKey(k)) || !t["Disabled"].Contains("{0}")))
                throw new InvalidOperationException("Texts table is incomplete.");
            // These pin the fallbacks: no language and an unknown one give English, a regional
            // code gives its language.
            if (Get(null, "Enabled") != Table["en"]["Enabled"]
                || Get("xx-YY", "Enabled") != Table["en"]["Enabled"]
                || Get("de-DE", "Enabled") != Table["de"]["Enabled"])
                throw new InvalidOperationException("Texts language lookup is wrong.");
        }
    }
}
