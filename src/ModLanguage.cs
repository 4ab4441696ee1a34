using System;
using BepInEx.Configuration;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace BriroLin;

/// <summary>Mod-only English/Russian selection. It never changes the game's language setting.</summary>
internal static class ModLanguage
{
    private const string Game = "Game";
    private const string English = "English";
    private const string Russian = "Russian";
    private static ConfigEntry<string> preference = null!;

    /// <summary>Adds the only mod language setting to BepInEx's configuration.</summary>
    internal static void Initialize(ConfigFile config)
    {
        // The accepted values limit the setting to Game, English or Russian.
        preference = config.Bind("General", "Language", Game,
            new ConfigDescription("Language of BriroLin. Game follows the game language and uses English when no translation is available.",
            new AcceptableValueList<string>(Game, English, Russian)));
    }

    /// <summary>
    /// Before Initialize, or with Game selected, this follows the game locale; any code starting
    /// with "ru" selects Russian.
    /// </summary>
    private static bool IsRussian => preference?.Value switch
    {
        Russian => true,
        English => false,
        _ => LocalizationSettings.SelectedLocale?.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true
    };

    /// <summary>Returns text for the active mod language.</summary>
    internal static string Text(string english, string russian) => IsRussian ? russian : english;
}
