/*
 * GearRef holds a gear reference that is either a numeric persistent ID or a block name, read from
 * a JSON number or string. Resolve turns it into an ID at call time, sending names through the
 * offline gear name lookup in Effects.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace SupplyCrate;
[JsonConverter(typeof(GearRefConverter))]
public class GearRef {
    public uint ID { get; }
    public string Name { get; }

    public GearRef(uint id) => ID = id;
    public GearRef(string name) => Name = name;

    /// <summary>
    /// A name is looked up on every call and yields 0 when no block has that name. Otherwise the
    /// stored ID is returned as is.
    /// </summary>
    public uint Resolve() => Name != null ? Effects.FindOfflineGearByName(Name) : ID;

    public override string ToString() => Name ?? ID.ToString();
}

public class GearRefConverter : JsonConverter<GearRef> {
    public override GearRef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.Number: return new GearRef(reader.GetUInt32());
            case JsonTokenType.String:
                var t = reader.GetString()?.Trim();
                // An empty or all-whitespace string counts the same as JSON null and produces no
                // reference.
                if (string.IsNullOrEmpty(t)) return null;
                // The string "42" becomes ID 42, while "Rifle" is kept as a name to resolve later.
                return uint.TryParse(t, out var id) ? new GearRef(id) : new GearRef(t);
            case JsonTokenType.Null: return null;
            default: throw new JsonException("Gear reference must be a persistentID or a name");
        }
    }

    public override void Write(Utf8JsonWriter writer, GearRef value, JsonSerializerOptions options) {
        if (value == null) { writer.WriteNullValue(); return; }
        // A name is written as a string and an ID as a number. A name made only of digits would
        // therefore read back as an ID.
        if (value.Name != null) writer.WriteStringValue(value.Name);
        else writer.WriteNumberValue(value.ID);
    }
}
