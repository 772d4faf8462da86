/*
 * Holds the settings for laser beams and a Unity component that builds one beam between two
 * points, draws it with line renderers, detects overlap with a trigger capsule and damages the
 * local player while they are inside it. The component's Definition, and optionally its Sensor,
 * must be set before Setup runs. Setup places the object at the beam's midpoint, builds the
 * waypoint path for MOVABLE beams, and then creates the visuals, the collider, a kinematic
 * rigidbody, an optional light and a level-lifetime state replicator. Every change to the enabled
 * state goes through ApplyEnabled, whether it comes from SetEnabled or from replicated state.
 * Update moves movable beams along the path, and OnDestroy destroys the materials the component
 * created.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using FloLib.Networks.Replications;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace AldeTor;

public sealed class MELDARIALaserRoomDefinition
{
    /// <summary>
    /// In the shown code Count is used only as an identifier, in log text and in the
    /// "LaserRoom:{Count}" keys for the replicator and the audit.
    /// </summary>
    public int Count { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A light is created only when both LightIntensity and LightRange are above zero, so the
    /// default of 0 means no light.
    /// </summary>
    public float LightIntensity { get; set; } = 0f;

    /// <summary>
    /// Sets the beam's enabled state after Setup and also seeds the initial replicated state.
    /// </summary>
    public bool StartEnabled { get; set; } = true;

    public List<MELDARIALaserRoomSensorDefinition> LaserGroup { get; set; } = new();

    public List<MELDARIALaserRoomSensorDefinition> SensorGroup { get; set; } = new();

    public MELDARIAVec3 StartPosition { get; set; } = new MELDARIAVec3 { x = 0f, y = 1.5f, z = 0f };

    public MELDARIAVec3 EndPosition { get; set; } = new MELDARIAVec3 { x = 10f, y = 1.5f, z = 0f };

    /// <summary>
    /// Setup raises values below 0.01 to 0.01; the drawn width is twice this value and the trigger
    /// capsule uses it directly.
    /// </summary>
    public float Radius { get; set; } = 0.06f;

    public float DamagePerSecond { get; set; } = 8f;

    public bool DamagePlayers { get; set; } = true;

    /// <summary>
    /// BuildLaserVisual clamps this to 1 (core only) or 2 (core plus one glow).
    /// </summary>
    public int VisualLayers { get; set; } = 1;

    public float CoreWidthScale { get; set; } = 1f;

    public float GlowWidthScale { get; set; } = 1f;

    public float LightRange { get; set; } = 3f;

    public MELDARIAVec4 Color { get; set; } = new MELDARIAVec4 { r = 1f, g = 0f, b = 0f, a = 1f };

    /// <summary>
    /// Only "MOVABLE", matched case-insensitively, turns on waypoint movement; any other value
    /// leaves the beam fixed.
    /// </summary>
    public string SensorType { get; set; } = "BASIC";

    /// <summary>
    /// Speed in world units per second along the waypoint path; zero or negative values fall back
    /// to 1.
    /// </summary>
    public float MovingSpeedMulti { get; set; } = 1f;

    /// <summary>
    /// Waypoints for whichever beam endpoint the first waypoint lies nearer to; they are not the
    /// beam's centre.
    /// </summary>
    public List<MELDARIAVec3> MovingPosition { get; set; } = new() { new MELDARIAVec3() };
}

/// <summary>
/// When assigned to a component's Sensor, it overrides the room's endpoints and its non-empty
/// waypoint list; all other settings still come from the room definition.
/// </summary>
public sealed class MELDARIALaserRoomSensorDefinition
{
    public MELDARIAVec3 StartPosition { get; set; } = new MELDARIAVec3 { x = 0f, y = 1.5f, z = 0f };

    public MELDARIAVec3 EndPosition { get; set; } = new MELDARIAVec3 { x = 10f, y = 1.5f, z = 0f };

    public List<MELDARIAVec3> MovingPosition { get; set; } = new() { new MELDARIAVec3() };
}

public sealed class MELDARIAVec4
{
    public float r { get; set; }

    public float g { get; set; }

    public float b { get; set; }

    /// <summary>
    /// Alpha defaults to opaque when it is omitted.
    /// </summary>
    public float a { get; set; } = 1f;
}

internal sealed class MELDARIALaserRoomComponent : MonoBehaviour
{
    /// <summary>
    /// If this shader is not found, CreateMaterial falls back to "Sprites/Default".
    /// </summary>
    private const string ShaderName = "Unlit/Color";

    private readonly List<LineRenderer> _lines = new();
    /// <summary>
    /// Tracks every material this component creates so that OnDestroy can destroy them.
    /// </summary>
    private readonly List<Material> _materials = new();

    private GameObject? _visual;
    private CapsuleCollider? _trigger;
    private Light? _light;
    private Vector3 _basePosition;
    private bool _isMovable;
    private int _moveSegmentIndex;
    /// <summary>
    /// Progress along the current segment, from 0 to 1; it can briefly go above 1 until Update
    /// carries it into the next segment.
    /// </summary>
    private float _moveSegmentLerp;
    private float _movementSpeed;
    private bool _enabled;
    private readonly List<Vector3> _movingPositions = new();
    /// <summary>
    /// Added to a start-anchored waypoint, or subtracted from an end-anchored one, it gives the
    /// beam centre for that waypoint.
    /// </summary>
    private Vector3 _centerOffsetFromStart;
    private LaserMovementAnchor _movementAnchor;

    /// <summary>
    /// The beam endpoint that the waypoints of a MOVABLE beam describe.
    /// </summary>
    private enum LaserMovementAnchor { Start, End }

    /// <summary>
    /// Stays null when the id is 0 or creation fails; enable changes then stay local.
    /// </summary>
    private StateReplicator<MELDARIALaserRoomSyncState>? _stateReplicator;

    internal MELDARIALaserRoomDefinition? Definition;
    internal MELDARIALaserRoomSensorDefinition? Sensor;

    /// <summary>
    /// Registers the managed type with the IL2CPP runtime so it can be added as a component.
    /// </summary>
    static MELDARIALaserRoomComponent()
    {
        ClassInjector.RegisterTypeInIl2Cpp<MELDARIALaserRoomComponent>();
    }

    /// <summary>
    /// Returns early, leaving the object without visuals, collider or replicator, when Definition
    /// is null or the beam is shorter than 0.1.
    /// </summary>
    internal void Setup(uint replicatorId)
    {
        var definition = Definition;
        if (definition == null)
        {
            MELDARIARuntime.Log?.LogError("LaserRoom Setup failed: definition is null.");
            return;
        }

        var sensor = Sensor;
        var start = GetStartPosition(definition, sensor);
        var end = GetEndPosition(definition, sensor);
        var direction = end - start;
        var length = direction.magnitude;
        var radius = Mathf.Max(0.01f, definition.Radius);
        if (length < 0.1f)
        {
            MELDARIARuntime.Log?.LogWarning($"LaserRoom Count={definition.Count} endpoint distance is too short. Laser skipped.");
            return;
        }

        // With the default endpoints (0,1.5,0) and (10,1.5,0), the centre is (5,1.5,0) and the
        // length is 10. The rotation makes local +Z point along the beam, which the line points
        // and the capsule both rely on.
        var center = (start + end) * 0.5f;
        var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        _centerOffsetFromStart = center - start;

        transform.position = center;
        transform.rotation = rotation;
        _basePosition = center;
        // Must run after _basePosition and _centerOffsetFromStart are set, because it reads both.
        SetupMovement();

        _visual = new GameObject("Visual");
        _visual.transform.SetParent(transform, false);

        var laserColor = ToColor(definition.Color);
        BuildLaserVisual(
            length,
            radius,
            laserColor,
            definition.VisualLayers,
            definition.CoreWidthScale,
            definition.GlowWidthScale);

        _trigger = gameObject.AddComponent<CapsuleCollider>();
        _trigger.isTrigger = true;
        // Direction 2 is the local Z axis, the beam's axis, so a capsule of height length spans
        // from one endpoint to the other.
        _trigger.direction = 2;
        _trigger.radius = radius;
        _trigger.height = length;
        _trigger.center = Vector3.zero;

        // Unity sends trigger messages only when a rigidbody is involved; making it kinematic
        // keeps physics from moving the beam.
        var body = gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        if (definition.LightIntensity > 0f && definition.LightRange > 0f)
        {
            _light = _visual.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = laserColor;
            _light.intensity = definition.LightIntensity;
            _light.range = definition.LightRange;
        }

        // The replicator is created first, so ApplyEnabled then sets the local state to match the
        // seeded replicated state.
        SetupNetworkState(definition.StartEnabled, replicatorId);
        ApplyEnabled(definition.StartEnabled);

        // These points are only for the log line; they are rebuilt from the transform as a check
        // on the placement.
        var localStart = transform.TransformPoint(new Vector3(0f, 0f, -length * 0.5f));
        var localEnd = transform.TransformPoint(new Vector3(0f, 0f, length * 0.5f));
        MELDARIARuntime.Log?.LogMessage(
            $"LaserRoom built Count={definition.Count} Center={FormatVector(center)} Start={FormatVector(localStart)} End={FormatVector(localEnd)} Length={length:0.###} Radius={radius:0.###}.");
    }

    /// <summary>
    /// Applies the change locally at once, then writes replicated state only when a replicator
    /// exists and the audit allows a master write.
    /// </summary>
    internal void SetEnabled(bool enabled)
    {
        ApplyEnabled(enabled);

        var definition = Definition;
        if (_stateReplicator != null && definition != null &&
            MELDARIANetworkStateAudit.Current.CanMasterWrite($"LaserRoom:{definition.Count}", $"SetEnabled:{enabled}"))
        {
            _stateReplicator.SetState(new MELDARIALaserRoomSyncState
            {
                Enabled = (byte)(enabled ? 1 : 0)
            });
        }
    }

    private void ApplyEnabled(bool enabled)
    {
        _enabled = enabled;
        if (_visual != null)
        {
            _visual.SetActive(enabled);
        }

        if (_trigger != null)
        {
            _trigger.enabled = enabled;
        }
    }

    private void SetupNetworkState(bool startEnabled, uint id)
    {
        var definition = Definition;
        if (definition == null)
        {
            return;
        }

        // An id of 0 means no replicator id was available, so the beam runs without state sync.
        if (id == 0)
        {
            MELDARIANetworkStateAudit.Current.ReplicatorFailed($"LaserRoom:{definition.Count}", "Replicator ID depleted");
            MELDARIARuntime.Log?.LogError($"LaserRoom Count={definition.Count}: Replicator ID depleted, state sync disabled.");
            return;
        }

        _stateReplicator = MELDARIAStateReplicatorCompat.Create(
            id,
            new MELDARIALaserRoomSyncState { Enabled = (byte)(startEnabled ? 1 : 0) },
            LifeTimeType.Level,
            $"LaserRoom:{definition.Count}");

        if (_stateReplicator == null)
        {
            MELDARIANetworkStateAudit.Current.ReplicatorFailed($"LaserRoom:{definition.Count}", "StateReplicator creation failed");
            MELDARIARuntime.Log?.LogError($"LaserRoom Count={definition.Count}: StateReplicator creation failed, state sync disabled.");
            return;
        }

        _stateReplicator.OnStateChanged += OnStateChanged;
        MELDARIANetworkStateAudit.Current.ReplicatorCreated($"LaserRoom:{definition.Count}", id, "Level");
    }

    /// <summary>
    /// Every replicated change, including a recall, is applied; recalls are also reported to the
    /// audit with the old and new values.
    /// </summary>
    private void OnStateChanged(MELDARIALaserRoomSyncState oldState, MELDARIALaserRoomSyncState newState, bool isRecall)
    {
        var definition = Definition;
        var enabled = newState.Enabled != 0;
        ApplyEnabled(enabled);

        if (definition != null && isRecall)
        {
            MELDARIANetworkStateAudit.Current.StateRecall(
                $"LaserRoom:{definition.Count}",
                (oldState.Enabled != 0).ToString(),
                enabled.ToString());
        }
    }

    /// <summary>
    /// Runs each physics step while a collider overlaps. Only the local player is damaged, so each
    /// client handles just its own player.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        var definition = Definition;
        if (!_enabled || definition == null)
        {
            return;
        }

        if (definition.DamagePlayers)
        {
            var player = ResolvePlayer(other);
            if (player != null && player.Owner.IsLocal && definition.DamagePerSecond > 0f)
            {
                if (MELDARIALaserDamageProtection.ShouldSkipDamage(player))
                {
                    return;
                }
                // In physics callbacks Time.deltaTime is the fixed timestep, so the default 8 per
                // second with a 0.02 s step deals 0.16 per call.
                ApplySmoothDamage(player, definition.DamagePerSecond * Time.deltaTime);
                return;
            }
        }
    }

    private void Update()
    {
        if (!_enabled || !_isMovable || _movingPositions.Count < 2)
        {
            return;
        }

        var start = _movingPositions[_moveSegmentIndex];
        var end = _movingPositions[_moveSegmentIndex + 1];
        // The 0.001 floor keeps two coincident waypoints from causing a division by zero.
        var distance = Mathf.Max(0.001f, Vector3.Distance(start, end));
        _moveSegmentLerp += Time.deltaTime * _movementSpeed / distance;

        // The loop carries any overshoot across several short segments in one frame and wraps from
        // the last segment back to segment 0. Since SetupMovement both starts and ends the path at
        // the base position, the wrap does not jump.
        while (_moveSegmentLerp >= 1f)
        {
            _moveSegmentLerp -= 1f;
            _moveSegmentIndex++;
            if (_moveSegmentIndex >= _movingPositions.Count - 1)
            {
                _moveSegmentIndex = 0;
            }

            start = _movingPositions[_moveSegmentIndex];
            end = _movingPositions[_moveSegmentIndex + 1];
            distance = Mathf.Max(0.001f, Vector3.Distance(start, end));
        }

        // SmoothStep eases each segment, so the beam slows down near every waypoint.
        var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_moveSegmentLerp));
        transform.position = Vector3.Lerp(start, end, t);
    }

    private void BuildLaserVisual(
        float length,
        float radius,
        Color color,
        int visualLayers,
        float coreWidthScale,
        float glowWidthScale)
    {
        var layers = Mathf.Clamp(visualLayers, 1, 2);
        var baseWidth = radius * 2f;

        for (var i = 0; i < layers; i++)
        {
            var lineObject = new GameObject(i == 0 ? "Core" : $"Glow_{i}");
            lineObject.transform.SetParent(_visual!.transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(0f, 0f, -length * 0.5f));
            line.SetPosition(1, new Vector3(0f, 0f, length * 0.5f));
            line.numCapVertices = 4;
            line.numCornerVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // With two layers, the glow layer has layerT 1, which gives width glowWidthScale and
            // alpha 0.12 times the colour's alpha. The core always has full alpha and
            // coreWidthScale.
            var layerT = layers == 1 ? 0f : (float)i / (layers - 1);
            var widthScale = i == 0 ? coreWidthScale : Mathf.Lerp(1f, glowWidthScale, layerT);
            var alpha = i == 0 ? 1f : Mathf.Lerp(0.45f, 0.12f, layerT);
            var layerColor = new Color(color.r, color.g, color.b, color.a * alpha);
            // Widths never drop below 0.005, however small the radius or scale.
            line.startWidth = Mathf.Max(0.005f, baseWidth * widthScale);
            line.endWidth = line.startWidth;
            line.material = CreateMaterial(layerColor);
            _lines.Add(line);
        }
    }

    /// <summary>
    /// Looks on the collider's own object first and then on its parents; any exception is treated
    /// as no player.
    /// </summary>
    private static PlayerAgent? ResolvePlayer(Collider collider)
    {
        try
        {
            var player = collider.GetComponent<PlayerAgent>();
            if (player != null)
            {
                return player;
            }

            return collider.GetComponentInParent<PlayerAgent>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds _movingPositions as world-space centre positions. With the defaults and MOVABLE,
    /// the single waypoint (0,0,0) is nearer the start, so the list becomes (5,1.5,0), (5,0,0),
    /// (5,1.5,0), and the beam dips by 1.5 and comes back.
    /// </summary>
    private void SetupMovement()
    {
        var definition = Definition;
        _movingPositions.Clear();
        _moveSegmentIndex = 0;
        _moveSegmentLerp = 0f;

        if (definition == null)
        {
            _isMovable = false;
            return;
        }

        _movementSpeed = definition.MovingSpeedMulti > 0f ? definition.MovingSpeedMulti : 1f;
        _isMovable = string.Equals(definition.SensorType, "MOVABLE", StringComparison.OrdinalIgnoreCase);
        var movingPositions = GetMovingPosition(definition, Sensor);
        if (!_isMovable || movingPositions.Count < 1)
        {
            return;
        }

        var start = GetStartPosition(definition, Sensor);
        var end = GetEndPosition(definition, Sensor);
        var firstPoint = movingPositions[0].ToVector3();
        // The anchor is whichever endpoint the first waypoint is nearer to; a tie goes to Start.
        _movementAnchor = GetMovementAnchor(firstPoint, start, end);

        // When the first waypoint is not at the anchor endpoint, the path first starts from the
        // beam's current centre.
        if (!Approximately(_movementAnchor == LaserMovementAnchor.End ? end : start, firstPoint))
        {
            _movingPositions.Add(_basePosition);
        }

        for (var i = 0; i < movingPositions.Count; i++)
        {
            var anchorPoint = movingPositions[i].ToVector3();
            var centerPoint = AnchorPointToCenter(anchorPoint);
            // Skips a waypoint that lands on the same centre as the previous one.
            if (_movingPositions.Count == 0 || !Approximately(_movingPositions[_movingPositions.Count - 1], centerPoint))
            {
                _movingPositions.Add(centerPoint);
            }
        }

        // Ends the path back at the base position, which closes the loop for Update's wrap.
        if (_movingPositions.Count > 0 && !Approximately(_basePosition, _movingPositions[_movingPositions.Count - 1]))
        {
            _movingPositions.Add(_basePosition);
        }

        // A single waypoint at the anchor produces just one entry, the base position, so movement
        // is turned off.
        _isMovable = _movingPositions.Count >= 2;
    }

    private static bool Approximately(Vector3 a, Vector3 b)
    {
        // Compares squared distance, so points within 0.01 units count as equal.
        return (a - b).sqrMagnitude < 0.0001f;
    }

    private Vector3 AnchorPointToCenter(Vector3 anchorPoint)
    {
        return _movementAnchor == LaserMovementAnchor.End
            ? anchorPoint - _centerOffsetFromStart
            : anchorPoint + _centerOffsetFromStart;
    }

    private static LaserMovementAnchor GetMovementAnchor(Vector3 firstPoint, Vector3 start, Vector3 end)
    {
        var startDistance = (firstPoint - start).sqrMagnitude;
        var endDistance = (firstPoint - end).sqrMagnitude;
        return endDistance < startDistance
            ? LaserMovementAnchor.End
            : LaserMovementAnchor.Start;
    }

    private static Vector3 GetStartPosition(MELDARIALaserRoomDefinition definition, MELDARIALaserRoomSensorDefinition? sensor)
    {
        return (sensor?.StartPosition ?? definition.StartPosition).ToVector3();
    }

    private static Vector3 GetEndPosition(MELDARIALaserRoomDefinition definition, MELDARIALaserRoomSensorDefinition? sensor)
    {
        return (sensor?.EndPosition ?? definition.EndPosition).ToVector3();
    }

    private static List<MELDARIAVec3> GetMovingPosition(MELDARIALaserRoomDefinition definition, MELDARIALaserRoomSensorDefinition? sensor)
    {
        // Uses the sensor's list only when it is non-empty; a null list on the definition becomes
        // an empty list.
        return sensor?.MovingPosition is { Count: > 0 } ? sensor.MovingPosition : (definition.MovingPosition ?? new List<MELDARIAVec3>());
    }

    /// <summary>
    /// Applies the damage through NoAirDamage. If health is then at or below 1.01, it also passes
    /// the same amount to OnIncomingDamage. Any exception is logged through the throttled logger
    /// and not rethrown.
    /// </summary>
    private static void ApplySmoothDamage(PlayerAgent player, float damage)
    {
        if (damage <= 0f || player.Damage == null)
        {
            return;
        }

        try
        {
            player.Damage.NoAirDamage(damage);
            if (player.Damage.Health <= 1.01f)
            {
                player.Damage.OnIncomingDamage(damage, 0f, null);
            }
        }
        catch (Exception exception)
        {
            MELDARIARuntime.LogThrottled("LaserRoom player damage failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private Material CreateMaterial(Color color)
    {
        var shader = Shader.Find(ShaderName);
        var material = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
        material.color = color;
        _materials.Add(material);
        return material;
    }

    private static Color ToColor(MELDARIAVec4 color)
    {
        return new Color(color.r, color.g, color.b, color.a);
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:0.###}, {value.y:0.###}, {value.z:0.###})";
    }

    /// <summary>
    /// The materials were created with new Material, so they are destroyed here explicitly along
    /// with clearing the lists and the replicator reference.
    /// </summary>
    private void OnDestroy()
    {
        for (var i = 0; i < _materials.Count; i++)
        {
            var material = _materials[i];
            if (material != null)
            {
                Destroy(material);
            }
        }

        _materials.Clear();
        _lines.Clear();
        _stateReplicator = null;
    }
}
