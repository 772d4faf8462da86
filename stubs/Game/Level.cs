// Stand-in for the game's level generation: a level is built from its LevelLayoutDataBlock into
// zones with areas and course nodes; the host raises the build events around it.
using GameData;
using LevelGeneration;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GameData
{
    public enum eLocalZoneIndex { Zone_0 = 0, Zone_1, Zone_2, Zone_3, Zone_4, Zone_5, Zone_6, Zone_7, Zone_8, Zone_9, Zone_10, Zone_11, Zone_12, Zone_13, Zone_14, Zone_15, Zone_16, Zone_17, Zone_18, Zone_19, Zone_20 }

    public class LevelLayoutDataBlock : GameDataBlockBase<LevelLayoutDataBlock>
    {
        public List<ExpeditionZoneData> Zones { get; set; } = new();
    }

    public class ExpeditionZoneData
    {
        public eLocalZoneIndex LocalIndex { get; set; }
        public LevelGeneration.LG_LayerType Layer { get; set; }
        public eDimensionIndex DimensionIndex { get; set; }
        /// <summary>Stand-in: how many areas the zone has, each a course node at its position.</summary>
        public List<Vector3> Areas { get; set; } = new();
        public string AliasOverride { get; set; } = "";
        public int Alias { get; set; }
    }
}

namespace AIGraph
{
    public class AIG_CourseNode : Il2CppObjectBase
    {
        private static int s_next;
        public int NodeID { get; } = ++s_next;
        public LevelGeneration.LG_LayerType LayerType => m_zone.Layer;
        public LevelGeneration.LG_Zone m_zone { get; internal set; } = null!;
        public LevelGeneration.LG_Area m_area { get; internal set; } = null!;
        public Vector3 Position { get; internal set; }
        public override string ToString() => $"node {NodeID} ({m_zone?.NavInfo.GetFormattedText(LevelGeneration.LG_NavInfoFormat.Full_And_Number_No_Formatting)})";
    }
}

namespace LevelGeneration
{
    public enum LG_LayerType : byte { MainLayer = 0, SecondaryLayer = 1, ThirdLayer = 2 }

    public enum LG_NavInfoFormat { Full, Full_And_Number, Full_And_Number_No_Formatting, Sentence_NoPrefix, Number }

    public enum eFloorInventoryObjectStatus { Default, Deactivated, Destroyed, UnLocked }

    public class LG_NavInfo
    {
        public string PrefixLong = "ZONE";
        public int Number;

        public string GetFormattedText(LG_NavInfoFormat format) => format switch
        {
            LG_NavInfoFormat.Number => Number.ToString(),
            LG_NavInfoFormat.Sentence_NoPrefix => $"{PrefixLong} {Number}",
            _ => $"{PrefixLong}_{Number}",
        };
    }

    public class LG_Area : Il2CppObjectBase
    {
        public AIGraph.AIG_CourseNode m_courseNode { get; internal set; } = null!;
        public LG_Zone m_zone { get; internal set; } = null!;
        public GameObject gameObject { get; internal set; } = null!;
        public Vector3 Position => m_courseNode.Position;
    }

    public class LG_Zone : Il2CppObjectBase
    {
        public eLocalZoneIndex LocalIndex { get; internal set; }
        public LG_LayerType Layer { get; internal set; }
        public eDimensionIndex DimensionIndex { get; internal set; }
        public int ID { get; internal set; }
        public string Alias => NavInfo.Number.ToString();
        public LG_NavInfo NavInfo { get; } = new();
        public Il2CppSystem.Collections.Generic.List<LG_Area> m_areas { get; } = new();
        public Il2CppSystem.Collections.Generic.List<AIGraph.AIG_CourseNode> m_courseNodes { get; } = new();
        public GameObject gameObject { get; internal set; } = null!;
        public ExpeditionZoneData m_settings { get; internal set; } = null!;
        public override string ToString() => NavInfo.GetFormattedText(LG_NavInfoFormat.Full_And_Number_No_Formatting);
    }

    public class LG_Floor : Il2CppObjectBase
    {
        public List<LG_Zone> allZones { get; } = new();
        public GameObject gameObject { get; internal set; } = null!;

        public bool TryGetZoneByLocalIndex(eDimensionIndex dimension, LG_LayerType layer, eLocalZoneIndex localIndex, out LG_Zone zone)
        {
            zone = allZones.FirstOrDefault(z => z.DimensionIndex == dimension && z.Layer == layer && z.LocalIndex == localIndex)!;
            return zone != null;
        }

        /// <summary>Stand-in: the course node whose area position is nearest to p.</summary>
        public AIGraph.AIG_CourseNode? NodeAt(Vector3 p)
            => allZones.SelectMany(z => z.m_courseNodes).OrderBy(n => Vector3.Distance(n.Position, p)).FirstOrDefault();
    }

    public static class Builder
    {
        public static LG_Floor CurrentFloor { get; private set; } = new();
        public static bool BuildDone { get; private set; }

        /// <summary>Host: builds the zones and areas of a layout into a new floor.</summary>
        public static LG_Floor Build(LevelLayoutDataBlock layout)
        {
            BuildDone = false;
            if (CurrentFloor.gameObject) UnityEngine.Object.Destroy(CurrentFloor.gameObject);
            var floor = new LG_Floor { gameObject = new GameObject("LG_Floor") };
            int id = 0;
            foreach (var zd in layout.Zones)
            {
                var zone = new LG_Zone { LocalIndex = zd.LocalIndex, Layer = zd.Layer, DimensionIndex = zd.DimensionIndex, ID = id++, m_settings = zd, gameObject = new GameObject($"Zone_{(int)zd.LocalIndex}") };
                zone.NavInfo.Number = zd.Alias != 0 ? zd.Alias : 100 + (int)zd.LocalIndex;
                zone.gameObject.transform.SetParent(floor.gameObject.transform);
                var areas = zd.Areas.Count > 0 ? zd.Areas : new List<Vector3> { Vector3.zero };
                foreach (var pos in areas)
                {
                    var area = new LG_Area { m_zone = zone, gameObject = new GameObject($"Area_{(char)('A' + zone.m_areas.Count)}") };
                    area.gameObject.transform.SetParent(zone.gameObject.transform);
                    area.gameObject.transform.position = pos;
                    area.m_courseNode = new AIGraph.AIG_CourseNode { m_zone = zone, m_area = area, Position = pos };
                    zone.m_areas.Add(area);
                    zone.m_courseNodes.Add(area.m_courseNode);
                }
                floor.allZones.Add(zone);
            }
            CurrentFloor = floor;
            BuildDone = true;
            return floor;
        }
    }

    public class LG_GenericTerminalItem : MonoBehaviour
    {
        public string TerminalItemKey { get; set; } = "";
        public string FloorItemLocation { get; set; } = "";
        public eFloorInventoryObjectStatus FloorItemStatus { get; set; }
        public AIGraph.AIG_CourseNode? SpawnNode { get; set; }

        public void Setup(string key, AIGraph.AIG_CourseNode? node = null)
        {
            TerminalItemKey = key;
            SpawnNode = node;
            Console.WriteLine($"[Game] terminal item {key} registered in {node}");
        }
    }
}

public enum eDimensionIndex { Reality = 0, Dimension_1, Dimension_2, Dimension_3, Dimension_4, Dimension_5, Dimension_6, Dimension_7, Dimension_8, Dimension_9, Dimension_10, Dimension_11, Dimension_12, Dimension_13, Dimension_14, Dimension_15, Dimension_16, Dimension_17, Dimension_18, Dimension_19, Dimension_20 }

public static class SerialGenerator
{
    private static int s_serial = 100;

    /// <summary>A serial number not handed out before in this session.</summary>
    public static int GetUniqueSerialNo() => ++s_serial;
}
