/*
 * Turns a raw text value or a localized-text object into a display string. Resolve trims the input
 * and reads it as a numeric text id, or asks MTFOPartialDataIdResolver to map it to one, then
 * looks the id up in Localization.Text. ResolveObject reads an Id member by reflection, then
 * UntranslatedText, then ToString. Exceptions are logged through MELDARIARuntime.LogThrottled
 * rather than rethrown.
 */
using System;
using System.Reflection;

namespace AldeTor;

internal static class MELDARIATextResolver
{
    internal static string Resolve(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        string clean = text.Trim();

        try
        {
            // Zero is excluded, so "0" goes on to the named-id lookup and, if that also fails, is
            // returned unchanged.
            if (uint.TryParse(clean, out uint textId) && textId != 0)
            {
                return Localization.Text.Get(textId);
            }

            if (MTFOPartialDataIdResolver.TryResolve(clean, out uint namedId) && namedId != 0)
            {
                return Localization.Text.Get(namedId);
            }
        }
        catch (Exception ex)
        {
            MELDARIARuntime.LogThrottled($"MELDARIA text resolver failed for '{clean}': {ex.Message}");
        }

        // Returns the original untrimmed input, so "  abc " keeps its spaces.
        return text;
    }

    internal static string ResolveObject(object? value)
    {
        if (value == null) return string.Empty;

        try
        {
            uint id = ReadUInt(value, "Id");
            if (id != 0)
            {
                string localized = Localization.Text.Get(id);
                // Text equal to the type name "Localization.LocalizedText" counts as no
                // translation, and the fallbacks are tried.
                if (!string.IsNullOrWhiteSpace(localized)
                    && !localized.Equals("Localization.LocalizedText", StringComparison.Ordinal))
                {
                    return localized;
                }
            }

            string fallback = ReadMember(value, "UntranslatedText")?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback;

            string plain = value.ToString() ?? string.Empty;
            return plain.Equals("Localization.LocalizedText", StringComparison.Ordinal) ? string.Empty : plain;
        }
        catch (Exception ex)
        {
            MELDARIARuntime.LogThrottled($"MELDARIA localized object resolver failed: {ex.Message}");
            return string.Empty;
        }
    }

    private static uint ReadUInt(object value, string name)
    {
        object? raw = ReadMember(value, name);
        // Convert.ToUInt32 throws on negative or non-numeric values, and ResolveObject's catch
        // then returns an empty string.
        return raw == null ? 0u : Convert.ToUInt32(raw);
    }

    private static object? ReadMember(object value, string name)
    {
        Type type = value.GetType();
        BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // The property is tried first, and a null property value falls through to a field with the
        // same name.
        PropertyInfo? prop = type.GetProperty(name, flags);
        object? propValue = prop?.GetValue(value);
        if (propValue != null) return propValue;
        FieldInfo? field = type.GetField(name, flags);
        return field?.GetValue(value);
    }
}
