/*
 * Keeps clones of loaded prefabs, or of one child inside a prefab, placed in the scene so that
 * they match the latest definition passed to Apply. Apply and resource-change callbacks raise a
 * revision counter and start at most one Reconcile coroutine. That coroutine waits until the
 * revision stays still for 0.2 s, builds or rebuilds entries whose serialized JSON changed, then
 * retires placements no longer listed, and starts over whenever the revision moved meanwhile.
 * TryCreate configures each clone under an inactive staging object before moving it under the
 * root. Resolved source transforms and source failures are cached by a source key, and warnings
 * are deduplicated per placement key and capped.
 */
using System.Collections;
using System.Diagnostics;
using System.Text.Json;
using BepInEx.Logging;
using GTFO.API;
using GTFO.API.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes;
namespace AldeTor;

internal sealed class TONativeMapObjectSession : IDisposable
{
    /// <summary>
    /// One live clone per placement key, with the JSON of the entry it was built from so unchanged
    /// entries can be skipped.
    /// </summary>
    private sealed class Placement
    {
        internal GameObject? Instance;
        internal string Content = string.Empty;
    }

    private readonly Dictionary<string, Placement> _placements = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Transform> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Last warning text per placement key, used by Report to avoid repeating the same warning.
    /// </summary>
    private readonly Dictionary<string, string> _reported = new(StringComparer.Ordinal);
    /// <summary>
    /// Source key to error for sources that cannot succeed until the cache is cleared by Apply or a
    /// resource change.
    /// </summary>
    private readonly Dictionary<string, string> _failedSources = new(StringComparer.Ordinal);
    private readonly TONativeMapObjectResources _resources;
    private readonly GameObject _root;
    private readonly GameObject _staging;
    private TONativeMapObjectDefinition? _pending;
    /// <summary>
    /// Report logs at most 8 warnings, then one suppression notice; this class never resets the
    /// counter.
    /// </summary>
    private int _warningBudget = 8;
    private bool _warningsSuppressed;
    /// <summary>
    /// Bumped on every change; a pass whose captured value no longer matches abandons its work and
    /// starts over.
    /// </summary>
    private int _revision;
    /// <summary>
    /// True while a Reconcile coroutine is live, so Schedule never starts a second one.
    /// </summary>
    private bool _running;
    private bool _disposed;

    internal TONativeMapObjectSession()
    {
        _root = new GameObject("MELDARIA_NativeMapObjects_Root");
        _staging = new GameObject("MELDARIA_NativeMapObjects_Staging");
        // Staging is inactive, so clones parented under it stay inactive in the hierarchy while
        // they are stripped and configured.
        _staging.SetActive(false);
        _staging.transform.SetParent(_root.transform, false);
        _resources = new TONativeMapObjectResources(ResourcesChanged);
    }

    internal void Apply(TONativeMapObjectDefinition definition)
    {
        // Permit one asset-bundle activation race to recover at the next level transition.
        _failedSources.Clear();
        _resources.RetryFailures();
        // The pending definition is replaced, not merged; the next pass diffs it against the
        // existing placements.
        _pending = definition;
        Schedule();
    }

    private void ResourcesChanged()
    {
        if (_disposed)
            return;
        _sources.Clear();
        _failedSources.Clear();
        Schedule();
    }

    private void Schedule()
    {
        if (_disposed)
            return;
        // The revision is raised even when a pass is already running, so that pass notices the
        // change and restarts its wait.
        _revision++;
        if (_running)
            return;
        _running = true;
        CoroutineDispatcher.StartCoroutine(Reconcile());
    }

    private IEnumerator Reconcile()
    {
        try
        {
            while (!_disposed)
            {
                var revision = _revision;
                yield return new WaitForSecondsRealtime(0.2f);
                if (_disposed)
                    yield break;
                // If anything was scheduled during the 0.2 s real-time wait, the wait starts
                // again, so a burst of changes leads to one pass.
                if (revision != _revision)
                    continue;

                var definition = _pending;
                // A null or disabled definition yields no entries, so desired stays empty and
                // every existing placement is retired below.
                var entries = definition is { Enabled: true } ? definition.Objects : null;
                var desired = new HashSet<string>(StringComparer.Ordinal);
                var budget = Stopwatch.GetTimestamp();
                var work = 0;
                for (var index = 0; entries != null && index < entries.Count && !_disposed && revision == _revision; index++)
                {
                    var entry = entries[index];
                    if (!entry.Enabled)
                        continue;

                    // Entries without an Id are keyed by position, e.g. index 3 becomes "#3", so
                    // reordering such entries changes their keys.
                    var key = string.IsNullOrWhiteSpace(entry.Id) ? "#" + index : entry.Id!;
                    _ = desired.Add(key);
                    var content = JsonSerializer.Serialize(entry);
                    // Skipped only when the serialized entry is unchanged and the clone still
                    // exists; a clone destroyed elsewhere compares equal to null and is rebuilt.
                    if (_placements.TryGetValue(key, out var existing) &&
                        existing.Content == content &&
                        existing.Instance != null)
                        continue;

                    if (TryCreate(key, entry, out var instance))
                    {
                        // The old clone is retired only after a replacement succeeds, so a failed
                        // rebuild leaves the previous object in place, and its differing content
                        // makes a later pass try again.
                        if (existing != null)
                            Retire(existing.Instance);
                        _placements[key] = new Placement { Content = content, Instance = instance };
                        _ = _reported.Remove(key);
                    }
                    // Yields a frame after every two entries, failed ones included, or once 2 ms
                    // have passed since the last yield; ticks times 1000 over Stopwatch.Frequency
                    // gives milliseconds.
                    if (++work >= 2 || (Stopwatch.GetTimestamp() - budget) * 1000d / Stopwatch.Frequency >= 2d)
                    {
                        yield return null;
                        budget = Stopwatch.GetTimestamp();
                        work = 0;
                    }
                }
                if (_disposed)
                    yield break;
                if (revision != _revision)
                    continue;
                // Stale keys are collected first because the dictionary cannot be modified while
                // its keys are enumerated.
                var stale = new List<string>();
                foreach (var key in _placements.Keys)
                    if (!desired.Contains(key))
                        stale.Add(key);
                foreach (var key in stale)
                {
                    Retire(_placements[key].Instance);
                    _ = _placements.Remove(key);
                    _ = _reported.Remove(key);
                    if (++work >= 2)
                    {
                        yield return null;
                        work = 0;
                        // Breaking leaves the remaining stale keys to the restarted pass, which
                        // recomputes them from the new definition.
                        if (_disposed || revision != _revision)
                            break;
                    }
                }
                if (_disposed)
                    yield break;
                // Finishing requires a full pass with no revision change; otherwise the outer loop
                // waits and runs again.
                if (revision == _revision)
                    break;
            }
        }
        finally
        {
            // Reset even on early exit or disposal so a later Schedule can start a new coroutine.
            _running = false;
        }
    }

    /// <summary>
    /// Returns false, with any warning already reported, when the resource is not ready, the source
    /// cannot be resolved, or building throws; any half-built clone is retired in finally.
    /// </summary>
    private bool TryCreate(string key, TONativeMapObjectEntry entry, out GameObject? instance)
    {
        instance = null;
        GameObject? staged = null;
        try
        {
            if (!_resources.Ensure(entry.SourceShard, out var resourceError))
            {
                // A still-loading resource is not reported; the entry stays desired and is tried
                // again on a later pass.
                if (resourceError != "resource-loading")
                    Report(key, entry, resourceError);
                return false;
            }

            // Only the fields that choose the source form this key, so entries differing in
            // transform or physics share one resolved source and one cached failure.
            var sourceKey = JsonSerializer.Serialize(new
            {
                entry.PrefabPath,
                entry.SourceChildPath,
                entry.SourceChildIndices,
                entry.SourceType
            });
            if (_failedSources.TryGetValue(sourceKey, out var failedError))
            {
                Report(key, entry, failedError);
                return false;
            }
            // A cached transform whose prefab was destroyed compares equal to null and is resolved
            // again.
            if (!_sources.TryGetValue(sourceKey, out var source) || source == null)
            {
                var prefab = AssetAPI.GetLoadedAsset<GameObject>(entry.PrefabPath!);
                if (prefab == null)
                {
                    _failedSources[sourceKey] = "prefab-not-found";
                    Report(key, entry, "prefab-not-found");
                    return false;
                }
                source = prefab.transform;
                if (IsPart(entry))
                {
                    try
                    {
                        source = Select(source, entry.SourceChildPath!, entry.SourceChildIndices);
                    }
                    catch (InvalidOperationException exception)
                    {
                        // These errors are source-wide. Repeating this selection for every
                        // transform in the bounded block cannot succeed in this branch.
                        _failedSources[sourceKey] = exception.Message;
                        throw;
                    }
                }
                _sources[sourceKey] = source;
            }

            // Instantiating under the inactive staging object keeps the clone inactive, so its
            // components do not wake up before they are stripped or disabled.
            staged = UnityEngine.Object.Instantiate(source.gameObject, _staging.transform, false);
            // Marked inactive itself so that reparenting under the active root below does not
            // activate it early.
            staged.SetActive(false);
            staged.name = "MELDARIA_NativeMapObject_" + key;
            if (IsPart(entry))
            {
                StripStatic(staged, entry.CollisionEnabled);
            }
            else
            {
                ApplyParts(staged, entry.Parts);
                // Any BehaviourMode other than KeepAll, compared case-insensitively, disables
                // every Behaviour in the clone, including inactive children.
                foreach (var behaviour in staged.GetComponentsInChildren<Behaviour>(true))
                    if (!string.Equals(entry.BehaviourMode, "KeepAll", StringComparison.OrdinalIgnoreCase))
                        behaviour.enabled = false;
            }
            ConfigurePhysics(staged, entry);
            // With worldPositionStays false the clone takes no transform from the staging parent;
            // position and rotation are then set in world space and scale relative to the root.
            staged.transform.SetParent(_root.transform, false);
            staged.transform.position = Vector(entry.Position);
            staged.transform.rotation = Quaternion.Euler(Vector(entry.Rotation));
            staged.transform.localScale = Vector(entry.Scale);
            // Activated only after all stripping, physics and transform changes, so the object
            // first appears fully configured.
            staged.SetActive(true);
            instance = staged;
            // Clearing staged hands ownership to the caller; otherwise finally would retire the
            // finished clone.
            staged = null;
            return true;
        }
        catch (Exception exception)
        {
            Report(key, entry, exception.Message);
            return false;
        }
        finally
        {
            if (staged != null)
                Retire(staged);
        }
    }

    private void Report(string key, TONativeMapObjectEntry entry, string reason)
    {
        var prefix = entry.PrefabPath + "#" + entry.SourceChildPath + ": ";
        var text = prefix + reason;
        // A key reporting the same text again is silent; a different reason logs a new warning,
        // and a successful build clears the entry.
        if (_reported.TryGetValue(key, out var previous) && previous == text)
            return;
        _reported[key] = text;
        // Post-decrement: with the budget at 8, warnings 1 to 8 are logged and the ninth prints
        // the single suppression notice.
        if (_warningBudget-- <= 0)
        {
            if (!_warningsSuppressed)
            {
                _warningsSuppressed = true;
                MELDARIARuntime.Log?.LogWarning("NativeMapObjects: further object warnings suppressed for this level.");
            }
            return;
        }
        MELDARIARuntime.Log?.LogWarning("NativeMapObjects '" + key + "': " + text);
    }

    private static bool IsPart(TONativeMapObjectEntry entry) =>
        string.Equals(entry.SourceType, "PrefabPart", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks path segments from root; with indices, each segment is the child at that index and its
    /// name must match, and without them it must be the only child of that name. E.g. path "A/B"
    /// with indices [2, 0] takes child 2, which must be named A, then its child 0, which must be
    /// named B.
    /// </summary>
    internal static Transform Select(Transform root, string path, List<int>? indices)
    {
        var parts = path.Split('/');
        if (indices != null && indices.Count != parts.Length)
            throw new InvalidOperationException("child-index-count-mismatch");
        for (var partIndex = 0; partIndex < parts.Length; partIndex++)
        {
            Transform? next = null;
            if (indices != null)
            {
                var child = indices[partIndex];
                if (child < 0 || child >= root.childCount)
                    throw new InvalidOperationException("child-index-missing: " + parts[partIndex]);
                next = root.GetChild(child);
                if (next.name != parts[partIndex])
                    throw new InvalidOperationException("child-index-name-mismatch: " + parts[partIndex]);
            }
            else
            {
                for (var child = 0; child < root.childCount; child++)
                {
                    var candidate = root.GetChild(child);
                    if (candidate.name != parts[partIndex])
                        continue;
                    if (next != null)
                        throw new InvalidOperationException("child-name-ambiguous: " + parts[partIndex]);
                    next = candidate;
                }
            }
            root = next ?? throw new InvalidOperationException("child-not-found: " + parts[partIndex]);
        }
        return root;
    }

    /// <summary>
    /// Keeps transforms, mesh filters, mesh renderers, LOD groups and, when collision is on,
    /// colliders; every other component is disabled if it is a Behaviour, made kinematic if a
    /// Rigidbody, then destroyed.
    /// </summary>
    private static void StripStatic(GameObject instance, bool collision)
    {
        // A decoded skinned mesh cannot validly remain while its renderer and
        // bone hierarchy are stripped. Reject this source explicitly rather than
        // leaving renderer/material logic half intact.
        if (instance.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
            throw new InvalidOperationException("skinned-mesh-not-supported-by-static-mode");
        foreach (var component in instance.GetComponentsInChildren<Component>(true))
        {
            if (component == null ||
                component.TryCast<Transform>() != null ||
                component.TryCast<MeshFilter>() != null ||
                component.TryCast<MeshRenderer>() != null ||
                component.TryCast<LODGroup>() != null)
                continue;
            if (collision && component.TryCast<Collider>() != null)
                continue;
            // Destroy is deferred to the end of the frame, so components are made inert first and
            // cannot act while they linger.
            if (component.TryCast<Behaviour>() is Behaviour behaviour)
                behaviour.enabled = false;
            if (component.TryCast<Rigidbody>() is Rigidbody body)
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
            UnityEngine.Object.Destroy(component);
        }
    }

    private static void ConfigurePhysics(GameObject instance, TONativeMapObjectEntry entry)
    {
        // With collision off, every collider, including those kept from a whole prefab, is
        // disabled.
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
            if (!entry.CollisionEnabled)
                collider.enabled = false;
        // Mesh mode adds a MeshCollider on each mesh object that has no collider, reusing its
        // shared mesh; Source mode keeps only the colliders the source already had.
        if (entry.CollisionEnabled && string.Equals(entry.CollisionMode, "Mesh", StringComparison.OrdinalIgnoreCase))
            foreach (var filter in instance.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null && filter.GetComponent<Collider>() == null)
                    filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
        if (entry.MakeRigidbodiesKinematic)
            foreach (var body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
    }

    private static void ApplyParts(GameObject instance, List<TONativeMapObjectPart>? parts)
    {
        if (parts == null)
            return;
        foreach (var part in parts)
        {
            if (part == null || string.IsNullOrWhiteSpace(part.Path))
                continue;
            var target = instance.transform.Find(part.Path);
            if (target != null)
                target.gameObject.SetActive(part.Active);
            // Missing path is deliberately ignored.
        }
    }

    private static Vector3 Vector(TONativeMapObjectVector3 value) =>
        new(value.X, value.Y, value.Z);

    /// <summary>
    /// Deactivated first because Destroy takes effect only at the end of the frame.
    /// </summary>
    private static void Retire(GameObject? instance)
    {
        if (instance == null)
            return;
        instance.SetActive(false);
        UnityEngine.Object.Destroy(instance);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Destroying the root also destroys the staging object and every placed clone beneath it;
        // a running coroutine sees _disposed and stops at its next check.
        Retire(_root);
        _placements.Clear();
        _sources.Clear();
        _reported.Clear();
        _failedSources.Clear();
        _resources.Dispose();
    }
}
