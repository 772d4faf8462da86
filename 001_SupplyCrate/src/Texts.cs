using GameData;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SupplyCrate;

/// <summary>Texts from TextDataBlocks by name, with the built-in text as fallback.</summary>
internal static class Texts
{
    private static readonly Dictionary<string, string?> s_cache = new();

    public static string Get(string key, string fallback)
    {
        if (!s_cache.TryGetValue(key, out var text))
        {
            var block = TextDataBlock.GetBlock(key);
            s_cache[key] = text = block == null ? null : Localization.Text.Get(block.persistentID);
        }
        // The text is used as written, leading spaces included.
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    public static string Format(string key, string fallback, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key, fallback), args);

    public static string ResourceHeader(string type) => Get("InGame.InteractionPrompt.ResourceStation." + type, type);

    public static void ResetCache() => s_cache.Clear();
}

/// <summary>Custom warden events, run through ExtraObjectiveSetup on every machine.</summary>
internal static class WardenEvents
{
    public static void Add(uint id, Action<WardenObjectiveEventData> handler)
    {
        string name = $"{nameof(SupplyCrate)}.{handler.Method.Name}";
        if (!ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(name, id, handler))
            Plugin.L.LogError($"Warden event {id} ({name}) could not be registered");
    }
}
