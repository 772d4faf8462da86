/*
 * Describes the SupplyCrate JSON config: a prefab name and, for each main level layout, a list of
 * crate definitions. Each crate is placed by dimension, layer, local zone and area index, plus a
 * position and an Euler rotation. It also carries profiles with item ids, pack uses and gear lists
 * or from-to gear maps, and warden events for when it is used. Plugin.Load fills one instance from
 * SupplyCrate.json.
 */
using GameData;
using LevelGeneration;
using System.Collections.Generic;
using UnityEngine;

namespace SupplyCrate;

public class SupplyCrateConfig
{
    public string Prefab { get; set; } = "";
    public List<LevelCrates> Levels { get; set; } = new();
}

public class LevelCrates
{
    public uint MainLevelLayout { get; set; }
    public List<CrateDefinition> Crates { get; set; } = new();
}

public enum CrateCategory { Resource, Gear }

public enum GearSlot { Standard, Special, Melee, Class, Tool }

public class CrateDefinition
{
    public string WorldEventObjectFilter { get; set; } = "";
    public CrateCategory Category { get; set; }
    public List<CrateProfile> ProfileList { get; set; } = new();
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A crate whose JSON leaves this field out gets -1.
    /// </summary>
    public float InteractDuration { get; set; } = -1f;
    public List<WardenObjectiveEventData> EventsOnUsed { get; set; } = new();
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public string TerminalItemKey { get; set; } = "";
    public eDimensionIndex DimensionIndex { get; set; }
    public LG_LayerType Layer { get; set; }
    public eLocalZoneIndex LocalIndex { get; set; }
    public int AreaIndex { get; set; }
}

public class CrateProfile
{
    public int Index { get; set; }
    public string Type { get; set; } = "";
    public int Limit { get; set; }
    /// <summary>
    /// These are nullable, so a value missing from the JSON stays null and is not read as 0.
    /// </summary>
    public uint? ItemID { get; set; }
    public int? PackUses { get; set; }
    /// <summary>
    /// These two lists have no initializer, unlike the other lists, so they are null when the JSON
    /// omits them.
    /// </summary>
    public List<UniformEntry> GearList { get; set; }
    public List<MapEntry> GearMap { get; set; }
}

public class UniformEntry
{
    public GearSlot? Slot { get; set; }
    public GearRef To { get; set; }
}

public class MapEntry
{
    public GearRef From { get; set; }
    public GearRef To { get; set; }
}

/// <summary>Position and Rotation (Euler angles) are read by Json's Vector3 converter.</summary>
internal static class VectorExtensions
{
    /// <summary>
    /// Unity reads the angles in degrees and applies them Z first, then X, then Y.
    /// </summary>
    public static Quaternion ToQuaternion(this Vector3 euler) => Quaternion.Euler(euler);
}
