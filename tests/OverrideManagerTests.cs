/*
 * Tests for per-layout override managers on layout 1001: event 2016 switching animations on named
 * dummy visuals, event 2017 choosing success page texts, intel shown at expedition start, and
 * resource station limits. Events are written as JSON strings and run through Game.Run; results
 * are read from the returned log and from live scene transforms. The last test reads a manager's
 * private definitions dictionary by reflection, makes live edits by writing Quiet.json files for
 * layout 1002, then rewrites those files with empty Definitions and finally empty.
 */
using System.Reflection;
using AldeTor.MELDARIAPort.Compatibility;
using AldeTor.MELDARIAPort.MELDARIAOverride.ResourceStations;
using ExtraObjectiveSetup.BaseClasses;
using UnityEngine;
using Xunit;

namespace Tests;

public class OverrideManagerTests
{
    /// <summary>
    /// Event 2016: the filter names the visual and the second argument goes into
    /// SustainedEventSlotIndex.
    /// </summary>
    private static string Toggle(string filter, int type) => $$"""event {"Type": 2016, "WorldEventObjectFilter": "{{filter}}", "SustainedEventSlotIndex": {{type}}}""";

    /// <summary>
    /// Event 2017 carries the success page key in WorldEventObjectFilter.
    /// </summary>
    private static string Page(string key) => $$"""event {"Type": 2017, "WorldEventObjectFilter": "{{key}}"}""";

    /// <summary>
    /// Only active objects are kept, ordered by x, so index 0 and 1 name the same two visuals on
    /// every run.
    /// </summary>
    private static Transform[] Visuals(string name)
        => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name && g.activeInHierarchy).Select(g => g.transform).OrderBy(t => t.position.x).ToArray();

    [Fact]
    public void A13_Event_2016_switches_an_animation_on_and_off_for_every_visual_of_that_name()
    {
        // Layout 1001 has two visuals named A; the one further along x has a Glow child.
        Game.Run("master", "cleanup", "build 1001");
        var a = Visuals("A");
        Assert.Equal(2, a.Length);
        Assert.NotNull(a[1].Find("Glow"));
        // One frame after the first toggle, a[0] sits at a 135 degree yaw and a[1] at 90. After
        // the second toggle a[0] is still at 135, so switching off leaves the pose where it
        // stopped.
        Game.Run(Toggle("A", 0), "frames 1");
        Assert.Equal(135f, a[0].eulerAngles.y, 1);
        Assert.Equal(90f, a[1].eulerAngles.y, 1);
        Game.Run(Toggle("A", 0), "frames 1");
        Assert.Equal(135f, a[0].eulerAngles.y, 1);
        Assert.Contains("DummyVisual: no visual named 'Nope' on this level.", Game.Run(Toggle("Nope", 0)));
        Game.Run("cleanup");
        Assert.Empty(Visuals("A"));
    }

    [Fact]
    public void A14_Event_2017_sets_the_success_page_texts_and_an_unknown_key_leaves_the_games_page()
    {
        // A known key replaces both title and text. An unknown key only logs, and the game's
        // default page text is shown.
        var known = Game.Run("master", "cleanup", "build 1001", Page("Vault"), "end success");
        Assert.Contains("[GUI] success page: VAULT SECURED | The hall's vault was emptied before the lockdown.", known);
        var unknown = Game.Run("cleanup", "build 1001", Page("Nope"), "end success");
        Assert.Contains("ExpeditionSuccessPage: no customization 'Nope' for layout 1001.", unknown);
        Assert.Contains("[GUI] success page: EXPEDITION SUCCESSFUL | Dummy_Visual_Hall completed", unknown);
        Game.Run("cleanup");
    }

    [Fact]
    public void A24_Expedition_start_shows_the_layouts_intel_and_another_layout_shows_none()
    {
        var hall = Game.Run("master", "cleanup", "build 1001");
        Assert.Contains("[GUI] warden intel: The hall's dummies move when the right events run.", hall);
        Assert.Contains("[GUI] warden intel: Two ways out: the vault, or the service tunnel.", hall);
        // Layout 1002 shows no intel.
        Assert.DoesNotContain("warden intel", Game.Run("cleanup", "build 1002"));
        Game.Run("cleanup");
    }

    [Fact]
    public void As_a_client_2016_and_2017_run_here_and_nothing_is_sent_to_the_host()
    {
        // In client mode, the toggles with slots 1 and 2 move the second A visual locally: after
        // 0.3 frames its y position and x scale are no longer 1.
        Game.Run("master", "cleanup", "build 1001", "client 1");
        var a = Visuals("A")[1];
        var log = Game.Run(Toggle("A", 1), Toggle("A", 2), "frames 0.3", Page("Escape"), "end success");
        // Neither event nor the success page sends anything over the network.
        Assert.DoesNotContain("[Net] send", log);
        Assert.NotEqual(1f, a.position.y);
        Assert.NotEqual(1f, a.localScale.x);
        Assert.Contains("[GUI] success page: EXTRACTION COMPLETE", log);
        // Switching back to master leaves the next test in the default role.
        Game.Run("master", "cleanup");
    }

    [Fact]
    public void Each_manager_wrote_its_template_loaded_its_layout_and_takes_a_live_edit()
    {
        Game.EnsureStarted();
        var folders = new[] { "DummyVisual", "ExpeditionSuccessPage", "ExpeditionIntelNotification", "ResourceStations" };
        // Each manager must have written a Template.json in its own config folder.
        foreach (var folder in folders)
            Assert.True(File.Exists(Path.Combine(Game.Root, "BepInEx/config/MELDARIA", folder, "Template.json")));
        // The private definitions field of the generic base is read once through
        // ResourceStationManager.Current. The check on entry 1002 after the edit relies on this
        // same dictionary being updated in place.
        var stations = (Dictionary<uint, GenericExpeditionDefinition<ResourceStationDefinition>>)typeof(MELDARIAExpeditionDefinitionManager<ResourceStationDefinition>)
            .GetField("definitions", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ResourceStationManager.Current)!;
        Assert.Equal(0.8f, stations[1001].Definitions[0].SupplyUplimit.Medi);

        // Builds a write command for a Quiet.json file that targets layout 1002 with the given
        // definitions list.
        string Write(string folder, string definitions) => $$"""write BepInEx/config/MELDARIA/{{folder}}/Quiet.json {"MainLevelLayout": 1002, "Definitions": [{{definitions}}]}""";
        var log = Game.Run("master", "cleanup",
            Write("DummyVisual", """{"WorldEventObjectFilter": "Q", "Position": {"x": 3, "y": 0, "z": 0}}"""),
            Write("ExpeditionSuccessPage", """{"Key": "Quiet", "Title": "UNSEEN", "Text": "Nobody heard you."}"""),
            Write("ExpeditionIntelNotification", """{"Text": "Keep quiet."}"""),
            Write("ResourceStations", """{"SupplyUplimit": {"Medi": 0.3}}"""),
            "frames 0.1", "build 1002", Page("Quiet"), "end success");
        // The written DummyVisual definition yields exactly one active Q visual at (3, 0, 0).
        Assert.Equal(new Vector3(3, 0, 0), Assert.Single(Visuals("Q")).position);
        Assert.Contains("[GUI] warden intel: Keep quiet.", log);
        Assert.Contains("[GUI] success page: UNSEEN | Nobody heard you.", log);
        Assert.Equal(0.3f, stations[1002].Definitions[0].SupplyUplimit.Medi);

        // Each Quiet.json is first rewritten with an empty Definitions list, one frame passes,
        // then each is written empty, leaving layout 1002 without these overrides.
        Game.Run(new[] { "cleanup" }.Concat(folders.Select(f => Write(f, ""))).Append("frames 0.1")
            .Concat(folders.Select(f => $"write BepInEx/config/MELDARIA/{f}/Quiet.json")).ToArray());
    }
}
