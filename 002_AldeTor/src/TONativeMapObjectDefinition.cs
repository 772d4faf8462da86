namespace AldeTor;

/// <summary>
/// One layout's native map objects, read from NativeMapObjects/&lt;layout id&gt;.json.
/// </summary>
public sealed class TONativeMapObjectDefinition
{
    public bool Enabled { get; set; } = true;
    public List<TONativeMapObjectEntry>? Objects { get; set; }
}

/// <summary>
/// One copy of a game prefab, or of one of its children with SourceType "PrefabPart", placed at
/// Position, Rotation (Euler degrees) and Scale.
/// </summary>
public sealed class TONativeMapObjectEntry
{
    public string? Id { get; set; }
    public bool Enabled { get; set; } = true;
    public string? PrefabPath { get; set; }
    public string? SourceType { get; set; }
    public string? SourceChildPath { get; set; }
    public List<int>? SourceChildIndices { get; set; }
    public string? SourceShard { get; set; }
    public bool CollisionEnabled { get; set; }
    public string? CollisionMode { get; set; }
    public bool MakeRigidbodiesKinematic { get; set; }
    public string? BehaviourMode { get; set; }
    public List<TONativeMapObjectPart>? Parts { get; set; }
    public TONativeMapObjectVector3? Position { get; set; }
    public TONativeMapObjectVector3? Rotation { get; set; }
    public TONativeMapObjectVector3? Scale { get; set; }
}

/// <summary>
/// A child of a whole-prefab copy, by path from the copy's root, switched on or off.
/// </summary>
public sealed class TONativeMapObjectPart
{
    public string? Path { get; set; }
    public bool Active { get; set; }
}

public sealed class TONativeMapObjectVector3
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
