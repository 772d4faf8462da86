/*
 * Takes away a player's four gear slots when an expedition starts on a configured level layout,
 * then gives chosen slots back later, with the host keeping the record of which slots have been
 * returned. Init registers three network events and hooks level, game-state and checkpoint events.
 * BeginLevel loads the enabled JSON definition for the current layout, and ExpeditionStarted
 * builds sphere return triggers and captures the local loadout. Each client serializes its gear
 * into a packet, confiscates it and sends it to the host, which stores it in HostSnapshots and
 * echoes it back. Returns travel as bit masks, are retried until acknowledged, and are finished by
 * RestoreMissing plus a creation callback and a polling coroutine, while epoch counters stop stale
 * coroutines after cleanup or a checkpoint reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using Il2CppInterop.Runtime;
using Player;
using Gear;
using SNetwork;
using UnityEngine;

namespace AldeTor
{
    // Host-owned, layout-aware loadout custody for MELDARIA drop-in feedback.
    internal static partial class MELDARIALoadoutCustody
    {
        /// <summary>
        /// Event names for the snapshot (client to host, echoed host to client), the host's return
        /// grants, and client acknowledgements; both ends must use the same strings.
        /// </summary>
        private const string SnapshotEvent = "MELDARIA.LoadoutCustody.Snapshot.v1";
        private const string ReturnEvent = "MELDARIA.LoadoutCustody.Return.v1";
        private const string ReturnAckEvent = "MELDARIA.LoadoutCustody.ReturnAck.v1";
        /// <summary>
        /// This order sets the bit layout of every mask in the class: bit 0 Standard (0x01), bit 1
        /// Special (0x02), bit 2 Class (0x04), bit 3 Melee (0x08), so 0x0F means all four slots.
        /// </summary>
        private static readonly InventorySlot[] GearSlots =
            { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee };
        /// <summary>
        /// Shared by snapshot serialization and deserialization; IncludeFields lets
        /// System.Text.Json read and write public fields as well as properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Null when no enabled config matches the current layout, and most entry points treat null
        /// as custody being off for the level.
        /// </summary>
        private static MELDARIALoadoutCustodyDefinition _definition;
        private static SafeFileSystemWatcher _configWatcher;
        /// <summary>
        /// _configFolder is the folder the watcher observes. _activeConfigFolder is set only by
        /// BeginLevel and cleared by Clear, and ConfigurationChanged compares the two.
        /// </summary>
        private static string _configFolder = string.Empty;
        private static string _activeConfigFolder = string.Empty;
        /// <summary>
        /// This machine's snapshot, which has meaning only while _hasLocal is true. _registered is
        /// set once the network events exist, and _ready once ExpeditionStarted has set up the
        /// level.
        /// </summary>
        private static MELDARIALoadoutCustodyPacket _local;
        private static bool _hasLocal, _registered, _ready;
        /// <summary>
        /// Copy of _local.Returned taken at the last checkpoint and restored by ReloadCheckpoint.
        /// </summary>
        private static byte _checkpointReturned;
        /// <summary>
        /// Return bits that reached this client before its local snapshot existed; they are merged
        /// into _local when it is captured or received.
        /// </summary>
        private static byte _pendingLocalReturn;
        /// <summary>
        /// Bumped on every level begin, cleanup and checkpoint reload so that RetryReturn
        /// coroutines started earlier stop when they next wake.
        /// </summary>
        private static uint _returnEpoch;
        /// <summary>
        /// Slots whose ammo must be reset to the level's initial amount once the restored item is
        /// in the backpack.
        /// </summary>
        private static byte _pendingAmmo;
        /// <summary>
        /// Slots that were respawned but are not yet loaded and synced to other players; GearLoaded
        /// clears a slot's bit when it is done.
        /// </summary>
        private static byte _pendingGearSync;
        /// <summary>
        /// Slots whose early, pre-load inventory sync has already been sent, so that GearAdded
        /// sends it only once per restore.
        /// </summary>
        private static byte _announcedGear;
        /// <summary>
        /// Slots with a running WaitForRestoredGear coroutine; a change of _watchEpoch takes
        /// ownership of that state away from older coroutines.
        /// </summary>
        private static byte _watchingGear;
        private static uint _watchEpoch;
        /// <summary>
        /// Set when a restore starts while no gear sync is pending, so that the first slot to
        /// finish loading is wielded once.
        /// </summary>
        private static bool _pendingWield;
        /// <summary>
        /// True only during the SpawnAndEquipGearAsync call, so that MaySpawnGear lets custody
        /// respawn a slot it has confiscated.
        /// </summary>
        private static bool _restoring;
        /// <summary>
        /// Host-side snapshots keyed by player lookup; the Returned bits kept here are the host's
        /// record of what each player has been given back.
        /// </summary>
        private static readonly Dictionary<ulong, MELDARIALoadoutCustodyPacket> HostSnapshots = new Dictionary<ulong, MELDARIALoadoutCustodyPacket>();
        /// <summary>
        /// Host-side return masks held for a player whose snapshot has not arrived yet, or who is
        /// not in the level.
        /// </summary>
        private static readonly Dictionary<ulong, byte> PendingReturns = new Dictionary<ulong, byte>();
        /// <summary>
        /// Host-side bits already sent to a remote player but not yet acknowledged; RetryReturn
        /// resends them.
        /// </summary>
        private static readonly Dictionary<ulong, byte> PendingAcknowledgements = new Dictionary<ulong, byte>();
        /// <summary>
        /// Return trigger components keyed by their configured ID; warden events address triggers
        /// by that ID.
        /// </summary>
        private static readonly Dictionary<int, MELDARIALoadoutPlayerTrigger> Triggers = new Dictionary<int, MELDARIALoadoutPlayerTrigger>();
        /// <summary>
        /// Keeps the converted native callback delegates referenced while gear spawns; an entry is
        /// removed when that slot's watch ends or on reset.
        /// </summary>
        private static readonly Dictionary<InventorySlot, PlayerBackpack.delBackpackItemCallback> CreationCallbacks =
            new Dictionary<InventorySlot, PlayerBackpack.delBackpackItemCallback>();
        /// <summary>
        /// Checkpoint copies of the host's Returned masks and of the armed trigger IDs, written by
        /// SaveCheckpoint and read by ReloadCheckpoint.
        /// </summary>
        private static Dictionary<ulong, byte> _checkpointHostReturned = new Dictionary<ulong, byte>();
        private static HashSet<int> _checkpointArmed = new HashSet<int>();
        /// <summary>
        /// Gear equipped before the drop, stored by GearSlots index; it is used when the backpack
        /// holds no live item at capture time.
        /// </summary>
        private static GearIDRange[] _beforeDrop = new GearIDRange[GearSlots.Length];

        /// <summary>
        /// Registers the network events and game hooks, then starts watching the config folder. A
        /// configuration failure is logged rather than thrown, so the network and event hooks stay
        /// in place.
        /// </summary>
        internal static void Init()
        {
            // Snapshots are free-sized because the serialized gear strings vary in length, while
            // return packets use a fixed struct.
            NetworkAPI.RegisterFreeSizedEvent(SnapshotEvent, ReceiveSnapshotBytes);
            NetworkAPI.RegisterEvent<MELDARIALoadoutReturnPacket>(ReturnEvent, ReceiveReturn);
            NetworkAPI.RegisterEvent<MELDARIALoadoutReturnPacket>(ReturnAckEvent, ReceiveReturnAcknowledgement);
            _registered = true;

            // Level cleanup resets all custody state, the state-change hook records pre-drop gear,
            // and expedition start arms the feature.
            LevelAPI.OnLevelCleanup += Clear;
            EventAPI.OnGameStateChanged += CaptureBeforeDrop;
            EventAPI.OnExpeditionStarted += ExpeditionStarted;
            EventAPI.OnCheckpointReached += SaveCheckpoint;
            EventAPI.OnCheckpointReloaded += ReloadCheckpoint;

            try
            {
                // Ensures the template exists in the feature folder, then watches that folder for
                // JSON edits.
                string folder = MELDARIAConfigPaths.GetFeaturePath("LoadoutCustody");
                MELDARIALoadoutCustodyTemplate.Ensure(folder);
                WatchConfiguration(folder);
            }
            catch (Exception e)
            {
                MELDARIARuntime.Log?.LogWarning($"Loadout custody configuration initialization failed: {e}");
            }
        }

        /// <summary>
        /// Records equipped gear only on the switch into ReadyToStartLevel from either the elevator
        /// ride or generation. Each slot is read inside its own try, so one failed slot leaves the
        /// other entries as they are.
        /// </summary>
        private static void CaptureBeforeDrop(eGameStateName oldState, eGameStateName newState)
        {
            if ((oldState != eGameStateName.StopElevatorRide && oldState != eGameStateName.Generating)
                || newState != eGameStateName.ReadyToStartLevel)
                return;

            for (int i = 0; i < GearSlots.Length; i++)
            {
                try
                {
                    // The array index here comes from the loop position rather than from the slot
                    // enum. A null manager stores null for the slot.
                    _beforeDrop[i] = GearManager.Current?.m_lastEquippedGearPerSlot[i == 3 ? 10 : i + 1];
                }
                catch (Exception e)
                {
                    MELDARIARuntime.Log?.LogWarning($"Loadout pre-drop slot {GearSlots[i]} unavailable: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Resets all per-level state and loads the definition for the current layout. It runs from
        /// ExpeditionStarted, or from ReceiveSnapshot on the host, whenever _definition is null.
        /// </summary>
        private static void BeginLevel()
        {
            HostSnapshots.Clear();
            PendingReturns.Clear();
            PendingAcknowledgements.Clear();
            _pendingLocalReturn = 0;
            // Bumping the epochs makes coroutines from an earlier level exit instead of acting on
            // the new state.
            _returnEpoch++;
            _checkpointHostReturned.Clear();
            _checkpointArmed.Clear();
            _hasLocal = false;
            _ready = false;
            _definition = null;
            _watchEpoch++;
            _watchingGear = 0;
            CreationCallbacks.Clear();
            _pendingAmmo = 0;
            _pendingGearSync = 0;
            _announcedGear = 0;
            _pendingWield = false;

            // Trigger objects are destroyed here and rebuilt from the loaded definition by
            // ExpeditionStarted.
            foreach (var trigger in Triggers.Values)
                if (trigger != null) UnityEngine.Object.Destroy(trigger.gameObject);
            Triggers.Clear();

            try
            {
                string folder = MELDARIAConfigPaths.GetFeaturePath("LoadoutCustody");
                MELDARIALoadoutCustodyTemplate.Ensure(folder);
                // A watcher failure is logged on its own so that the definition still loads.
                try { WatchConfiguration(folder); }
                catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout custody file watcher unavailable: {e}"); }
                // Marks this folder as the one in use for the level; once the level is ready,
                // ConfigurationChanged ignores any other folder.
                _activeConfigFolder = folder;
                _definition = LoadActiveDefinition(folder);
            }
            catch (Exception e)
            {
                MELDARIARuntime.Log?.LogError($"Loadout custody configuration failed: {e}");
            }
        }

        /// <summary>
        /// Replaces the watcher only when the folder differs, compared case-insensitively. The new
        /// watcher is wired up before the old one is disposed, and a repeat call for the same
        /// folder keeps the existing watcher.
        /// </summary>
        private static void WatchConfiguration(string folder)
        {
            if (_configWatcher != null
                && string.Equals(_configFolder, folder, StringComparison.OrdinalIgnoreCase))
                return;

            var watcher = SafeFileSystemWatcher.Create(folder, new[] { "*.json" });
            watcher.OnChanged += ConfigurationChanged;
            watcher.OnCreated += ConfigurationChanged;
            watcher.OnDeleted += ConfigurationChanged;
            // The rename event passes a different argument, so this lambda drops it and calls the
            // shared handler.
            watcher.OnRenamed += _ => ConfigurationChanged();
            _configWatcher?.Dispose();
            _configWatcher = watcher;
            _configFolder = folder;
        }

        private static void ConfigurationChanged(FileEventArgs _) => ConfigurationChanged();
        /// <summary>
        /// Reloads on any JSON change. During a level only HudRestoreSlots is taken over, and only
        /// when the reloaded KeepSlots give the same mask, because a different keep mask would
        /// change which slots count as confiscated mid-level.
        /// </summary>
        private static void ConfigurationChanged()
        {
            // While a level is active, changes in any folder other than the level's own are
            // ignored.
            if (_ready && !string.Equals(_configFolder, _activeConfigFolder, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                var reloaded = LoadActiveDefinition(_configFolder);
                // Before a level is ready, the whole definition is replaced. Between levels none is
                // kept, so the next level's BeginLevel loads it for that level's layout.
                if (!_ready)
                {
                    // With no active folder, after Clear, the definition stays null rather than
                    // taking the reloaded one.
                    _definition = _activeConfigFolder.Length == 0 ? null : reloaded;
                    MELDARIARuntime.Log?.LogMessage("Loadout custody config reloaded; next expedition will use the updated definition.");
                }
                else if (reloaded != null && _definition != null && Mask(reloaded.KeepSlots, false) == KeepMask)
                {
                    // HUD restoration is purely cosmetic and can safely follow a mid-level edit.
                    _definition.HudRestoreSlots = reloaded.HudRestoreSlots;
                    MELDARIARuntime.Log?.LogMessage("Loadout custody HUD return slots updated; equipment custody changes take effect next expedition.");
                }
                else
                {
                    MELDARIARuntime.Log?.LogMessage("Loadout custody config changed; equipment custody changes take effect next expedition.");
                }
            }
            catch (Exception e) { MELDARIARuntime.Log?.LogError($"Loadout custody config reload failed: {e}"); }
        }

        /// <summary>
        /// Scans the top-level JSON files in case-insensitive name order and returns the last one
        /// that parses, is enabled and resolves to the current layout, so a later file name wins
        /// over an earlier match. Returns null when the current layout ID is 0 or nothing matches,
        /// and logs and skips any bad file.
        /// </summary>
        private static MELDARIALoadoutCustodyDefinition LoadActiveDefinition(string folder)
        {
            uint currentLevel = MELDARIARuntime.GetCurrentLevelLayoutId();
            MELDARIALoadoutCustodyDefinition enabled = null;
            foreach (string path in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // The resolver is handed to the parser to turn the config's layout reference
                    // into the ID compared below; origin is only logged.
                    if (!MELDARIALoadoutCustodyConfig.TryParse(File.ReadAllText(path),
                            new MELDARIALoadoutLayoutResolver(MELDARIATimedTerminalSequenceManager.TryResolveMainLevelLayoutForExternalConfig),
                            out var candidate, out var configured, out var origin, out var error))
                    {
                        MELDARIARuntime.Log?.LogError($"Loadout custody config '{path}' ignored: {error}");
                    }
                    else if (candidate?.Enabled == true && currentLevel != 0 && configured == currentLevel)
                    {
                        enabled = candidate;
                        MELDARIARuntime.Log?.LogMessage($"Loadout custody config '{path}' MainLevelLayout resolved as {configured} ({origin}).");
                    }
                }
                catch (Exception e) { MELDARIARuntime.Log?.LogError($"Loadout custody config '{path}' ignored: {e}"); }
            }
            return enabled;
        }

        /// <summary>
        /// Arms custody for the level. It loads the definition if needed, attaches the HUD bridge,
        /// builds a kinematic trigger sphere for each valid configured trigger and then captures
        /// the local loadout. It does nothing if no definition matches or the network events were
        /// never registered.
        /// </summary>
        private static void ExpeditionStarted()
        {
            if (_definition == null) BeginLevel();
            if (_definition == null || !_registered) return;
            MELDARIALoadoutHudBridge.Attach();
            _ready = true;
            foreach (var trigger in _definition.ReturnTriggers)
            {
                // A trigger needs a three-component position, a positive radius and a positive ID
                // not already used; any other trigger is skipped without a log entry.
                if (trigger.Position.Length != 3 || trigger.Radius <= 0f) continue;
                if (trigger.ID <= 0 || Triggers.ContainsKey(trigger.ID)) continue;
                var gameObject = new GameObject($"MELDARIA_LoadoutReturn_{trigger.ID}")
                {
                    transform = { position = new Vector3(trigger.Position[0], trigger.Position[1], trigger.Position[2]) }
                };
                var collider = gameObject.AddComponent<SphereCollider>();
                collider.isTrigger = true;
                collider.radius = trigger.Radius;
                // Unity reports trigger contacts only when one of the objects has a Rigidbody;
                // making it kinematic and gravity-free keeps the sphere fixed in place.
                var body = gameObject.AddComponent<Rigidbody>();
                body.isKinematic = true; body.useGravity = false;
                var custodyTrigger = gameObject.AddComponent<MELDARIALoadoutPlayerTrigger>();
                custodyTrigger.ID = trigger.ID;
                // A missing or empty RestoreSlots list gives all four slots, 0x0F.
                custodyTrigger.RestoreMask = Mask(trigger.RestoreSlots, true);
                Triggers.Add(trigger.ID, custodyTrigger);
                // StartEnabled decides whether the trigger is armed before any warden event arms
                // it.
                custodyTrigger.SetArmed(trigger.StartEnabled);
            }
            CaptureAndConfiscate();
        }

        /// <summary>
        /// Captures late for a player who joined after ExpeditionStarted or whose earlier capture
        /// was postponed; once _hasLocal is set it does nothing.
        /// </summary>
        internal static void EnsureDropinCaptured()
        {
            if (_ready && _definition != null && !_hasLocal) CaptureAndConfiscate();
        }

        /// <summary>
        /// Handles the warden event in two modes. During a HUD bridge request, the host grants
        /// HudRestoreSlots to the requesting player, queuing the mask if it has no snapshot for
        /// them yet. Otherwise the event's Count is read as a trigger ID, and the host arms that
        /// trigger.
        /// </summary>
        internal static void EnableTrigger(WardenObjectiveEventData eventData)
        {
            if (MELDARIALoadoutHudBridge.InRequest)
            {
                if (!SNet.IsMaster || !_ready || _definition == null || MELDARIALoadoutHudBridge.PlayerLookup == 0)
                {
                    MELDARIARuntime.Log?.LogWarning("Loadout custody: HUD Type 2015 skipped because the host, level, or player identity was not ready.");
                    return;
                }
                ulong playerLookup = MELDARIALoadoutHudBridge.PlayerLookup;
                // For example, a HudRestoreSlots of ["GearStandard"] gives 0x01, and an empty list
                // gives 0x0F.
                byte mask = Mask(_definition.HudRestoreSlots, true);
                if (!HostSnapshots.ContainsKey(playerLookup))
                {
                    // A player's custody snapshot can lag the host's HUD
                    // release. Queue, then retrieve immediately when that
                    // player's snapshot arrives.
                    PendingReturns[playerLookup] =
                        (byte)(PendingReturns.GetValueOrDefault(playerLookup) | mask);
                    MELDARIARuntime.Log?.LogMessage(
                        $"Loadout custody: queued HUD return for player={playerLookup}; awaiting snapshot.");
                    return;
                }
                GrantHudReturn(playerLookup, mask);
                return;
            }

            // Only the host arms triggers, and an unknown ID is ignored.
            if (!SNet.IsMaster || !_ready || !Triggers.TryGetValue(eventData.Count, out var trigger)) return;
            // The physical return is a deterministic host-authored event, so
            // arming it is safe without a player-authored request channel.
            trigger.SetArmed(true);
        }

        /// <summary>
        /// Reads the four local gear slots into a packet, takes custody, restores slots already
        /// marked returned and reports the snapshot to the host, or stores it directly when
        /// hosting. It stops before _hasLocal is set if not ready, a slot has no gear, a gear
        /// string is blank or the JSON exceeds 8192 bytes, so a later EnsureDropinCaptured can try
        /// again.
        /// </summary>
        internal static void CaptureAndConfiscate()
        {
            // A client needs a known master to send to, while the host does not.
            if (!_ready || _definition == null || _hasLocal || SNet.LocalPlayer == null
                || PlayerBackpackManager.LocalBackpack == null
                || (!SNet.IsMaster && (!SNet.HasMaster || SNet.Master == null))) return;
            var packet = new MELDARIALoadoutCustodyPacket { Player = SNet.LocalPlayer.Lookup };
            for (int i = 0; i < GearSlots.Length; i++)
            {
                // When there is no live item to read, fall back to the
                // game's pre-drop equipped state.
                var gear = PlayerBackpackManager.GetLocalItem(GearSlots[i])?.GearIDRange ?? _beforeDrop[i];
                if (gear == null)
                {
                    // Selected gear is the last resort.
                    try { gear = GearManager.Current?.m_lastEquippedGearPerSlot[(int)GearSlots[i]]; }
                    catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout drop-in selection unavailable for {GearSlots[i]}: {e.Message}"); }
                }
                if (gear == null) { MELDARIARuntime.Log?.LogWarning($"Loadout custody postponed: {GearSlots[i]} has no selected gear."); return; }
                string serialized = gear.ToJSON();
                if (string.IsNullOrWhiteSpace(serialized)) return;
                // Each captured slot sets its bit, and a full capture gives Present = 0x0F, which
                // ReceiveSnapshotBytes requires.
                packet.Present |= (byte)(1 << i);
                SetGear(ref packet, i, serialized);
            }
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(packet, JsonOptions);
            // Uses the same 8192-byte limit the receiver checks, so an oversized packet is neither
            // sent nor applied.
            if (bytes.Length > 8192) { MELDARIARuntime.Log?.LogWarning("Loadout custody snapshot exceeds 8192 bytes; no gear was removed."); return; }
            _local = packet;
            _hasLocal = true;
            // Returns granted before this snapshot existed are applied now, limited to the
            // captured slots; pending 0x09 with Present 0x0F gives Returned 0x09.
            if (_pendingLocalReturn != 0)
            {
                _local.Returned |= (byte)(_pendingLocalReturn & _local.Present);
                _pendingLocalReturn = 0;
            }
            // ApplyCustody runs before RestoreMissing, and then the current Returned mask is
            // acknowledged to the host.
            ApplyCustody();
            RestoreMissing();
            AcknowledgeReturn(_local.Returned);

            // The host records its own snapshot directly, grants any queued HUD return and calls
            // SetArmed(true) again on armed triggers now that a snapshot exists.
            if (SNet.IsMaster)
            {
                HostSnapshots[packet.Player] = packet;
                GrantPendingReturn(packet.Player);
                foreach (var trigger in Triggers.Values) if (trigger.Armed) trigger.SetArmed(true);
            }
            else
            {
                // A client sends the raw bytes to the host, which checks them and echoes back its
                // own stored copy.
                NetworkAPI.InvokeFreeSizedEvent(SnapshotEvent, bytes, SNet.Master, SNet_ChannelType.GameNonCritical);
            }
        }

        /// <summary>
        /// Accepts only snapshots of 1 to 8192 bytes that name a player, have all four slots
        /// present (0x0F) and carry non-empty gear strings. Anything else, including JSON that
        /// fails to parse, is dropped.
        /// </summary>
        private static void ReceiveSnapshotBytes(ulong sender, byte[] bytes)
        {
            if (bytes.Length == 0 || bytes.Length > 8192) return;
            try
            {
                MELDARIALoadoutCustodyPacket packet = JsonSerializer.Deserialize<MELDARIALoadoutCustodyPacket>(bytes, JsonOptions);
                if (packet.Player != 0 && packet.Present == 0x0F
                    && !string.IsNullOrEmpty(packet.Standard) && !string.IsNullOrEmpty(packet.Special)
                    && !string.IsNullOrEmpty(packet.Class) && !string.IsNullOrEmpty(packet.Melee))
                    ReceiveSnapshot(sender, packet);
            }
            catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout custody invalid snapshot: {e.Message}"); }
        }

        /// <summary>
        /// On the host, the first snapshot from a sender is stored and later ones never replace it.
        /// The stored copy is sent back to the sender, then queued returns are granted and armed
        /// triggers refreshed. A sender may only submit its own snapshot.
        /// </summary>
        private static void ReceiveSnapshot(ulong sender, MELDARIALoadoutCustodyPacket packet)
        {
            // Clients own their local backpack. The host stores only its
            // current confiscation authority and echoes it as authority.
            if (!SNet.IsMaster) { ReceiveSnapshotOnClient(sender, packet); return; }
            if (_definition == null) BeginLevel();
            if (_definition == null || sender == 0 || packet.Player != sender) return;
            if (!HostSnapshots.TryGetValue(sender, out var existing))
            {
                // Returned is zeroed so the host's record starts with only the returns the host
                // itself grants.
                existing = packet;
                existing.Returned = 0;
                HostSnapshots[sender] = existing;
            }
            var target = new SNetwork.SNetStructs.pPlayer { lookup = sender };
            // If the player cannot be resolved, nothing is echoed and any queued returns stay
            // queued.
            if (!target.TryGetPlayer(out var player)) return;
            NetworkAPI.InvokeFreeSizedEvent(SnapshotEvent, JsonSerializer.SerializeToUtf8Bytes(existing, JsonOptions), player, SNet_ChannelType.GameNonCritical);
            GrantPendingReturn(sender);
            if (_ready) foreach (var trigger in Triggers.Values) if (trigger.Armed) trigger.SetArmed(true);
        }

        /// <summary>
        /// Client path: accepts only the host's echo of this player's own snapshot, merges the
        /// return bits, replaces _local, reapplies custody, restores returned slots and resets
        /// their ammo.
        /// </summary>
        private static void ReceiveSnapshotOnClient(ulong sender, MELDARIALoadoutCustodyPacket packet)
        {
            if (!_ready || SNet.IsMaster || SNet.Master == null
                || sender != SNet.Master.Lookup
                || packet.Player != SNet.LocalPlayer?.Lookup) return;
            // Combines the host's Returned bits with the locally queued and previously known
            // returns, checked against Present.
            packet.Returned = MELDARIALoadoutCustodyPolicy.ReconcileReturned(
                packet.Returned, _pendingLocalReturn,
                _hasLocal ? _local.Returned : (byte)0, packet.Present);
            _pendingLocalReturn = 0;
            // Pending sync and announce bits for slots that are no longer returned are dropped, so
            // their watchers stop.
            _pendingGearSync &= packet.Returned;
            _announcedGear &= packet.Returned;
            _local = packet; _hasLocal = true;
            ApplyCustody(); RestoreMissing();
            // A retrieval retained in authoritative state must be restored too.
            foreach (var slot in GearSlots)
            {
                // The index is the slot's bit position in every mask.
                int index = Array.IndexOf(GearSlots, slot);
                // Returned slots that are not kept get their ammo reset; kept slots were never
                // confiscated.
                if ((_local.Returned & (1 << index)) != 0 && (KeepMask & (1 << index)) == 0)
                {
                    _pendingAmmo |= (byte)(1 << index); FinishAmmo(slot);
                }
            }
            AcknowledgeReturn(_local.Returned);
        }

        /// <summary>
        /// Client side of a host grant. It is ignored if it comes from anyone but the host or names
        /// another player, and queued if no snapshot exists yet. Otherwise it is OR-ed into _local
        /// (limited to present slots), restored and acknowledged.
        /// </summary>
        private static void ReceiveReturn(ulong sender, MELDARIALoadoutReturnPacket packet)
        {
            if (!_ready || SNet.IsMaster || SNet.Master == null
                || sender != SNet.Master.Lookup || packet.Player != SNet.LocalPlayer?.Lookup) return;
            if (!_hasLocal) { _pendingLocalReturn |= packet.Returned; MELDARIARuntime.Log?.LogMessage($"Loadout custody: return queued until local snapshot is ready: mask=0x{packet.Returned:X2}."); return; }
            _local.Returned |= (byte)(packet.Returned & _local.Present);
            MELDARIARuntime.Log?.LogMessage($"Loadout custody return received: mask=0x{packet.Returned:X2}.");
            RestoreMissing();
            // Acknowledges the received mask rather than the merged one, so the host clears
            // exactly those bits.
            AcknowledgeReturn(packet.Returned);
        }

        /// <summary>
        /// Host-only grant: works out which requested slots become newly returned for this player,
        /// records them in the host snapshot and delivers them either locally or over the network
        /// with retries.
        /// </summary>
        internal static void PlayerEntered(int triggerID, PlayerAgent player, byte restoreMask)
        {
            if (!SNet.IsMaster || !_ready || !HostSnapshots.TryGetValue(player.Owner.Lookup, out var snapshot)) return;
            // A zero result means nothing new to deliver, so repeated entries into a trigger send
            // nothing.
            byte mask = MELDARIALoadoutCustodyPolicy.NewlyReturned(restoreMask, snapshot.Present, snapshot.Returned, KeepMask);
            if (mask == 0) return;
            // The snapshot is written back so the host record holds the new bits before anything
            // is sent.
            snapshot.Returned |= mask; HostSnapshots[snapshot.Player] = snapshot;
            MELDARIARuntime.Log?.LogMessage($"Loadout custody return authorized: mask=0x{mask:X2}, player={snapshot.Player}.");
            var packet = new MELDARIALoadoutReturnPacket { Player = snapshot.Player, Returned = mask };
            // The host's own player is restored directly with no network round trip.
            if (player.Owner.IsLocal) { _local.Returned |= mask; RestoreMissing(); }
            else
            {
                // Keep retrying only the still-unacknowledged portion. Later
                // snapshots are cumulative, so a stale ACK cannot clear them.
                PendingAcknowledgements[snapshot.Player] =
                    (byte)(PendingAcknowledgements.GetValueOrDefault(snapshot.Player) | mask);
                NetworkAPI.InvokeEvent(ReturnEvent, packet, player.Owner, SNet_ChannelType.GameNonCritical);
                // The current return epoch is captured so that a reset stops this retry loop.
                CoroutineManager.StartCoroutine(RetryReturn(snapshot.Player, _returnEpoch).WrapToIl2Cpp());
            }
        }

        /// <summary>
        /// Looks for the player's agent in the level and grants through PlayerEntered with trigger
        /// ID 0; if the player is absent, the mask is queued for them.
        /// </summary>
        private static void GrantHudReturn(ulong playerLookup, byte mask)
        {
            foreach (var player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player?.Owner?.Lookup == playerLookup)
                {
                    PlayerEntered(0, player, mask);
                    return;
                }
            }
            // Cosmetic HUD can fire while the player is absent or briefly
            // outside level membership. Retain the return per player rather
            // than losing the event or leaving the gear confiscated.
            PendingReturns[playerLookup] = (byte)(PendingReturns.GetValueOrDefault(playerLookup) | mask);
            MELDARIARuntime.Log?.LogWarning($"Loadout custody: player={playerLookup} not in level; return queued.");
        }

        /// <summary>
        /// Delivers a queued mask only once the host holds that player's snapshot. The entry is
        /// removed before granting, and GrantHudReturn queues it again if the player is still not
        /// in the level.
        /// </summary>
        private static void GrantPendingReturn(ulong playerLookup)
        {
            if (!PendingReturns.TryGetValue(playerLookup, out byte mask)
                || !HostSnapshots.ContainsKey(playerLookup)) return;
            PendingReturns.Remove(playerLookup);
            GrantHudReturn(playerLookup, mask);
        }

        /// <summary>
        /// Tells the host which return bits this machine has applied; a zero mask is not sent.
        /// </summary>
        private static void AcknowledgeReturn(byte mask)
        {
            if (mask == 0 || SNet.Master == null || SNet.LocalPlayer == null) return;
            NetworkAPI.InvokeEvent(ReturnAckEvent,
                new MELDARIALoadoutReturnPacket { Player = SNet.LocalPlayer.Lookup, Returned = mask },
                SNet.Master, SNet_ChannelType.GameNonCritical);
        }

        /// <summary>
        /// The host clears acknowledged bits from the sender's outstanding mask. Outstanding 0x05
        /// with an ack of 0x01 leaves 0x04, and an ack of 0x05 removes the entry. Acks that name
        /// another player, or come from a sender with nothing outstanding, are ignored.
        /// </summary>
        private static void ReceiveReturnAcknowledgement(ulong sender, MELDARIALoadoutReturnPacket packet)
        {
            if (!SNet.IsMaster || sender == 0 || sender != packet.Player
                || !PendingAcknowledgements.TryGetValue(sender, out byte outstanding)) return;
            outstanding &= (byte)~packet.Returned;
            if (outstanding == 0) PendingAcknowledgements.Remove(sender);
            else PendingAcknowledgements[sender] = outstanding;
        }

        /// <summary>
        /// Resends the outstanding bits up to three times, after 2 s, then 5 s, then 5 s. It stops
        /// once the acknowledgement arrives, the level or epoch changes, or the player or snapshot
        /// is gone.
        /// </summary>
        private static System.Collections.IEnumerator RetryReturn(ulong playerLookup, uint epoch)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                yield return new WaitForSeconds(attempt == 0 ? 2f : 5f);
                if (!_ready || epoch != _returnEpoch || !PendingAcknowledgements.TryGetValue(playerLookup, out byte outstanding)) yield break;
                if (!HostSnapshots.TryGetValue(playerLookup, out var snapshot)) yield break;
                var target = new SNetwork.SNetStructs.pPlayer { lookup = playerLookup };
                if (!target.TryGetPlayer(out var player)) yield break;
                NetworkAPI.InvokeEvent(ReturnEvent,
                    new MELDARIALoadoutReturnPacket { Player = playerLookup, Returned = (byte)(outstanding & snapshot.Returned) },
                    player, SNet_ChannelType.GameNonCritical);
            }
            // After the last attempt the entry stays; a later snapshot echo carries the full
            // Returned mask.
            if (PendingAcknowledgements.ContainsKey(playerLookup))
                MELDARIARuntime.Log?.LogWarning($"Loadout custody: return acknowledgement missing for player={playerLookup}; will resync on snapshot/rejoin.");
        }

        /// <summary>
        /// Slots in KeepSlots are never confiscated. With no definition or a null list this gives
        /// 0x0F, so every slot counts as kept.
        /// </summary>
        private static byte KeepMask => Mask(_definition?.KeepSlots, false);
        /// <summary>
        /// Turns slot names into a mask by matching them case-insensitively against the
        /// InventorySlot names in GearSlots order, ignoring unknown names. A null list gives 0x0F,
        /// and an empty list gives 0x0F only when defaultAll is true, otherwise 0. For example,
        /// ["gearmelee", "GearStandard"] gives 0x09.
        /// </summary>
        private static byte Mask(List<string> slots, bool defaultAll)
        {
            if (slots == null || (defaultAll && slots.Count == 0)) return 0x0F;
            byte value = 0;
            for (int i = 0; i < GearSlots.Length; i++)
                if (slots.Any(name => name.Equals(GearSlots[i].ToString(), StringComparison.OrdinalIgnoreCase))) value |= (byte)(1 << i);
            return value;
        }
        /// <summary>
        /// A slot is confiscated only while custody is ready with a local snapshot, the slot was
        /// captured, is not kept and has not been returned. A slot outside GearSlots is never
        /// confiscated.
        /// </summary>
        internal static bool IsConfiscated(InventorySlot slot)
        { int i = Array.IndexOf(GearSlots, slot); return _ready && _hasLocal && i >= 0 && (_local.Present & (1 << i)) != 0 && (KeepMask & (1 << i)) == 0 && (_local.Returned & (1 << i)) == 0; }
        /// <summary>
        /// Allows the custody's own respawn while _restoring is set.
        /// </summary>
        internal static bool MaySpawnGear(InventorySlot slot) => _restoring || !IsConfiscated(slot);
        /// <summary>
        /// Blocks weapon ammo packs for the local receiver while Standard or Special is
        /// confiscated, and tool ammo packs while Class is; other pack types and other players are
        /// not blocked.
        /// </summary>
        internal static bool BlockPack(eResourceContainerSpawnType type, PlayerAgent receiver)
            => receiver != null && receiver.Owner?.IsLocal == true && ((type == eResourceContainerSpawnType.AmmoWeapon && (IsConfiscated(InventorySlot.GearStandard) || IsConfiscated(InventorySlot.GearSpecial)))
               || (type == eResourceContainerSpawnType.AmmoTool && IsConfiscated(InventorySlot.GearClass)));
        internal static bool HasLocalAmmoRestriction => IsConfiscated(InventorySlot.GearStandard) || IsConfiscated(InventorySlot.GearSpecial) || IsConfiscated(InventorySlot.GearClass);

        /// <summary>
        /// Respawns each slot that is returned, present and not kept, unless the backpack already
        /// holds gear with the saved checksum. It clears any other item in the slot, marks ammo and
        /// sync as pending, registers a creation callback, spawns the saved gear asynchronously and
        /// starts a watcher that finishes the sync if the callback does not.
        /// </summary>
        private static void RestoreMissing()
        {
            if (!_hasLocal) return;
            for (int i = 0; i < GearSlots.Length; i++)
            {
                var slot = GearSlots[i]; byte bit = (byte)(1 << i);
                if ((_local.Returned & bit) == 0 || (_local.Present & bit) == 0 || (KeepMask & bit) != 0) continue;
                var current = PlayerBackpackManager.GetLocalItem(slot);
                // Comparing checksums makes repeat calls change nothing: a slot already holding
                // the saved gear is left alone.
                var saved = new GearIDRange(GetGear(_local, i)); if (current?.GearIDRange?.GetChecksum() == saved.GetChecksum()) continue;
                if (current != null) PlayerBackpackManager.ClearLocalSlot(slot, true, false);
                _pendingAmmo |= bit;
                // Only a restore that starts while no other sync is pending asks for a wield.
                if (_pendingGearSync == 0) _pendingWield = true;
                _pendingGearSync |= bit;
                MELDARIARuntime.Log?.LogMessage($"Loadout custody restoring {slot}.");
                PlayerBackpack.delBackpackItemCallback callback = null;
                try
                {
                    uint expectedChecksum = saved.GetChecksum();
                    ulong expectedPlayer = _local.Player;
                    // The lambda is converted to the IL2CPP delegate type. The expected checksum
                    // and player are captured so a callback for different gear or a different
                    // local player is ignored.
                    callback = DelegateSupport.ConvertDelegate<PlayerBackpack.delBackpackItemCallback>(
                        new Action<BackpackItem>(item => GearCreated(slot, expectedChecksum,
                            expectedPlayer, item)));
                    // Stored so the converted delegate stays referenced until the watch ends.
                    if (callback != null) CreationCallbacks[slot] = callback;
                }
                catch (Exception e)
                {
                    MELDARIARuntime.Log?.LogWarning($"Loadout custody {slot} creation callback unavailable: {e}");
                }
                // _restoring lets MaySpawnGear approve this spawn, and the finally clears it even
                // if the call throws.
                _restoring = true;
                try
                {
                    // Do not force an instant equip. Gear spawns over several
                    // frames; the creation callback finishes the HUD sync.
                    PlayerBackpackManager.LocalBackpack.SpawnAndEquipGearAsync(slot, saved, callback);
                }
                finally { _restoring = false; }
                WatchRestoredGear(slot, saved.GetChecksum(), _local.Player);
                // Tries the ammo reset now; if the item is not in the backpack yet, the bit stays
                // pending for a later call.
                FinishAmmo(slot);
            }
        }

        /// <summary>
        /// Creation callback, ignored after a reset, a player change or once the slot's sync is no
        /// longer pending. When the created item matches the saved checksum, it starts the early
        /// sync, and also the final sync if the item is already loaded.
        /// </summary>
        private static void GearCreated(InventorySlot slot, uint checksum, ulong playerLookup, BackpackItem item)
        {
            try
            {
                int index = Array.IndexOf(GearSlots, slot);
                if (!_ready || !_hasLocal || _local.Player != playerLookup || index < 0
                    || (_pendingGearSync & (1 << index)) == 0)
                    return;
                MELDARIARuntime.Log?.LogMessage($"Loadout custody {slot} native creation callback: item={item != null}, loaded={item?.IsLoaded}.");
                if (item == null || item.GearIDRange?.GetChecksum() != checksum) return;
                GearAdded(item);
                if (item.IsLoaded) GearLoaded(item);
            }
            catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout custody {slot} creation callback failed: {e}"); }
        }

        /// <summary>
        /// Starts at most one polling coroutine per slot. The bit is cleared again if starting the
        /// coroutine throws, so a later restore can try again.
        /// </summary>
        private static void WatchRestoredGear(InventorySlot slot, uint checksum, ulong playerLookup)
        {
            byte bit = (byte)(1 << Array.IndexOf(GearSlots, slot));
            if ((_watchingGear & bit) != 0) return;
            _watchingGear |= bit;
            uint epoch = _watchEpoch;
            try
            {
                CoroutineManager.StartCoroutine(
                    WaitForRestoredGear(slot, bit, checksum, playerLookup, epoch).WrapToIl2Cpp());
            }
            catch (Exception e)
            {
                _watchingGear &= (byte)~bit;
                MELDARIARuntime.Log?.LogWarning($"Loadout custody {slot} completion watch failed: {e}");
            }
        }

        /// <summary>
        /// Polls the slot every 0.5 s for up to 60 attempts (about 30 s), passing a matching item
        /// to GearAdded and GearLoaded until the sync bit clears. It stops early on a reset, a
        /// player change or an exception.
        /// </summary>
        private static System.Collections.IEnumerator WaitForRestoredGear(
            InventorySlot slot, byte bit, uint checksum, ulong playerLookup, uint epoch)
        {
            for (int attempt = 0; attempt < 60; attempt++)
            {
                if (epoch != _watchEpoch || !_ready || !_hasLocal
                    || _local.Player != playerLookup || (_pendingGearSync & bit) == 0) break;
                try
                {
                    var item = PlayerBackpackManager.GetLocalItem(slot);
                    if (item?.GearIDRange?.GetChecksum() == checksum)
                    {
                        GearAdded(item);
                        if (item.IsLoaded) GearLoaded(item);
                    }
                }
                catch (Exception e)
                {
                    MELDARIARuntime.Log?.LogWarning($"Loadout custody {slot} completion check failed: {e}");
                    break;
                }
                if ((_pendingGearSync & bit) == 0) break;
                yield return new WaitForSeconds(0.5f);
            }
            // Only a coroutine from the current epoch releases the watch bit and the callback, so
            // an older one leaves state owned by a newer level or reload untouched.
            if (epoch == _watchEpoch)
            {
                if (_ready && (_pendingGearSync & bit) != 0) MELDARIARuntime.Log?.LogWarning($"Loadout custody {slot} did not finish loading; gear sync remains pending.");
                _watchingGear &= (byte)~bit; CreationCallbacks.Remove(slot);
            }
        }

        /// <summary>
        /// First stage of a restored item's sync. A loaded item goes straight to GearLoaded;
        /// otherwise one inventory sync is forced per slot so other players learn the gear before
        /// it finishes loading. Items that TryGetPendingGear does not match are ignored.
        /// </summary>
        internal static void GearAdded(BackpackItem item)
        {
            if (!TryGetPendingGear(item, out var slot, out byte bit)) return;
            if (item.IsLoaded) { GearLoaded(item); return; }
            if ((_announcedGear & bit) != 0) return;
            try
            {
                PlayerBackpackManager.ForceSyncLocalInventory(null);
                // Set only after the sync call succeeds, so a failed sync is tried again on the
                // next call.
                _announcedGear |= bit;
                MELDARIARuntime.Log?.LogMessage($"Loadout custody {slot} added; gear details sent before load completion.");
            }
            catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout custody early gear sync failed for {slot}: {e}"); }
        }

        /// <summary>
        /// Final stage: resets ammo, syncs inventory and wield state, clears the slot's pending
        /// bits and wields the slot once if this restore asked for it. Without a local player sync
        /// component it does nothing and leaves the bits pending.
        /// </summary>
        internal static void GearLoaded(BackpackItem item)
        {
            if (item == null || !item.IsLoaded || !TryGetPendingGear(item, out var slot, out byte bit)) return;
            PlayerSync playerSync = PlayerManager.GetLocalPlayerAgent()?.Sync;
            if (playerSync == null) return;
            try
            {
                FinishAmmo(slot);
                PlayerBackpackManager.ForceSyncLocalInventory(null);
                playerSync.SyncInventory(true, null);
                _pendingGearSync &= (byte)~bit;
                _announcedGear &= (byte)~bit;
                MELDARIARuntime.Log?.LogMessage($"Loadout custody {slot} loaded; gear details and wield state synced.");
                if (_pendingWield)
                {
                    _pendingWield = false;
                    playerSync.WantsToWieldSlot(slot, false);
                }
            }
            catch (Exception e) { MELDARIARuntime.Log?.LogWarning($"Loadout custody gear sync failed for {slot}: {e}"); }
        }

        /// <summary>
        /// Once the item exists, sets the slot's ammo to the player data's initial amount,
        /// refreshes the ammo UI except for melee and flags the storage for sync. Melee sets no
        /// ammo and only clears its pending bit. A missing item, storage or player data leaves the
        /// bit set for a later retry.
        /// </summary>
        internal static void FinishAmmo(InventorySlot slot)
        {
            int index = Array.IndexOf(GearSlots, slot);
            if (index < 0 || (_pendingAmmo & (1 << index)) == 0) return;
            PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
            PlayerAmmoStorage storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            PlayerDataBlock data = player?.PlayerData;
            if (storage == null || data == null || !PlayerBackpackManager.HasItem_Local(slot)) return;
            // Respect the level's own starting allocation rather than assuming
            // every infinite-ammo level uses a nominal 999.
            if (slot == InventorySlot.GearStandard) storage.SetAmmo(AmmoType.Standard, data.AmmoStandardInitial);
            else if (slot == InventorySlot.GearSpecial) storage.SetAmmo(AmmoType.Special, data.AmmoSpecialInitial);
            else if (slot == InventorySlot.GearClass) storage.SetAmmo(AmmoType.Class, data.AmmoClassInitial);
            if (slot != InventorySlot.GearMelee) storage.UpdateSlotAmmoUI(slot);
            storage.NeedsSync = true;
            _pendingAmmo &= (byte)~(1 << index);
        }

        /// <summary>
        /// Maps a bit index to the packet's gear string; any index other than 0 to 2 maps to Melee.
        /// </summary>
        private static string GetGear(MELDARIALoadoutCustodyPacket p, int index) => index switch { 0 => p.Standard, 1 => p.Special, 2 => p.Class, _ => p.Melee };
        /// <summary>
        /// Writes through ref so the caller's packet gets the string; an index outside 0 to 3 is
        /// ignored.
        /// </summary>
        private static void SetGear(ref MELDARIALoadoutCustodyPacket p, int index, string gear)
        {
            switch (index)
            {
                case 0: p.Standard = gear; break;
                case 1: p.Special = gear; break;
                case 2: p.Class = gear; break;
                case 3: p.Melee = gear; break;
            }
        }

        /// <summary>
        /// Saves the local and host Returned masks and the set of armed trigger IDs at a
        /// checkpoint.
        /// </summary>
        private static void SaveCheckpoint()
        {
            _checkpointReturned = _local.Returned;
            _checkpointHostReturned = HostSnapshots.ToDictionary(entry => entry.Key, entry => entry.Value.Returned);
            _checkpointArmed = Triggers.Where(entry => entry.Value.Armed).Select(entry => entry.Key).ToHashSet();
        }

        /// <summary>
        /// Rolls returns back to the checkpoint. Returned masks and armed triggers revert, queued
        /// and unacknowledged returns are dropped, epochs advance to stop retries and watchers, and
        /// pending sync bits are limited to slots still returned. ApplyCustody and RestoreMissing
        /// then run against the restored masks.
        /// </summary>
        private static void ReloadCheckpoint()
        {
            if (!_ready) return;
            _local.Returned = _checkpointReturned;
            _pendingLocalReturn = 0;
            PendingReturns.Clear();
            PendingAcknowledgements.Clear();
            _returnEpoch++;
            _watchEpoch++;
            _watchingGear = 0;
            CreationCallbacks.Clear();
            _pendingGearSync &= _local.Returned;
            _announcedGear &= _local.Returned;
            if (_pendingGearSync == 0) _pendingWield = false;
            foreach (var player in HostSnapshots.Keys.ToArray())
            {
                var snapshot = HostSnapshots[player];
                // A player with no checkpoint entry reverts to 0, meaning nothing returned.
                snapshot.Returned = _checkpointHostReturned.GetValueOrDefault(player);
                HostSnapshots[player] = snapshot;
            }
            foreach (var trigger in Triggers) trigger.Value.SetArmed(_checkpointArmed.Contains(trigger.Key));
            ApplyCustody();
            RestoreMissing();
        }

        /// <summary>
        /// Level cleanup: turns custody off, forgets the definition and active folder, invalidates
        /// coroutines, clears all host and local state including the pre-drop record, and destroys
        /// the trigger objects. The config watcher is kept.
        /// </summary>
        private static void Clear()
        {
            _ready = false; _definition = null; _activeConfigFolder = string.Empty; _hasLocal = false; _watchEpoch++; _watchingGear = 0; CreationCallbacks.Clear(); _pendingAmmo = 0; _pendingGearSync = 0; _announcedGear = 0; _pendingWield = false;
            HostSnapshots.Clear(); PendingReturns.Clear(); PendingAcknowledgements.Clear(); _pendingLocalReturn = 0; _returnEpoch++; _beforeDrop = new GearIDRange[GearSlots.Length];
            foreach (var trigger in Triggers.Values) if (trigger != null) UnityEngine.Object.Destroy(trigger.gameObject);
            Triggers.Clear();
        }
    }
}
