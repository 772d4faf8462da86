using System;
using System.Linq;
using System.Text.RegularExpressions;
using GameData;

namespace AldeTor;

/// <summary>
/// The log of MELDARIA custom events: their registrations with ExtraObjectiveSetup and the EOS debug
/// lines about them, written through MELDARIARuntime.Log.
/// </summary>
internal static class MELDARIAEventLog
{
    /// <summary>
    /// Matches a MELDARIACustomEventType name as a whole word. Longer names are tried first, so
    /// FF_ResetGroup is not read as FF_Reset.
    /// </summary>
    private static readonly Regex EventNamePattern = new(
        @"\b(?:" + string.Join("|", Enum.GetNames(typeof(MELDARIACustomEventType)).OrderByDescending(name => name.Length)) + @")\b",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a number given as an id or type ("id 2010", "Type=2010") or in parentheses ("(2010)").
    /// </summary>
    private static readonly Regex EventIdPattern = new(
        @"(?:\b(?:id|type)\s*[:=]?\s*|\()(?<id>\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only MELDARIA event ids, and definitions made by this plug-in, are logged; other plug-ins'
    /// registrations are left to EOS.
    /// </summary>
    internal static void TrackRegistration(bool registered, uint eventID, Action<WardenObjectiveEventData> definition)
    {
        bool meldariaId = TryGetEventType(eventID, out MELDARIACustomEventType eventType);
        bool meldariaDefinition = definition?.Method.DeclaringType?.Assembly == typeof(MELDARIAEventLog).Assembly;
        if (!meldariaId && !meldariaDefinition)
        {
            return;
        }

        string eventName = meldariaId ? eventType.ToString() : "unknown";
        string owner = meldariaDefinition ? string.Empty : " (definition from another plug-in)";
        if (registered)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA event registered: Type={eventID} Name={eventName}{owner}.");
        }
        else
        {
            MELDARIARuntime.Log?.LogWarning($"MELDARIA event registration refused: Type={eventID} Name={eventName}{owner}.");
        }
    }

    /// <summary>
    /// Returns true when the line names a MELDARIA event and was written here, so EOS's own copy
    /// is suppressed. Every other line is left to EOS.
    /// </summary>
    internal static bool RouteDebug(string str)
    {
        if (string.IsNullOrEmpty(str) || MELDARIARuntime.Log == null || !IsAboutMeldariaEvent(str))
        {
            return false;
        }

        MELDARIARuntime.Log.LogDebug("[EOS] " + str);
        return true;
    }

    internal static void Warning(string message)
    {
        MELDARIARuntime.Log?.LogWarning(message);
    }

    private static bool IsAboutMeldariaEvent(string line)
    {
        if (EventNamePattern.IsMatch(line))
        {
            return true;
        }

        foreach (Match match in EventIdPattern.Matches(line))
        {
            if (uint.TryParse(match.Groups["id"].Value, out uint id) && TryGetEventType(id, out _))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryGetEventType(uint eventID, out MELDARIACustomEventType eventType)
    {
        eventType = (MELDARIACustomEventType)unchecked((int)eventID);
        return eventID <= int.MaxValue && Enum.IsDefined(typeof(MELDARIACustomEventType), eventType);
    }
}
