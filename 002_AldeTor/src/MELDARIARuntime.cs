/*
 * Decides whether the current expedition's level layout matches a rule in any enabled JSON config
 * document, and caches that decision for the native ESC loadout and lobby bar checks.
 * OnExpeditionStarted loads the config, runs EvaluateCurrentLevelPolicy and stores the outcome
 * under a lock; TryGetCurrentLevelPolicy serves that cache and reports false until the first
 * store. A rule matches by its numeric layout ID list or by string tokens. Tokens are tried as
 * plain numbers, then as MTFO PartialData persistent IDs (through a resolver or by reflection over
 * loaded assemblies), then as LevelLayoutDataBlock names. Lookup failures are logged through a
 * once-per-second throttle.
 */
using Agents;
using BepInEx.Logging;
using GTFO.API;
using LevelGeneration;
using SNetwork;
using System;
using System.Reflection;
using UnityEngine;

namespace AldeTor
{
    internal static class MELDARIARuntime
    {
        /// <summary>
        /// Every use goes through ?., so a null logger silences output instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Time of the last warning LogThrottled actually wrote; one value shared by all messages
        /// regardless of their text.
        /// </summary>
        private static float _lastBlockedLogTime;
        /// <summary>
        /// Guards the cached fields below so a reader always sees values that came from the same
        /// evaluation.
        /// </summary>
        private static readonly object _policySync = new();
        private static bool _policyCached;
        private static bool _cachedAllowed;
        private static MELDARIAConfigDocument _cachedConfig;
        private static MELDARIALevelRule _cachedRule;
        private static uint _cachedLayoutId;
        private static string _cachedLayoutName = string.Empty;
        private static string _cachedMatchedBy = string.Empty;

        /// <summary>
        /// Loading comes first because the evaluation reads MELDARIAJsonConfig.Configs; the outcome
        /// is cached even when no rule matched, so later queries return false without evaluating
        /// again.
        /// </summary>
        internal static void OnExpeditionStarted()
        {
            MELDARIAJsonConfig.LoadOrCreate(Log, true);
            var allowed = EvaluateCurrentLevelPolicy(out var config, out var layoutId, out var layoutName, out var matchedBy, out var rule);
            CacheCurrentLevelPolicy(allowed, config, layoutId, layoutName, matchedBy, rule);
        }

        /// <summary>
        /// Nothing in this class sets _policyCached back to false, so once stored, every query
        /// returns the latest cached result until the next OnExpeditionStarted overwrites it.
        /// </summary>
        private static void CacheCurrentLevelPolicy(bool allowed, MELDARIAConfigDocument config, uint levelLayoutId, string levelLayoutName, string matchedBy, MELDARIALevelRule rule)
        {
            lock (_policySync)
            {
                _policyCached = true;
                _cachedAllowed = allowed;
                _cachedConfig = config;
                _cachedRule = rule;
                _cachedLayoutId = levelLayoutId;
                _cachedLayoutName = levelLayoutName;
                _cachedMatchedBy = matchedBy;
            }
        }

        /// <summary>
        /// Searches every loaded assembly in GetAssemblies order and returns the first type with
        /// that full name, or null; throwOnError false keeps an absent type from raising.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the allowed flag matters here; the matched config, rule and layout details are
        /// discarded.
        /// </summary>
        internal static bool ShouldAllowNativeEscLoadout()
        {
            return TryGetCurrentLevelPolicy(out _, out _, out _, out _, out _);
        }

        /// <summary>
        /// Editing needs both an allowed level and a bar whose player is local. A null bar or
        /// player yields false through the ?. chain, and any exception while reading them is logged
        /// throttled and also yields false.
        /// </summary>
        internal static bool CanEditLobbyBar(CellMenu.CM_PlayerLobbyBar bar)
        {
            if (!TryGetCurrentLevelPolicy(out _, out _, out _, out _, out _))
            {
                return false;
            }

            try
            {
                var player = bar?.m_player;
                return player != null && player.IsLocal;
            }
            catch (Exception e)
            {
                LogThrottled("Could not evaluate native ESC loadout permission: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// On a cache miss the config, rule and matchedBy come back empty and the result is false.
        /// The live layout ID and its name are still filled in, so callers can report which level
        /// was checked.
        /// </summary>
        internal static bool TryGetCurrentLevelPolicy(out MELDARIAConfigDocument matchedConfig, out uint layoutId, out string layoutName, out string matchedBy, out MELDARIALevelRule matchedRule)
        {
            lock (_policySync)
            {
                if (_policyCached)
                {
                    matchedConfig = _cachedConfig;
                    matchedRule = _cachedRule;
                    layoutId = _cachedLayoutId;
                    layoutName = _cachedLayoutName;
                    matchedBy = _cachedMatchedBy;
                    return _cachedAllowed;
                }
            }

            matchedConfig = null;
            matchedRule = null;
            layoutId = GetCurrentLevelLayoutId();
            // Skips the name lookup for ID 0, the value GetCurrentLevelLayoutId returns when no
            // expedition could be read.
            layoutName = layoutId == 0 ? string.Empty : TryGetLevelLayoutName(layoutId);
            matchedBy = string.Empty;
            return false;
        }

        /// <summary>
        /// First match wins: documents in Configs order, disabled ones skipped, rules in order, and
        /// within a rule the numeric ID list before its string tokens. Example: on layout 42, a
        /// rule with LevelLayoutIDStrings [" 42 "] matches through the trimmed numeric token,
        /// giving matchedBy "MainLevelLayoutIDs:42". With layout 0 neither path can match, so the
        /// result is false.
        /// </summary>
        private static bool EvaluateCurrentLevelPolicy(out MELDARIAConfigDocument matchedConfig, out uint layoutId, out string layoutName, out string matchedBy, out MELDARIALevelRule matchedRule)
        {
            matchedConfig = null;
            matchedRule = null;
            layoutId = GetCurrentLevelLayoutId();
            layoutName = TryGetLevelLayoutName(layoutId);
            matchedBy = string.Empty;

            foreach (var document in MELDARIAJsonConfig.Configs)
            {
                if (!document.Enabled)
                {
                    continue;
                }

                foreach (var rule in document.Levels)
                {
                    // The layoutId != 0 test keeps a 0 entry in LevelLayoutIDs from matching when
                    // no expedition is active.
                    if (layoutId != 0 && rule.LevelLayoutIDs.Contains(layoutId))
                    {
                        matchedConfig = document;
                        matchedRule = rule;
                        matchedBy = $"MainLevelLayoutIDs:{layoutId}";
                        return true;
                    }

                    foreach (var token in rule.LevelLayoutIDStrings)
                    {
                        if (MatchesCurrentLevelLayoutString(token, layoutId, out var reason))
                        {
                            matchedConfig = document;
                            matchedRule = rule;
                            matchedBy = reason;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        internal static uint GetCurrentLevelLayoutId()
        {
            try
            {
                // Any exception while reading the active expedition becomes 0, which the rest of
                // this class treats as no level.
                return RundownManager.ActiveExpedition.LevelLayoutData;
            }
            catch
            {
                return 0;
            }
        }

        private static bool MatchesCurrentLevelLayoutString(string token, uint currentLayoutId, out string reason)
        {
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(token) || currentLayoutId == 0)
            {
                return false;
            }

            var trimmed = token.Trim();
            // A token that parses as a number is decided here alone; if it differs from the
            // current ID, the name-based lookups below are not tried.
            if (uint.TryParse(trimmed, out var numericLayoutId))
            {
                if (numericLayoutId == currentLayoutId)
                {
                    reason = "MainLevelLayoutIDs:" + numericLayoutId;
                    return true;
                }

                return false;
            }

            // PartialData persistent IDs are tried before data block names, and the reason text
            // records which path resolved the token.
            if (TryResolvePartialDataPersistentId(trimmed, out var partialDataLayoutId) && partialDataLayoutId == currentLayoutId)
            {
                reason = $"MainLevelLayoutIDs persistentID:{trimmed}->{partialDataLayoutId}";
                return true;
            }

            if (TryResolveLevelLayoutStringToId(trimmed, out var blockLayoutId) && blockLayoutId == currentLayoutId)
            {
                reason = $"MainLevelLayoutIDs blockID:{trimmed}->{blockLayoutId}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zero is never accepted as a resolved ID. The MTFO resolver is asked first, and the
        /// reflection lookup runs only when that resolver fails.
        /// </summary>
        private static bool TryResolvePartialDataPersistentId(string persistentId, out uint id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(persistentId))
            {
                return false;
            }

            var trimmed = persistentId.Trim();
            if (uint.TryParse(trimmed, out var numericId))
            {
                id = numericId;
                return numericId != 0;
            }

            if (MTFOPartialDataIdResolver.TryResolve(trimmed, out id))
            {
                return id != 0;
            }

            return TryResolvePartialDataPersistentIdViaManager(trimmed, out id)
                && id != 0;
        }

        private static bool TryResolvePartialDataPersistentIdViaManager(string persistentId, out uint id)
        {
            id = 0;
            try
            {
                // Candidate manager type names, tried in order; a name whose type is not loaded is
                // skipped.
                string[] managerNames =
                {
                    "MTFO.Ext.PartialData.PersistentIDManager",
                    "MTFO.Extension.PartialBlocks.PersistentIDManager",
                    "MTFO.Ext.PartialBlocks.PersistentIDManager"
                };
                foreach (var managerName in managerNames)
                {
                    var managerType = FindLoadedType(managerName);
                    if (managerType == null)
                    {
                        continue;
                    }

                    // Six method names are tried per type, stopping at the first that yields a
                    // nonzero ID; if none does, the loop moves on to the next type name.
                    if (TryInvokePersistentIdMethod(managerType, "TryGetId", persistentId, out id)
                        || TryInvokePersistentIdMethod(managerType, "TryGetID", persistentId, out id)
                        || TryInvokePersistentIdMethod(managerType, "TryGetPersistentID", persistentId, out id)
                        || TryInvokePersistentIdMethod(managerType, "TryGetPersistentId", persistentId, out id)
                        || TryInvokePersistentIdMethod(managerType, "GetId", persistentId, out id)
                        || TryInvokePersistentIdMethod(managerType, "GetID", persistentId, out id))
                    {
                        return id != 0;
                    }
                }
            }
            catch (Exception e)
            {
                LogThrottled("Could not resolve MTFO PartialData persistentID '" + persistentId + "': " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// First looks for a (string, out uint) overload. Invoke writes the out value back into the
        /// parameters array, so parameters[1] is read after the call and counts only when the
        /// method returned true. Failing that, a single-string overload's return value is
        /// converted. Any reflection or invocation exception is swallowed and yields false.
        /// </summary>
        private static bool TryInvokePersistentIdMethod(Type managerType, string methodName, string persistentId, out uint id)
        {
            id = 0;
            try
            {
                var tryGetWithOutputMethod = managerType.GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string), typeof(uint).MakeByRefType() },
                    null);
                if (tryGetWithOutputMethod != null)
                {
                    // (uint)0 boxes the initial out value with the exact type the signature
                    // expects.
                    var parameters = new object[] { persistentId, (uint)0 };
                    var result = tryGetWithOutputMethod.Invoke(null, parameters);
                    if (result is bool success && success && TryConvertToUInt(parameters[1], out id))
                    {
                        return id != 0;
                    }
                }

                var directMethod = managerType.GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);
                if (directMethod != null && TryConvertToUInt(directMethod.Invoke(null, new object[] { persistentId }), out id))
                {
                    return id != 0;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Accepts a uint, a non-negative int, a long or ulong within uint range, or a decimal
        /// string; anything else, including null, is rejected. Example: long 4294967296 exceeds
        /// uint.MaxValue and returns false, while int 7 gives 7.
        /// </summary>
        private static bool TryConvertToUInt(object value, out uint id)
        {
            id = 0;
            switch (value)
            {
                case uint numericId:
                    id = numericId;
                    return true;
                case int signedId when signedId >= 0:
                    id = unchecked((uint)signedId);
                    return true;
                case long longId when longId >= 0 && longId <= uint.MaxValue:
                    id = unchecked((uint)longId);
                    return true;
                case ulong ulongId when ulongId <= uint.MaxValue:
                    id = unchecked((uint)ulongId);
                    return true;
                case string text when uint.TryParse(text, out var parsedFromText):
                    id = parsedFromText;
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryResolveLevelLayoutStringToId(string levelLayoutString, out uint id)
        {
            id = 0;
            try
            {
                if (uint.TryParse(levelLayoutString, out var numericId))
                {
                    id = numericId;
                    return numericId != 0;
                }

                // HasBlock is checked before GetBlockID so an unknown name returns false without
                // calling the lookup; a resolved ID of 0 also counts as unresolved.
                if (GameData.LevelLayoutDataBlock.HasBlock(levelLayoutString))
                {
                    id = GameData.LevelLayoutDataBlock.GetBlockID(levelLayoutString);
                    return id != 0;
                }
            }
            catch (Exception e)
            {
                LogThrottled("Could not resolve LevelLayout string '" + levelLayoutString + "' via LevelLayoutDataBlock: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Tries GetBlockName, then the block's name field, each in its own try so a failure in the
        /// first still lets the second run; returns an empty string when neither yields text.
        /// </summary>
        private static string TryGetLevelLayoutName(uint layoutId)
        {
            if (layoutId == 0)
            {
                return string.Empty;
            }

            try
            {
                var blockName = GameData.LevelLayoutDataBlock.GetBlockName(layoutId);
                if (!string.IsNullOrWhiteSpace(blockName))
                {
                    return blockName;
                }
            }
            catch
            {
            }

            try
            {
                var block = GameData.LevelLayoutDataBlock.GetBlock(layoutId);
                if (block != null && !string.IsNullOrWhiteSpace(block.name))
                {
                    return block.name;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes at most one warning per second across all callers. Messages inside the window are
        /// dropped, not queued, and only a written message moves the window.
        /// </summary>
        internal static void LogThrottled(string message)
        {
            if (Time.realtimeSinceStartup - _lastBlockedLogTime < 1.0f)
            {
                return;
            }
            _lastBlockedLogTime = Time.realtimeSinceStartup;
            Log?.LogWarning(message);
        }
    }
}
