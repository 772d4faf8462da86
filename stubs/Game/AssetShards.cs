// Stand-in for the game's asset shards: named groups of prefabs that load over a few frames. A
// shard is a placeholder bundle (see UnityEngine.AssetBundle) in the game folder's AssetShards
// folder, named after the shard; once loaded, its assets are found by path like every other
// loaded asset (GTFO-API's AssetAPI.GetLoadedAsset).
using System.Collections;
using BepInEx;
using UnityEngine;

namespace AssetShards
{
    public static class AssetShardManager
    {
        public const int LoadFrames = 3;
        private static readonly HashSet<string> s_loaded = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<Action>> s_loading = new(StringComparer.OrdinalIgnoreCase);

        public static string ShardFolder => Path.Combine(Paths.GameRootPath, "AssetShards");

        public static bool HasShard(string shardName) => File.Exists(Path.Combine(ShardFolder, shardName));

        public static bool IsShardLoaded(string shardName) => s_loaded.Contains(shardName);

        /// <summary>
        /// Starts loading a shard; onLoaded runs when it has loaded (at once when it already has).
        /// False for a shard the game does not have, or one that is not a bundle (then it never loads).
        /// </summary>
        public static bool LoadShardAsync(string shardName, Action onLoaded)
        {
            if (!HasShard(shardName)) return false;
            if (s_loaded.Contains(shardName)) { onLoaded(); return true; }
            if (s_loading.TryGetValue(shardName, out var waiting)) { waiting.Add(onLoaded); return true; }
            s_loading[shardName] = new List<Action> { onLoaded };
            StandIn.Frames.Start(Load(shardName));
            return true;
        }

        private static IEnumerator Load(string shardName)
        {
            for (int i = 0; i < LoadFrames; i++) yield return null;
            var bundle = AssetBundle.LoadFromFile(Path.Combine(ShardFolder, shardName));
            s_loading.Remove(shardName, out var callbacks);
            if (bundle == null)
            {
                Console.WriteLine($"[Game] asset shard '{shardName}' is not a bundle");
                yield break;
            }
            foreach (var name in bundle.GetAllAssetNames()) GTFO.API.AssetAPI.RegisterAsset(name, bundle.LoadAsset(name)!);
            s_loaded.Add(shardName);
            Console.WriteLine($"[Game] asset shard '{shardName}' loaded");
            foreach (var callback in callbacks!) callback();
        }
    }
}
