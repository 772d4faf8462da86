// The game's part, played by the host: it starts the loader and reads commands that build a level,
// run warden events, move, down and revive players, type on terminals, open doors, solve chained
// puzzles, fire world event triggers, use interactions, reach and reload checkpoints, end the
// level, advance frames and inject network messages.
using System.Globalization;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ChainedPuzzles;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        private static Interact_Base? s_selected;

        private static readonly (string Usage, string Help)[] s_commands =
        {
            ("help", "this list"),
            ("build <layoutId> [hold] | builddone", "build a level (hold: stop before build done)"),
            ("end success|fail | cleanup", "end the level; clean it up"),
            ("show <objectName>", "print an object's hierarchy (active state, sprite colours)"),
            ("inspect <objectName>", "print objects of that name with their children: placement, components"),
            ("player <slot> [name] | players", "add a player (slot 0 is local); list the players"),
            ("move <slot> <x> <y> <z>", "put a player somewhere"),
            ("walk <slot> <x> <z> [run]", "a player's move input (0 0 stops)"),
            ("down|revive <slot>", "a player goes down (is killed) / is revived"),
            ("wield <slot> <InventorySlot>", "a player wields a slot"),
            ("gear <slot> <offlineGearId>", "put a PlayerOfflineGearDataBlock's gear into a player's backpack"),
            ("pack <slot> <eResourceContainerSpawnType> [toSlot]", "a player applies a resource pack"),
            ("event <json>", "run a warden event (WardenObjectiveEventData as JSON)"),
            ("terminals | terminal <i|name> <text>", "list terminals; type a line on one"),
            ("doors | door <i> open|<eDoorStatus> [recall]", "list doors; use one or sync its status"),
            ("puzzles | solve <i>", "list chained puzzles; solve an active one"),
            ("triggers | trigger <i|filter> [slot]", "list world event triggers; fire one"),
            ("enemy scout|striker <x> <y> <z>", "spawn an enemy"),
            ("interactions | select <i> | use", "list interactions; look at one; hold the use key"),
            ("checkpoint reach|reload", "checkpoints"),
            ("lobby | watermark | focus <eFocusState>", "show the loadout bars; update the watermark; set the focus"),
            ("scroll <delta>", "one frame of mouse wheel"),
            ("key <KeyCode>", "press a key (down for one frame)"),
            ("frames <seconds> [dt]", "advance time"),
            ("write <file> [text]", "a level designer saves a file under the game folder (no text: deletes it)"),
            ("master | client <masterSlot>", "this peer's network role"),
            ("inject <event> <senderSlot> <json>", "a network message from another peer"),
            ("state <replicatorId|StateType> <json>", "a FloLib replicator state from another peer"),
        };

        /// <summary>Points the loader at the game folder, loads data blocks, plug-ins and asset bundles.</summary>
        public static void Start(string gameRoot, params Type[] plugins)
        {
            Paths.SetGameRoot(gameRoot);
            _ = GuiManager.MainMenuLayer;
            Frames.OnFrame += _ => WardenObjectiveManager.Update();
            GameDataLoader.LoadAll(Path.Combine(Paths.BepInExRootPath, "GameData"));
            IL2CPPChainloader.Instance.Load(plugins);
            AssetAPI.LoadBundlesAndRaise();
            EventAPI.RaiseAssetsLoaded();
            EventAPI.RaiseManagersSetup();
        }

        /// <summary>Runs one command line; errors are printed, not thrown.</summary>
        public static void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) return;
            Console.WriteLine($"> {line}");
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = parts.Length > 1 ? parts[1] : "";
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "help": foreach (var (u, h) in s_commands) Console.WriteLine($"  {u,-46} {h}"); break;
                    case "build": Build(uint.Parse(a[0]), a.Length > 1 && a[1] == "hold"); break;
                    case "builddone": BuildDone(); break;
                    case "end": End(a[0]); break;
                    case "show": foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == rest && g.transform.parent == null)) Show(go.transform, ""); break;
                    case "inspect": foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == rest)) Inspect(go.transform, ""); break;
                    case "cleanup": Cleanup(); break;
                    case "player": PlayerManager.Spawn(int.Parse(a[0]), a.Length > 1 ? a[1] : $"Player{a[0]}", LocalOrigin()); break;
                    case "players": ListPlayers(); break;
                    case "move": Move(Agent(a[0]), new Vector3(F(a[1]), F(a[2]), F(a[3]))); break;
                    case "walk": Agent(a[0]).Locomotion.MoveInput = new Vector3(F(a[1]), 0, F(a[2])); Agent(a[0]).Locomotion.RunInput = a.Length > 3 && a[3] == "run"; break;
                    case "down": case "kill": Agent(a[0]).Damage.OnIncomingDamage(Agent(a[0]).Damage.Health, Agent(a[0]).Damage.Health); break;
                    case "revive": if (Agent(a[0]).Alive) throw new InvalidOperationException($"player {a[0]} is not down"); Agent(a[0]).Damage.ReceiveRevive(); break;
                    case "wield": Agent(a[0]).Sync.WantsToWieldSlot(Enum.Parse<InventorySlot>(a[1], true)); break;
                    case "gear": Gear(Agent(a[0]), uint.Parse(a[1])); break;
                    case "pack": ResourcePackFirstPerson.Use(Agent(a[0]), Enum.Parse<eResourceContainerSpawnType>(a[1], true), Agent(a.Length > 2 ? a[2] : a[0])); break;
                    case "event": RunEvent(rest); break;
                    case "terminals": ListTerminals(); break;
                    case "terminal": Terminal(a[0]).m_command.EvaluateInput(rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[1]); break;
                    case "doors": List(Doors(), d => $"{d.LinkedToZone} {d.LastStatus}"); break;
                    case "door": Door(int.Parse(a[0]), a[1], a.Length > 2 && a[2] == "recall"); break;
                    case "puzzles": List(Puzzles(), p => $"{p.name} {(p.IsSolved ? "solved" : p.IsActive ? "active" : "inactive")}"); break;
                    case "solve": if (!Puzzles()[int.Parse(a[0])].Solve()) Console.WriteLine("error: that chained puzzle is not active"); break;
                    case "triggers": List(Triggers(), t => $"{t.GetType().Name} '{t.WorldEventObjectFilter}' at {t.transform.position}"); break;
                    case "trigger": Trigger(a[0]).Fire((a.Length > 1 ? Agent(a[1]) : Local()).Owner); break;
                    case "enemy": Enemies.EnemyAgent.Spawn(a[0], new Vector3(F(a[1]), F(a[2]), F(a[3]))); break;
                    case "interactions": ListInteractions(); break;
                    case "select": Select(int.Parse(a[0])); break;
                    case "use": Use(); break;
                    case "checkpoint": Checkpoint(a[0]); break;
                    case "lobby": MainMenuGuiLayer.Current.PageLoadout.ShowLoadout(); break;
                    case "watermark": GuiManager.WatermarkLayer.UpdateWatermark(); break;
                    case "focus": FocusStateManager.ChangeState(Enum.Parse<eFocusState>(a[0], true)); break;
                    case "scroll": InputMapper.ScrollDelta = F(a[0]); Frames.Step(0.1f); InputMapper.ScrollDelta = 0f; break;
                    // Unity's Input class has no Press method and only reads real devices; here a
                    // key is pushed in by the host and counts as down for one frame.
                    case "key": Input.Press(Enum.Parse<KeyCode>(a[0], true)); break;
                    case "frames": Frames.Advance(F(a[0]), a.Length > 1 ? F(a[1]) : 0.1f); break;
                    case "write": Write(a[0], rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)); break;
                    case "master": SNet.SetMaster(true); break;
                    case "client": SNet.SetMaster(false, a.Length > 0 ? int.Parse(a[0]) : 1); break;
                    case "inject": Inject(rest); break;
                    case "state": if (uint.TryParse(a[0], out var rid)) FloLib.Networks.Replications.ReplicatorHandshake.InjectState(rid, rest.Split(' ', 2)[1]); else FloLib.Networks.Replications.ReplicatorHandshake.InjectState(a[0], rest.Split(' ', 2)[1]); break;
                    default: Console.WriteLine($"unknown command '{parts[0]}' (help lists them)"); break;
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                Console.WriteLine($"error: {e.Message}");
            }
            // In Unity, Time.frameCount is read-only and only the engine advances it; here the
            // host bumps it itself after every command, so each command line runs in its own
            // frame.
            Frames.EndOfFrame();
            UnityEngine.Time.frameCount++; // the next command comes in a frame of its own
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static Vector3 LocalOrigin() => Builder.CurrentFloor.allZones.FirstOrDefault()?.m_areas[0].Position ?? Vector3.zero;

        private static PlayerAgent Agent(string slot)
        {
            int s = int.Parse(slot);
            return PlayerManager.TryGetPlayerAgent(ref s, out var agent) ? agent : throw new KeyNotFoundException($"no player in slot {slot}");
        }

        private static PlayerAgent Local() => PlayerManager.GetLocalPlayerAgent() ?? throw new InvalidOperationException("no local player");

        public static void Build(uint layoutId, bool hold = false)
        {
            var layout = LevelLayoutDataBlock.GetBlock(layoutId) ?? throw new KeyNotFoundException($"no LevelLayoutDataBlock {layoutId}");
            RundownManager.ActiveExpedition = new ExpeditionInTierData { LevelLayoutData = layoutId };
            CheckpointManager.Reset();
            GameStateManager.ChangeState(eGameStateName.Generating);
            LevelAPI.RaiseBuildStart();
            Builder.Build(layout);
            foreach (var p in PlayerManager.PlayerAgentsInLevel) p.CourseNode = Builder.CurrentFloor.NodeAt(p.Position)!;
            if (PlayerManager.GetLocalPlayerAgent() == null) PlayerManager.Spawn(0, SNet.LocalPlayer.NickName, LocalOrigin());
            Console.WriteLine($"[Game] level {layoutId} '{layout.name}' built: {Builder.CurrentFloor.allZones.Count} zone(s)");
            if (!hold) BuildDone();
        }

        /// <summary>Build done, then the drop: ready to start, the players drop in, in level, expedition started.</summary>
        public static void BuildDone()
        {
            LevelAPI.RaiseBuildDone();
            GameStateManager.ChangeState(eGameStateName.ReadyToStartLevel);
            LevelAPI.RaiseEnterLevel();
            PlayerManager.Drop();
            GameStateManager.ChangeState(eGameStateName.InLevel);
            EventAPI.RaiseExpeditionStarted();
        }

        public static void Cleanup()
        {
            LevelAPI.RaiseLevelCleanup();
            Builder.Clear();
            s_selected = null;
            GameStateManager.ChangeState(eGameStateName.Lobby);
            Console.WriteLine("[Game] level cleaned up");
        }

        private static void End(string how)
        {
            if (how == "cleanup") { Cleanup(); return; }
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel) throw new InvalidOperationException("not in a level");
            GameStateManager.ChangeState(how == "success" ? eGameStateName.ExpeditionSuccess : how == "fail" ? eGameStateName.ExpeditionFail : throw new ArgumentException($"end {how}?"));
        }

        private static void Checkpoint(string what)
        {
            if (what == "reach") CheckpointManager.StoreCheckpoint();
            else if (what != "reload") throw new ArgumentException($"checkpoint {what}?");
            else if (!CheckpointManager.ReloadCheckpoint()) throw new InvalidOperationException("no checkpoint reached");
        }

        private static void ListPlayers()
        {
            foreach (var p in PlayerManager.PlayerAgentsInLevel)
            {
                var bp = PlayerBackpackManager.GetBackpack(p.Owner);
                var items = string.Join(", ", bp.m_items.Select(kv => $"{kv.Key}={kv.Value.GearIDRange?.PublicGearName ?? kv.Value.ItemID.ToString()}"));
                var ammo = string.Join("/", new[] { AmmoType.Standard, AmmoType.Special, AmmoType.Class }.Select(t => bp.AmmoStorage.GetAmmo(t).ToString("0.#", CultureInfo.InvariantCulture)));
                Console.WriteLine($"  [{p.PlayerSlotIndex}] {p.PlayerName} at {p.Position} in {p.CourseNode} health {p.Health:0.##}/{p.HealthMax:0.##} {(p.Alive ? "alive" : "down")} wields {p.Inventory.WieldedSlot} ammo {ammo} [{items}]");
            }
        }

        private static void List<T>(List<T> items, Func<T, string> text)
        {
            for (int i = 0; i < items.Count; i++) Console.WriteLine($"  [{i}] {text(items[i])}");
        }

        private static List<LG_ComputerTerminal> Terminals() => UnityEngine.Object.FindObjectsOfType<LG_ComputerTerminal>().ToList();

        private static void ListTerminals()
        {
            List(Terminals(), t => $"{t.PublicName} in {t.SpawnNode}: {string.Join(" ", t.m_command.m_commandsPerString.Where(kv => t.IsCommandVisible(kv.Value)).Select(kv => kv.Key.ToUpperInvariant()))}");
        }

        private static LG_ComputerTerminal Terminal(string key)
            => int.TryParse(key, out var i) ? Terminals()[i] : Terminals().FirstOrDefault(t => t.PublicName.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException($"no terminal {key}");

        private static List<LG_SecurityDoor> Doors() => UnityEngine.Object.FindObjectsOfType<LG_SecurityDoor>().ToList();

        private static void Door(int index, string what, bool recall)
        {
            var door = Doors()[index];
            if (what == "open") door.AttemptOpen(Local());
            else door.AttemptChangeStatus(Enum.Parse<eDoorStatus>(what, true), recall);
        }

        private static List<ChainedPuzzleInstance> Puzzles() => UnityEngine.Object.FindObjectsOfType<ChainedPuzzleInstance>().ToList();

        private static List<LG_WorldEventObject> Triggers() => UnityEngine.Object.FindObjectsOfType<LG_WorldEventObject>().ToList();

        private static LG_WorldEventObject Trigger(string key)
            => int.TryParse(key, out var i) ? Triggers()[i] : Triggers().FirstOrDefault(t => t.WorldEventObjectFilter.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException($"no trigger {key}");

        private static void Show(Transform t, string indent)
        {
            var sprite = t.gameObject.GetComponent<SpriteRenderer>();
            Console.WriteLine($"  {indent}{t.name} {(t.gameObject.activeSelf ? "active" : "inactive")}{(sprite != null ? $" {sprite.color}{(sprite.enabled ? "" : " hidden")}" : "")} at {t.position}");
            foreach (Transform child in t) Show(child, indent + "  ");
        }

        /// <summary>World position, rotation (Euler degrees) and scale; components, "off" when disabled.</summary>
        private static void Inspect(Transform t, string indent)
        {
            var comps = t.gameObject.GetComponents<Component>().Where(c => c is not Transform)
                .Select(c => c.GetType().Name + (c is Behaviour { enabled: false } or Collider { enabled: false } ? " off" : "") + (c is Rigidbody { isKinematic: true } ? " kinematic" : ""));
            Console.WriteLine($"  {indent}{t.name} {(t.gameObject.activeSelf ? "active" : "inactive")} at {t.position} rotation {t.eulerAngles} scale {t.lossyScale} [{string.Join(", ", comps)}]");
            foreach (Transform child in t) Inspect(child, indent + "  ");
        }

        /// <summary>Writes (or deletes) a file, then waits a moment for a live edit watcher to see it; the next frame reports it.</summary>
        private static void Write(string file, string? text)
        {
            var path = Path.Combine(Paths.GameRootPath, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            GTFO.API.Utilities.LiveEdit.AwaitChange(() => { if (text == null) File.Delete(path); else File.WriteAllText(path, text); }, 1000);
            Console.WriteLine($"[Game] {(text == null ? "deleted" : "wrote")} {file}");
        }

        private static void Move(PlayerAgent agent, Vector3 pos)
        {
            agent.Position = pos;
            agent.CourseNode = Builder.CurrentFloor.NodeAt(pos)!;
        }

        private static void Gear(PlayerAgent agent, uint offlineId)
        {
            var block = PlayerOfflineGearDataBlock.GetBlock(offlineId) ?? throw new KeyNotFoundException($"no PlayerOfflineGearDataBlock {offlineId}");
            var gear = new global::Gear.GearIDRange(block.GearJSON);
            var slot = ItemDataBlock.GetBlock(gear.GetCompID(global::Gear.eGearComponent.ItemData))?.inventorySlot ?? InventorySlot.None;
            PlayerBackpackManager.SetLoadoutGear(agent, gear, slot);
        }

        private static void RunEvent(string json)
        {
            var e = JsonSerializer.Deserialize<WardenObjectiveEventData>(json, GameDataLoader.Options) ?? throw new JsonException("no event");
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(e, eWardenObjectiveEventTrigger.None, true);
        }

        private static List<Interact_Base> Interactions()
            => UnityEngine.Object.FindObjectsOfType<Interact_Base>().ToList();

        private static void ListInteractions()
        {
            var list = Interactions();
            for (int i = 0; i < list.Count; i++)
                Console.WriteLine($"  [{i}] {list[i].transform.root.name}/{list[i].name} at {list[i].transform.position} {(list[i].IsActive ? "active" : "inactive")}");
        }

        private static void Select(int index)
        {
            var local = PlayerManager.GetLocalPlayerAgent() ?? throw new InvalidOperationException("no local player");
            var target = Interactions()[index];
            if (s_selected != null && s_selected != target) s_selected.PlayerSetSelected(false, local);
            s_selected = target;
            target.PlayerSetSelected(true, local);
        }

        private static void Use()
        {
            var local = PlayerManager.GetLocalPlayerAgent() ?? throw new InvalidOperationException("no local player");
            if (s_selected is not Interact_Timed timed || !s_selected) throw new InvalidOperationException("no timed interaction selected");
            timed.Hold(local);
        }

        private static void Inject(string rest)
        {
            var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var sender = SNet.AddPlayer(int.Parse(parts[1]), $"Player{parts[1]}", false);
            NetworkAPI.Inject(parts[0], sender.Lookup, parts[2]);
        }
    }
}
