/*
 * Postfix on EnemyCourseNavigation.UpdateTracking that runs only on the master with more than one
 * player in the level. When an enemy's current target is in a different course node, it retargets
 * the enemy to a living player in the enemy's own node. Enemies in the ScriptedPass locomotion
 * state are skipped. s_patch is cleared around SetTarget so any UpdateTracking run reached from
 * inside it returns early, and the finally block restores the flag even if SetTarget throws.
 */
using Enemies;
using HarmonyLib;
using Player;
using SNetwork;

namespace AldeTor
{
    [HarmonyPatch]
    internal static class PrioritizeEnemyTargeting
    {
        private static bool s_patch = true;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyCourseNavigation), nameof(EnemyCourseNavigation.UpdateTracking))]
        private static void UpdateTracking(EnemyCourseNavigation __instance)
        {
            if (!s_patch)
            {
                return;
            }

            var activePlayersInLevel = PlayerManager.PlayerAgentsInLevel.Count;
            if (!SNet.IsMaster || activePlayersInLevel <= 1)
            {
                return;
            }

            var owner = __instance.m_owner;
            if (owner.Locomotion.m_currentState.m_stateEnum == ES_StateEnum.ScriptedPass)
            {
                return; // EOS ScriptedPath
            }

            if (__instance.m_targetRef.m_agent.CourseNode.Pointer == owner.CourseNode.Pointer)
            {
                return;
            }
            
            PlayerAgent nodeMatchedTarget = null;
            // The scan starts at a random index and wraps around, so each player is checked once
            // and a tie between several players in the node is broken at random; with 3 players
            // and a start of 2, the order is 2, 0, 1.
            var rng = UnityEngine.Random.RandomRangeInt(0, activePlayersInLevel);
            for (int i = 0; i < activePlayersInLevel; i++)
            {
                var newTarget = PlayerManager.PlayerAgentsInLevel[rng];
                if (newTarget.Alive && newTarget.CourseNode.Pointer == owner.CourseNode.Pointer)
                {
                    nodeMatchedTarget = newTarget;
                    break;
                }
                
                rng = (rng + 1) % activePlayersInLevel;
            }

            if (nodeMatchedTarget != null)
            {
                try
                {
                    s_patch = false;
                    owner.AI.SetTarget(nodeMatchedTarget);
                }
                finally
                {
                    s_patch = true;
                }
            }
        }
    }
}
