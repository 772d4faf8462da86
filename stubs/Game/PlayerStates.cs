// Stand-in for the game's player locomotion and damage: a locomotion state machine (standing,
// where the player walks at the velocity its move input gives, and downed), health with damage
// and death (a player whose health reaches 0 is set dead and goes down; a revive brings it back),
// and the first-person item holder.
using System.Runtime.CompilerServices;
using Agents;
using Player;
using UnityEngine;

namespace Player
{
    public class PlayerLocomotion : MonoBehaviour
    {
        public enum PLOC_State { Stand, Crouch, Run, Jump, Fall, Land, Downed }

        public PlayerAgent m_owner = null!;
        public PLOC_State m_currentStateEnum;
        public PLOC_Base m_currentState = null!;
        /// <summary>Host: the move input (x sideways, z forward; held until changed) and the run key.</summary>
        public Vector3 MoveInput { get; set; }
        public bool RunInput { get; set; }
        private readonly Dictionary<PLOC_State, PLOC_Base> m_states = new();

        internal void Setup(PlayerAgent owner)
        {
            m_owner = owner;
            m_states[PLOC_State.Stand] = new PLOC_Stand { m_owner = owner };
            m_states[PLOC_State.Downed] = new PLOC_Downed { m_owner = owner };
            m_currentState = m_states[PLOC_State.Stand];
            m_currentStateEnum = PLOC_State.Stand;
        }

        public void ChangeState(PLOC_State state)
        {
            if (state == m_currentStateEnum) return;
            m_currentState.CommonExit();
            m_currentStateEnum = state;
            m_currentState = m_states[state];
            m_currentState.CommonEnter();
        }

        private void Update() => m_currentState.Update();
    }
}

public class PLOC_Base
{
    public PlayerAgent m_owner = null!;

    public virtual void CommonEnter() { }
    public virtual void CommonExit() { }
    public virtual void Update() { }

    /// <summary>The move input as a velocity: walking speed, or running speed when the run key is held and the item allows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetHorizontalVelocityFromInput()
    {
        var input = m_owner.Locomotion.MoveInput;
        input.y = 0f;
        if (input.sqrMagnitude < 1e-6f) return Vector3.zero;
        var run = m_owner.Locomotion.RunInput && m_owner.FPItemHolder.ItemCanMoveQuick();
        return input.normalized * (run ? m_owner.PlayerData.runMoveSpeed : m_owner.PlayerData.walkMoveSpeed);
    }
}

public class PLOC_Stand : PLOC_Base
{
    public override void Update()
    {
        var v = GetHorizontalVelocityFromInput();
        if (v.sqrMagnitude < 1e-6f) return;
        m_owner.Position += v * Time.deltaTime;
        m_owner.CourseNode = LevelGeneration.Builder.CurrentFloor.NodeAt(m_owner.Position)!;
    }
}

public class PLOC_Downed : PLOC_Base
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CommonEnter() => Console.WriteLine($"[Game] {m_owner.PlayerName} is down");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CommonExit() => Console.WriteLine($"[Game] {m_owner.PlayerName} gets up{(m_owner.Alive ? " (revived)" : "")}");
}

public class Dam_PlayerDamageBase : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public const float ReviveHealthFraction = 0.2f;

    public PlayerAgent Owner { get; internal set; } = null!;
    public float Health { get; set; }
    public float HealthMax { get; internal set; }

    /// <summary>Lack-of-air damage: it takes health down to 1 at most.</summary>
    public void NoAirDamage(float amount) => Health = Math.Max(Math.Min(Health, 1f), Health - amount);

    /// <summary>Damage taken; at 0 health the player is set dead.</summary>
    public void OnIncomingDamage(float damage, float originalDamage, Agent? source = null)
    {
        if (!Owner.Alive || damage <= 0f) return;
        Health = Math.Max(0f, Health - damage);
        if (Health <= 0f) ReceiveSetDead();
    }

    /// <summary>The player dies: not alive, down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveSetDead()
    {
        if (!Owner.Alive) return;
        Health = 0f;
        Owner.Alive = false;
        Owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Downed);
    }

    /// <summary>A downed player is revived with a part of its health and stands up.</summary>
    public void ReceiveRevive()
    {
        if (Owner.Alive) return;
        Health = HealthMax * ReviveHealthFraction;
        Owner.Alive = true;
        Owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand);
    }
}

public class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveSetDead() => base.ReceiveSetDead();
}

/// <summary>The local player's view model: whether the held item is hidden or busy.</summary>
public class FirstPersonItemHolder
{
    public bool ItemHiddenTrigger { get; set; }
    public bool ItemIsBusy { get; set; }

    /// <summary>Whether the held item lets the player run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCanMoveQuick() => !ItemIsBusy;
}
