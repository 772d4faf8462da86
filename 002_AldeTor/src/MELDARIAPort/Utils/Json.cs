#pragma warning disable CS8625

using ExtraObjectiveSetup.JSON;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldeTor.MELDARIAPort.Utils;

internal static class Json
{
    public static T? Deserialize<T>(string json)
    {
        return EOSJson.Deserialize<T>(json);
    }

    public static object? Deserialize(Type type, string json)
    {
        return EOSJson.Deserialize(type, json);
    }

    public static string Serialize<T>(T value)
    {
        return EOSJson.Serialize(value);
    }

    /// <summary>
    /// Reads the whole file and deserializes it, so config can come back null.
    /// </summary>
    public static void Load<T>(string filePath, out T config)
    where T : new()
    {
        config = Deserialize<T>(File.ReadAllText(filePath));
    }
}
