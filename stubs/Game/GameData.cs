// Stand-in for the game's data blocks: each block type loads from
// BepInEx/GameData/<BlockTypeName>.json, a JSON array of blocks with persistentID, name and the
// fields the plug-ins read.
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.InteropTypes;
using Localization;
using UnityEngine;

namespace GameData
{
    public abstract class GameDataBlockBase<T> : Il2CppObjectBase where T : GameDataBlockBase<T>
    {
        private static List<T> s_blocks = new();

        public uint persistentID { get; set; }
        public string name { get; set; } = "";
        public bool internalEnabled { get; set; } = true;

        public static T? GetBlock(uint id) => id == 0 ? null : s_blocks.FirstOrDefault(b => b.persistentID == id);
        public static T? GetBlock(string name) => s_blocks.FirstOrDefault(b => b.name == name);
        public static uint GetBlockID(string name) => GetBlock(name)?.persistentID ?? 0;
        public static bool HasBlock(uint id) => GetBlock(id) != null;
        public static bool HasBlock(string name) => GetBlock(name) != null;
        public static string GetBlockName(uint id) => GetBlock(id)?.name ?? "";
        public static T[] GetAllBlocks() => s_blocks.Where(b => b.internalEnabled).ToArray();
        public static T[] GetAllBlocksForEditor() => s_blocks.ToArray();

        /// <summary>Host: reads BepInEx/GameData/&lt;type name&gt;.json (an empty list when absent).</summary>
        public static void Load(string folder)
        {
            var path = Path.Combine(folder, typeof(T).Name + ".json");
            s_blocks = File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), GameDataLoader.Options) ?? new() : new();
        }

        public static void AddBlock(T block) => s_blocks.Add(block);
    }

    public static class GameDataLoader
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter(), new Vector3JsonConverter(), new LocalizedTextJsonConverter() },
        };

        /// <summary>Loads every block type of this assembly from the game's data folder.</summary>
        public static void LoadAll(string folder)
        {
            foreach (var t in typeof(GameDataLoader).Assembly.GetTypes())
            {
                if (t.IsAbstract || t.BaseType is not { IsGenericType: true } b || b.GetGenericTypeDefinition() != typeof(GameDataBlockBase<>)) continue;
                b.GetMethod("Load")!.Invoke(null, new object[] { folder });
            }
        }

        private sealed class Vector3JsonConverter : JsonConverter<Vector3>
        {
            public override Vector3 Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, float>>(ref reader)!;
                float Get(string k) => d.FirstOrDefault(kv => kv.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Value;
                return new Vector3(Get("x"), Get("y"), Get("z"));
            }

            public override void Write(Utf8JsonWriter w, Vector3 v, JsonSerializerOptions o) => JsonSerializer.Serialize(w, new { x = v.x, y = v.y, z = v.z });
        }
    }

    public class TextDataBlock : GameDataBlockBase<TextDataBlock>
    {
        public string English { get; set; } = "";
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName { get; set; } = "";
        public Player.InventorySlot inventorySlot { get; set; }
        public float ConsumableAmmoMax { get; set; }
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON { get; set; } = "";
        public eOfflineGearType Type { get; set; }
    }

    /// <summary>The player's stats; block 1 is the one the game uses (defaults when the file has none).</summary>
    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public float health { get; set; } = 25f;
        public float AmmoStandardInitial { get; set; } = 300f;
        public float AmmoSpecialInitial { get; set; } = 150f;
        public float AmmoClassInitial { get; set; } = 100f;
        public float walkMoveSpeed { get; set; } = 2.5f;
        public float runMoveSpeed { get; set; } = 5f;

        private static readonly PlayerDataBlock s_default = new() { persistentID = 1, name = "Default" };

        public static PlayerDataBlock Current => GetBlock(1) ?? s_default;
    }

    public class ChainedPuzzleDataBlock : GameDataBlockBase<ChainedPuzzleDataBlock>
    {
        public string PublicAlarmName { get; set; } = "";
        public bool TriggerAlarmOnActivate { get; set; }
    }

    public enum eOfflineGearType { StandardInventory, RundownSpecificInventory, DebugInventory }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public LocalizedText PublicName { get; set; } = new();
        public uint SemiArchetype { get; set; }
        public uint BurstArchetype { get; set; }
        public uint AutoArchetype { get; set; }
        public uint SemiBurstArchetype { get; set; }
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public LocalizedText _PublicName_k__BackingField = new();
        public LocalizedText PublicName { get => _PublicName_k__BackingField; set => _PublicName_k__BackingField = value; }
        public eWeaponFireMode FireMode { get; set; }
    }

    public enum eWeaponFireMode { Semi, Burst, Auto, SemiBurst, SentryGunShotgunSemi }

    public enum eWardenObjectiveEventTrigger { None, OnStart, OnMid, OnEnd }

    public enum eWardenObjectiveEventType { None = 0 }

    public class WardenObjectiveEventData : Il2CppObjectBase
    {
        public eWardenObjectiveEventType Type { get; set; }
        public eWardenObjectiveEventTrigger Trigger { get; set; }
        public float Delay { get; set; }
        public float Duration { get; set; }
        public bool Enabled { get; set; }
        public int Count { get; set; }
        public int SustainedEventSlotIndex { get; set; }
        public string WorldEventObjectFilter { get; set; } = "";
        public Vector3 Position { get; set; }
        public float FogTransitionDuration { get; set; }
        public eDimensionIndex DimensionIndex { get; set; }
        public LevelGeneration.LG_LayerType Layer { get; set; }
        public eLocalZoneIndex LocalIndex { get; set; }
        public LocalizedText CustomSubObjective { get; set; } = new();
        public LocalizedText CustomSubObjectiveHeader { get; set; } = new();
        public LocalizedText WardenIntel { get; set; } = new();
        public uint SoundID { get; set; }
        public uint ChainPuzzle { get; set; }
        public bool ClearDimension { get; set; }
    }
}

namespace Localization
{
    public class LocalizedText : Il2CppObjectBase
    {
        public uint Id { get; set; }
        public string? UntranslatedText { get; set; }

        /// <summary>The text block's text for Id when it has one, else the untranslated text.</summary>
        public static explicit operator string?(LocalizedText? t)
        {
            if (t == null) return null;
            var s = t.Id != 0 ? Text.Get(t.Id) : null;
            return string.IsNullOrEmpty(s) ? t.UntranslatedText : s;
        }

        public override string ToString() => (string?)this ?? "";
    }

    /// <summary>
    /// Text always resolves to the English field, whatever LocalizationAPI.CurrentLanguage holds,
    /// while the game's Text.Get gives the text of the current language.
    /// </summary>
    public static class Text
    {
        /// <summary>The English text of the TextDataBlock with that id, or "" when there is none.</summary>
        public static string Get(uint id) => GameData.TextDataBlock.GetBlock(id)?.English ?? "";

        public static string Format(uint id, params Il2CppSystem.Object[] args)
            => string.Format(Get(id), args.Select(a => (object)a.ToString()).ToArray());
    }
}

namespace GameData
{
    /// <summary>Reads a LocalizedText as a text block id (number) or an untranslated string.</summary>
    public sealed class LocalizedTextJsonConverter : JsonConverter<LocalizedText>
    {
        public override LocalizedText Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number: return new LocalizedText { Id = reader.GetUInt32() };
                case JsonTokenType.String: return new LocalizedText { UntranslatedText = reader.GetString() };
                case JsonTokenType.Null: return null!;
            }
            using var doc = JsonDocument.ParseValue(ref reader);
            var r = new LocalizedText();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Number) r.Id = p.Value.GetUInt32();
                if (p.Name.Equals("UntranslatedText", StringComparison.OrdinalIgnoreCase)) r.UntranslatedText = p.Value.GetString();
            }
            return r;
        }

        public override void Write(Utf8JsonWriter w, LocalizedText v, JsonSerializerOptions o)
        {
            w.WriteStartObject();
            w.WriteNumber("Id", v.Id);
            w.WriteString("UntranslatedText", v.UntranslatedText);
            w.WriteEndObject();
        }
    }
}
