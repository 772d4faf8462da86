/*
 * Runs the game through Game.Run command scripts and checks its log, start log and runtime objects
 * to test the AldeTor plug-in's core. The areas are event registration and Harmony patches at
 * load, the per-layout loadout policy and its JSON documents, forwarded event requests, the
 * watermark, menu button placement, enemy retargeting, and door, terminal and cleanup events. Most
 * tests start from Fresh300 or a master, cleanup, build sequence, so each sees a fresh level.
 * Tests that write config files or add Harmony patches undo them in finally blocks.
 */
using System.Text.RegularExpressions;
using AldeTor;
using CellMenu;
using ExtraObjectiveSetup.ExtendedWardenEvents;
using HarmonyLib;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

public class CoreTests
{
    /// <summary>
    /// Prefix of an injected network message; the tests append its JSON body.
    /// </summary>
    private const string Request = "inject MELDARIA.BrinoDor.EventRequest.v1 1 ";

    /// <summary>A fresh layout 300 as master, with every player back at the start (and up).</summary>
    private static string Fresh300(params string[] more)
    {
        // Every player, not only the new one, is revived if down and moved back, slots 0 and 1 to
        // x 0 and the rest to x 300, so an earlier test's downed or moved player does not leak in.
        var log = Game.Run("master", "cleanup", "build 300", "player 1");
        foreach (var p in PlayerManager.PlayerAgentsInLevel.ToList())
            log += Game.Run(p.Alive ? "players" : $"revive {p.PlayerSlotIndex}", $"move {p.PlayerSlotIndex} {(p.PlayerSlotIndex <= 1 ? 0 : 300)} 0 0");
        return log + Game.Run(more);
    }

    private static string Name(int slot) => PlayerManager.PlayerAgentsInLevel.First(p => p.PlayerSlotIndex == slot).PlayerName;


    [Fact]
    public void A1_Load_registers_all_27_events_and_applies_every_patch_class()
    {
        Game.EnsureStarted();
        var types = Enum.GetValues<MELDARIACustomEventType>();
        Assert.Equal(27, types.Length);
        Assert.All(types, t => Assert.True(EOSWardenEventManager.Current.HasEventDefinition((uint)t), t.ToString()));

        // Collects the declaring type of every prefix, postfix, transpiler and finalizer owned by
        // the plug-in's Harmony id.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i!.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == "meldaria.brinodor").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(AldeTor.Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Any()
                && t.GetMethods(AccessTools.all).Any(m => m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer" || m.GetCustomAttributes(typeof(HarmonyPrefix), false).Any() || m.GetCustomAttributes(typeof(HarmonyPostfix), false).Any())).ToList();
        // Guards the Assert.All below, which would pass on an empty list if the search found no
        // patch classes.
        Assert.True(patchClasses.Count > 10);
        Assert.All(patchClasses, c => Assert.Contains(c, applied));
        Assert.Contains("MELDARIA custom event registry initialized", Game.StartLog);
    }

    [Fact]
    public void A25_Load_starts_the_three_tactical_big_pickup_managers()
    {
        Assert.Contains("BigPickupFogBeaconSettingManager started", Game.StartLog);
        Assert.Contains("BigPickupCustomizationManager started", Game.StartLog);
        Assert.Contains("LevelSpawnedFogBeaconSettingManager started", Game.StartLog);
    }

    [Fact]
    public void A2_Listed_layouts_keep_the_loadout_UI_and_only_the_local_slots_turn_clickable()
    {
        // Each layout matches a different way, 300 by number, 301 through a persistentID and 302
        // through a blockID, and matchedBy records which.
        foreach (var (layout, matchedBy) in new[] { ("300", "MainLevelLayoutIDs:300"), ("301", "MainLevelLayoutIDs persistentID:CoreLoadoutPartial->301"), ("302", "MainLevelLayoutIDs blockID:Core_Loadout_Named->302") })
        {
            var log = Game.Run("master", "cleanup", $"build {layout}", "player 1", "gear 0 201", "gear 1 201", "lobby");
            Assert.True(MELDARIARuntime.TryGetCurrentLevelPolicy(out _, out _, out _, out var by, out _));
            Assert.Equal(matchedBy, by);
            Assert.Contains("lobby bar Player0: loadout shown", log);
            Assert.Contains("lobby bar Player0: 'Shelling S49' clickable", log);
            // Only the local Player0's slot is clickable; the other player's loadout shows but
            // cannot be clicked.
            Assert.Contains($"lobby bar {Name(1)}: 'Shelling S49' not clickable", log);
        }
        foreach (var layout in new[] { "303", "304" }) // listed only in a disabled document; listed nowhere
        {
            var log = Game.Run("cleanup", $"build {layout}", "gear 0 201", "lobby");
            Assert.False(MELDARIARuntime.ShouldAllowNativeEscLoadout());
            Assert.Contains("lobby bar Player0: loadout hidden", log);
            Assert.Contains("lobby bar Player0: 'Shelling S49' not clickable", log);
        }
    }

    [Fact]
    public void Loadout_rules_match_documents_in_name_order_numbers_before_strings_and_skip_disabled_ones()
    {
        // The 00_ name sorts ahead of Core.json, so this document is consulted first; By rewrites
        // it, rebuilds layout 300 and returns how the level matched, or "denied".
        var first = Path.Combine(MELDARIAConfigPaths.GetFeaturePath("NativeLoadout"), "00_First.json");
        string By(string document)
        {
            File.WriteAllText(first, document);
            Game.Run("master", "cleanup", "build 300");
            return MELDARIARuntime.TryGetCurrentLevelPolicy(out _, out _, out _, out var by, out _) ? by : "denied";
        }
        try
        {
            // A lone string matches by blockID; beside a number the number wins; a padded " 300 "
            // is trimmed and read as a number; and when the first level entry fails, the next one
            // is tried.
            Assert.Equal("MainLevelLayoutIDs blockID:Core_Level->300", By("""{ "Levels": [ { "MainLevelLayoutIDs": [ "Core_Level" ] } ] }"""));
            Assert.Equal("MainLevelLayoutIDs:300", By("""{ "Levels": [ { "MainLevelLayoutIDs": [ "Core_Level", 300 ] } ] }"""));
            Assert.Equal("MainLevelLayoutIDs:300", By("""{ "Levels": [ { "MainLevelLayoutIDs": [ " 300 " ] } ] }"""));
            Assert.Equal("MainLevelLayoutIDs blockID:Core_Level->300", By("""{ "Levels": [ { "MainLevelLayoutIDs": [ 1 ] }, { "MainLevelLayoutIDs": [ -5, "Core_Level" ] } ] }"""));
            Assert.Equal("MainLevelLayoutIDs:300", By("""{ "Enabled": false, "Levels": [ { "MainLevelLayoutIDs": [ "Core_Level" ] } ] }"""));
            Assert.Equal("MainLevelLayoutIDs:300", By("not json")); // skipped; Core.json still matches
        }
        finally
        {
            // Deleting the file keeps it from deciding the loadout policy of later tests.
            File.Delete(first);
        }
    }

    [Fact]
    public void Json_string_bodies_unescape_and_a_body_that_is_not_json_stays_as_written()
    {
        Assert.Equal("a\"b\\c/d\n\tA", MELDARIAJsonConfig.UnescapeJsonStringForRuntime(@"a\""b\\c\/d\n\t\u0041"));
        Assert.Equal(@"\x \u12", MELDARIAJsonConfig.UnescapeJsonStringForRuntime(@"\x \u12"));
        Assert.Equal("", MELDARIAJsonConfig.UnescapeJsonStringForRuntime(null!));
    }

    [Fact]
    public void A15_A_client_forwards_a_host_only_event_and_the_master_runs_an_injected_request_once()
    {
        // As a client the host-only event 2010 is not run locally but sent to the master, its body
        // carrying Enabled as 0 and Count 1.
        var client = Fresh300("client 1", """event {"Type": 2010, "Count": 1, "Enabled": false}""");
        Assert.Contains("[Net] send MELDARIA.BrinoDor.EventRequest.v1 to", client);
        Assert.Contains("\"EventType\":2010,\"Enabled\":0,\"Count\":1", client);
        Assert.DoesNotContain("LaserRoom disabled", client);

        // A request without Enabled runs as disabled, as the 'LaserRoom disabled' line shows.
        var master = Game.Run("master", Request + """{"MessageId": 7, "TriggerId": 42, "EventType": 2010, "Count": 1}""");
        Assert.Contains("executing 'ToggleLaserRoom' on host", master);
        Assert.Contains("LaserRoom disabled Count=1", master);
    }

    [Fact]
    public void Requests_repeated_of_unknown_type_or_reaching_a_client_are_dropped()
    {
        Fresh300(Request + """{"MessageId": 7, "TriggerId": 42, "EventType": 2010, "Count": 1}""");
        // The same MessageId and TriggerId a second time is dropped without running.
        var repeat = Game.Run(Request + """{"MessageId": 7, "TriggerId": 42, "EventType": 2010, "Count": 1}""");
        Assert.Contains("ignored duplicate trigger", repeat);
        Assert.DoesNotContain("LaserRoom disabled", repeat);
        Assert.Contains("LaserRoom enabled Count=1", Game.Run(Request + """{"MessageId": 8, "TriggerId": 43, "EventType": 2010, "Count": 1, "Enabled": 1}"""));
        Assert.Contains("ignored unknown event type 9999", Game.Run(Request + """{"MessageId": 9, "TriggerId": 44, "EventType": 9999}"""));
        // On a client an injected request prints no bracketed log line at all; master is set again
        // for the rest of the test.
        Assert.DoesNotContain("[", Game.Run("client 1", Request + """{"MessageId": 10, "TriggerId": 45, "EventType": 2010, "Count": 1}"""));
        Game.Run("master");
        // A new level forgets the triggers it has seen.
        Assert.Contains("executing 'ToggleLaserRoom'", Fresh300(Request + """{"MessageId": 7, "TriggerId": 42, "EventType": 2010, "Count": 1}"""));
    }

    [Fact]
    public void A18_Watermark_json_lists_every_language_and_the_watermark_gets_one_coloured_line()
    {
        var json = File.ReadAllText(Path.Combine(MELDARIAConfigPaths.GetFeaturePath("Watermark"), "Watermark.json"));
        foreach (var language in new[] { "\"en\"", "\"ko\"", "\"zh-CN\"", "\"zh-TW\"" }) Assert.Contains(language, json);
        var log = Game.Run("master", "cleanup", "build 300", "watermark", "watermark");
        // Running the watermark command twice must still leave exactly one coloured line in each
        // logged watermark line.
        foreach (var line in log.Split('\n').Where(l => l.StartsWith("[GUI] watermark:")))
            Assert.Single(Regex.Matches(line, "<color=#FFFFFF>MELDARIA BrinoDor</color>"));
        Assert.EndsWith("\n<color=#FFFFFF>MELDARIA BrinoDor</color>", GuiManager.WatermarkLayer.m_watermark.m_watermarkText.text);
    }

    [Fact]
    public void Watermark_line_follows_the_language_replaces_its_old_line_and_falls_back_to_the_default()
    {
        // Language keys match without case, so "EN" serves "en"; a blank text such as " " counts
        // as missing, and "<" in a text is wrapped in noparse.
        var policy = MELDARIAWatermarkPolicy.FromJson("""{ "DefaultText": "Default", "Color": "#FF0000", "Texts": { "EN": "English", "ko": " ", "zh-TW": "a<b" } }""");
        // The trailing \r\n of the base text is replaced by a single \n before the coloured line.
        var en = policy.Compose("Build 7\r\n", "en");
        Assert.Equal("Build 7\n<color=#FF0000>English</color>", en);
        // Composing an already composed text for the same language returns the same string
        // instance.
        Assert.Same(en, policy.Compose(en, "en"));
        Assert.Equal("Build 7\n<color=#FF0000>Default</color>", policy.Compose(en, "ko"));
        // An old coloured line, even doubled, is replaced by one line; the empty language falls
        // back to DefaultText.
        Assert.Equal("Build 7\n<color=#FF0000>Default</color>", policy.Compose(en + "\n<color=#FF0000>English</color>", ""));
        Assert.Equal("<color=#FF0000>a<noparse><</noparse>b</color>", policy.Compose("", "zh-TW"));
        Assert.Equal("<color=#FFFFFF>MELDARIA BrinoDor</color>", MELDARIAWatermarkPolicy.FromJson("""{ "DefaultText": "", "Color": "red" }""").Compose("", "en"));
    }

    [Fact]
    public void A19_In_the_map_focus_the_rundown_buttons_go_to_9000_every_second()
    {
        var button = MainMenuGuiLayer.Current.PageRundownNew.m_tutorialButton.transform;
        Game.Run("master", "cleanup", "build 300");
        button.position = new Vector3(1, 2, 3);
        Game.Run("frames 1.5");
        // Assert.Equal compares through Vector3.Equals, so positions must match exactly, not
        // within the tolerance of ==.
        Assert.Equal(new Vector3(1, 2, 3), button.position);
        Game.Run("cleanup", "frames 1.5");
        // After cleanup, within 1.5 s both rundown buttons are moved to (9000, 9000, 0).
        Assert.Equal(new Vector3(9000, 9000, 0), button.position);
        Assert.Equal(new Vector3(9000, 9000, 0), MainMenuGuiLayer.Current.PageRundownNew.m_aboutTheRundownButton.transform.position);
    }

    [Fact]
    public void A20_An_enemy_retargets_to_a_living_player_in_its_own_course_node()
    {
        var log = Fresh300("move 1 26 0 0", "enemy striker 14 0 0", "frames 0.2");
        // The enemy first targets Player1 at x 26, then a later line shows it targeting Player0,
        // who shares its course node.
        Assert.Matches($"targets {Name(1)}\\s+\\S+ enemy \\S+ targets Player0", log);
    }

    [Fact]
    public void Enemies_keep_their_target_as_client_or_when_no_living_player_shares_their_node()
    {
        var client = Fresh300("move 1 26 0 0", "client 2", "enemy striker 14 0 0", "frames 0.2");
        Game.Run("master");
        Assert.Contains($"targets {Name(1)}", client);
        Assert.DoesNotContain("targets Player0", client);

        // With Player0 downed no living player shares the enemy's node, so it keeps its first
        // target; Player0 is revived afterwards.
        var down = Fresh300("move 1 26 0 0", "move 0 2 0 0", "down 0", "enemy striker 14 0 0", "frames 0.2");
        Assert.DoesNotContain("targets Player0", down);
        Game.Run("revive 0");
    }

    [Fact]
    public void A21_A_scout_without_a_target_skips_its_update_until_a_player_comes_near()
    {
        Fresh300("enemy scout 120 0 0");
        // With no player near, a full second of updates must log no error; bringing Player0 to x
        // 118, two units from the scout, wakes it.
        Assert.DoesNotContain("Error", Game.Run("frames 1"));
        Assert.Contains("screams at Player0", Game.Run("move 0 118 0 0", "frames 1.5"));
    }

    [Fact]
    public void A21_Leaving_the_alarm_or_the_generator_lock_runs_EventsOnUnlockDoor_once_but_not_on_a_recall()
    {
        var alarm = Fresh300("door 0 open", "solve 0", "door 0 Open");
        Assert.Single(Regex.Matches(alarm, "filter 'AlarmDoorUnlocked'"));
        // A state change marked recall runs no unlock events, while the non-recall changes after
        // the generator lock run GeneratorDoorUnlocked exactly once.
        Assert.DoesNotContain("GeneratorDoorUnlocked", Game.Run("door 1 Unlocked recall"));
        var generator = Game.Run("door 1 Closed_LockedWithPowerGenerator recall", "door 1 Open", "door 1 Unlocked");
        Assert.Single(Regex.Matches(generator, "filter 'GeneratorDoorUnlocked'"));
    }

    [Fact]
    public void A21_A_locked_door_shows_its_zone_puzzles_custom_text()
    {
        Assert.Contains("prompt: Sealed from the other side", Fresh300("door 2 open"));
    }

    [Fact]
    public void A22_A_command_with_a_type_2009_event_runs_its_own_events_others_keep_EOSs()
    {
        // CORE_SEQUENCE holds a type 2009 event and runs through MELDARIA's handler; CORE_PING has
        // none, so EOS runs its warden event 1.
        var log = Fresh300("terminal 0 CORE_SEQUENCE", "terminal 0 CORE_PING");
        Assert.Contains("[EOS] Executing event 'MELDARIA_TimedTerminalSequenceCommand' (2009)", log);
        Assert.Contains("warden event 1 executed (filter 'CorePing'", log);
    }

    [Fact]
    public void Event_log_takes_MELDARIA_registrations_and_debug_lines_and_leaves_the_rest_to_EOS()
    {
        // Type 2010 belongs to MELDARIA, so another plug-in's registration of it is refused, while
        // the new type 39999 registers silently.
        var refused = Game.Capture(() => EOSWardenEventManager.Current.AddEventDefinition("Other", 2010, _ => { }));
        Assert.Contains("MELDARIA event registration refused: Type=2010 Name=ToggleLaserRoom (definition from another plug-in).", refused);
        Assert.DoesNotContain("MELDARIA", Game.Capture(() => EOSWardenEventManager.Current.AddEventDefinition("Tests.Other", 39999, _ => { })));

        var log = Fresh300("""event {"Type": 2010, "Count": 1}""", """event {"Type": 39999}""");
        // Each executing line is logged under the owner of its type: AldeTor with an [EOS] prefix
        // for 2010, ExtraObjectiveSetup for 39999.
        Assert.Contains("[Debug  :   AldeTor] [EOS] Executing event 'ToggleLaserRoom' (2010)", log);
        Assert.Contains("[Debug  :ExtraObjectiveSetup] Executing event 'Tests.Other' (39999)", log);
        Assert.DoesNotContain("[ExtraObjectiveSetup] Executing event 'ToggleLaserRoom'", log);
    }

    private static bool s_poolCleared;

    /// <summary>
    /// Patched in as a prefix on the tracker's Clear, so every clear in the test meets an
    /// exception.
    /// </summary>
    private static bool BrokenClear() => throw new InvalidOperationException("broken tracker");

    private static void PoolCleared() => s_poolCleared = true;

    [Fact]
    public void A23_Build_start_and_cleanup_clear_the_tracker_and_pool_and_a_failing_clear_does_not_stop_the_next()
    {
        var log = Game.Run("master", "cleanup", "build 300", "cleanup");
        Assert.Matches(@"level object cleanup: Destroyed=1, AlreadyGone=0, Tracked=1\.[\s\S]*level boundary: LevelCleanup", log);
        Assert.Contains("level boundary: BuildStart", log);

        var harmony = new Harmony("tests.core");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(MELDARIALevelObjectTracker), nameof(MELDARIALevelObjectTracker.Clear)),
                prefix: new HarmonyMethod(typeof(CoreTests), nameof(BrokenClear)));
            harmony.Patch(AccessTools.Method(typeof(MELDARIAVisualObjectPool), nameof(MELDARIAVisualObjectPool.Clear)),
                postfix: new HarmonyMethod(typeof(CoreTests), nameof(PoolCleared)));
            // Reset just before the failing run; build start and cleanup both clear the pool, so
            // either may set it.
            s_poolCleared = false;
            var failing = Game.Run("build 300", "cleanup");
            // The tracker's failure is logged, yet the pool is still cleared and the boundary
            // still logged.
            Assert.Contains("MELDARIA optimization LevelCleanup failed: InvalidOperationException: broken tracker", failing);
            Assert.True(s_poolCleared);
            Assert.Contains("level boundary: LevelCleanup", failing);
        }
        finally
        {
            // Removes only the patches added under the tests.core id, so the plug-in's own patches
            // stay in place.
            harmony.UnpatchAll("tests.core");
        }
    }
}
