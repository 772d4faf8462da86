/*
 * Appends a colored, configurable line to the game's watermark text after each watermark update.
 * Initialize reads Watermark.json, first writing a template if the file is missing, and falls back
 * to a default policy on any failure. Apply maps the current language to a code and asks the
 * policy to compose the text. Compose removes any lines that match one of its own rendered lines
 * and appends the line for the current language, so applying it again does not stack duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using GTFO.API;
using HarmonyLib;
using Localization;
using TMPro;

namespace AldeTor;

[HarmonyPatch(typeof(PUI_Watermark), nameof(PUI_Watermark.UpdateWatermark))]
internal static class MELDARIAWatermarkPatch
{
    private static void Postfix(PUI_Watermark __instance)
    {
        MELDARIAWatermark.Apply(__instance);
    }
}

internal static class MELDARIAWatermark
{
    /// <summary>
    /// These codes seed the template and match the codes that Apply produces and Compose switches
    /// on.
    /// </summary>
    private static readonly string[] LanguageKeys = ["en", "ko", "zh-CN", "zh-TW"];
    /// <summary>
    /// Starts as defaults, so Apply works even when Initialize has not run.
    /// </summary>
    private static MELDARIAWatermarkPolicy _policy = new();

    internal static void Initialize()
    {
        string directory = MELDARIAConfigPaths.GetFeaturePath("Watermark");
        string path = Path.Combine(directory, "Watermark.json");

        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The template sets every language to BuiltInText.
                var template = new MELDARIAWatermarkPolicy{Texts=new(StringComparer.OrdinalIgnoreCase)};
                foreach (string language in LanguageKeys)
                {
                    template.Texts[language] = MELDARIAWatermarkPolicy.BuiltInText;
                }
                // CreateNew throws if the file appears between the check and this call; the catch
                // below then falls back to defaults.
                using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                // UTF8Encoding(false) writes the file without a byte order mark.
                using var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false));
                sw.Write(System.Text.Json.JsonSerializer.Serialize(template, new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
            }
            _policy = MELDARIAWatermarkPolicy.FromJson(File.ReadAllText(path, System.Text.Encoding.UTF8));
            MELDARIARuntime.Log?.LogMessage($"MELDARIA watermark configuration loaded: {path}");
        }
        catch (Exception exception)
        {
            _policy = new MELDARIAWatermarkPolicy();
            MELDARIARuntime.Log?.LogWarning($"MELDARIA watermark configuration unavailable; using '{MELDARIAWatermarkPolicy.BuiltInText}': {exception.Message}");
        }
    }

    internal static void Apply(PUI_Watermark watermark)
    {
        // Returns without changes when the policy is disabled or the watermark has no text
        // component.
        if (!_policy.Enabled || watermark == null || watermark.m_watermarkText == null)
        {
            return;
        }

        try
        {
            Language language = LocalizationAPI.CurrentLanguage;
            // Languages that are not listed map to an empty code, and Compose turns that into the
            // default line.
            string code = language switch
            {
                Language.English => "en",
                Language.Korean => "ko",
                Language.Chinese_Simplified => "zh-CN",
                Language.Chinese_Traditional => "zh-TW",
                _ => string.Empty
            };

            string current = watermark.m_watermarkText.text;
            string patched = _policy.Compose(current, code);
            // SetText is called only when the text actually changed; richText is switched on so
            // the color and noparse tags are interpreted.
            if (!string.Equals(current, patched, StringComparison.Ordinal))
            {
                watermark.m_watermarkText.richText = true;
                watermark.m_watermarkText.SetText(patched);
            }
        }
        catch (Exception exception)
        {
            // Errors are logged through the throttled logger and are not rethrown out of the
            // postfix.
            MELDARIARuntime.LogThrottled("MELDARIA watermark update failed: " + exception.Message);
        }
    }
}

internal sealed class MELDARIAWatermarkPolicy
{
    internal const string BuiltInText = "MELDARIA BrinoDor";
    /// <summary>
    /// Holds the rendered lines: index 0 is the default and indices 1 to 4 follow LanguageKeys.
    /// They are built on the first Compose call, so later changes to Color or Texts are not picked
    /// up.
    /// </summary>
    private string[] _lines;
    public bool Enabled { get; set; } = true;
    public string DefaultText { get; set; } = BuiltInText;
    public string Color { get; set; } = "#FFFFFF";
    public Dictionary<string, string> Texts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    internal static MELDARIAWatermarkPolicy FromJson(string json)
    {
        var options = new System.Text.Json.JsonSerializerOptions{ PropertyNameCaseInsensitive = true };
        options.IncludeFields = false;
        // A JSON null literal yields null here, and that is turned into an exception.
        var policy = System.Text.Json.JsonSerializer.Deserialize<MELDARIAWatermarkPolicy>(json, options) ?? throw new System.Text.Json.JsonException("Watermark configuration must be a JSON object.");
        policy.DefaultText = Clean(policy.DefaultText, BuiltInText);
        policy.Color = NormalizeColor(policy.Color);
        // Copies the texts into a case-insensitive dictionary so that "EN" resolves the same as
        // "en". Keys that differ only in case make the copy throw, and Initialize then falls back
        // to defaults. A null Texts becomes empty.
        policy.Texts = policy.Texts == null
            ? new(StringComparer.OrdinalIgnoreCase)
            : new(policy.Texts, StringComparer.OrdinalIgnoreCase);
        return policy;
    }

    internal string Resolve(string language)
    {
        // Blank or whitespace text falls back in steps: Texts["ko"]="  " gives DefaultText, and a
        // blank DefaultText gives BuiltInText.
        return Texts is not null && language is not null && Texts.TryGetValue(language, out string resolved)
            ? Clean(resolved, Clean(DefaultText, BuiltInText))
            : Clean(DefaultText, BuiltInText);
    }

    internal string Compose(string original, string language)
    {
        _lines ??= new[]{Render(Resolve("")), Render(Resolve("en")), Render(Resolve("ko")), Render(Resolve("zh-CN")), Render(Resolve("zh-TW"))};
        string resolved = language switch{"en"=>_lines[1],"ko"=>_lines[2],"zh-CN"=>_lines[3],"zh-TW"=>_lines[4],_=>_lines[0]};
        if (string.IsNullOrEmpty(original))
        {
            return resolved;
        }

        int owned = 0;
        bool alreadyExact = false;
        // Walks the text line by line, leaving a trailing '\r' out of the comparison, and counts
        // lines equal to any rendered line.
        for (int start = 0; start < original.Length;)
        {
            int newline = original.IndexOf('\n', start);
            int end = newline < 0 ? original.Length : newline;
            int length = end - start;
            if (length > 0 && original[end - 1] == '\r')
            {
                length--;
            }
            if (IsOwnLine(original, start, length))
            {
                owned++;
                // This is rewritten for each owned line, so it ends up true only if the last owned
                // line is the final line and equals the current language's line.
                alreadyExact = end == original.Length && length == resolved.Length && string.CompareOrdinal(original, start, resolved, 0, length) == 0;
            }
            start = newline < 0 ? original.Length : newline + 1;
        }
        // For example, "A\n<line>" where <line> is the current one is returned unchanged.
        if (owned == 1 && alreadyExact)
        {
            return original;
        }
        if (owned == 0)
        {
            // With no owned line, trailing line breaks are trimmed and the line is appended:
            // "A\r\n" becomes "A\n<line>".
            return original.TrimEnd('\r', '\n') + "\n" + resolved;
        }

        // Otherwise every owned line, in any language, is dropped and one current line is
        // appended, so "A\n<old>\nB" becomes "A\nB\n<new>".
        var builder = new System.Text.StringBuilder(original.Length);
        for (int start = 0; start < original.Length;)
        {
            int newline = original.IndexOf('\n', start);
            int end = newline < 0 ? original.Length : newline;
            int length = end - start;
            if (length > 0 && original[end - 1] == '\r')
            {
                length--;
            }
            if (!IsOwnLine(original, start, length))
            {
                builder.Append(original, start, (newline < 0 ? end : newline + 1) - start);
            }
            start = newline < 0 ? original.Length : newline + 1;
        }

        string rebuilt = builder.ToString().TrimEnd('\r', '\n');
        // When the text held only owned lines, the result is the resolved line alone.
        return rebuilt.Length == 0 ? resolved : rebuilt + "\n" + resolved;
    }

    /// <summary>
    /// Wraps each '&lt;' in noparse tags so the configured text cannot open rich-text tags.
    /// </summary>
    private string Render(string text) => $"<color={Color}>{text.Replace("<", "<noparse><</noparse>")}</color>";
    private bool IsOwnLine(string text, int start, int length)
    {
        foreach (string candidate in _lines!)
        {
            if (length == candidate.Length && string.CompareOrdinal(text, start, candidate, 0, length) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts '#' followed by 6 or 8 hex digits; anything else, such as "#FF0", becomes "#FFFFFF".
    /// </summary>
    private static string NormalizeColor(string value) => value is { Length: 7 or 9 } hex && hex[0]=='#' && hex.Skip(1).All(Uri.IsHexDigit) ? value : "#FFFFFF";
    private static string Clean(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
