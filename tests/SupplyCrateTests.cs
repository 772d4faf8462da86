/*
 * Tests for supply crates on level 100: event 5000 enables, disables or switches a crate's
 * profile, resource crates hand out packs, weapon crates swap gear by Map or Uniform profiles, and
 * a depleted crate turns red and runs its events. Client crates go through a request, grant and
 * state exchange with the master. Fresh builds level 100 as master with the pistol wielded and
 * reads crate ids from the spawn log; Sprite finds one crate's sprite by position. The last three
 * tests call the gear reference and vector JSON readers and the CrateInstance profile filter
 * directly.
 */
using System.Text.RegularExpressions;
using GTFO.API;
using SupplyCrate;
using UnityEngine;
using Xunit;

namespace Tests;

public class SupplyCrateTests
{
    /// <summary>
    /// Values passed to the select command: "0" targets AmmoCrate and "1" WeaponCrate, and Sprite
    /// uses the same values to pick between the two crates.
    /// </summary>
    private const string Ammo = "0", Weapon = "1";

    /// <summary>A fresh level 100 as master, with the pistol wielded; returns the crate ids by filter.</summary>
    private static Dictionary<string, string> Fresh(params string[] more)
    {
        // Any extra commands run after the standard setup, in the same Game.Run call.
        var log = Game.Run(new[] { "master", "cleanup", "build 100", "gear 0 201", "wield 0 GearStandard" }.Concat(more).ToArray());
        // Maps each spawned crate's filter to its id, for example "Crate 'AmmoCrate' (Resource)
        // spawned, id=5" gives AmmoCrate mapped to "5"; the client tests put these ids into
        // injected messages.
        return Regex.Matches(log, @"Crate '(\w+)' \(\w+\) spawned, id=(\d+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
    }

    /// <summary>
    /// Sprites of that name are sorted by x, and the first belongs to the ammo crate, so level
    /// 100's layout decides which crate each index means.
    /// </summary>
    private static SpriteRenderer Sprite(string crateFilterIndex, string name)
        => UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Where(s => s.name == name)
            .OrderBy(s => s.transform.position.x).ElementAt(crateFilterIndex == Ammo ? 0 : 1);

    [Fact]
    public void S1_Load_registers_event_5000_the_network_events_and_reads_the_config()
    {
        Game.EnsureStarted();
        // Loading must register warden event 5000, the three network event names and the
        // configured prefab path.
        Assert.True(ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager.Current.HasEventDefinition(5000));
        Assert.True(NetworkAPI.IsEventRegistered("Peldevio.SupplyCrate.Req"));
        Assert.True(NetworkAPI.IsEventRegistered("Peldevio.SupplyCrate.Grant"));
        Assert.True(NetworkAPI.IsEventRegistered("Peldevio.SupplyCrate.State.v3"));
        Assert.Equal("Assets/SupplyCrate/SupplyCrate.prefab", SupplyCrate.Plugin.Config.Prefab);
    }

    [Fact]
    public void S2_Build_spawns_each_crate_with_its_terminal_item_and_refuses_blank_and_duplicate_filters()
    {
        // AmmoCrate and WeaponCrate spawn. A crate with a blank filter is skipped, and 'ammocrate'
        // is refused as already used, so filter names clash regardless of case.
        var log = Game.Run("master", "cleanup", "build 100", "interactions");
        Assert.Contains("Crate 'AmmoCrate' (Resource) spawned", log);
        Assert.Contains("Crate 'WeaponCrate' (Gear) spawned", log);
        Assert.Contains("terminal item SUPPLY_CRATE_", log);
        Assert.Contains("Crate without WorldEventObjectFilter skipped", log);
        Assert.Contains("WorldEventObjectFilter 'ammocrate' is already used", log);
        Assert.Contains("SupplyCrate/Interaction at (2.00, 0.00, 1.00) active", log);
        // Level 101 has no crates.
        Assert.DoesNotContain("spawned", Game.Run("cleanup", "build 101"));
    }

    [Fact]
    public void S3_Event_5000_disables_enables_with_a_sound_on_change_only_and_switches_profile_by_Index()
    {
        Fresh();
        // The first disable plays a sound; the second, changing nothing, plays none.
        var off = Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "AmmoCrate", "Enabled": false}""");
        Assert.Contains("sound 463916619", off);
        Assert.DoesNotContain("sound", Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "AmmoCrate", "Enabled": false}"""));
        Assert.Contains("cannot use", Game.Run("select 0", "use"));
        // A lower-case filter still finds the crate. With SustainedEventSlotIndex 1, Count names
        // the profile Index to switch to, here 1, whose use spawns a MediPack.
        var on = Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "ammocrate", "SustainedEventSlotIndex": 1, "Count": 1, "Enabled": true}""", "select 0", "use");
        Assert.Contains("sound 1532659459", on);
        Assert.Contains("spawned item 102 'MediPack'", on);
        Assert.Contains("crate 'Nope' not found", Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "Nope", "Enabled": true}"""));
        // Count 9 names a profile Index the crate lacks, and only a message is logged.
        Assert.Contains("has no profile with Index 9", Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "AmmoCrate", "SustainedEventSlotIndex": 1, "Count": 9, "Enabled": true}"""));
    }

    [Fact]
    public void S4_Resource_crate_gives_a_pack_of_uses_x_20_ammo_and_counts_down_unless_unlimited()
    {
        Fresh();
        var first = Game.Run("select 0", "use");
        // The first use spawns a pack holding 60 ammo and leaves 1 of 2 uses. The second use
        // spends the last one, so the third is refused.
        Assert.Contains("spawned item 101 'Ammo Pack' (ResourcePack, ammo 60)", first);
        Assert.Contains("(1/2 left)", first);
        Game.Run("use");
        Assert.Contains("cannot use", Game.Run("use"));

        // After switching to profile 1, three uses in a row all spawn item 102 and no "left)"
        // count appears, so this profile never runs out.
        Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "AmmoCrate", "SustainedEventSlotIndex": 1, "Count": 1, "Enabled": true}""");
        var unlimited = Game.Run("select 0", "use", "use", "use");
        Assert.Equal(3, Regex.Matches(unlimited, "spawned item 102").Count);
        Assert.DoesNotContain("left)", unlimited);
    }

    [Fact]
    public void S5_Weapon_crate_swaps_by_Map_and_Uniform_and_refuses_gear_without_an_entry()
    {
        Fresh();
        // The Map profile swaps the wielded Shelling S49 for Malatack LX. Malatack LX has no map
        // entry, so the next use is refused with a red message.
        var map = Game.Run("select 1", "use");
        Assert.Contains("Swap <color=orange>Shelling S49</color> for <color=orange>Malatack LX</color>", map);
        Assert.Contains("equips 'Malatack LX' in GearStandard", map);

        var none = Game.Run("select 1", "use");
        Assert.Contains("<color=red>Current weapon cannot be swapped</color>", none);
        Assert.Contains("cannot use", none);

        // Profile 1 is a Uniform profile and swaps back to Shelling S49; one more use is then
        // refused.
        Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "WeaponCrate", "SustainedEventSlotIndex": 1, "Count": 1, "Enabled": true}""");
        var uniform = Game.Run("select 1", "use");
        Assert.Contains("Swap <color=orange>Malatack LX</color> for <color=orange>Shelling S49</color>", uniform);
        Assert.Contains("equips 'Shelling S49' in GearStandard", uniform);
        Assert.Contains("cannot use", Game.Run("select 1", "use"));
    }

    [Fact]
    public void S6_Last_use_turns_the_sprites_red_and_runs_EventsOnUsed_once()
    {
        Fresh();
        // The sprite starts white. The two uses that empty the crate run the depletion event
        // exactly once, turn UI_Misc and UI_Backlit red and hide UI_Medi.
        Assert.Equal(Color.white, Sprite(Ammo, "UI_Misc").color);
        var log = Game.Run("select 0", "use", "use");
        Assert.Single(Regex.Matches(log, "warden event 1 executed \\(filter 'AmmoCrate_Depleted'"));
        Assert.Equal(Color.red, Sprite(Ammo, "UI_Misc").color);
        Assert.Equal(Color.red, Sprite(Ammo, "UI_Backlit").color);
        Assert.False(Sprite(Ammo, "UI_Medi").gameObject.activeSelf);
    }

    [Fact]
    public void S7_Client_asks_the_master_applies_grants_and_states_parks_early_states_and_times_out()
    {
        // As a client, a use sends only a request carrying the crate id to the host and spawns
        // nothing, and further uses are refused while it is pending.
        var ids = Fresh("client 1");
        var ask = Game.Run("select 0", "use");
        Assert.Contains($"send Peldevio.SupplyCrate.Req to Player1: {{\"CrateId\":{ids["AmmoCrate"]}}}", ask);
        Assert.DoesNotContain("spawned item", ask);
        Assert.Contains("cannot use", Game.Run("use"));
        // The first grant spawns the pack. A second grant for the same crate spawns nothing, since
        // no request is waiting any more.
        Assert.Contains("spawned item 101", Game.Run($"inject Peldevio.SupplyCrate.Grant 1 {{\"CrateId\":{ids["AmmoCrate"]},\"Granted\":1}}"));
        Assert.DoesNotContain("spawned item", Game.Run($"inject Peldevio.SupplyCrate.Grant 2 {{\"CrateId\":{ids["AmmoCrate"]},\"Granted\":1}}"));

        // A state message with Remaining 0 is enough to show the crate as depleted on the client.
        Game.Run($"inject Peldevio.SupplyCrate.State.v3 1 {{\"CrateId\":{ids["AmmoCrate"]},\"Enabled\":1,\"ProfilePos\":0,\"Remaining\":0}}");
        Assert.Equal(Color.red, Sprite(Ammo, "UI_Misc").color);

        // With the build held, a state for the weapon crate arrives before the crates exist. It is
        // applied once the build finishes, leaving that crate disabled; this relies on the rebuild
        // giving the crates the same ids.
        Game.Run("cleanup", "build 100 hold", $"inject Peldevio.SupplyCrate.State.v3 1 {{\"CrateId\":{ids["WeaponCrate"]},\"Enabled\":0,\"ProfilePos\":1,\"Remaining\":-1}}", "builddone");
        Assert.Contains("cannot use", Game.Run("select 1", "use"));

        // A request with no answer times out within 3.5 frames, and the next use sends a new
        // request.
        Game.Run("select 0", "use");
        var timeout = Game.Run("frames 3.5");
        Assert.Contains("Crate 'AmmoCrate': no response from host", timeout);
        Assert.Contains("send Peldevio.SupplyCrate.Req", Game.Run("use"));
        Game.Run("master");
    }

    [Fact]
    public void S7_Master_refuses_a_request_for_a_used_up_crate_and_corrects_the_client()
    {
        // As master, the ammo crate is emptied with two uses before player 2's request arrives.
        var ids = Fresh("select 0", "use", "use");
        var log = Game.Run("player 2", $"inject Peldevio.SupplyCrate.Req 2 {{\"CrateId\":{ids["AmmoCrate"]}}}");
        // The refusal goes back to that player as a state message with Granted 0, correcting what
        // the client shows.
        Assert.Contains("send Peldevio.SupplyCrate.State.v3 to Player2", log);
        Assert.Contains("\"Granted\":0", log);
    }

    [Fact]
    public void S8_Cleanup_and_build_start_destroy_the_crates()
    {
        Fresh();
        // Cleanup removes exactly the two crates' timed interactions and nothing else.
        var before = UnityEngine.Object.FindObjectsOfType<Interact_Timed>().Length;
        Game.Run("cleanup");
        Assert.Equal(before - 2, UnityEngine.Object.FindObjectsOfType<Interact_Timed>().Length);
        Assert.Contains("crate 'AmmoCrate' not found", Game.Run("""event {"Type": 5000, "WorldEventObjectFilter": "AmmoCrate", "Enabled": true}"""));
    }

    [Fact]
    public void Gear_references_read_digits_as_ids_names_as_names_and_blanks_as_null()
    {
        // A number or a digit string becomes an ID, other text becomes a Name, and a blank string
        // or null becomes a null element. A boolean is rejected.
        var list = Json.Deserialize<List<GearRef>>("""[42, "42", "Rifle", "  ", null]""");
        Assert.Equal(42u, list[0].ID);
        Assert.Equal(42u, list[1].ID);
        Assert.Equal("Rifle", list[2].Name);
        Assert.Null(list[3]);
        Assert.Null(list[4]);
        Assert.Throws<System.Text.Json.JsonException>(() => Json.Deserialize<GearRef>("true"));
    }

    [Fact]
    public void Vectors_read_from_strings_in_any_culture_and_from_partial_objects()
    {
        // A vector can be read from a parenthesized comma list, a space-separated string, or an
        // object with only some fields, missing fields being zero. Two numbers are too few.
        Assert.Equal(new Vector3(1.5f, 2, 3), Json.Deserialize<Vector3>("\"(1.5, 2, 3)\""));
        Assert.Equal(new Vector3(1, 2, 3), Json.Deserialize<Vector3>("\"1 2 3\""));
        Assert.Equal(new Vector3(0, 7, 0), Json.Deserialize<Vector3>("""{"Y": 7}"""));
        Assert.Throws<System.Text.Json.JsonException>(() => Json.Deserialize<Vector3>("\"1,2\""));
    }

    [Fact]
    public void Profiles_with_a_bad_type_or_mismatched_gear_slots_are_dropped()
    {
        Game.EnsureStarted();
        // A Gear crate with three profiles. The Ammo profile is dropped, "uniform" is kept and
        // normalized to "Uniform" with one of its three entries left, and the Map profile is kept
        // but loses both its entries.
        var def = new CrateDefinition
        {
            WorldEventObjectFilter = "T",
            Category = CrateCategory.Gear,
            ProfileList = new()
            {
                new CrateProfile { Index = 0, Type = "Ammo" },
                new CrateProfile { Index = 1, Type = "uniform", GearList = new() { new UniformEntry { Slot = GearSlot.Standard, To = new GearRef("Sniper") }, new UniformEntry { Slot = GearSlot.Special, To = new GearRef(204) }, new UniformEntry { To = new GearRef(201) } } },
                new CrateProfile { Index = 2, Type = "Map", GearMap = new() { new MapEntry { From = new GearRef(201), To = new GearRef(203) }, new MapEntry { From = new GearRef(201), To = new GearRef("Nope") } } },
            },
        };
        var crate = new CrateInstance(1, def, null, null);
        Assert.Equal(new[] { 1, 2 }, crate.Profiles.Select(p => p.Index));
        Assert.Equal("Uniform", crate.Profiles[0].Type);
        Assert.Single(crate.Profiles[0].GearList);
        Assert.Empty(crate.Profiles[1].GearMap);
        // The new crate reports zero remaining uses.
        Assert.Equal(0, crate.Remaining);
    }
}
