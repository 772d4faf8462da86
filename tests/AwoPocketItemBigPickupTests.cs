/*
 * Drives the game through Game.Run command scripts and reads the printed log to test three
 * features: the AWO countdown's pause, resume and stop events; event 2003, which runs its events
 * when a player in scope carries the pocket item; and the configured big pickup riding on the
 * back. Each helper that builds a level first runs master and cleanup, so every test starts on a
 * fresh level. Static state such as TimerMods and the LiveEdit.json file outlives a level, so the
 * tests that change it stop the countdown or restore the file. Timer and Ran read the log; Z and
 * Walked read the local player's position directly.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using AldeTor;
using Player;
using Xunit;

namespace Tests;

public class AwoPocketItemBigPickupTests
{
    /// <summary>
    /// Collects every mm:ss printed after 'objective timer: ' in order, joined by spaces, so an
    /// empty string means no timer line was printed and two ticks give "01:57 01:56".
    /// </summary>
    private static string Timer(string log) => string.Join(" ", Regex.Matches(log, @"objective timer: (\d\d:\d\d)").Select(m => m.Groups[1].Value));

    /// <summary>Layout 900 with AWO's 120 s countdown run for 2 s (a pause left by another test ends in the lobby frame).</summary>
    private static void Countdown(params string[] more)
        => Game.Run(new[] { "master", "cleanup", "frames 0.1", "build 900", "trigger StartCountdown", "frames 2" }.Concat(more).ToArray());

    /// <summary>Layout 900 with Player1 in Zone_1 carrying pocket item 1.</summary>
    private static void Vault()
        => Game.Run("master", "cleanup", "build 900", "player 1", "revive 1", "move 0 0 0 0", "move 1 60 0 0",
            """event {"Type": 20002, "Count": 1, "WorldEventObjectFilter": "Player1"}""");

    /// <summary>
    /// Only warden event 0 with that filter counts; the same filter on another event index does not
    /// match.
    /// </summary>
    private static bool Ran(string log, string filter) => log.Contains($"warden event 0 executed (filter '{filter}'");

    /// <summary>A fresh level with pistol and shotgun, the pistol wielded, and the big pickup of that interaction picked up.</summary>
    private static string PickUp(int layout, int interaction)
        => Game.Run("master", "cleanup", $"build {layout}", "move 0 0 0 0", "gear 0 201", "gear 0 203", "wield 0 GearStandard", $"select {interaction}", "use");

    private static float Z() => PlayerManager.GetLocalPlayerAgent()!.Position.z;

    /// <summary>
    /// Runs forward for the given seconds, stops, and returns the z distance covered; in these
    /// tests one second covers 5 units with no active definition, 1.25 with the one on layout 901
    /// and 0 with a multiplier floored at 0.
    /// </summary>
    private static float Walked(string seconds)
    {
        float from = Z();
        Game.Run("walk 0 0 1 run", $"frames {seconds}", "walk 0 0 0");
        return Z() - from;
    }

    [Fact]
    public void A3_Events_2000_to_2002_pause_resume_and_stop_AWOs_countdown()
    {
        Countdown();
        Assert.Contains("paused AWO timer", Game.Run("trigger PauseTimer"));
        Assert.Equal("", Timer(Game.Run("frames 3")));
        Assert.Contains("already paused", Game.Run("trigger PauseTimer"));
        Game.Run("frames 1");
        Game.Run("trigger ResumeTimer");
        // The clock showed 01:58 after its 2 s start and held through four paused seconds, so the
        // first two seconds after resuming print 01:57 and 01:56.
        Assert.Equal("01:57 01:56", Timer(Game.Run("frames 2")));
        Assert.Contains("has not paused", Game.Run("trigger ResumeTimer"));
        var stop = Game.Run("trigger StopTimer");
        Assert.Contains("countdown stopped", stop);
        Assert.Contains("objective timer hidden", stop);
        Assert.Equal("", Timer(Game.Run("frames 2")));
    }

    [Fact]
    public void Resume_restores_the_speed_from_before_the_pause_and_a_frozen_speed_as_1()
    {
        Countdown();
        AWO.EntryPoint.TimerMods.SpeedModifier = 2f;
        Game.Run("trigger PauseTimer", "frames 1", "trigger ResumeTimer");
        Assert.Equal(2f, AWO.EntryPoint.TimerMods.SpeedModifier);
        // At speed 2 each real second takes two off the clock, so two seconds print four ticks,
        // 01:57 down to 01:54.
        Assert.Equal("01:57 01:56 01:55 01:54", Timer(Game.Run("frames 2")));

        AWO.EntryPoint.TimerMods.SpeedModifier = 0f;
        Game.Run("trigger PauseTimer", "trigger ResumeTimer");
        Assert.Equal(1f, AWO.EntryPoint.TimerMods.SpeedModifier);
        Game.Run("trigger StopTimer");
    }

    [Fact]
    public void A_pause_ticks_only_with_its_own_generation_and_ends_at_a_checkpoint_reload()
    {
        Countdown("checkpoint reach", "trigger PauseTimer", "trigger ResumeTimer");
        // _pauseGeneration is private, so reflection reads it; its value after the resume is the
        // baseline for the two direct ticks below.
        var generation = typeof(TOAAWOTimerEvents).GetField("_pauseGeneration", BindingFlags.NonPublic | BindingFlags.Static)!;
        int resumed = (int)generation.GetValue(null)!;
        Game.Run("trigger PauseTimer");
        float time = AWO.EntryPoint.TimerMods.TimeModifier;
        // The test expects the new pause to carry generation resumed + 1: a tick with an older
        // generation leaves TimeModifier unchanged and only the current one raises it.
        TOAAWOTimerEvents.TickPausedCountdown(resumed - 1, CheckpointManager.CheckpointUsage);
        Assert.Equal(time, AWO.EntryPoint.TimerMods.TimeModifier);
        TOAAWOTimerEvents.TickPausedCountdown(resumed + 1, CheckpointManager.CheckpointUsage);
        Assert.True(AWO.EntryPoint.TimerMods.TimeModifier > time);

        // Reloading the checkpoint ends the pause, so ResumeTimer finds nothing paused and a fresh
        // PauseTimer is accepted.
        Game.Run("checkpoint reload", "frames 0.1");
        Assert.Contains("has not paused", Game.Run("trigger ResumeTimer"));
        Assert.Contains("paused AWO timer", Game.Run("trigger PauseTimer"));
        Game.Run("trigger StopTimer");
    }

    [Fact]
    public void A4_Event_2003_runs_its_events_when_a_player_in_scope_carries_the_pocket_item()
    {
        Vault();
        // Player1 at x 60 carries the item, so the desk used by slot 0 runs nothing and by slot 1
        // runs KeycardCarriedOut.
        Assert.False(Ran(Game.Run("trigger VaultDesk 0"), "KeycardCarriedOut"));
        Assert.True(Ran(Game.Run("trigger VaultDesk 1"), "KeycardCarriedOut"));
        Assert.True(Ran(Game.Run("move 1 30 0 0", "trigger VaultAlarm"), "KeycardLeftBehind"));
    }

    [Fact]
    public void Scope_is_the_explicit_zone_else_the_trigger_collider_else_all_living_players()
    {
        Vault();
        // Player0 uses VaultAlarm, but its zone Zone_1 holds the carrier.
        Assert.False(Ran(Game.Run("trigger VaultAlarm 0"), "KeycardLeftBehind"));
        // VaultExit's collider holds Player0 only; when it holds nobody, every living player counts.
        Assert.False(Ran(Game.Run("move 1 30 0 0", "move 0 60 0 0", "trigger VaultExit 1"), "KeycardCarriedOut"));
        // With Player0 back at x 0 the collider holds nobody, so every living player counts and
        // the carrier Player1 runs the event; a bare event 2003 has no zone or collider and does
        // the same, until Player1 is downed.
        Assert.True(Ran(Game.Run("move 0 0 0 0", "trigger VaultExit 0"), "KeycardCarriedOut"));
        Assert.True(Ran(Game.Run("""event {"Type": 2003}"""), "KeycardCarriedOut"));
        Assert.False(Ran(Game.Run("down 1", """event {"Type": 2003}"""), "KeycardCarriedOut"));
    }

    [Fact]
    public void Sidecar_definitions_match_by_zone_and_count_once_each_and_an_unmatched_event_only_warns()
    {
        Vault();
        var zone1 = Game.Run("move 1 30 0 0", """event {"Type": 2003, "LocalIndex": "Zone_1"}""");
        Assert.True(Ran(zone1, "KeycardLeftBehind"));
        // Enabled, a filter and a position take no part in the match.
        Assert.True(Ran(Game.Run("""event {"Type": 2003, "LocalIndex": "Zone_1", "Enabled": true, "WorldEventObjectFilter": "Vault"}"""), "KeycardLeftBehind"));
        var any = Game.Run("""event {"Type": 2003}""");
        Assert.True(Ran(any, "KeycardCarriedOut"));
        Assert.DoesNotContain("same vanilla signature", any);
        // Count 2 matches no captured definition, so the event only warns and no warden event
        // runs.
        var none = Game.Run("""event {"Type": 2003, "LocalIndex": "Zone_1", "Count": 2}""");
        Assert.Contains("Type 2003 skipped because TargetItemIndex/Events sidecar data was not captured", none);
        Assert.DoesNotContain("warden event 0", none);
    }

    [Fact]
    public void A16_The_configured_big_pickup_rides_on_the_back_while_a_weapon_is_wielded()
    {
        Assert.Contains("used 'Cryo Case' (3 s)", PickUp(901, 0));
        Assert.Contains("wields GearStandard", Game.Run("key Alpha1", "frames 0.1"));
        // Wielding a weapon empties the InLevelCarry slot; key G later brings item 901 back into
        // the hands.
        Assert.False(PlayerBackpackManager.HasItem_Local(InventorySlot.InLevelCarry));
        Assert.Contains("wields GearSpecial", Game.Run("key Alpha2", "frames 0.1"));
        // Precision 3 compares to three decimals; 1.25 is a quarter of the unencumbered 5 units
        // per second.
        Assert.Equal(1.25f, Walked("1"), 3);
        Assert.Contains("wields InLevelCarry", Game.Run("key G", "frames 0.1"));
        Assert.Equal(901u, PlayerBackpackManager.GetLocalItem(InventorySlot.InLevelCarry)!.ItemID);
    }

    [Fact]
    public void In_the_hands_the_flashlight_scroll_slot_keys_with_reload_and_the_alternate_key_work()
    {
        PickUp(901, 0);
        bool light = PlayerManager.GetLocalPlayerAgent()!.Inventory.WantsFlashlightEnabled;
        Game.Run("key F", "frames 0.1");
        Assert.NotEqual(light, PlayerManager.GetLocalPlayerAgent()!.Inventory.WantsFlashlightEnabled);
        Assert.Contains("wields Gear", Game.Run("scroll 1"));
        // After the scroll, key G switches nothing, while Keypad8, the alternate key, brings the
        // pickup back.
        Assert.DoesNotContain("wields", Game.Run("key G", "frames 0.1"));
        Assert.Contains("wields InLevelCarry", Game.Run("key Keypad8", "frames 0.1"));
        var reload = Game.Run("key Alpha1", "key R", "frames 0.1");
        Assert.Contains("wields GearStandard", reload);
        Assert.Contains("reloads GearStandard", reload);
    }

    [Fact]
    public void Another_item_or_a_disabled_definition_changes_nothing()
    {
        Assert.Contains("used 'Data Sphere' (1 s)", PickUp(901, 1));
        Assert.DoesNotContain("wields", Game.Run("key Alpha1", "frames 0.1"));
        Assert.Equal(5f, Walked("1"), 3);

        Assert.Contains("used 'Cryo Case' (1 s)", PickUp(902, 0));
        Assert.DoesNotContain("wields", Game.Run("key Alpha1", "frames 0.1"));
    }

    [Fact]
    public void A_live_edit_reloads_definitions_with_bad_keys_defaulted_and_the_speed_floored_at_0()
    {
        // Template.json ships disabled; the test writes its own LiveEdit.json beside it and in
        // finally resets it to no definitions, so later tests on layout 902 are unaffected.
        var folder = Path.Combine(Game.Root, "BepInEx", "config", "MELDARIA", "BigPickupCarryOnBack");
        Assert.Contains("\"Enabled\": false", File.ReadAllText(Path.Combine(folder, "Template.json")));
        var file = Path.Combine(folder, "LiveEdit.json");
        try
        {
            // The multiplier -1 is floored to 0, the unknown 'Nope' falls back to Alpha8 with a
            // warning, and the lowercase 'keypad5' is accepted as Keypad5.
            Reload(file, """{"MainLevelLayout": 902, "Definitions": [{"ItemId": 901, "MoveSpeedMultiplier": -1, "SwitchBackKey": "Nope", "AlternateSwitchBackKey": "keypad5"}]}""",
                "has invalid SwitchBackKey 'Nope', using Alpha8");
            Assert.Contains("used 'Cryo Case' (1 s)", PickUp(902, 0));
            Game.Run("key Alpha1", "frames 0.1");
            Assert.Equal(0f, Walked("1"));
            Assert.Contains("wields InLevelCarry", Game.Run("key Alpha8", "frames 0.1"));
            Game.Run("key Alpha1", "frames 0.2");
            Assert.Contains("wields InLevelCarry", Game.Run("key Keypad5", "frames 0.1"));
        }
        finally
        {
            Reload(file, """{"MainLevelLayout": 902, "Definitions": []}""", "LiveEdit.json' MainLevelLayout resolved as 902 (numeric), Definitions=0");
        }
    }

    /// <summary>Writes a definition file and lets frames pass until the live edit reload has printed the text.</summary>
    private static void Reload(string file, string json, string expected)
    {
        // The running game picks up the file, so each try sleeps 20 ms of real time and runs
        // frames; after 100 tries, about 2 s, the assertion fails with the log gathered so far.
        File.WriteAllText(file, json);
        var log = "";
        for (int i = 0; i < 100 && !log.Contains(expected); i++)
        {
            Thread.Sleep(20);
            log += Game.Run("frames 0.01 0.01");
        }
        Assert.Contains(expected, log);
    }
}
