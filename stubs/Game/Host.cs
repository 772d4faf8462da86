// The game's part, played by the host: it starts the loader and reads commands that build a level,
// run warden events, move players, use interactions, advance frames and inject network messages.
using System.Globalization;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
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
            ("build <layoutId>", "build a level: build start, build, build done, expedition started"),
            ("build <layoutId> hold | builddone", "stop a build before build done, then finish it"),
            ("cleanup", "end the level: level cleanup"),
            ("show <objectName>", "print an object's hierarchy (active state, sprite colours)"),
            ("player <slot> [name]", "add a player (slot 0 is the local player)"),
            ("move <slot> <x> <y> <z>", "move a player"),
            ("wield <slot> <InventorySlot>", "a player wields a slot"),
            ("gear <slot> <offlineGearId>", "put a PlayerOfflineGearDataBlock's gear into a player's backpack"),
            ("event <json>", "run a warden event (WardenObjectiveEventData as JSON)"),
            ("interactions", "list the interactions of the level"),
            ("select <index>", "the local player looks at an interaction"),
            ("use", "the local player holds the use key on the selected interaction"),
            ("frames <seconds> [dt]", "advance time"),
            ("master | client <masterSlot>", "this peer's network role"),
            ("inject <event> <senderSlot> <json>", "a network message from another peer"),
        };

        /// <summary>Points the loader at the game folder, loads data blocks, plug-ins and asset bundles.</summary>
        public static void Start(string gameRoot, params Type[] plugins)
        {
            Paths.SetGameRoot(gameRoot);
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
                    case "help": foreach (var (u, h) in s_commands) Console.WriteLine($"  {u,-36} {h}"); break;
                    case "build": Build(uint.Parse(a[0]), a.Length > 1 && a[1] == "hold"); break;
                    case "builddone": BuildDone(); break;
                    case "show": foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == rest && g.transform.parent == null)) Show(go.transform, ""); break;
                    case "cleanup": Cleanup(); break;
                    case "player": PlayerManager.Spawn(int.Parse(a[0]), a.Length > 1 ? a[1] : $"Player{a[0]}", LocalOrigin()); break;
                    case "move": Move(Agent(a[0]), new Vector3(F(a[1]), F(a[2]), F(a[3]))); break;
                    case "wield": Agent(a[0]).Inventory.WieldedSlot = Enum.Parse<InventorySlot>(a[1], true); break;
                    case "gear": Gear(Agent(a[0]), uint.Parse(a[1])); break;
                    case "event": RunEvent(rest); break;
                    case "interactions": ListInteractions(); break;
                    case "select": Select(int.Parse(a[0])); break;
                    case "use": Use(); break;
                    case "frames": Frames.Advance(F(a[0]), a.Length > 1 ? F(a[1]) : 0.1f); break;
                    case "master": SNet.SetMaster(true); break;
                    case "client": SNet.SetMaster(false, a.Length > 0 ? int.Parse(a[0]) : 1); break;
                    case "inject": Inject(rest); break;
                    default: Console.WriteLine($"unknown command '{parts[0]}' (help lists them)"); break;
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                Console.WriteLine($"error: {e.Message}");
            }
            Frames.EndOfFrame();
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static Vector3 LocalOrigin() => Builder.CurrentFloor.allZones.FirstOrDefault()?.m_areas[0].Position ?? Vector3.zero;

        private static PlayerAgent Agent(string slot)
        {
            int s = int.Parse(slot);
            return PlayerManager.TryGetPlayerAgent(ref s, out var agent) ? agent : throw new KeyNotFoundException($"no player in slot {slot}");
        }

        public static void Build(uint layoutId, bool hold = false)
        {
            var layout = LevelLayoutDataBlock.GetBlock(layoutId) ?? throw new KeyNotFoundException($"no LevelLayoutDataBlock {layoutId}");
            RundownManager.ActiveExpedition = new ExpeditionInTierData { LevelLayoutData = layoutId };
            LevelAPI.RaiseBuildStart();
            Builder.Build(layout);
            foreach (var p in PlayerManager.PlayerAgentsInLevel) p.CourseNode = Builder.CurrentFloor.NodeAt(p.Position)!;
            if (PlayerManager.GetLocalPlayerAgent() == null) PlayerManager.Spawn(0, SNet.LocalPlayer.NickName, LocalOrigin());
            Console.WriteLine($"[Game] level {layoutId} '{layout.name}' built: {Builder.CurrentFloor.allZones.Count} zone(s)");
            if (!hold) BuildDone();
        }

        public static void BuildDone()
        {
            LevelAPI.RaiseBuildDone();
            LevelAPI.RaiseEnterLevel();
            EventAPI.RaiseExpeditionStarted();
        }

        public static void Cleanup()
        {
            LevelAPI.RaiseLevelCleanup();
            s_selected = null;
            Console.WriteLine("[Game] level cleaned up");
        }

        private static void Show(Transform t, string indent)
        {
            var sprite = t.gameObject.GetComponent<SpriteRenderer>();
            Console.WriteLine($"  {indent}{t.name} {(t.gameObject.activeSelf ? "active" : "inactive")}{(sprite != null ? $" {sprite.color}" : "")}");
            foreach (Transform child in t) Show(child, indent + "  ");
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
            PlayerBackpackManager.GetBackpack(agent.Owner).m_items[slot] = new BackpackItem { GearIDRange = gear };
            Console.WriteLine($"[Game] {agent.PlayerName} carries '{gear.PublicGearName}' in {slot}");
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
