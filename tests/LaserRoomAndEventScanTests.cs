/*
 * Checks laser rooms (event 2010) on layout 800 and event scans (event 270) on layout 801 through
 * the game harness log and the scene's objects. Fresh builds a level as master with a second
 * player. It downs and revives the local player and waits past the 2 s of laser immunity, so
 * damage readings from HealthAfter start clean. Root, Shown and the sprite renderers read beam and
 * scan state directly from the objects built. Client tests take a replicated-state ID from the
 * build log and apply the master's state with the state command. Config files written by a test
 * are removed in finally blocks so later builds do not load them.
 */
using System.Text.RegularExpressions;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Laser rooms (event 2010) on layout 800, event scans (event 270) on layout 801.</summary>
public class LaserRoomAndEventScanTests
{
    /// <summary>
    /// Turns on laser group 2; used by the master and by the client test.
    /// </summary>
    private const string On2 = """event {"Type": 2010, "Count": 2, "Enabled": true}""";

    /// <summary>
    /// A fresh level as master with a second player at the origin, the local player revived at 5
    /// health (down and revive), past its 2 s of laser immunity; returns the build's log.
    /// </summary>
    private static string Fresh(uint layout, params string[] more)
        => Game.Run(new[] { "master", "cleanup", $"build {layout}", "player 1", "revive 1", "move 1 0 0 0", "move 0 0 0 0", "down 0", "revive 0", "frames 2.1" }.Concat(more).ToArray());

    private static PlayerAgent Player(int slot) => PlayerManager.PlayerAgentsInLevel.First(p => p.PlayerSlotIndex == slot);

    /// <summary>
    /// Single throws unless exactly one root object has the name, so a missing or doubled beam
    /// fails the test here.
    /// </summary>
    private static GameObject Root(string name)
        => UnityEngine.Object.FindObjectsOfType<GameObject>().Single(g => g.name == name && g.transform.parent == null);

    /// <summary>
    /// A beam counts as shown when its child named Visual is active.
    /// </summary>
    private static bool Shown(string laser) => Root(laser).transform.Find("Visual").gameObject.activeSelf;

    /// <summary>
    /// Health the local player lost over the commands; 0 means no damage.
    /// </summary>
    private static float HealthAfter(params string[] lines)
    {
        var before = Player(0).Health;
        Game.Run(lines);
        return before - Player(0).Health;
    }

    [Fact]
    public void A8_Laser_room_builds_its_beams_hurts_the_local_player_and_event_2010_switches_a_group()
    {
        // Layout 800 yields three definitions and ten beams.
        var log = Fresh(800);
        Assert.Contains("LaserRoom Build: LevelLayoutData=800, Definitions=3, Lasers=10.", log);
        Assert.True(Shown("MELDARIA_LaserRoom_1_0"));
        Assert.False(Shown("MELDARIA_LaserRoom_2_0"));
        // At x 4 the local player loses 1 health in 0.2 s.
        Assert.Equal(1f, HealthAfter("move 0 4 0 0", "frames 0.2"), 3);

        // Enabling group 2 changes three beams.
        Assert.Contains("LaserRoom enabled Count=2, Changed=3.", Game.Run(On2));
        Assert.True(Shown("MELDARIA_LaserRoom_2_2"));
        Game.Run("move 0 0 0 0");
    }

    [Fact]
    public void Laser_MainLevelLayout_is_a_number_a_numeric_string_a_PartialData_id_or_a_block_name()
    {
        // The game must be started before its config folder and template exist.
        Game.EnsureStarted();
        var folder = Path.Combine(Game.Root, "BepInEx", "config", "MELDARIA", "LaserRoom");
        Assert.True(File.Exists(Path.Combine(folder, "Template.json")));
        var files = new Dictionary<string, string> { ["n"] = "810", ["s"] = "\"811\"", ["p"] = "\"MELDARIA_ScanHall\"", ["b"] = "\"Scan_Hall\"", ["x"] = "\"No_Such_Layout\"" };
        // The finally block removes the five files and cleans up, so no later build reads them.
        try
        {
            foreach (var (name, layout) in files)
                File.WriteAllText(Path.Combine(folder, $"resolve-{name}.json"), $$"""{ "MainLevelLayout": {{layout}}, "Definitions": [] }""");
            var log = Game.Run("master", "cleanup", "build 801");
            Assert.Contains("MainLevelLayout resolved as 810 (numeric)", log);
            Assert.Contains("MainLevelLayout resolved as 811 (numeric-string)", log);
            Assert.Contains("MainLevelLayout resolved as 801 (mtfo-partialdata:MELDARIA_ScanHall)", log);
            Assert.Contains("MainLevelLayout resolved as 801 (level-layout-datablock:Scan_Hall)", log);
            Assert.Contains("MainLevelLayout could not be resolved: No_Such_Layout", log);
            // The resolved layout list must end with 800, 801, 810 and 811; anything may come
            // before.
            Assert.Matches("MainLevelLayouts=[0-9,]*800,801,810,811\\.", log);
        }
        finally
        {
            foreach (var name in files.Keys) File.Delete(Path.Combine(folder, $"resolve-{name}.json"));
            Game.Run("cleanup");
        }
    }

    [Fact]
    public void Laser_beams_over_the_immediate_limit_come_4_a_frame_take_an_early_toggle_and_stop_at_cleanup()
    {
        // The disable for group 1 arrives before any beam exists, so it is logged as skipped.
        var start = Game.Run("master", "cleanup", "build 800", """event {"Type": 2010, "Count": 1, "Enabled": false}""");
        Assert.Contains("PendingLasers=10, PerFrame=4", start);
        Assert.Contains("LaserRoom disable skipped: Count=1 was not found.", start);
        // Ten pending beams at four a frame arrive over three frames as 4, 4 and 2.
        var frames = new[] { Game.Run("frames 0.1"), Game.Run("frames 0.1"), Game.Run("frames 0.1") };
        Assert.Equal(new[] { 4, 4, 2 }, frames.Select(f => Regex.Matches(f, "LaserRoom built").Count));
        Assert.Contains("LaserRoom Build: LevelLayoutData=800, Definitions=3, Lasers=10.", frames[2]);
        // A group 1 beam built after the early disable comes up hidden.
        Assert.False(Shown("MELDARIA_LaserRoom_1_5"));

        // Cleanup one frame into a build drops the beams still pending, so no more are built.
        Game.Run("cleanup", "build 800", "frames 0.1", "cleanup");
        Assert.DoesNotContain("LaserRoom built", Game.Run("frames 0.3"));
    }

    [Fact]
    public void Laser_damage_hits_only_the_local_player_and_spares_it_for_2_s_after_a_revive()
    {
        // Slot 1 stands at x 5, in a beam, but only the local player is hurt.
        Fresh(800, "move 1 5 0 0");
        var other = Player(1).Health;
        Assert.Equal(2f, HealthAfter("move 0 4 0 0", "frames 0.3"), 3);
        Assert.Equal(other, Player(1).Health);

        Game.Run("down 0", "revive 0");
        // 1.9 s after the revive is still inside the immunity window; 0.3 s more passes it.
        Assert.Equal(0f, HealthAfter("frames 1.9"));
        Assert.True(HealthAfter("frames 0.3") > 0f);
        Game.Run("move 0 0 0 0", "move 1 0 0 0");
    }

    [Fact]
    public void Laser_MOVABLE_beam_sweeps_to_its_position_at_its_speed()
    {
        // Built at 0.3 s and moving from x 16 at 2 units a second (eased), it reaches x 20 at 2.3 s.
        Game.Run("master", "cleanup", "build 800", "player 1", "revive 1", "revive 0", "move 0 20 0 0");
        // For the first 1.5 s the moving beam has not reached x 20; it does within the next
        // second.
        Assert.Equal(0f, HealthAfter("frames 1.5"));
        Assert.True(HealthAfter("frames 1") > 0f);
        Game.Run("move 0 0 0 0");
    }

    [Fact]
    public void Laser_client_forwards_event_2010_and_follows_the_masters_replicated_state()
    {
        // The build log ties each replicated state to its owner; this is the ID for laser group 2.
        var id = Regex.Match(Fresh(800), @"Owner=LaserRoom:2, ID=(\d+)").Groups[1].Value;
        try
        {
            var ask = Game.Run("client 1", On2);
            Assert.Contains("send MELDARIA.BrinoDor.EventRequest.v1 to Player1", ask);
            Assert.Contains("\"EventType\":2010,\"Enabled\":1,\"Count\":2", ask);
            // The client's own request changes nothing until the master's state arrives.
            Assert.False(Shown("MELDARIA_LaserRoom_2_0"));
            // Applying the master's replicated state shows group 2 on the client.
            Game.Run($"state {id} {{\"Enabled\":1}}");
            Assert.True(Shown("MELDARIA_LaserRoom_2_0"));
        }
        finally { Game.Run("master"); }
    }

    [Fact]
    public void A12_Event_scan_activates_with_a_player_inside_runs_its_events_and_event_270_disables_it()
    {
        var log = Fresh(801);
        // A scan whose Position is 0,0,0 is not placed.
        Assert.Contains("EventScan 'Unplaced' skipped because Position is 0,0,0.", log);
        // z 5 is inside scan HallScan 0, which activates and runs its On events; leaving runs the
        // Off events.
        var on = Game.Run("move 0 0 0 5", "frames 0.2");
        Assert.Contains("EventScan 'HallScan' Index=0: Waiting => Active.", on);
        Assert.Contains("warden event 1 executed (filter 'HallScan0_On'", on);
        Assert.Contains("warden event 1 executed (filter 'HallScan0_Off'", Game.Run("move 0 0 0 0", "frames 0.2"));

        // 270 with filter HallScan disables both indexes, so a player inside activates nothing.
        var off = Game.Run("""event {"Type": 270, "WorldEventObjectFilter": "HallScan", "Enabled": false}""", "move 0 0 0 5", "frames 0.2");
        Assert.Contains("Index=0: Waiting => Disabled.", off);
        Assert.Contains("Index=1: Waiting => Disabled.", off);
        Assert.DoesNotContain("=> Active", off);
        Assert.False(Root("MELDARIA_EventScan_HallScan_0").GetComponentInChildren<SpriteRenderer>().enabled);
        // Re-enabling returns the scans to Waiting, and the player still inside activates HallScan
        // 0 at once.
        var back = Game.Run("""event {"Type": 270, "WorldEventObjectFilter": "HallScan", "Enabled": true}""", "frames 0.2");
        Assert.Contains("Index=0: Disabled => Waiting.", back);
        Assert.Contains("Index=0: Waiting => Active.", back);
        Game.Run("move 0 0 0 0");
    }

    [Fact]
    public void Event_scan_counts_living_players_inside_and_needs_its_big_pickups_inside()
    {
        // CargoScan is active from the start.
        Assert.Contains("'CargoScan' Index=2: Waiting => Active.", Fresh(801));
        // A downed player inside HallScan 1 does not count.
        Assert.DoesNotContain("=> Active", Game.Run("move 1 10 0 5", "down 1", "frames 0.2"));
        Assert.Contains("'HallScan' Index=1: Waiting => Active.", Game.Run("revive 1", "frames 0.2"));

        // Slot 0 moves to the cargo, selects it and uses it; carrying it out deactivates CargoScan
        // and turns its sprite red.
        var carried = Game.Run("move 0 20 0 1", "select 0", "use", "frames 1.2");
        Assert.Contains("'CargoScan' Index=2: Active => Waiting.", carried);
        Assert.Contains("filter 'Cargo_Out'", carried);
        Assert.Equal(Color.red, Root("MELDARIA_EventScan_CargoScan_2").GetComponentInChildren<SpriteRenderer>().color);
        Game.Run("move 0 0 0 0", "move 1 0 0 0");
    }

    [Fact]
    public void Event_scan_group_runs_its_events_when_all_become_active_and_when_all_become_inactive()
    {
        Fresh(801, "move 0 0 0 5", "frames 0.2");
        // Both hall scans active runs the group's On events.
        Assert.Contains("filter 'BothHallScans_On'", Game.Run("move 1 10 0 5", "frames 0.2"));
        // Another scan's change while both stay active runs nothing again.
        Assert.DoesNotContain("BothHallScans", Game.Run("""event {"Type": 270, "WorldEventObjectFilter": "CargoScan", "Enabled": false}""", "frames 0.2"));
        // One hall scan going inactive is not enough; the Off events need both inactive.
        Assert.DoesNotContain("BothHallScans", Game.Run("move 1 0 0 0", "frames 0.2"));
        Assert.Contains("filter 'BothHallScans_Off'", Game.Run("move 0 0 0 0", "frames 0.2"));
    }

    [Fact]
    public void Event_scan_events_keep_their_own_2004_2005_and_2013_definitions_from_one_level_to_the_next()
    {
        // Each second 2004 and 2005 leaves Enabled out: the game reads it as disabled, its JSON's key
        // as enabled. At the second build the scan file is cached, and the build start has refreshed revives.
        const string file = "BepInEx/config/MELDARIA/EventScan/Sidecars.json";
        const string one = """{"Type": 1, "WorldEventObjectFilter": "A"}""", at = """ "Position": {"x": 0, "y": 0, "z": -10}""";
        var events = $$"""
            {"Type": 2004, "Count": 2, "Enabled": true,{{at}}, "Events": [{{one}}]}, {"Type": 2004, "Count": 3,{{at}}, "Events": [{{one}}, {{one}}]},
            {"Type": 2005, "Count": 2, "Enabled": true,{{at}}, "Events": [{{one}}]}, {"Type": 2005, "Count": 3,{{at}}, "Events": [{{one}}, {{one}}]},
            {"Type": 2013, "Count": 1, "Enabled": true, "Events": [{"Type": 1, "WorldEventObjectFilter": "Scan_Revived"}]}
            """.ReplaceLineEndings(" ");
        try
        {
            // Writes a scan for layout 701 whose activation runs the 2004, 2005 and 2013 events
            // from the file.
            Game.Run($$"""write {{file}} {"MainLevelLayout": 701, "Definitions": [{"WorldEventObjectFilter": "Sidecars", "Index": 9, "Position": {"x": 0, "y": 0, "z": -10}, "Radius": 2, "ActiveCondition": {"RequiredPlayerCount": 1}, "EventsOnActivate": [{{events}}]}]}""");
            // The first build caches the scan file; the second build is the one checked.
            Fresh(701);
            var log = Fresh(701, "move 0 0 0 -10", "frames 0.2");
            // Events=2 is matched on group 3, whose definition lists two events.
            Assert.Matches(@"death event group 3: added \d/\d player\(s\), Events=2\.", log);
            Assert.Matches(@"all-down event group 3: added \d/\d player\(s\), Events=2\.", log);
            // The 2013 definition from the scan's file runs on this level's revive.
            Assert.Contains("filter 'Scan_Revived'", Game.Run("down 1", "revive 1"));
        }
        finally { Game.Run($"write {file}", "cleanup"); }
    }

    [Fact]
    public void Event_scan_client_forwards_event_270_and_runs_its_own_events_on_the_masters_state()
    {
        // The replicated-state ID of scan HallScan index 0.
        var id = Regex.Match(Fresh(801), @"Owner=EventScan:HallScan:0, ID=(\d+)").Groups[1].Value;
        try
        {
            var ask = Game.Run("client 1", """event {"Type": 270, "WorldEventObjectFilter": "HallScan", "Enabled": false}""");
            Assert.Contains("\"EventType\":270,\"Enabled\":0", ask);
            // The client forwards 270 without disabling anything locally.
            Assert.DoesNotContain("Disabled", ask);
            // Status 2 from the master makes the client's scan Active and run its own On events.
            var state = Game.Run($"state {id} {{\"Status\":2}}");
            Assert.Contains("'HallScan' Index=0: Waiting => Active.", state);
            Assert.Contains("filter 'HallScan0_On'", state);
        }
        finally { Game.Run("master"); }
    }

    [Fact]
    public void A23_Level_cleanup_removes_the_scan_objects_and_clears_the_tracker()
    {
        Fresh(801);
        // The scan objects on layout 801 are destroyed.
        Assert.Contains("MELDARIA level object cleanup: Destroyed=3", Game.Run("cleanup"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("MELDARIA_EventScan_"));
        // A second cleanup finds nothing to destroy and logs no cleanup line.
        Assert.DoesNotContain("level object cleanup", Game.Run("cleanup"));
    }
}
