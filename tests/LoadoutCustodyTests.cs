using System.Text.RegularExpressions;
using Player;
using Xunit;

namespace Tests;

/// <summary>
/// Loadout custody (event 2015) on layout 700 'Custody_Yard' (config/MELDARIA/LoadoutCustody/Custody_Yard.json):
/// the melee is kept, trigger 1 at (20, 0, 0) returns both guns, trigger 2 at (40, 0, 0) is armed from
/// the start and returns everything, a HUD request returns the tool after the event's 2 s Delay.
/// </summary>
public class LoadoutCustodyTests
{
    private const string P1 = "76561190000000001";
    private const string Return = "MELDARIA.LoadoutCustody.Return.v1", Ack = "MELDARIA.LoadoutCustody.ReturnAck.v1", Snapshot = "MELDARIA.LoadoutCustody.Snapshot.v1";

    /// <summary>A fresh level (700 by default), the local player at the start with all four slots filled.</summary>
    private static string Fresh(string role = "master", uint layout = 700, params string[] between)
        => Game.Run([role, "cleanup", .. between, $"build {layout} hold", "move 0 0 0 0", "gear 0 201", "gear 0 203", "gear 0 701", "gear 0 702", "builddone"]);

    private static string SnapshotOf(string player, int present = 15, int returned = 0)
        => $$"""{"Player": {{player}}, "Present": {{present}}, "Returned": {{returned}}, "Standard": "s", "Special": "p", "Class": "c", "Melee": "m"}""";

    /// <summary>Player 1 in the level, away from the triggers, with its snapshot at the master.</summary>
    private static string WithPlayer1() => Game.Run("player 1", "move 1 5 0 0", $"inject {Snapshot} 1 {SnapshotOf(P1)}");

    private static string Items() => Regex.Match(Game.Run("players"), @"\[0\].*\[(.*)\]").Groups[1].Value;

    private static string WriteDefinition(string name, string json)
    {
        var path = Path.Combine(Game.Root, "BepInEx/config/MELDARIA/LoadoutCustody", name);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>Deletes a definition; the file changes seen meanwhile are handled now, while the level runs.</summary>
    private static void Remove(string path)
    {
        File.Delete(path);
        Thread.Sleep(100);
        Game.Run("frames 0.1");
    }

    [Fact]
    public void A10_Expedition_start_takes_every_slot_not_kept_and_the_master_keeps_the_snapshot()
    {
        var log = Fresh();
        Assert.Contains("MainLevelLayout resolved as 700 (level-layout-datablock:Custody_Yard)", log);
        foreach (var slot in new[] { "GearStandard", "GearSpecial", "GearClass" }) Assert.Contains($"Loadout custody took {slot}.", log);
        Assert.DoesNotContain("took GearMelee", log);
        Assert.DoesNotContain(Snapshot, log);
        Assert.Equal("GearMelee=Santonian HDH", Items());
        Assert.DoesNotContain("wields", Game.Run("wield 0 GearStandard"));
    }

    [Fact]
    public void A10_Event_2015_arms_a_trigger_whose_slots_go_to_the_player_inside_and_StartEnabled_is_armed()
    {
        Fresh();
        Assert.DoesNotContain("return authorized", Game.Run("move 0 20 0 0", "frames 0.2", """event {"Type": 2015, "Count": 9}"""));
        var armed = Game.Run("""event {"Type": 2015, "Count": 1}""", "frames 0.5");
        Assert.Contains("return authorized: mask=0x03", armed);
        Assert.Contains("GearStandard=Shelling S49", Items());
        Assert.Contains("GearSpecial=Buckland s870", Items());
        // Trigger 2 returns "all four": only the tool is still held, and the kept melee is never returned.
        var all = Game.Run("move 0 40 0 0", "frames 0.5");
        Assert.Contains("return authorized: mask=0x04", all);
        Assert.Contains("GearClass=Biotracker V2", Items());
        Assert.DoesNotContain("return authorized", Game.Run("move 0 20 0 0", "frames 0.5"));
    }

    [Fact]
    public void A10_A_remote_return_is_resent_for_the_unacknowledged_slots_until_acknowledged()
    {
        Fresh();
        WithPlayer1();
        var sent = Game.Run("""event {"Type": 2015, "Count": 1}""", "move 1 20 0 0", "frames 0.2");
        Assert.Contains($"send {Return} to Player1: {{\"Player\":{P1},\"Returned\":3}}", sent);
        // An acknowledgement from another peer for player 1 counts for nothing.
        Game.Run($$"""inject {{Ack}} 2 {"Player": {{P1}}, "Returned": 3}""");
        Assert.Contains($"send {Return} to Player1: {{\"Player\":{P1},\"Returned\":3}}", Game.Run("frames 2.5"));
        Game.Run($$"""inject {{Ack}} 1 {"Player": {{P1}}, "Returned": 1}""");
        Assert.Contains($"send {Return} to Player1: {{\"Player\":{P1},\"Returned\":2}}", Game.Run("frames 5"));
        Game.Run($$"""inject {{Ack}} 1 {"Player": {{P1}}, "Returned": 2}""");
        var end = Game.Run("frames 6");
        Assert.DoesNotContain($"send {Return}", end);
        Assert.DoesNotContain("acknowledgement missing", end);
    }

    [Fact]
    public void A10_HUD_request_returns_HudRestoreSlots_to_the_requesting_player_after_the_event_Delay()
    {
        Fresh();
        Game.Run("player 1", "move 1 5 0 0");
        // The request's PlayerSlot is read as an index into PlayerAgentsInLevel (join order).
        var request = $$"""{"PlayerSlot": {{PlayerManager.PlayerAgentsInLevel.FindIndex(p => p.PlayerSlotIndex == 1)}}, "StageKind": 1}""";
        // Before player 1's snapshot the return is queued; the snapshot grants it.
        var queued = Game.Run($"inject CTE_HudInteractTriggerRequest 1 {request}", "frames 1");
        Assert.DoesNotContain("Executing event", queued);
        Assert.Contains("queued HUD return for player=" + P1, Game.Run("frames 1.5"));
        Assert.Contains($"send {Return} to Player1: {{\"Player\":{P1},\"Returned\":4}}", Game.Run($"inject {Snapshot} 1 {SnapshotOf(P1)}"));
        // A request from a peer that does not own that slot returns nothing.
        var foreign = Game.Run("player 2", $"inject CTE_HudInteractTriggerRequest 2 {request}", "frames 2.5");
        Assert.DoesNotContain("return authorized", foreign);
    }

    [Fact]
    public void A10_Checkpoint_reload_rolls_back_returns_and_armed_triggers_and_takes_the_gear_again()
    {
        Fresh();
        Game.Run("move 0 20 0 0", "checkpoint reach", """event {"Type": 2015, "Count": 1}""", "frames 0.5");
        var reload = Game.Run("checkpoint reload", "frames 0.5");
        Assert.Contains("took GearStandard", reload);
        Assert.Contains("took GearSpecial", reload);
        Assert.Equal("GearMelee=Santonian HDH", Items());
        // Trigger 1 is unarmed again, though the player stands in it; arming it returns the guns again.
        Assert.Contains("mask=0x03", Game.Run("""event {"Type": 2015, "Count": 1}"""));
    }

    [Fact]
    public void A10_Client_sends_its_snapshot_restores_and_acknowledges_only_its_own_return_from_the_master()
    {
        var start = Fresh("client 1");
        Assert.Contains($"send {Snapshot} to Player1: {{\"Player\":76561190000000000,\"Present\":15,\"Returned\":0,", start);
        Assert.DoesNotContain("return received", Game.Run(
            $$"""inject {{Return}} 1 {"Player": 76561190000000002, "Returned": 3}""",
            $$"""inject {{Return}} 2 {"Player": 76561190000000000, "Returned": 3}"""));
        var back = Game.Run($$"""inject {{Return}} 1 {"Player": 76561190000000000, "Returned": 3}""", "frames 0.5");
        Assert.Contains($"send {Ack} to Player1: {{\"Player\":76561190000000000,\"Returned\":3}}", back);
        Assert.Contains("GearStandard=Shelling S49", Items());
        Assert.DoesNotContain("GearClass", Items());
        Game.Run("master");
    }

    [Fact]
    public void A10_Master_keeps_only_complete_snapshots_of_their_sender_and_never_their_returns()
    {
        Fresh();
        Game.Run("player 1", "move 1 5 0 0");
        Assert.DoesNotContain("send", Game.Run(
            $"inject {Snapshot} 1 {SnapshotOf(P1, present: 7)}",
            $"inject {Snapshot} 1 {SnapshotOf("76561190000000002")}",
            $"inject {Snapshot} 1 {SnapshotOf(P1).Replace("\"m\"", "\"\"")}"));
        Assert.Contains($"send {Snapshot} to Player1: {{\"Player\":{P1},\"Present\":15,\"Returned\":0,", Game.Run($"inject {Snapshot} 1 {SnapshotOf(P1, returned: 15)}"));
        // A later snapshot changes nothing: the stored copy is echoed.
        Assert.Contains("\"Standard\":\"s\"", Game.Run($"inject {Snapshot} 1 {SnapshotOf(P1).Replace("\"s\"", "\"x\"")}"));
    }

    [Fact]
    public void A10_Taken_gear_takes_no_ammo_pack_for_the_local_player_only()
    {
        Fresh();
        Game.Run("player 1", "move 1 5 0 0");
        Assert.DoesNotContain("applies", Game.Run("pack 0 AmmoWeapon", "pack 0 AmmoTool"));
        Assert.Contains("applies a AmmoWeapon pack to Player1", Game.Run("pack 0 AmmoWeapon 1"));
        Game.Run("move 0 20 0 0", """event {"Type": 2015, "Count": 1}""", "frames 0.5");
        Assert.Contains("picks up 60 Standard ammo", Game.Run("pack 0 AmmoWeapon"));
        Assert.DoesNotContain("applies", Game.Run("pack 0 AmmoTool"));
    }

    [Fact]
    public void A10_Definitions_for_another_layout_disabled_or_unresolvable_take_nothing()
    {
        var typo = WriteDefinition("Typo.json", """{ "Enabled": true, "MainLevelLayout": "Custody_Yrad" }""");
        try
        {
            var log = Fresh(layout: 701);
            Assert.Contains("Typo.json' ignored: MainLevelLayout could not be resolved: Custody_Yrad", log);
            Assert.DoesNotContain("took", log);
            Assert.Contains("GearClass=Biotracker V2", Items());
        }
        finally { Remove(typo); }
    }

    [Fact]
    public void A10_Slot_names_match_in_any_case_and_unknown_names_keep_nothing()
    {
        var file = Path.Combine(Game.Root, "BepInEx/config/MELDARIA/LoadoutCustody/SlotNames.json");
        try
        {
            // Saved between levels, while the last level (700) is still the active expedition.
            Fresh();
            var log = Fresh("master", 701, """write BepInEx/config/MELDARIA/LoadoutCustody/SlotNames.json { "Enabled": true, "MainLevelLayout": 701, "KeepSlots": [ "gearspecial", "GEARCLASS", "Melee" ] }""", "frames 0.1");
            Assert.Equal(new[] { "GearStandard", "GearMelee" }, Regex.Matches(log, @"custody took (\w+)\.").Select(m => m.Groups[1].Value));
        }
        finally { Remove(file); }
    }
}
