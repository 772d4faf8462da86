/*
 * Pools inactive GameObject copies of templates under case-insensitive string keys. Rent reuses a
 * pooled instance or instantiates the template, then activates it, remembers its key by instance
 * ID and registers it with MELDARIALevelObjectTracker. Return reverses this by deactivating and
 * unparenting the object and pushing it onto its key's stack. Clear destroys every pooled object
 * and forgets all borrowed keys, so an object rented before a Clear is destroyed rather than
 * pooled when it is returned later.
 */
using System;
using UnityEngine;

namespace AldeTor
{
    internal sealed class MELDARIAVisualObjectPool
    {
        private readonly Dictionary<string, Stack<GameObject>> _pool = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> _borrowedKeys = new();

        public static MELDARIAVisualObjectPool Current { get; } = new();

        private MELDARIAVisualObjectPool()
        {
        }

        internal GameObject Rent(string key, GameObject template, string owner)
        {
            GameObject instance = null;
            if (_pool.TryGetValue(key, out Stack<GameObject> stack))
            {
                // Pops past entries that Unity reports as null because they were destroyed while
                // pooled; if all of them were destroyed, a fresh instance is made.
                while (stack.Count > 0 && instance == null)
                {
                    instance = stack.Pop();
                }
            }

            if (instance == null)
            {
                instance = UnityEngine.Object.Instantiate(template);
                instance.name = key;
            }

            instance.SetActive(true);
            // Keyed by instance ID so Return can find the object's stack; renting an ID again
            // overwrites its entry.
            _borrowedKeys[instance.GetInstanceID()] = key;
            MELDARIALevelObjectTracker.Current.Track(instance, owner);
            return instance;
        }

        internal void Return(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            int id = go.GetInstanceID();
            if (!_borrowedKeys.TryGetValue(id, out string key))
            {
                // Objects this pool has no key for, including those rented before the last Clear,
                // are destroyed instead of pooled.
                UnityEngine.Object.Destroy(go);
                return;
            }

            _borrowedKeys.Remove(id);
            MELDARIALevelObjectTracker.Current.Forget(go);
            go.SetActive(false);
            // Detaching keeps the pooled object from being destroyed along with its former parent.
            go.transform.SetParent(null, false);
            if (!_pool.TryGetValue(key, out Stack<GameObject> stack))
            {
                stack = new Stack<GameObject>();
                _pool[key] = stack;
            }

            stack.Push(go);
        }

        internal void Clear()
        {
            var destroyed = 0;
            foreach (Stack<GameObject> stack in _pool.Values)
            {
                while (stack.Count > 0)
                {
                    GameObject go = stack.Pop();
                    if (go != null)
                    {
                        destroyed++;
                        UnityEngine.Object.Destroy(go);
                    }
                }
            }

            _pool.Clear();
            _borrowedKeys.Clear();
            // The count covers only objects still alive; entries that were already destroyed are
            // dropped without being counted.
            if (destroyed > 0)
            {
                MELDARIARuntime.Log?.LogMessage($"MELDARIA visual pool cleanup: DestroyedPooled={destroyed}.");
            }
        }
    }
}
