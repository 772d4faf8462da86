/*
 * Checks the forced-failure groups (events 210 to 217) on layout 600, with four players placed at
 * 0, 5, 10 and 20 m from the origin. InRange adds to a group the players strictly inside (211) or
 * strictly outside (212) a range. Tests then down players and watch for the transition to
 * ExpeditionFail and for the text on the fail page. They also cover client forwarding, toggling
 * and resetting groups, and the state a new level starts in.
 */
using Xunit;

namespace Tests;

public class ForceFailTests
{
    /// <summary>
    /// The state transition line that shows the expedition has failed.
    /// </summary>
    private const string Failed = "game state InLevel -> ExpeditionFail";

    /// <summary>A fresh level 600 as master: slot 0 at 0 m, 1 at 5 m, 2 at exactly 10 m, 3 at 20 m from the origin.</summary>
    private static string Fresh(params string[] more)
        => Game.Run(new[] { "master", "cleanup", "build 600", "player 1", "player 2", "player 3",
            "move 0 0 0 0", "move 1 5 0 0", "move 2 10 0 0", "move 3 20 0 0" }.Concat(more).ToArray());

    /// <summary>
    /// The range travels in FogTransitionDuration and the group index in Count; in the $$ raw
    /// string, single braces are JSON and doubled braces interpolate.
    /// </summary>
    private static string InRange(int type, float range, int group)
        => $$"""event {"Type": {{type}}, "Position": {"x": 0, "y": 0, "z": 0}, "FogTransitionDuration": {{range}}, "Count": {{group}}}""";

    [Fact]
    public void A11_211_and_212_add_the_players_strictly_inside_or_outside_the_range_and_log_those_left_out()
    {
        // Slot 2 at exactly 10 m is neither inside nor outside range 10, so neither group takes
        // it.
        var log = Fresh(InRange(211, 10, 0), InRange(212, 10, 1));
        Assert.Contains("FF group 0: added player slot 0;", log);
        Assert.Contains("FF group 0: added player slot 1;", log);
        Assert.Contains("FF group 0: player slot 2 not added; distance=10.00, range=10.00", log);
        Assert.Contains("FF group 0: player slot 3 not added;", log);
        Assert.Contains("FF group 1: added player slot 3;", log);
        Assert.DoesNotContain("FF group 1: added player slot 2;", log);
    }

    [Fact]
    public void A11_210_on_and_a_group_all_down_fails_the_expedition_showing_the_216_text()
    {
        // Both members of group 0 (slots 0 and 1) go down, and 216 is given a number as the fail
        // text; without 210 nothing fails.
        var log = Fresh(InRange(211, 10, 0), """event {"Type": 216, "CustomSubObjective": 60001}""",
            "down 0", "down 1", "frames 0.2");
        Assert.DoesNotContain(Failed, log);
        // Turning the check on with the group already down fails the expedition, and the page
        // shows the text that 216 set.
        log = Game.Run("""event {"Type": 210, "Enabled": true}""", "frames 0.2");
        Assert.Contains("FF condition satisfied", log);
        Assert.Contains(Failed, log);
        Assert.Contains("[GUI] fail page: THE HALL WAS LOST", log);
    }

    [Fact]
    public void A11_217_puts_the_game_text_back_after_an_untranslated_216()
    {
        // Range 3 holds slot 0 only, so its down fails the expedition; 217 after a plain-text 216
        // leaves the game's own text.
        var log = Fresh("""event {"Type": 210, "Enabled": true}""", InRange(211, 3, 0),
            """event {"Type": 216, "CustomSubObjective": "THE HALL FELL"}""", """event {"Type": 217}""", "down 0", "frames 0.2");
        Assert.Contains("[GUI] fail page: EXPEDITION FAILED", log);
    }

    [Fact]
    public void A11_As_a_client_the_events_go_to_the_master_which_runs_a_forwarded_one()
    {
        // As a client, 210 and 211 are only forwarded; nothing is enabled or added here.
        var log = Fresh("client 1", """event {"Type": 210, "Enabled": true}""", InRange(211, 10, 0));
        Assert.Contains("""send MELDARIA.BrinoDor.EventRequest.v1 to Player1: {"MessageId":""", log);
        Assert.Contains("'FF_AddPlayersInRangeToCheck' forwarded to host", log);
        Assert.DoesNotContain("FF check enabled", log);
        Assert.DoesNotContain("added player slot", log);
        // Back as master, a request injected from slot 2 runs, and slot 1 at 5 m is added.
        log = Game.Run("master", """inject MELDARIA.BrinoDor.EventRequest.v1 2 {"MessageId": 1, "TriggerId": 7, "EventType": 211, "Count": 0, "FogTransitionDuration": 10}""");
        Assert.Contains("FF group 0: added player slot 1;", log);
    }

    [Fact]
    public void A11_213_toggles_a_group_with_members_and_logs_an_undefined_one()
    {
        // Group 0 is disabled. 213 on groups 2 and 7, which have no members, is logged as
        // undefined. 215 then resets group 0, so enabling it afterwards finds it undefined.
        var log = Fresh(InRange(211, 10, 0), """event {"Type": 213, "Count": 0, "Enabled": false}""",
            """event {"Type": 213, "Count": 2, "Enabled": true}""", """event {"Type": 213, "Count": 7, "Enabled": true}""",
            """event {"Type": 215, "Count": 0}""", """event {"Type": 213, "Count": 0, "Enabled": true}""");
        Assert.Contains("FF group 0 enabled=False", log);
        Assert.Contains("FF group 2 is not defined.", log);
        Assert.Contains("FF group 7 is not defined.", log);
        Assert.Contains("FF group 0 is not defined.", log);
    }

    [Fact]
    public void A11_A_member_up_a_disabled_or_reset_group_or_a_new_level_leaves_the_failure_to_the_game()
    {
        // The check is on and slots 0 and 1 are in group 0; slot 0 down, slot 1 up.
        string[] downOne = { """event {"Type": 210, "Enabled": true}""", InRange(211, 10, 0), "down 0", "frames 0.2" };
        // Slot 1 is still up, so the group is not all down.
        Assert.DoesNotContain(Failed, Fresh(downOne));
        // Both down, but the group was disabled, reset (215) or everything reset (214).
        foreach (var off in new[] { """event {"Type": 213, "Count": 0, "Enabled": false}""", """event {"Type": 215, "Count": 0}""", """event {"Type": 214}""" })
            Assert.DoesNotContain(Failed, Fresh(downOne.Append(off).Append("down 1").Append("frames 0.2").ToArray()));
        // A new level starts with no groups and the check off.
        Fresh("""event {"Type": 210, "Enabled": true}""", InRange(211, 3, 0));
        Assert.DoesNotContain(Failed, Fresh("down 0", "frames 0.2"));
        // Everyone down: the game's own check fails the expedition, with its own text.
        Assert.Contains("[GUI] fail page: EXPEDITION FAILED", Game.Run("down 1", "down 2", "down 3", "frames 0.2"));
    }
}
