/*
 * Holds the loadout custody pieces that sit around the main custody logic: the JSON config shape
 * and its parser, bitmask rules for restored slots, extraction of an example config file, a
 * Harmony bridge that records which player sent a HUD interaction request, and a sphere trigger
 * that reports players to MELDARIALoadoutCustody.PlayerEntered. The bridge keeps a thread-static
 * context. The HUD request prefix sets it, and the postfix or finalizer puts back the previous
 * value. EOS event coroutines started during a request are wrapped so that each later step sees
 * the same context. Attach must have run for any of this context to exist.
 */
using Il2CppInterop.Runtime.Injection;
using Player;
using SNetwork;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace AldeTor
{
    /// <summary>
    /// One entry of ReturnTriggers. A property missing from the JSON keeps its initializer: Radius
    /// 3, empty Position and RestoreSlots, and StartEnabled false.
    /// </summary>
    internal sealed class MELDARIALoadoutReturnTriggerDefinition {
        public int ID { get; set; }
        public float[] Position { get; set; } = Array.Empty<float>();
        public float Radius { get; set; } = 3f;
        public List<string> RestoreSlots { get; set; } = new();
        public bool StartEnabled { get; set; }
    }

    /// <summary>
    /// MainLevelLayout and LevelLayoutID stay raw JsonElement values because TryParse hands them to
    /// the resolver rather than letting the serializer convert them.
    /// </summary>
    internal sealed class MELDARIALoadoutCustodyDefinition {
        public bool Enabled { get; set; }
        public JsonElement MainLevelLayout { get; set; }
        public JsonElement LevelLayoutID { get; set; }
        public List<string> KeepSlots { get; set; } = new();
        public List<string> HudRestoreSlots { get; set; } = new();
        public List<MELDARIALoadoutReturnTriggerDefinition> ReturnTriggers { get; set; } = new();
    }

    internal static class MELDARIALoadoutCustodyConfig {
        /// <summary>
        /// Reads the text twice. A JsonDocument pass finds and resolves the layout into layoutId
        /// and resolvedBy, then a full deserialization builds the definition. The out values are
        /// reset first, so on any failure definition is null and layoutId is 0. Any exception, such
        /// as malformed JSON or a type mismatch, becomes error and a false return.
        /// </summary>
        internal static bool TryParse(string content, MELDARIALoadoutLayoutResolver resolver,
            out MELDARIALoadoutCustodyDefinition definition, out uint layoutId, out string resolvedBy, out string error) {
            definition = null; layoutId = 0; resolvedBy = string.Empty; error = string.Empty;
            try {
                using var document = JsonDocument.Parse(content, DocumentOptions);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) { error = "root must be a JSON object"; return false; }
                // The && short-circuits, so when both properties exist MainLevelLayout is used and
                // LevelLayoutID is ignored.
                if (!TryGetProperty(root, "MainLevelLayout", out var layout) && !TryGetProperty(root, "LevelLayoutID", out layout)) {
                    error = "missing MainLevelLayout"; return false;
                }
                if (!resolver(layout, out layoutId, out resolvedBy)) { error = $"MainLevelLayout could not be resolved: {layout}"; return false; }
                // The same text is parsed again with case-insensitive names, matching the
                // case-insensitive lookup done by TryGetProperty.
                definition = JsonSerializer.Deserialize<MELDARIALoadoutCustodyDefinition>(content, SerializerOptions);
                if (definition == null) { error = "configuration deserialized to null"; return false; }
                // An explicit JSON null overrides the initializer, so the lists are replaced with
                // empty ones and callers can iterate them without null checks.
                definition.KeepSlots ??= new List<string>();
                definition.HudRestoreSlots ??= new List<string>();
                definition.ReturnTriggers ??= new List<MELDARIALoadoutReturnTriggerDefinition>();
                return true;
            } catch (Exception exception) {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// A linear scan with an ordinal ignore-case match; if a name appears more than once in
        /// different casing, the first one wins.
        /// </summary>
        private static bool TryGetProperty(JsonElement root, string name, out JsonElement value) {
            foreach (var property in root.EnumerateObject()) {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    value = property.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Uses the same leniency as SerializerOptions, so comments or trailing commas accepted by
        /// the first parse don't make the second parse fail.
        /// </summary>
        private static readonly JsonDocumentOptions DocumentOptions = new() {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        private static readonly JsonSerializerOptions SerializerOptions = new() {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
    }

    internal static class MELDARIALoadoutCustodyPolicy {
        /// <summary>
        /// Bits set in both triggerMask and presentMask, minus those in returnedMask or keepMask.
        /// Example: trigger 0111, present 0101, returned 0001, keep 0000 gives 0101 &amp; ~0001 =
        /// 0100.
        /// </summary>
        internal static byte NewlyReturned(byte triggerMask, byte presentMask, byte returnedMask, byte keepMask)
            => (byte)(triggerMask & presentMask & ~returnedMask & ~keepMask);

        /// <summary>
        /// The union of the three masks, limited to present bits. Example: snapshot 0001, pending
        /// 0010, current 1000, present 0011 gives 1011 &amp; 0011 = 0011.
        /// </summary>
        internal static byte ReconcileReturned(byte snapshot, byte pending, byte current, byte present)
            => (byte)((snapshot | pending | current) & present);
    }

    internal static class MELDARIALoadoutCustodyTemplate {
        private const string ResourceName = "MELDARIA.LoadoutCustody.Example.json";

        /// <summary>
        /// Writes the embedded template as Example.json only when no such file exists, and never
        /// overwrites one. CreateNew fails if another writer creates the file after the Exists
        /// check; that IOException is swallowed only when the file now exists. A missing resource
        /// throws.
        /// </summary>
        internal static void Ensure(string folder) {
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, "Example.json");
            if (File.Exists(destination)) return;
            using var source = typeof(MELDARIALoadoutCustodyTemplate).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing embedded template: {ResourceName}");
            try {
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(output);
            } catch (IOException) when (File.Exists(destination)) {
            }
        }
    }

    /// <summary>
    /// Active marks that a HUD request is being handled. PlayerLookup stays 0 unless the sender was
    /// matched and authorized.
    /// </summary>
    internal readonly struct MELDARIALoadoutHudRequestContext {
        internal readonly bool Active;
        internal readonly ulong PlayerLookup;
        internal MELDARIALoadoutHudRequestContext(bool active, ulong playerLookup) { Active = active; PlayerLookup = playerLookup; }
    }

    internal static class MELDARIALoadoutHudBridge {
        private static readonly HarmonyLib.Harmony Harmony = new("meldaria.brinodor.loadout.hud");
        /// <summary>
        /// Cached by Attach from the packet type and read by reflection in BeginRequest.
        /// </summary>
        private static FieldInfo _slotField, _stageField;
        /// <summary>
        /// Tracked separately so a later Attach call retries only the hook that is still missing.
        /// The HUD handler is patched at most once.
        /// </summary>
        private static bool _attached, _coroutineAttached;
        /// <summary>
        /// Each thread has its own copy, which starts as default: inactive with lookup 0.
        /// </summary>
        [ThreadStatic] private static MELDARIALoadoutHudRequestContext _current;
        internal static bool InRequest => _current.Active;
        internal static ulong PlayerLookup => _current.PlayerLookup;

        /// <summary>
        /// Returns with a warning if the CTE handler is absent or its signature or packet fields
        /// differ. The EOS hook is tried only after those checks pass, even if the HUD patch itself
        /// threw.
        /// </summary>
        internal static void Attach() {
            if (_attached && _coroutineAttached) return;
            var manager = HarmonyLib.AccessTools.TypeByName("CoordinateTriggerEvents.HudInteractTriggerManager");
            var method = manager is null ? null : HarmonyLib.AccessTools.Method(manager, "OnReceiveRequest");
            if (method is null) { MELDARIARuntime.Log?.LogWarning("Loadout custody: CTE HUD request handler unavailable; HUD Type 2015 will not restore equipment."); return; }
            var parameters = method.GetParameters();
            if (method.ReturnType != typeof(void) || parameters.Length != 2 || parameters[0].ParameterType != typeof(ulong)
                || parameters[1].ParameterType.FullName != "CoordinateTriggerEvents.HudInteractTriggerRequestPacket") {
                MELDARIARuntime.Log?.LogWarning("Loadout custody: unsupported CTE HUD request signature."); return;
            }
            _slotField = HarmonyLib.AccessTools.Field(parameters[1].ParameterType, "PlayerSlot");
            _stageField = HarmonyLib.AccessTools.Field(parameters[1].ParameterType, "StageKind");
            // The types must match exactly because BeginRequest unboxes with (int) and (byte)
            // casts, which throw on any other field type.
            if (_slotField?.FieldType != typeof(int) || _stageField?.FieldType != typeof(byte)) {
                MELDARIARuntime.Log?.LogWarning("Loadout custody: unsupported CTE HUD packet fields."); return;
            }
            try {
                if (!_attached) {
                    Harmony.Patch(method,
                        prefix: new HarmonyLib.HarmonyMethod(typeof(MELDARIALoadoutHudBridge), nameof(BeginRequest)),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(MELDARIALoadoutHudBridge), nameof(EndRequest)),
                        finalizer: new HarmonyLib.HarmonyMethod(typeof(MELDARIALoadoutHudBridge), nameof(FinishRequest)));
                    _attached = true;
                }
            } catch (Exception exception) {
                MELDARIARuntime.Log?.LogError($"Loadout custody: CTE HUD hook failed: {exception}");
            }
            if (_coroutineAttached) return;
            var events = HarmonyLib.AccessTools.TypeByName("ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager");
            var handler = events is null ? null : HarmonyLib.AccessTools.Method(events, "Handle");
            if (handler?.ReturnType != typeof(System.Collections.IEnumerator)) {
                MELDARIARuntime.Log?.LogError("Loadout custody: EOS event coroutine unavailable; delayed HUD Type 2015 cannot identify its player."); return;
            }
            try {
                Harmony.Patch(handler, postfix: new HarmonyLib.HarmonyMethod(typeof(MELDARIALoadoutHudBridge), nameof(BindCoroutine)));
                _coroutineAttached = true;
            } catch (Exception exception) {
                MELDARIARuntime.Log?.LogError($"Loadout custody: EOS coroutine hook failed: {exception}");
            }
        }

        /// <summary>
        /// Runs after Handle creates its enumerator. It wraps the enumerator only on the host, for
        /// the EnableLoadoutReturnTrigger event, while an authorized request with a nonzero lookup
        /// is active. Later coroutine steps run after EndRequest has restored the old context, so
        /// without the wrapper they would see no player.
        /// </summary>
        private static void BindCoroutine(object[] __args, ref System.Collections.IEnumerator __result) {
            if (!SNet.IsMaster || !_current.Active || _current.PlayerLookup == 0 || __result == null || __args.Length == 0
                || __args[0] is not GameData.WardenObjectiveEventData data || (int)data.Type != (int)MELDARIACustomEventType.MELDARIA_EnableLoadoutReturnTrigger) return;
            __result = new BoundCoroutine(__result, _current);
        }

        // Binds on the host only, to PlayerAgentsInLevel[PlayerSlot].
        private static void BeginRequest(object[] __args, out MELDARIALoadoutHudRequestContext __state) {
            // The outer context goes into __state so a nested request restores it instead of
            // clearing it.
            __state = _current;
            // Marked active with lookup 0 before validation, so every early return leaves an
            // active but unbound request, which BindCoroutine skips.
            _current = new(true, 0);
            if (!SNet.IsMaster || __args.Length != 2 || __args[1] == null || _slotField == null || _stageField == null) return;
            try {
                ulong sender = (ulong)__args[0];
                int slot = (int)_slotField.GetValue(__args[1]);
                byte stage = (byte)_stageField.GetValue(__args[1]);
                // The slot is checked against both MaxPlayers and the live list count before
                // indexing.
                if (slot < 0 || slot >= MELDARIALimits.MaxPlayers) return;
                var players = PlayerManager.PlayerAgentsInLevel;
                if (players == null || slot >= players.Count) return;
                var player = players[slot];
                if (player?.Owner == null || SNetwork.SNet.LocalPlayer == null) return;
                var lookup = player.Owner.Lookup;
                if (MELDARIALoadoutHudRequestPolicy.IsAuthorized(sender, lookup, SNetwork.SNet.LocalPlayer.Lookup,
                    player.Owner.IsLocal, slot, stage))
                    _current = new(true, lookup);
            } catch (Exception exception) { MELDARIARuntime.Log?.LogWarning($"Loadout custody: invalid CTE HUD player context: {exception.Message}"); }
        }

        private static void EndRequest(MELDARIALoadoutHudRequestContext __state) => _current = __state;
        /// <summary>
        /// Harmony skips the postfix when the original throws, so the finalizer restores the
        /// context in that case. Returning the exception unchanged lets it propagate.
        /// </summary>
        private static Exception FinishRequest(Exception __exception, MELDARIALoadoutHudRequestContext __state) { if (__exception != null) _current = __state; return __exception; }

        /// <summary>
        /// Swaps its captured context in only for the duration of each MoveNext, and restores the
        /// caller's context in finally even if the step throws.
        /// </summary>
        private sealed class BoundCoroutine : System.Collections.IEnumerator, IDisposable {
            private readonly System.Collections.IEnumerator _inner;
            private readonly MELDARIALoadoutHudRequestContext _context;
            internal BoundCoroutine(System.Collections.IEnumerator inner, MELDARIALoadoutHudRequestContext context) { _inner = inner; _context = context; }
            public object Current => _inner.Current;
            public bool MoveNext() {
                var previous = _current;
                _current = _context;
                try { return _inner.MoveNext(); } finally { _current = previous; }
            }
            public void Reset() => _inner.Reset();
            public void Dispose() { if (_inner is IDisposable disposable) disposable.Dispose(); }
        }
    }

    internal static class MELDARIALoadoutHudRequestPolicy {
        /// <summary>
        /// Requires stage 1, an in-range slot and a nonzero owner. A nonzero sender must own the
        /// slot, and that owner must not be local. A zero sender counts as local: the owner must be
        /// local and equal the host lookup. Example: sender 0, owner equal to host, ownerIsLocal
        /// true, slot 0, stage 1 gives true.
        /// </summary>
        internal static bool IsAuthorized(ulong sender, ulong owner, ulong host, bool ownerIsLocal, int slot, byte stage)
            => stage == 1 && slot >= 0 && slot < MELDARIALimits.MaxPlayers && owner != 0 && (sender != 0
                ? !ownerIsLocal && owner == sender
                : ownerIsLocal && owner == host);
    }

    internal sealed class MELDARIALoadoutPlayerTrigger : MonoBehaviour {
        /// <summary>
        /// The static constructor registers the managed type with Il2Cpp before its first use,
        /// which lets it be added as a component.
        /// </summary>
        static MELDARIALoadoutPlayerTrigger() => ClassInjector.RegisterTypeInIl2Cpp<MELDARIALoadoutPlayerTrigger>();
        internal int ID;
        internal byte RestoreMask;
        internal bool Armed { get; private set; }
        /// <summary>
        /// OnTriggerEnter fires only on entry, so arming on the host also reports players already
        /// inside the sphere. It compares squared distance against collider.radius squared.
        /// Disarming only clears the flag.
        /// </summary>
        internal void SetArmed(bool armed) {
            Armed = armed;
            if (!armed || !SNet.IsMaster) return;
            var collider = GetComponent<SphereCollider>();
            if (collider == null) return;
            var radiusSquared = collider.radius * collider.radius;
            foreach (var player in PlayerManager.PlayerAgentsInLevel)
                if (player != null && (player.Position - transform.position).sqrMagnitude <= radiusSquared)
                    MELDARIALoadoutCustody.PlayerEntered(ID, player, RestoreMask);
        }
        /// <summary>
        /// Ignored when disarmed or on clients. The PlayerAgent is looked up on the collider first,
        /// then on its parents.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            if (!Armed || !SNet.IsMaster || other == null) return;
            var player = other.GetComponent<PlayerAgent>() ?? other.GetComponentInParent<PlayerAgent>();
            if (player != null) MELDARIALoadoutCustody.PlayerEntered(ID, player, RestoreMask);
        }
    }
}
