/*
 * Tests for timed terminal sequences. A start command on a source terminal opens a round, a verify
 * command must follow on a picked receiver terminal, then a confirm back on the source, each
 * within its time. Events 2006 to 2012 disable, restart, complete, adjust, run actions and
 * validate custom steps. Fresh builds a layout as master; Commands and Name parse the host's
 * terminal list; State extracts the last replicated state JSON from a log. As the asserts pair
 * them, Status 1 waits for verify, 2 waits for confirm, 0 lies between rounds, 3 is failed, 4
 * complete and 5 disabled.
 */
using System.Text.RegularExpressions;
using AldeTor;
using Xunit;

namespace Tests;

/// <summary>
/// Timed terminal sequences on the example's layouts 400 (TTS_Relay), 401 (TTS_Scans),
/// 402 (TTS_Picks) and 403 (TTS_Spare); definitions in config/MELDARIA/TimedTerminalSequence.
/// </summary>
public class TimedTerminalSequenceTests
{
    /// <summary>
    /// Network event name the client test injects to stand for a host broadcast of a round action.
    /// </summary>
    private const string Confirm = "MELDARIA.BrinoDor.TimedTerminalSequenceConfirm.v1";

    private static string Fresh(uint layout, params string[] more)
        => Game.Run(new[] { "master", "cleanup", $"build {layout}" }.Concat(more).ToArray());

    /// <summary>The visible commands of terminal i, from the host's terminal list.</summary>
    private static string Commands(int i)
        => Regex.Match(Game.Run("terminals"), $@"\[{i}\] \S+ in [^:]*: (.*)").Groups[1].Value.Trim();

    /// <summary>
    /// A terminal's name is the first token after its bracketed index in the list.
    /// </summary>
    private static string Name(int i) => Regex.Match(Game.Run("terminals"), $@"\[{i}\] (\S+)").Groups[1].Value;

    /// <summary>The last replicated state sent in the log.</summary>
    private static string State(string log)
        => Regex.Matches(log, @"MELDARIATimedTerminalSequenceSyncState #\d+ to all: (\{.*\})").Last().Groups[1].Value;

    [Fact]
    public void A7_Start_verify_and_confirm_run_each_round_until_the_sequence_is_complete()
    {
        // On layout 400, only terminal 0 offers the start command before anything has run.
        Fresh(400);
        Assert.Equal("HELP COMMANDS INIT_RELAY", Commands(0));
        // Starting fires the round-start event, picks the first receiver and gives 30 seconds.
        // Only terminal 1 gets the verify command, and terminal 2 rejects it.
        var start = Game.Run("terminal 0 INIT_RELAY");
        Assert.Contains("filter 'Relay_RoundStart'", start);
        Assert.Contains("filter 'Selected_Z1_0'", start);
        Assert.Contains($"Type VERIFY_RELAY on [{Name(1)}] (round 1/2) | Time left: 00:30", start);
        Assert.Equal("HELP COMMANDS VERIFY_RELAY", Commands(1));
        Assert.Equal("HELP COMMANDS", Commands(2));
        Assert.Contains("'VERIFY_RELAY' is not a valid command", Game.Run("terminal 2 VERIFY_RELAY"));

        // Verifying leaves 10 seconds to confirm and moves the state to Status 2. Confirming fires
        // the round-done event and returns to Status 0 with CurrentRound 1.
        var verify = Game.Run("terminal 1 VERIFY_RELAY");
        Assert.Contains($"Return to [{Name(0)}] and type CONFIRM_RELAY | Time left: 00:10", verify);
        Assert.Contains("\"Status\":2", State(verify));
        Assert.Equal("HELP COMMANDS CONFIRM_RELAY", Commands(0));
        var done = Game.Run("terminal 0 CONFIRM_RELAY");
        Assert.Contains("filter 'Relay_RoundDone'", done);
        Assert.Contains("\"Status\":0,\"CurrentRound\":1", State(done));

        // Round 1 inherits TimePerRound (-1) and overrides TimeForConfirmation and the done events.
        var second = Game.Run("terminal 0 INIT_RELAY", "terminal 2 VERIFY_RELAY");
        // The second round picks the other receiver, terminal 2, keeps 30 seconds for the round
        // and allows 20 for confirmation.
        Assert.Contains("filter 'Selected_Z1_1'", second);
        Assert.Contains("(round 2/2) | Time left: 00:30", second);
        Assert.Contains("CONFIRM_RELAY | Time left: 00:20", second);
        // The final confirm fires the all-done event instead of the round-done one, shows the
        // completion message, reaches Status 4 and removes the start command.
        var last = Game.Run("terminal 0 CONFIRM_RELAY");
        Assert.Contains("filter 'Relay_AllDone'", last);
        Assert.DoesNotContain("Relay_RoundDone", last);
        Assert.Contains("message (Default, priority 900): Relay complete", last);
        Assert.Contains("\"Status\":4", State(last));
        Assert.Equal("HELP COMMANDS", Commands(0));
    }

    [Fact]
    public void A7_A_round_whose_time_runs_out_fails_and_start_resumes_that_round()
    {
        // Round 0 is completed and round 1 started before the clock is advanced past the round's
        // 30 seconds.
        Fresh(400, "terminal 0 INIT_RELAY", "terminal 1 VERIFY_RELAY", "terminal 0 CONFIRM_RELAY", "terminal 0 INIT_RELAY");
        var fail = Game.Run("frames 31 5");
        Assert.Contains("filter 'Relay_RoundFail'", fail);
        Assert.Contains($"Relay failed - restart it on [{Name(0)}]", fail);
        Assert.Contains("\"Status\":3,\"CurrentRound\":1", State(fail));
        Assert.Equal("HELP COMMANDS INIT_RELAY", Commands(0));
        // The start command resumes the failed round 1 rather than starting over at round 0.
        Assert.Contains("\"Status\":1,\"CurrentRound\":1", State(Game.Run("terminal 0 INIT_RELAY")));
    }

    [Fact]
    public void A7_Start_and_end_round_scans_hold_the_round_until_they_are_solved()
    {
        // On layout 401, starting only activates a scan, and no state is sent until the scan is
        // solved.
        Fresh(401);
        var start = Game.Run("terminal 0 INIT_TIMED_SEQUENCE");
        Assert.Contains("chained puzzle 'ChainedPuzzle_400_TTS_StartScan' activated", start);
        Assert.DoesNotContain("SyncState", start);
        Assert.Contains("\"Status\":1,\"CurrentRound\":0", State(Game.Run("solve 0")));

        // Confirming activates an end-of-round scan, so round-done waits for it and terminal 0
        // offers nothing meanwhile.
        var confirm = Game.Run("terminal 1 VERIFY_TIMED_CONNECTION", "terminal 0 CONFIRM_TIMED_CONNECTION");
        Assert.Contains("'ChainedPuzzle_401_TTS_EndRoundScan' activated (alarm Class II Alarm)", confirm);
        Assert.DoesNotContain("Scans_RoundDone", confirm);
        Assert.Equal("HELP COMMANDS", Commands(0));
        var solved = Game.Run("solve 1");
        Assert.Contains("filter 'Scans_RoundDone'", solved);
        Assert.Contains("\"Status\":0,\"CurrentRound\":1", State(solved));
        Assert.Contains("ChainedPuzzle_400_TTS_StartScan' activated", Game.Run("terminal 0 INIT_TIMED_SEQUENCE"));
    }

    [Fact]
    public void A7_Event_2006_disable_keeps_the_time_left_and_enable_restores_it_or_starts_over()
    {
        // Disabling 10 seconds into the 30-second round reaches Status 5, hides the commands and
        // freezes the clock, so 30 more seconds cause no failure.
        Fresh(400, "terminal 0 INIT_RELAY", "frames 10 5");
        var off = Game.Run("""event {"Type": 2006, "Enabled": false, "Count": 0}""");
        Assert.Contains("\"Status\":5", State(off));
        Assert.Equal("HELP COMMANDS", Commands(0));
        Assert.Equal("HELP COMMANDS", Commands(1));
        Assert.DoesNotContain("Relay_RoundFail", Game.Run("frames 30 5"));

        // Enabling with a START action key restores the snapshot: 30 - 10 leaves 20 seconds, and
        // terminal 1 regains its verify command.
        var on = Game.Run("""event {"Type": 2006, "Enabled": true, "WorldEventObjectFilter": "TTS:0:START:0"}""");
        Assert.Contains("\"Status\":1,\"CurrentRound\":0", State(on));
        Assert.Contains("Time left: 00:20", on);
        Assert.Equal("HELP COMMANDS VERIFY_RELAY", Commands(1));

        // Disabled while waiting for round 1 there is no snapshot: enabling starts over at round 0.
        Game.Run("terminal 1 VERIFY_RELAY", "terminal 0 CONFIRM_RELAY", """event {"Type": 2006, "Enabled": false}""");
        Assert.Contains("\"Status\":0,\"CurrentRound\":0", State(Game.Run("""event {"Type": 2006, "Enabled": true}""")));
    }

    [Fact]
    public void A7_Events_2007_2011_and_2008_restart_adjust_and_complete_the_running_round()
    {
        Fresh(400);
        // Adjusting the timer with no active sequence is only logged.
        Assert.Contains("timer adjustment ignored because no sequence is currently active", Game.Run("""event {"Type": 2011, "Duration": 20}"""));
        Game.Run("terminal 0 INIT_RELAY", "terminal 1 VERIFY_RELAY");
        // Restarting while waiting for confirm returns the round to Status 1 with the full 30
        // seconds, without firing the round-start event again.
        var restart = Game.Run("""event {"Type": 2007}""");
        Assert.Contains("\"Status\":1,\"CurrentRound\":0", State(restart));
        Assert.Contains("Time left: 00:30", restart);
        Assert.DoesNotContain("Relay_RoundStart", restart);

        // Duration is added to the time left: 30 + 20 gives 50 seconds. Adding -100 is clamped to
        // 0.01 seconds, so the next frame fails the round.
        Assert.Contains("Remaining=50s", Game.Run("""event {"Type": 2011, "Duration": 20}"""));
        Assert.Contains("Remaining=0.01s", Game.Run("""event {"Type": 2011, "Duration": -100}"""));
        Assert.Contains("filter 'Relay_RoundFail'", Game.Run("frames 0.1"));

        // Event 2008 fires round-done and then reaches Status 4 with the completion message.
        var complete = Game.Run("""event {"Type": 2008}""");
        Assert.Contains("filter 'Relay_RoundDone'", complete);
        Assert.Contains("Relay complete", complete);
        Assert.Contains("\"Status\":4", State(complete));
        // Count picks the sequence Index, and 3 does not exist.
        Assert.Contains("TimedTerminalSequence Index=3 not found", Game.Run("""event {"Type": 2008, "Count": 3}"""));
    }

    [Fact]
    public void A7_Event_2012_verifies_or_confirms_only_where_the_round_VerificationType_says_so()
    {
        // Round 0 of layout 401 does not use custom validation, so event 2012 is ignored there.
        Fresh(401, "terminal 0 INIT_TIMED_SEQUENCE", "solve 0");
        Assert.Contains("custom validation ignored", Game.Run("""event {"Type": 2012}"""));
        Game.Run("terminal 1 VERIFY_TIMED_CONNECTION", "terminal 0 CONFIRM_TIMED_CONNECTION", "solve 1", "terminal 0 INIT_TIMED_SEQUENCE", "solve 0");

        // Round 1, CustomEvent: both steps by event, neither command shows.
        Assert.Equal("HELP COMMANDS", Commands(2));
        // In round 1, the first 2012 verifies and the second confirms, advancing to round 2.
        Assert.Contains("\"Status\":2,\"CurrentRound\":1", State(Game.Run("""event {"Type": 2012}""")));
        Assert.Equal("HELP COMMANDS", Commands(0));
        Assert.Contains("\"Status\":0,\"CurrentRound\":2", State(Game.Run("""event {"Type": 2012}""")));

        // Round 2, "Custom_Event-Not Confirm": verify by event, confirm on the terminal only.
        Game.Run("terminal 0 INIT_TIMED_SEQUENCE", "solve 0");
        // In round 2 the first 2012 verifies. The second is ignored because confirmation there is
        // only done on the terminal.
        Assert.Equal("HELP COMMANDS", Commands(2));
        Game.Run("""event {"Type": 2012}""");
        Assert.Contains("custom validation ignored", Game.Run("""event {"Type": 2012}"""));
        var last = Game.Run("terminal 0 CONFIRM_TIMED_CONNECTION");
        Assert.Contains("Scans complete", last);
        Assert.Contains("\"Status\":4,\"CurrentRound\":2", State(last));
    }

    [Fact]
    public void A7_A_client_forwards_events_and_shows_broadcasts_and_states_from_the_host()
    {
        // As a client, the start command and both events are forwarded to the host as event
        // requests. The command goes as event type 2009 with its filter sent as a hash, and the
        // client never emits a state of its own.
        Fresh(400, "client 1");
        var forwarded = Game.Run("terminal 0 INIT_RELAY", """event {"Type": 2006, "Enabled": false}""", """event {"Type": 2011, "Duration": 20}""");
        Assert.Contains("send MELDARIA.BrinoDor.EventRequest.v1 to Player1: {\"MessageId\":", forwarded);
        Assert.Contains("\"EventType\":2009,\"Enabled\":1,\"Count\":0,\"Duration\":0,\"FogTransitionDuration\":0,\"PosX\":0,\"PosY\":0,\"PosZ\":0,\"WorldEventObjectFilterHash\":2145274220", forwarded);
        Assert.Contains("'MELDARIA_ToggleTimedTerminalSequence' forwarded to host", forwarded);
        Assert.DoesNotContain("host trigger accepted", forwarded);
        Assert.DoesNotContain("SyncState", forwarded);

        // The host clock is set 100 seconds ahead of local time. The broadcast shows the
        // round-start intel without running the receiver selection event, and a repeat with the
        // same MessageId shows nothing.
        var host = (int)UnityEngine.Time.time + 100;
        var confirm = $"inject {Confirm} 1 {{\"RuntimeIndex\":0,\"Round\":0,\"ActionKind\":1,\"MessageId\":7,\"HostClockTime\":{host},\"HostDeadline\":0}}";
        var broadcast = Game.Run(confirm);
        Assert.Contains("warden intel: Relay round started", broadcast);
        Assert.DoesNotContain("Selected_Z1_0", broadcast);
        Assert.DoesNotContain("warden intel", Game.Run(confirm));

        // The deadline lies 25.5 seconds past the host clock sent earlier, and the client displays
        // 00:26 with the commands the state implies.
        var state = Game.Run($"state MELDARIATimedTerminalSequenceSyncState {{\"Status\":1,\"CurrentRound\":0,\"Deadline\":{host + 25}.5,\"PhaseId\":1}}");
        Assert.Contains($"Type VERIFY_RELAY on [{Name(1)}] (round 1/2) | Time left: 00:26", state);
        Assert.Equal("HELP COMMANDS VERIFY_RELAY", Commands(1));
        Assert.Equal("HELP COMMANDS", Commands(0));
        Game.Run("master");

        // The master runs a forwarded command; its filter comes back from the hash.
        Assert.Contains("\"Status\":1", State(Fresh(400, "inject MELDARIA.BrinoDor.EventRequest.v1 1 {\"MessageId\":1,\"TriggerId\":5,\"EventType\":2009,\"Enabled\":1,\"WorldEventObjectFilterHash\":2145274220}")));
    }

    [Fact]
    public void A7_Pick_modes_choose_receivers_by_round_and_without_repeats()
    {
        // Receivers lists, in log order, the terminal given each verify command, one per round.
        var log = Fresh(402);
        string[] Receivers(string verify) => Regex.Matches(log, $@"(?:added|reused existing) command '{verify}' on (\w+)").Select(m => m.Groups[1].Value).ToArray();
        string a = Name(3), b = Name(4), c = Name(5);
        // Sequential picks cycle a, b, c, a; index picks end by repeating c; the once-only pool
        // never repeats a terminal.
        Assert.Equal(new[] { a, b, c, a }, Receivers("VERIFY_SEQ"));
        Assert.Equal(new[] { a, b, c, c }, Receivers("VERIFY_IDX"));
        var once = Receivers("VERIFY_ONCE");
        Assert.Equal(3, once.Distinct().Count());
    }

    [Fact]
    public void A7_Definitions_with_an_unknown_layout_or_a_missing_source_terminal_are_skipped()
    {
        // Rerunning Init logs each file's layout resolution: a name that resolves nowhere is
        // skipped, and the others record which source resolved them.
        Game.EnsureStarted();
        var folder = Path.Combine(Game.Root, "BepInEx", "config", "MELDARIA", "TimedTerminalSequence");
        Assert.True(File.Exists(Path.Combine(folder, "Template.json")));
        var reload = Game.Capture(() => MELDARIATimedTerminalSequenceManager.Current.Init());
        Assert.Contains("Unknown.json' MainLevelLayout could not be resolved: No_Such_Layout", reload);
        Assert.Contains("Relay.json' MainLevelLayout resolved as 400 (level-layout-datablock:TTS_Relay)", reload);
        Assert.Contains("Scans.json' MainLevelLayout resolved as 401 (numeric-string)", reload);
        Assert.Contains("Picks.json' MainLevelLayout resolved as 402 (mtfo-partialdata:TTS.Picks)", reload);

        // Building layout 400 skips the definition whose source terminal is missing but still
        // builds Index 0.
        var build = Fresh(400);
        Assert.Contains("TimedTerminalSequence Index=1 source terminal not found at (Reality, MainLayer, Zone_0, 4)", build);
        Assert.Contains("TimedTerminalSequence build Index=0:", build);
    }

    [Fact]
    public void A7_A_live_edit_is_used_at_the_next_build()
    {
        // Layout 403 starts with no definitions. The new file, with a comment line and trailing
        // commas, is polled for up to 100 times 20 ms until the live edit has been read.
        Assert.DoesNotContain("build Index=0", Fresh(403));
        var file = Path.Combine(Game.Root, "BepInEx", "config", "MELDARIA", "TimedTerminalSequence", "Spare.json");
        File.WriteAllText(file, """
            // A plain number names the layout.
            { "MainLevelLayout": 403, "Definitions": [ { "LocalIndex": "Zone_0", "NumberOfRounds": 1,
              "ReceiverTerminalPools": [ { "Terminals": [ { "LocalIndex": "Zone_0", "InstanceIndex": 1 } ] } ], }, ], }
            """);
        var seen = "";
        for (var i = 0; i < 100 && !seen.Contains("Spare.json' MainLevelLayout resolved as 403 (numeric)"); i++)
        {
            Thread.Sleep(20);
            seen += Game.Run("frames 0.02");
        }
        Assert.Contains("LiveEdit file changed", seen);
        Assert.Contains("TimedTerminalSequence build Index=0: Source=", Fresh(403));
        Assert.Equal("HELP COMMANDS INIT_TIMED_SEQUENCE", Commands(0));
    }

    [Fact]
    public void Action_keys_have_four_parts_a_TTS_prefix_in_any_case_and_name_the_round_for_verify()
    {
        // A key needs four colon-separated parts: a TTS prefix in any case, a numeric index, an
        // action returned in upper case, and a numeric round.
        Assert.True(MELDARIATimedTerminalSequenceManager.TryParseActionKey("tts:2:verify:3", out var index, out var action, out var round));
        Assert.Equal((2, "VERIFY", 3), (index, action, round));
        Assert.False(MELDARIATimedTerminalSequenceManager.TryParseActionKey("TTS:0:START", out _, out _, out _));
        Assert.False(MELDARIATimedTerminalSequenceManager.TryParseActionKey("ABC:0:START:0", out _, out _, out _));
        Assert.False(MELDARIATimedTerminalSequenceManager.TryParseActionKey("TTS:x:START:0", out _, out _, out _));

        Fresh(400);
        // Through event 2009, a three-part key is logged as invalid and a lower-case start runs.
        // VERIFY with the wrong round changes nothing, while VERIFY:0 moves to Status 2.
        Assert.Contains("action key is invalid: 'TTS:0:START'", Game.Run("""event {"Type": 2009, "WorldEventObjectFilter": "TTS:0:START"}"""));
        Assert.Contains("\"Status\":1", State(Game.Run("""event {"Type": 2009, "WorldEventObjectFilter": "tts:0:start:0"}""")));
        Assert.DoesNotContain("SyncState", Game.Run("""event {"Type": 2009, "WorldEventObjectFilter": "TTS:0:VERIFY:1"}"""));
        Assert.Contains("\"Status\":2", State(Game.Run("""event {"Type": 2009, "WorldEventObjectFilter": "TTS:0:VERIFY:0"}""")));
    }

}
