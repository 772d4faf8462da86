// Stand-in for the MTFO.Extension.PartialBlocks mod (PartialData): data blocks may name a
// persistentID by a string id; the ids are listed in <BepInEx>/GameData/PartialData/_persistentID.json,
// a JSON object that maps each string id to its persistentID, e.g. { "MyLevel": 100 }.
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace MTFO.Extension.PartialBlocks
{
    [BepInPlugin("MTFO.Extension.PartialBlocks", "PartialBlocks", "1.5.2")]
    public sealed class EntryPoint : BasePlugin
    {
        public override void Load()
        {
            PersistentIDManager.Load();
            Log.LogInfo($"PartialBlocks stand-in ready: {PersistentIDManager.Count} id(s) from {PartialDataManager.PartialDataPath}");
        }
    }

    public static class PartialDataManager
    {
        /// <summary>The PartialData folder beside the game's data blocks.</summary>
        public static string PartialDataPath => Path.Combine(Paths.BepInExRootPath, "GameData", "PartialData");
    }

    public static class PersistentIDManager
    {
        private static Dictionary<string, uint> s_ids = new();

        internal static int Count => s_ids.Count;

        /// <summary>Reads _persistentID.json of the PartialData folder; no file means no ids.</summary>
        internal static void Load()
        {
            var file = Path.Combine(PartialDataManager.PartialDataPath, "_persistentID.json");
            s_ids = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, uint>>(File.ReadAllText(file), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new()
                : new();
        }

        public static bool TryGetId(string id, out uint persistentID) => s_ids.TryGetValue(id, out persistentID);
    }

    /// <summary>Reads a persistentID given as a number, or as a string: a number in it, else a PartialData id.</summary>
    public sealed class PersistentIDConverter : JsonConverter<uint>
    {
        public override uint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String) return reader.GetUInt32();
            var text = reader.GetString()!;
            if (uint.TryParse(text, out var number)) return number;
            return PersistentIDManager.TryGetId(text, out var id) ? id : throw new JsonException($"unknown PartialData id '{text}'");
        }

        public override void Write(Utf8JsonWriter writer, uint value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
    }
}
