// Stand-in for the game's level generation: a level is built from its LevelLayoutDataBlock into
// zones with areas and course nodes, terminals (see Terminal.cs), a security door per zone after
// the first, world event triggers and big pickups; the host raises the build events around it.
// The zone data's TerminalPlacements, WorldEventTriggers and BigPickups entries name an Area index
// of the zone (a stand-in field; the game places them by seed).
using ChainedPuzzles;
using GameData;
using LevelGeneration;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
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
        public List<TerminalPlacementData> TerminalPlacements { get; set; } = new();
        public ProgressionPuzzleData ProgressionPuzzleToEnter { get; set; } = new();
        public uint ChainedPuzzleToEnter { get; set; }
        public Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> EventsOnUnlockDoor { get; set; } = new();
        /// <summary>Stand-in: the zone's world event triggers.</summary>
        public List<WorldEventTriggerData> WorldEventTriggers { get; set; } = new();
        /// <summary>Stand-in: the zone's big pickups.</summary>
        public List<BigPickupData> BigPickups { get; set; } = new();
    }

    public enum eProgressionPuzzleType { None, Keycard_SecurityBox, PowerGenerator_And_PowerCell, Locked_No_Key }

    public class ProgressionPuzzleData
    {
        public eProgressionPuzzleType PuzzleType { get; set; }
        public Localization.LocalizedText CustomText { get; set; } = new();
    }

    public class TerminalPlacementData
    {
        public int Area { get; set; }
        public List<CustomTerminalCommand> UniqueCommands { get; set; } = new();
    }

    public class CustomTerminalCommand
    {
        public string Command { get; set; } = "";
        public Localization.LocalizedText CommandDesc { get; set; } = new();
        public List<TerminalOutput> PostCommandOutputs { get; set; } = new();
        public List<WardenObjectiveEventData> CommandEvents { get; set; } = new();
        public TERM_CommandRule SpecialCommandRule { get; set; }
    }

    public class TerminalOutput
    {
        public string Output { get; set; } = "";
    }

    public enum eWorldEventTriggerKind { Collision, Lookat, Interact }

    public class WorldEventTriggerData
    {
        public string WorldEventObjectFilter { get; set; } = "";
        public eWorldEventTriggerKind Kind { get; set; }
        public int Area { get; set; }
        public float Radius { get; set; } = 2f;
        public List<WardenObjectiveEventData> Events { get; set; } = new();
    }

    public class BigPickupData
    {
        public uint ItemId { get; set; }
        public int Area { get; set; }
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
        public Il2CppSystem.Collections.Generic.List<LG_ComputerTerminal> TerminalsSpawnedInZone { get; } = new();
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

    /// <summary>The session's seeded random numbers (seeded by the layout at each build).</summary>
    public class SeededRandom
    {
        private readonly System.Random m_random;
        public SeededRandom(int seed) => m_random = new System.Random(seed);
        public int Range(int min, int max, string debugTag = "") => m_random.Next(min, max);
    }

    public static class Builder
    {
        public static LG_Floor CurrentFloor { get; private set; } = new();
        public static bool BuildDone { get; private set; }
        public static SeededRandom SessionSeedRandom { get; private set; } = new(0);

        /// <summary>
        /// Host: builds the zones and areas of a layout into a new floor, then each zone's
        /// terminals, security door (every zone after the first), world event triggers and big
        /// pickups.
        /// </summary>
        public static LG_Floor Build(LevelLayoutDataBlock layout)
        {
            Clear();
            SessionSeedRandom = new SeededRandom((int)layout.persistentID);
            var floor = new LG_Floor { gameObject = new GameObject("LG_Floor") };
            CurrentFloor = floor;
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
            foreach (var zone in floor.allZones)
            {
                foreach (var placement in zone.m_settings.TerminalPlacements)
                    LG_ComputerTerminal.Spawn(zone, AreaOf(zone, placement.Area), placement);
                if (zone != floor.allZones[0]) LG_SecurityDoor.Spawn(zone);
                foreach (var trigger in zone.m_settings.WorldEventTriggers) LG_WorldEventObject.Spawn(AreaOf(zone, trigger.Area), trigger);
                foreach (var pickup in zone.m_settings.BigPickups)
                {
                    var area = AreaOf(zone, pickup.Area);
                    var go = new GameObject("LG_PickupItem");
                    go.transform.SetParent(area.gameObject.transform, false);
                    go.AddComponent<LG_PickupItem>().SetupBigPickupItemWithItemId(pickup.ItemId);
                }
            }
            BuildDone = true;
            return floor;
        }

        /// <summary>Host: the level is unloaded (its objects go at the end of the frame, carried big pickups with it).</summary>
        public static void Clear()
        {
            BuildDone = false;
            PlayerBackpackManager.ClearCarriedItems();
            if (CurrentFloor.gameObject) UnityEngine.Object.Destroy(CurrentFloor.gameObject);
            CurrentFloor = new LG_Floor();
        }

        private static LG_Area AreaOf(LG_Zone zone, int index) => zone.m_areas[Math.Clamp(index, 0, zone.m_areas.Count - 1)];
    }

    public enum eDoorStatus { None, Closed, Closed_LockedWithKeyItem, Closed_LockedWithPowerGenerator, Closed_LockedWithNoKey, Closed_LockedWithChainedPuzzle, Closed_LockedWithChainedPuzzle_Alarm, Unlocked, Opening, Open, Destroyed }

    public struct pDoorState
    {
        public eDoorStatus status;
    }

    /// <summary>
    /// The security door into a zone. Its lock follows the zone's ProgressionPuzzleToEnter, else its
    /// ChainedPuzzleToEnter (an alarm lock when that puzzle triggers an alarm); solving the puzzle
    /// unlocks it. The game runs the zone's EventsOnUnlockDoor itself only when a key or a plain
    /// (non-alarm) chained puzzle unlocks it: leaving the alarm or the generator lock does not.
    /// </summary>
    public class LG_SecurityDoor : MonoBehaviour
    {
        public ExpeditionZoneData LinkedToZoneData { get; internal set; } = null!;
        public LG_Zone LinkedToZone { get; internal set; } = null!;
        public pDoorState m_lastState;
        public LG_SecurityDoor_Locks m_locks = null!;
        public ChainedPuzzleInstance? m_chainedPuzzle;
        public eDoorStatus LastStatus => m_lastState.status;

        internal static LG_SecurityDoor Spawn(LG_Zone zone)
        {
            var go = new GameObject($"SecurityDoor_{zone}");
            go.transform.SetParent(zone.gameObject.transform);
            go.transform.position = zone.m_areas[0].Position;
            var door = go.AddComponent<LG_SecurityDoor>();
            door.LinkedToZone = zone;
            door.LinkedToZoneData = zone.m_settings;
            var data = zone.m_settings;
            var puzzle = data.ChainedPuzzleToEnter != 0 ? ChainedPuzzleDataBlock.GetBlock(data.ChainedPuzzleToEnter) : null;
            door.m_lastState.status = data.ProgressionPuzzleToEnter?.PuzzleType switch
            {
                eProgressionPuzzleType.Keycard_SecurityBox => eDoorStatus.Closed_LockedWithKeyItem,
                eProgressionPuzzleType.PowerGenerator_And_PowerCell => eDoorStatus.Closed_LockedWithPowerGenerator,
                eProgressionPuzzleType.Locked_No_Key => eDoorStatus.Closed_LockedWithNoKey,
                _ when puzzle != null => puzzle.TriggerAlarmOnActivate ? eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm : eDoorStatus.Closed_LockedWithChainedPuzzle,
                _ => eDoorStatus.Closed,
            };
            if (puzzle != null)
            {
                door.m_chainedPuzzle = ChainedPuzzleManager.CreatePuzzleInstance(puzzle, zone.m_areas[0], go.transform.position, go.transform);
                door.m_chainedPuzzle.OnPuzzleSolved += new System.Action(() => door.AttemptChangeStatus(eDoorStatus.Unlocked));
            }
            door.m_locks = go.AddComponent<LG_SecurityDoor_Locks>();
            door.m_locks.Setup(door);
            return door;
        }

        /// <summary>A status change as it reaches this peer from the door's sync.</summary>
        public void AttemptChangeStatus(eDoorStatus status, bool isRecall = false)
            => OnSyncDoorStatusChange(new pDoorState { status = status }, isRecall);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnSyncDoorStatusChange(pDoorState state, bool isRecall)
        {
            var last = m_lastState.status;
            m_lastState = state;
            Console.WriteLine($"[Game] door {LinkedToZone}: {last} -> {state.status}{(isRecall ? " (recall)" : "")}");
            if (!isRecall && state.status is eDoorStatus.Unlocked or eDoorStatus.Open
                && last is eDoorStatus.Closed_LockedWithKeyItem or eDoorStatus.Closed_LockedWithChainedPuzzle)
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(LinkedToZoneData.EventsOnUnlockDoor, eWardenObjectiveEventTrigger.None, true);
        }

        /// <summary>
        /// A player uses the door: an unlocked door opens, a chained-puzzle lock starts its puzzle,
        /// other locks show their interaction text.
        /// </summary>
        public void AttemptOpen(PlayerAgent agent)
        {
            switch (m_lastState.status)
            {
                case eDoorStatus.Closed:
                case eDoorStatus.Unlocked:
                    AttemptChangeStatus(eDoorStatus.Open);
                    break;
                case eDoorStatus.Closed_LockedWithChainedPuzzle:
                case eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm:
                    m_chainedPuzzle?.AttemptInteract(eChainedPuzzleInteraction.Activate);
                    break;
                case eDoorStatus.Closed_LockedWithNoKey:
                    GuiManager.InteractionLayer.SetInteractPrompt((string?)m_locks.m_lockedWithNoKeyInteractionText ?? "", "", ePUIMessageStyle.Default);
                    break;
                default:
                    GuiManager.InteractionLayer.SetInteractPrompt($"Door is {m_lastState.status}", "", ePUIMessageStyle.Warning);
                    break;
            }
        }
    }

    public class LG_SecurityDoor_Locks : MonoBehaviour
    {
        public Localization.LocalizedText m_lockedWithNoKeyInteractionText = new();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Setup(LG_SecurityDoor door)
        {
            m_lockedWithNoKeyInteractionText = new Localization.LocalizedText { UntranslatedText = $"{door.LinkedToZone} is locked" };
        }
    }

    /// <summary>A world event object: its warden events run when it triggers.</summary>
    public class LG_WorldEventObject : MonoBehaviour
    {
        public string WorldEventObjectFilter = "";
        public List<WardenObjectiveEventData> m_events = new();

        internal static void Spawn(LG_Area area, WorldEventTriggerData data)
        {
            var go = new GameObject(data.WorldEventObjectFilter);
            go.transform.SetParent(area.gameObject.transform, false);
            LG_WorldEventObject trigger = data.Kind switch
            {
                eWorldEventTriggerKind.Collision => go.AddComponent<LG_CollisionWorldEventTrigger>(),
                eWorldEventTriggerKind.Lookat => go.AddComponent<LG_LookatWorldEventTrigger>(),
                _ => go.AddComponent<LG_InteractWorldEventTrigger>(),
            };
            trigger.WorldEventObjectFilter = data.WorldEventObjectFilter;
            trigger.m_events = data.Events;
            if (trigger is LG_CollisionWorldEventTrigger collision)
            {
                var sphere = go.AddComponent<SphereCollider>();
                sphere.isTrigger = true;
                sphere.radius = data.Radius;
                collision.m_collider = sphere;
            }
        }

        /// <summary>Host: fires the trigger as that player would.</summary>
        public void Fire(SNet_Player source)
        {
            switch (this)
            {
                case LG_CollisionWorldEventTrigger c: c.Trigger(source); break;
                case LG_LookatWorldEventTrigger l: l.Trigger(source); break;
                case LG_InteractWorldEventTrigger i: i.Trigger(source); break;
            }
        }

        protected void RunEvents(SNet_Player source)
        {
            Console.WriteLine($"[Game] {GetType().Name} '{WorldEventObjectFilter}' triggered by {source?.NickName}");
            foreach (var e in m_events) WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(e, eWardenObjectiveEventTrigger.None, true);
        }
    }

    public class LG_CollisionWorldEventTrigger : LG_WorldEventObject
    {
        public Collider m_collider = null!;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Trigger(SNet_Player source) => RunEvents(source);

        /// <summary>Whether the position is inside the collider (a sphere by its radius, else its bounds).</summary>
        public static bool IsInside(Collider collider, Vector3 position)
        {
            // This measures from transform.position and scales the radius by the largest signed
            // lossyScale component, whereas Unity centres a SphereCollider at its center offset
            // transformed into world space and scales its radius by the largest absolute scale
            // component.
            if (collider is SphereCollider sphere)
            {
                var s = sphere.transform.lossyScale;
                return Vector3.Distance(sphere.transform.position, position) <= sphere.radius * Math.Max(s.x, Math.Max(s.y, s.z));
            }
            return collider.bounds.Contains(position);
        }

        private void OnTriggerEnter(Collider other)
        {
            var agent = other.GetComponentInParent<PlayerAgent>();
            if (agent != null && agent.Alive) Trigger(agent.Owner);
        }
    }

    public class LG_LookatWorldEventTrigger : LG_WorldEventObject
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Trigger(SNet_Player source) => RunEvents(source);
    }

    public class LG_InteractWorldEventTrigger : LG_WorldEventObject
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Trigger(SNet_Player source) => RunEvents(source);
    }

    /// <summary>
    /// A big pickup lying in the level: its interaction puts the item into the player's
    /// InLevelCarry slot, and the player wields it.
    /// </summary>
    public class LG_PickupItem : MonoBehaviour
    {
        public GameObject m_root = null!;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetupBigPickupItemWithItemId(uint itemId)
        {
            var block = ItemDataBlock.GetBlock(itemId);
            m_root = new GameObject(block?.publicName ?? $"BigPickup_{itemId}");
            m_root.transform.SetParent(transform, false);
            var core = m_root.AddComponent<CarryItemPickup_Core>();
            core.ItemID = itemId;
            var interact = m_root.AddComponent<Interact_Pickup_PickupItem>();
            interact.InteractionMessage = $"Pick up {m_root.name}";
            interact.InteractDuration = 1f;
            interact.OnInteractionTriggered = new System.Action<PlayerAgent>(agent => PlayerBackpackManager.PickupBigItem(agent, core));
            core.m_interact = interact;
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
