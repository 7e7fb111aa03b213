using BepInEx.Configuration;

/// Carries a setting's value over from its old section once, then removes the old entry
internal static class SettingMove
{
    internal static void Move(ConfigFile config, string oldSection, string oldKey, ConfigEntryBase to)
    {
        // Auto-save is held off so that binding and removing the old entry do not write the file.
        // The player's own setting comes back in finally, even if a step throws.
        bool saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            // "\u0001" marks an old entry the file did not hold
            ConfigEntry<string> old = config.Bind(oldSection, oldKey, "\u0001", "Old place of a moved setting.");
            bool found = old.Value != "\u0001";
            if (found) to.SetSerializedValue(old.GetSerializedValue());
            config.Remove(old.Definition);
            if (found) config.Save();
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }
}
