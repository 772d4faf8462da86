/*
 * Tests placing copies of whole prefabs or prefab parts from per-layout JSON object definitions.
 * Each test drives the game through Game.Run command scripts, then checks the returned log text
 * and the scene objects. Entry builds one valid object that a test changes field by field, Write
 * wraps a list of objects into a write command for the layout 1002 file, and Copy finds a placed
 * copy by its generated name. Tests that write that file end with cleanup and an empty write of
 * it, so later builds of 1002 place nothing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests;

public class NativeMapObjectTests
{
    /// <summary>
    /// Shelf is the PrefabPath of every unmodified Entry; Stack is the prefab whose nested children
    /// the part tests select by path and index.
    /// </summary>
    private const string Shelf = "Assets/AssetPrefabs/Props/Warehouse/Shelf.prefab", Stack = "Assets/AssetPrefabs/Props/Warehouse/Crate_Stack.prefab";
    /// <summary>
    /// Relative path of the definition file read for layout 1002; tests rewrite it inline with the
    /// write command before building or while a build is live.
    /// </summary>
    private const string File1002 = "BepInEx/config/MELDARIA/NativeMapObjects/1002.json";

    /// <summary>A valid entry of the shelf with the fields given replaced (null removes one).</summary>
    private static Dictionary<string, object?> Entry(string id, params (string Key, object? Value)[] fields)
    {
        // Every field needed to pass validation is preset, so each invalid case below breaks
        // exactly one field. For example, Entry("a", ("Scale", Vec(1, 0, 1))) differs from a valid
        // entry only by its zero Y scale.
        var entry = new Dictionary<string, object?>
        {
            ["Id"] = id, ["PrefabPath"] = Shelf, ["SourceType"] = "Prefab", ["SourceShard"] = "props_warehouse", ["CollisionMode"] = "Source",
            ["Position"] = Vec(0, 0, 0), ["Rotation"] = Vec(0, 0, 0), ["Scale"] = Vec(1, 1, 1),
        };
        // A null value removes the key instead of serializing a JSON null, which is how the
        // missing-PrefabPath case is built; removing a key the entry never had, such as
        // SourceChildIndices, leaves it unchanged.
        foreach (var (key, value) in fields)
            if (value is null) entry.Remove(key); else entry[key] = value;
        return entry;
    }

    private static object Vec(float x, float y, float z) => new { X = x, Y = y, Z = z };

    /// <summary>
    /// The objects go out as {"Objects": [...]} on the same line after the file path.
    /// </summary>
    private static string Write(params Dictionary<string, object?>[] objects)
        => $"write {File1002} {JsonSerializer.Serialize(new { Objects = objects })}";

    /// <summary>
    /// Copies are named by a fixed prefix plus the object Id, so a null result means no copy with
    /// that Id exists in the scene.
    /// </summary>
    private static GameObject? Copy(string id) => GameObject.Find("MELDARIA_NativeMapObject_" + id);

    [Fact]
    public void A17_Layout_1000_places_its_objects_from_the_shard_reports_the_missing_ones_and_cleanup_destroys_them()
    {
        // Layout 1000's own definitions are used; one frame after the build the copies are
        // expected in place.
        var log = Game.Run("master", "cleanup", "build 1000", "frames 1");
        // stack_a is placed at (4, 0, 2) with a 90 degree yaw and is parented under the shared
        // root object that cleanup removes at the end.
        var stack = Copy("stack_a")!;
        Assert.Equal(new Vector3(4, 0, 2), stack.transform.position);
        Assert.Equal(90f, stack.transform.eulerAngles.y, 3);
        Assert.Equal("MELDARIA_NativeMapObjects_Root", stack.transform.parent!.name);
        // The placed copy is expected to carry these exact child and component states: Tarp
        // inactive, Lamp's Light disabled, a kinematic body and an enabled sphere collider.
        Assert.False(stack.transform.Find("Tarp")!.gameObject.activeSelf);
        Assert.False(stack.transform.Find("Lamp")!.GetComponent<Light>()!.enabled);
        Assert.True(stack.GetComponent<Rigidbody>()!.isKinematic);
        Assert.True(stack.GetComponent<SphereCollider>()!.enabled);

        // crate_b keeps its Lid child yet has no collider of any kind, and its local scale is (2,
        // 2, 2).
        var crate = Copy("crate_b")!;
        Assert.NotNull(crate.transform.Find("Lid"));
        Assert.Null(crate.GetComponent<Collider>());
        Assert.Equal(new Vector3(2, 2, 2), crate.transform.localScale);
        Assert.NotNull(Copy("shelf")!.GetComponent<MeshCollider>());
        // spare is never placed, while forklift and barrel are only reported in the log.
        Assert.Null(Copy("spare"));

        // A failure line reads: quoted Id, prefab path, '#', the child path (empty for a whole
        // prefab), a reason code and, for unknown-shard, the shard name.
        Assert.Contains("'forklift': Assets/AssetPrefabs/Props/Warehouse/Forklift.prefab#: prefab-not-found", log);
        Assert.Contains("'barrel': Assets/AssetPrefabs/Props/Docks/Barrel.prefab#: unknown-shard: props_docks", log);

        Game.Run("cleanup");
        Assert.Null(Copy("stack_a"));
        Assert.Null(GameObject.Find("MELDARIA_NativeMapObjects_Root"));
    }

    [Fact]
    public void A17_Live_edit_waits_for_a_loading_shard_reuses_unchanged_copies_moves_adds_and_removes()
    {
        // The shard file is copied under a fresh unique name, so it is not already loaded when the
        // level builds and the lid part has to wait for it.
        var fresh = "props_fresh_" + Guid.NewGuid().ToString("N");
        File.Copy(Path.Combine(Game.Root, "AssetShards/props_warehouse"), Path.Combine(Game.Root, "AssetShards", fresh));
        // The path Crates/Crate/Lid has three segments, so SourceChildIndices has three entries,
        // one per segment.
        var lid = Entry("lid", ("PrefabPath", Stack), ("SourceType", "PrefabPart"), ("SourceChildPath", "Crates/Crate/Lid"), ("SourceChildIndices", new[] { 1, 1, 0 }), ("SourceShard", fresh));
        // After frames 0.4 the lid is still absent; only the following frames 1 places it.
        Game.Run("master", "cleanup", "build 1002", Write(Entry("shelf"), lid), "frames 0.4");
        Assert.Null(Copy("lid"));
        Game.Run("frames 1");
        var first = Copy("lid")!;

        // Only shelf's Position changes. The lid copy must stay the very same object, and shelf
        // moves in place with a single instance left in the scene, so an edit updates existing
        // copies rather than rebuilding them.
        Game.Run(Write(Entry("shelf", ("Position", Vec(3, 0, 1))), lid), "frames 1");
        Assert.Same(first, Copy("lid"));
        Assert.Equal(new Vector3(3, 0, 1), Copy("shelf")!.transform.position);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "MELDARIA_NativeMapObject_shelf");

        // An edit with a duplicate Id is rejected as a whole, and the previous placement,
        // including shelf, stays.
        var invalid = Game.Run(Write(Entry("a"), Entry("a")), "frames 1");
        Assert.Contains("is invalid, nothing placed: Duplicate object Id: a", invalid);
        Assert.NotNull(Copy("shelf"));

        // A valid edit listing only bench removes every copy it no longer names.
        Game.Run(Write(Entry("bench", ("Position", Vec(5, 0, 0)))), "frames 1");
        Assert.Null(Copy("shelf"));
        Assert.Null(Copy("lid"));
        Assert.Equal(new Vector3(5, 0, 0), Copy("bench")!.transform.position);
        Game.Run("cleanup", $"write {File1002}", "frames 0.1");
    }

    [Fact]
    public void An_invalid_definition_places_nothing_and_logs_its_first_problem()
    {
        // Each case expects the first problem found. The last case shows checks run object by
        // object: the first a's bad CollisionMode is reported before the second a makes the Id a
        // duplicate.
        var cases = new (Dictionary<string, object?>[] Objects, string Problem)[]
        {
            (new[] { Entry("a"), Entry("a") }, "Duplicate object Id: a"),
            (new[] { Entry("a", ("PrefabPath", null)) }, "a: PrefabPath is required"),
            (new[] { Entry("a", ("SourceType", "Model")) }, "a: SourceType must be Prefab or PrefabPart"),
            (new[] { Entry("a", ("SourceType", "PrefabPart")) }, "a: PrefabPart requires a relative SourceChildPath"),
            (new[] { Entry("a", ("SourceType", "PrefabPart"), ("SourceChildPath", "Crates/Crate"), ("SourceChildIndices", new[] { 1 })) }, "a: SourceChildIndices must match path depth"),
            (new[] { Entry("a", ("CollisionMode", "Box")) }, "a: CollisionMode must be Source or Mesh"),
            (new[] { Entry("a", ("Scale", Vec(1, 0, 1))) }, "a: transform must be finite and Scale must be nonzero"),
            (new[] { Entry("a", ("SourceShard", "AssetShards/props_warehouse")) }, "a: SourceShard must be a shard name, not a file path"),
            (new[] { Entry("a", ("CollisionMode", "Box")), Entry("a") }, "a: CollisionMode must be Source or Mesh"),
        };
        foreach (var (objects, problem) in cases)
        {
            // The file is written, then a short frame passes before build 1002, so the build reads
            // the broken definition.
            var log = Game.Run("master", "cleanup", Write(objects), "frames 0.1", "build 1002", "frames 1");
            Assert.Contains("is invalid, nothing placed: " + problem, log);
            Assert.Null(Copy("a"));
        }
        Game.Run("cleanup", $"write {File1002}", "frames 0.1");
    }

    [Fact]
    public void Parts_are_selected_by_unique_name_or_by_index_and_name_and_warnings_stop_after_eight()
    {
        // Passing null indices removes SourceChildIndices, so such a part is selected by child
        // names alone.
        Dictionary<string, object?> Part(string id, string path, int[]? indices)
            => Entry(id, ("PrefabPath", Stack), ("SourceType", "PrefabPart"), ("SourceChildPath", path), ("SourceChildIndices", indices));
        // Tarp is a unique name and gets placed. Crates/Crate without indices is ambiguous,
        // indices [1, 0] reach a child not named Box, [1, 5] points past the existing children,
        // and Wheels is not found.
        var objects = new List<Dictionary<string, object?>>
        {
            Part("ok", "Tarp", null),
            Part("ambiguous", "Crates/Crate", null),
            Part("renamed", "Crates/Box", new[] { 1, 0 }),
            Part("out", "Crates/Crate", new[] { 1, 5 }),
            Part("absent", "Wheels", null),
        };
        // Six more objects point at missing prefabs, giving ten failing objects in all, more than
        // the eight warnings logged.
        for (var i = 0; i < 6; i++) objects.Add(Entry("missing" + i, ("PrefabPath", $"Assets/Nowhere/{i}.prefab")));
        var log = Game.Run("master", "cleanup", Write(objects.ToArray()), "frames 0.1", "build 1002", "frames 1");
        Assert.NotNull(Copy("ok"));
        Assert.Contains("'ambiguous': " + Stack + "#Crates/Crate: child-name-ambiguous: Crate", log);
        Assert.Contains("'renamed': " + Stack + "#Crates/Box: child-index-name-mismatch: Box", log);
        Assert.Contains("'out': " + Stack + "#Crates/Crate: child-index-missing: Crate", log);
        Assert.Contains("'absent': " + Stack + "#Wheels: child-not-found: Wheels", log);
        // Exactly eight per-object warnings appear, followed by a single line saying the rest are
        // suppressed for this level.
        Assert.Equal(8, Regex.Matches(log, @"\[Warning:\s*AldeTor\] NativeMapObjects '").Count);
        Assert.Single(Regex.Matches(log, "further object warnings suppressed for this level"));
        Game.Run("cleanup", $"write {File1002}", "frames 0.1");
    }
}
