// Stand-in for the game's enemies: an EnemyAgent in a course node with an AI target. Each frame an
// awake enemy (a striker) targets the nearest living player when it has none or its target is
// down, and its course navigation updates its tracking of that target. A scout stays in its
// scream state: it screams at its target once one comes within reach (the game's own update
// reads that target without checking it).
using System.Runtime.CompilerServices;
using Agents;
using Player;
using UnityEngine;

namespace Enemies
{
    public enum ES_StateEnum { Hibernate, PathMove, ScoutScream, ScriptedPass }

    /// <summary>A reference to the agent an enemy targets.</summary>
    public class AgentTarget : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Agent m_agent = null!;
    }

    public class ES_Base : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public EnemyAgent m_enemyAgent = null!;
        public EnemyAI m_ai = null!;
        public ES_StateEnum m_stateEnum;

        public virtual void CommonUpdate()
        {
        }
    }

    public class ES_ScoutScream : ES_Base
    {
        public const float ScreamRange = 5f;
        private float m_screamTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CommonUpdate()
        {
            var target = m_ai.Target.m_agent;
            if (Vector3.Distance(target.Position, m_enemyAgent.Position) > ScreamRange) return;
            m_screamTime += Time.deltaTime;
            if (m_screamTime < 1f) return;
            m_screamTime = 0f;
            Console.WriteLine($"[Game] scout {m_enemyAgent.name} screams at {(target is PlayerAgent p ? p.PlayerName : target.name)}");
        }
    }

    public class EnemyLocomotion : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ES_Base m_currentState = null!;
    }

    public class EnemyAI : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public EnemyAgent m_enemyAgent = null!;
        public AgentTarget? Target { get; private set; }

        public void SetTarget(Agent target)
        {
            Target = new AgentTarget { m_agent = target };
            Console.WriteLine($"[Game] enemy {m_enemyAgent.name} targets {(target is PlayerAgent p ? p.PlayerName : target.name)}");
            if (m_enemyAgent.Locomotion.m_currentState.m_stateEnum != ES_StateEnum.ScoutScream) m_enemyAgent.Navigation.UpdateTracking();
        }
    }

    public class EnemyCourseNavigation : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public EnemyAgent m_owner = null!;
        public AgentTarget m_targetRef = null!;

        /// <summary>Follows the AI's target and the course node the enemy stands in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTracking()
        {
            m_targetRef = m_owner.AI.Target!;
            m_owner.CourseNode = LevelGeneration.Builder.CurrentFloor.NodeAt(m_owner.Position)!;
        }
    }

    public class EnemyAgent : Agent
    {
        public EnemyLocomotion Locomotion { get; } = new();
        public EnemyAI AI { get; } = new();
        public EnemyCourseNavigation Navigation { get; } = new();

        /// <summary>Host: an awake striker, or a scout in its scream state, at a position (it goes with the level).</summary>
        public static EnemyAgent Spawn(string type, Vector3 position)
        {
            var scout = type.Equals("scout", StringComparison.OrdinalIgnoreCase);
            var go = new GameObject($"{(scout ? "Scout" : "Striker")}_{SerialGenerator.GetUniqueSerialNo()}");
            if (LevelGeneration.Builder.CurrentFloor.gameObject) go.transform.SetParent(LevelGeneration.Builder.CurrentFloor.gameObject.transform);
            var enemy = go.AddComponent<EnemyAgent>();
            enemy.Position = position;
            enemy.CourseNode = LevelGeneration.Builder.CurrentFloor.NodeAt(position)!;
            enemy.AI.m_enemyAgent = enemy;
            enemy.Navigation.m_owner = enemy;
            ES_Base state = scout ? new ES_ScoutScream() : new ES_Base();
            state.m_enemyAgent = enemy;
            state.m_ai = enemy.AI;
            state.m_stateEnum = scout ? ES_StateEnum.ScoutScream : ES_StateEnum.PathMove;
            enemy.Locomotion.m_currentState = state;
            Console.WriteLine($"[Game] {go.name} spawned in {enemy.CourseNode}");
            return enemy;
        }

        private void Update()
        {
            var state = Locomotion.m_currentState;
            var target = AI.Target?.m_agent;
            if (target == null || !target.Alive)
            {
                var nearest = PlayerManager.PlayerAgentsInLevel.Where(p => p && p.Alive)
                    .OrderBy(p => Vector3.Distance(p.Position, Position)).FirstOrDefault();
                if (nearest != null && (state.m_stateEnum != ES_StateEnum.ScoutScream || Vector3.Distance(nearest.Position, Position) <= ES_ScoutScream.ScreamRange))
                    AI.SetTarget(nearest);
            }
            if (state.m_stateEnum == ES_StateEnum.ScoutScream) state.CommonUpdate();
            else if (AI.Target != null) Navigation.UpdateTracking();
        }
    }
}
