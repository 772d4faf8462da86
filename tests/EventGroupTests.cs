/*
 * Drives a scripted game harness through text commands (Game.Run) and checks its log for the death
 * (2004), all-down (2005) and revive (2013, 2014) event groups on layout 500. Each test starts
 * from Fresh, which rebuilds the level as master with four living players. Dispose returns every
 * player to life at the origin as master, so no test inherits downs or client mode. Network tests
 * read the definition object that the master's trigger carried with SentDefinition. They then
 * replay it through Packet as a client, varying session, sequence, group index and hash to see
 * which copies run.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Player;
using Xunit;

namespace Tests;

/// <summary>Death (2004), all-down (2005) and revive (2013, 2014) event groups on layout 500.</summary>
public class EventGroupTests : IDisposable
{
    /// <summary>Each test ends as master with every player up at the start of the level.</summary>
    public void Dispose() => Game.Run(Reset().Prepend("master").ToArray());

    /// <summary>
    /// Revive commands for every downed player come first, then a move to 0,0,0 for every player.
    /// The callers enumerate this query with ToArray before any command runs, so it reflects the
    /// players as they are before the reset.
    /// </summary>
    private static IEnumerable<string> Reset()
        => PlayerManager.PlayerAgentsInLevel.Where(p => !p.Alive).Select(p => $"revive {p.PlayerSlotIndex}")
            .Concat(PlayerManager.PlayerAgentsInLevel.Select(p => $"move {p.PlayerSlotIndex} 0 0 0"));

    /// <summary>
    /// Message name of the master's trigger broadcast, which the log shows as sent to all; Packet
    /// injects under the same name.
    /// </summary>
    private const string Trigger = "MELDARIA.BrinoDor.ReviveTrigger.v1";

    /// <summary>A fresh level 500 as master with four living players at the start.</summary>
    private static string Fresh(params string[] more)
    {
        // Cleanup comes before the build so the previous level's objects are gone. The three added
        // players plus the local slot 0 make the four that the tests count on.
        var log = Game.Run("master", "cleanup", "build 500", "player 1", "player 2", "player 3");
        // Reset is evaluated only after the first run, so it sees the three players just added;
        // both logs are returned so build output can be asserted.
        return log + Game.Run(Reset().Concat(more).ToArray());
    }

    /// <summary>
    /// Regex.Escape makes text such as "(1/2)" or "[Net]" match literally; matches do not overlap.
    /// </summary>
    private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    /// <summary>The definition id that the master's trigger carried, as JSON.</summary>
    private static string SentDefinition(string log) => Regex.Match(log, "\"Definition\":(\\{[^}]*\\})").Groups[1].Value;

    /// <summary>
    /// Doubled braces are literal in the interpolated string, and definition is inserted raw, so it
    /// must already be a JSON object such as the one SentDefinition returns.
    /// </summary>
    private static string Packet(long session, int sequence, int type, int group, string definition)
        => $"inject {Trigger} 1 {{\"Session\":{session},\"Sequence\":{sequence},\"EventType\":{type},\"GroupIndex\":{group},\"Definition\":{definition}}}";

    [Fact]
    public void A5_Event_2004_runs_the_groups_events_once_per_down_until_a_disabled_2004_clears_it()
    {
        // Slots 0 and 1 go to x 30 and 31, and the 0.1 s of frames lets the plate's trigger add
        // both to group 0.
        var add = Fresh("move 0 30 0 0", "move 1 31 0 0", "frames 0.1");
        Assert.Contains("death event group 0: added 2/2 player(s), Events=1.", add);
        // Slot 1 goes down twice, with a revive between, and slot 2 is not in the group, so the
        // events run twice and each run is broadcast once.
        var downs = Game.Run("down 1", "revive 1", "down 1", "down 2");
        Assert.Equal(2, Count(downs, "warden event 3 executed (filter 'Lights_Off_Plate_Down'"));
        Assert.Equal(2, Count(downs, $"[Net] send {Trigger} to all"));
        // DEATH_OFF disables group 0 and empties it, so the downs below run nothing.
        Assert.Contains("group 0 disabled and cleared", Game.Run("revive 1", "terminal 0 DEATH_OFF"));
        Assert.DoesNotContain("Lights_Off", Game.Run("down 1", "down 0"));
        // An event whose JSON no scanned file holds: the players join with no events.
        Assert.Contains("death event group 3: added 3/3 player(s), Events=0.", Game.Run("revive 1", "revive 0", """event {"Type": 2004, "Count": 3, "Enabled": true}"""));
        // Slot 3 joined group 3, which has no events, so its down executes no warden event.
        Assert.DoesNotContain("warden event", Game.Run("down 3"));
    }

    [Fact]
    public void A4_A5_A6_Definitions_in_BepInEx_Custom_that_name_the_type_give_2003_2004_and_2005_their_events()
    {
        // BepInEx/Custom/ByEventName.json writes the types by their event names only.
        var log = Fresh("""event {"Type": 2003, "Count": 5}""", """event {"Type": 2004, "Count": 2, "Enabled": true, "Position": {"x": 0, "y": 0, "z": 55}}""",
            """event {"Type": 2005, "Count": 2, "Enabled": true, "Position": {"x": 0, "y": 0, "z": 55}}""");
        // A filter from the definition file shows that an event written only by its event name
        // still got its events.
        Assert.Contains("filter 'Named_Check_Passed'", log);
        // The member count is left open because it depends on where the players stand relative to
        // z 55.
        Assert.Matches(@"death event group 2: added \d/\d player\(s\), Events=1\.", log);
        Assert.Matches(@"all-down event group 2: added \d/\d player\(s\), Events=1\.", log);
    }

    [Fact]
    public void A5_A_down_reported_twice_runs_the_2004_events_once_and_a_revive_rearms_them()
    {
        // DEATH_ALL puts the players into the death group.
        Fresh("terminal 0 DEATH_ALL");
        var log = Game.Run("down 2");
        var hackett = PlayerManager.PlayerAgentsInLevel.First(p => p.PlayerSlotIndex == 2);
        // Re-entering the downed player's current locomotion state reports the same down a second
        // time; the count below must stay 1.
        log += Game.Capture(() => hackett.Locomotion.m_currentState.CommonEnter());
        Assert.Equal(1, Count(log, "Lights_Off_Anyone_Down"));
        // A revive re-arms the player, so the next down runs the events again.
        Assert.Equal(1, Count(Game.Run("revive 2", "down 2"), "Lights_Off_Anyone_Down"));
    }


    [Fact]
    public void A5_Players_come_from_the_trigger_scope_else_the_radius_else_every_living_player()
    {
        // Slot 3 is down, so three players are living; slot 1 stands on the plate at x 30 and slot
        // 2 at x 62, z 3.
        Fresh("down 3", "move 1 30 0 0", "move 2 62 0 3");
        // The plate's collider holds player 1 only.
        Assert.Contains("death event group 0: added 1/1", Game.Run("trigger DeathPlate 0"));
        // Nobody on the plate: the empty scope falls through to every living player.
        Assert.Contains("death event group 0: added 2/3", Game.Run("move 1 0 0 0", "trigger DeathPlate 0"));
        // No scope: the radius 8 around the laser room holds player 2 only.
        Assert.Contains("death event group 1: added 1/1", Game.Run("terminal 0 DEATH_LASERS"));
    }

    [Fact]
    public void A6_Event_2005_runs_once_when_every_marked_player_is_dead_and_rearms_when_players_are_added()
    {
        // ALL_DOWN marks slots 0 and 1, which stand at x 30 and 31.
        var mark = Fresh("move 0 30 0 0", "move 1 31 0 0", "terminal 0 ALL_DOWN");
        Assert.Contains("all-down event group 0: added 2/2 player(s), Events=1.", mark);
        // The local player's death is reported twice in one frame; it counts once.
        var first = Game.Run("down 0");
        // The line is logged twice, but the tally stays at 1/2 because one death counts once.
        Assert.Equal(2, Count(first, "player slot 0 downed (1/2)"));
        var wiped = Game.Run("down 1");
        // Slot 1 makes both marked players down, so the group fires and its event runs exactly
        // once.
        Assert.Contains("all marked players downed (2/2)", wiped);
        Assert.Equal(1, Count(wiped, "Alarm_Plate_Team_Wiped"));
        // Once fired, the group stays spent through further downs and revives.
        Assert.DoesNotContain("Alarm_Plate_Team_Wiped", Game.Run("revive 0", "revive 1", "down 0", "down 1", "revive 0", "revive 1"));
        // Running ALL_DOWN again adds the players, which re-arms the group.
        Assert.Contains("Alarm_Plate_Team_Wiped", Game.Run("terminal 0 ALL_DOWN", "down 0", "down 1"));
    }

    [Fact]
    public void A9_Event_2013_runs_at_each_revive_and_2014_once_when_all_are_up_after_a_down()
    {
        // The revive and all-up groups are set up from terminal 1.
        Fresh("terminal 1 REVIVES", "terminal 1 ALL_UP");
        // Two downs and one revive: 2013 runs for that revive, while 2014 waits because slot 3 is
        // still down.
        var log = Game.Run("down 2", "down 3", "revive 2");
        Assert.Equal(1, Count(log, "Lights_On_Revived"));
        Assert.DoesNotContain("Power_On_All_Up", log);
        var up = Game.Run("revive 3");
        Assert.Equal(1, Count(up, "Lights_On_Revived"));
        Assert.Equal(1, Count(up, "Power_On_All_Up"));
        // The master broadcasts the 2014 run with its group index.
        Assert.Contains("\"EventType\":2014,\"GroupIndex\":0", up);
    }

    [Fact]
    public void A27_After_a_revive_the_local_player_takes_no_laser_damage_for_2_s_and_none_while_down()
    {
        // Past any revive immunity from the fresh start, then into the beam.
        Fresh("frames 2.1");
        // The damage readings below are taken on the local player, slot 0.
        var local = PlayerManager.GetLocalPlayerAgent()!;
        var before = local.Health;
        // At x 60 the local player stands in a laser beam and loses health.
        Game.Run("move 0 60 0 0", "frames 0.5");
        Assert.True(local.Health < before);
        // While down, health stays at 0 and takes no beam damage.
        Game.Run("down 0", "frames 1");
        Assert.Equal(0f, local.Health);
        Game.Run("revive 0");
        var revived = local.Health;
        // 1.5 s is still inside the 2 s after the revive, so health is unchanged; 1 s more passes
        // the limit.
        Game.Run("frames 1.5");
        Assert.Equal(revived, local.Health);
        Game.Run("frames 1");
        Assert.True(local.Health < revived);
    }

    [Fact]
    public void As_a_client_2004_2005_2013_and_2014_go_to_the_master_and_do_not_run_here()
    {
        // In client mode, slot 1 is the master that requests go to.
        Fresh("client 1");
        var log = Game.Run("terminal 0 DEATH_ALL", "terminal 0 ALL_DOWN", "terminal 1 REVIVES", "terminal 1 ALL_UP");
        foreach (var type in new[] { 2004, 2005, 2013, 2014 })
            Assert.Matches($"send MELDARIA.BrinoDor.EventRequest.v1 to Player1: [^\\n]*\"EventType\":{type}", log);
        // Each of the four terminal commands sends exactly one request.
        Assert.Equal(4, Count(log, "[Net] send MELDARIA.BrinoDor.EventRequest.v1 to Player1"));
        // No group is filled and no revive is registered locally.
        Assert.DoesNotContain("event group", log);
        Assert.DoesNotContain("revive registered", log);
    }

    [Fact]
    public void A9_A_client_runs_its_copy_of_a_triggered_group_once_per_sequence_and_sends_none_of_it_back()
    {
        // The revive after the down completes the all-up condition, so the master's log holds a
        // 2014 trigger and its definition.
        var sent = Fresh("terminal 1 ALL_UP", "down 2", "revive 2");
        var definition = SentDefinition(sent);
        // A random odd positive session, so no session seen in an earlier test matches.
        long session = Random.Shared.NextInt64(1, long.MaxValue) | 1;
        Game.Run("client 1");
        // The packet is injected as if from the master with sequence 5.
        var copy = Game.Run(Packet(session, 5, 2014, 0, definition));
        Assert.Contains("Power_On_All_Up", copy);
        // The copy's nested 2005 runs here as the client's own copy: it is not forwarded.
        Assert.Contains("Executing event 'MELDARIA_AddPlayersToAllDownEventGroup'", copy);
        Assert.DoesNotContain("EventRequest", copy);
        // The same session and sequence again is a duplicate and runs nothing.
        Assert.DoesNotContain("Power_On", Game.Run(Packet(session, 5, 2014, 0, definition)));
        // An older sequence not seen yet still runs; another host session is dropped.
        Assert.Contains("Power_On_All_Up", Game.Run(Packet(session, 3, 2014, 0, definition)));
        Assert.DoesNotContain("Power_On", Game.Run(Packet(session + 2, 6, 2014, 0, definition)));
    }

    [Fact]
    public void A5_A_death_trigger_carries_the_SHA256_of_its_definition_JSON_and_a_client_refuses_another()
    {
        // Reads the layout data block straight from the game folder to compute the hash
        // independently.
        var level = JsonNode.Parse(File.ReadAllText(Path.Combine(Game.Root, "BepInEx/GameData/LevelLayoutDataBlock.json")))!;
        // The first event of the first world-event trigger in zone 0 of layout 500.
        var plate = level.AsArray().First(l => (int)l!["persistentID"]! == 500)!["Zones"]![0]!["WorldEventTriggers"]![0]!["Events"]![0]!;
        // The hash is taken over the compact JSON from ToJsonString, encoded as UTF-8.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(plate.ToJsonString()));
        // The 32 bytes are split into four 64-bit words in the platform's byte order, which
        // BitConverter uses.
        var words = Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt64(hash, i * 8)).ToArray();
        var expected = $"{{\"Hash0\":{words[0]},\"Hash1\":{words[1]},\"Hash2\":{words[2]},\"Hash3\":{words[3]}}}";

        // Slot 0 joins the plate's group and then goes down, so the master sends the trigger with
        // its definition.
        var sent = Fresh("move 0 30 0 0", "frames 0.1", "down 0");
        Assert.Equal(expected, SentDefinition(sent));
        long session = Random.Shared.NextInt64(1, long.MaxValue) | 1;
        Game.Run("revive 0", "client 1");
        Assert.Contains("Lights_Off_Plate_Down", Game.Run(Packet(session, 1, 2004, 0, expected)));
        // Flipping the lowest bit of the first word gives a definition the client does not hold.
        var other = expected.Replace($"\"Hash0\":{words[0]}", $"\"Hash0\":{words[0] ^ 1}");
        Assert.Contains("definition differs from the host or is missing", Game.Run(Packet(session, 2, 2004, 0, other)));
        // The same definition under another group index is refused too.
        Assert.DoesNotContain("Lights_Off", Game.Run(Packet(session, 3, 2004, 1, expected)));
    }
}
