// Stand-in for the game's global managers and interactions: the active expedition, the game
// state, checkpoints, the clock, input mapping, sounds (printed), warden events (run by
// ExtraObjectiveSetup when it has a definition for their type, else printed), the expedition's
// failure check and timed interactions driven by the host.
using System.Collections;
using GameData;
using Player;
using UnityEngine;

public class ExpeditionInTierData
{
    public uint LevelLayoutData { get; set; }
    public string Descriptive { get; set; } = "";
}

public static class RundownManager
{
    public static ExpeditionInTierData? ActiveExpedition { get; set; }
}

public static class Clock
{
    public static float Time => UnityEngine.Time.time;
}

public static class CellSound
{
    public static void Post(uint eventId, Vector3 position) => Console.WriteLine($"[Game] sound {eventId} at {position}");
}

public enum eGameStateName { None, Startup, Offline, NoLobby, Lobby, Generating, ReadyToStopElevatorRide, StopElevatorRide, ReadyToStartLevel, InLevel, ExpeditionFail, ExpeditionAbort, ExpeditionSuccess, AfterLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Lobby;

    /// <summary>Game hook raised on each change (old, new); GTFO-API's OnGameStateChanged follows it.</summary>
    public static event Action<eGameStateName, eGameStateName>? OnGameStateChanged;

    /// <summary>
    /// Changes the game state. The focus follows it (lobby: map, level: FPS, end: main menu); an
    /// ended expedition shows its success or fail page; the watermark updates in the lobby and
    /// in the level.
    /// </summary>
    public static void ChangeState(eGameStateName state)
    {
        var old = CurrentStateName;
        if (old == state) return;
        CurrentStateName = state;
        Console.WriteLine($"[Game] game state {old} -> {state}");
        OnGameStateChanged?.Invoke(old, state);
        switch (state)
        {
            case eGameStateName.Lobby:
                FocusStateManager.ChangeState(eFocusState.Map);
                GuiManager.WatermarkLayer.UpdateWatermark();
                break;
            case eGameStateName.InLevel:
                FocusStateManager.ChangeState(eFocusState.FPS);
                GuiManager.WatermarkLayer.UpdateWatermark();
                break;
            case eGameStateName.ExpeditionSuccess:
                FocusStateManager.ChangeState(eFocusState.MainMenu);
                MainMenuGuiLayer.Current.PageExpeditionSuccess.Show();
                break;
            case eGameStateName.ExpeditionFail:
                FocusStateManager.ChangeState(eFocusState.MainMenu);
                MainMenuGuiLayer.Current.PageExpeditionFail.Show();
                break;
        }
    }
}

/// <summary>
/// Checkpoints: reaching one stores where the players stand; reloading it (each reload counts in
/// CheckpointUsage) brings every player back there alive with full health.
/// </summary>
public static class CheckpointManager
{
    private static Dictionary<int, Vector3>? s_positions;

    public static int CheckpointUsage { get; private set; }
    public static bool HasCheckpoint => s_positions != null;

    /// <summary>Game hooks; GTFO-API's OnCheckpointReached / OnCheckpointReloaded follow them.</summary>
    public static event Action? OnCheckpointStored;
    public static event Action? OnCheckpointReloaded;

    public static void StoreCheckpoint()
    {
        s_positions = PlayerManager.PlayerAgentsInLevel.ToDictionary(p => p.PlayerSlotIndex, p => p.Position);
        Console.WriteLine("[Game] checkpoint reached");
        OnCheckpointStored?.Invoke();
    }

    public static bool ReloadCheckpoint()
    {
        if (s_positions == null) return false;
        CheckpointUsage++;
        Console.WriteLine($"[Game] checkpoint reloaded ({CheckpointUsage})");
        foreach (var p in PlayerManager.PlayerAgentsInLevel)
        {
            p.Damage.ReceiveRevive();
            p.Health = p.HealthMax;
            if (s_positions.TryGetValue(p.PlayerSlotIndex, out var pos)) p.Position = pos;
            p.CourseNode = LevelGeneration.Builder.CurrentFloor.NodeAt(p.Position)!;
        }
        OnCheckpointReloaded?.Invoke();
        return true;
    }

    /// <summary>A new level starts without a checkpoint.</summary>
    internal static void Reset()
    {
        s_positions = null;
        CheckpointUsage = 0;
    }
}

public static class CoroutineManager
{
    public static UnityEngine.Coroutine StartCoroutine(IEnumerator routine) => StandIn.Frames.Start(routine);
}

public enum InputAction { None, Use, Reload, Fire, Aim, Jump, Crouch, Flashlight, SelectStandard, SelectSpecial, SelectMelee, SelectTool, SelectResourcePack, SelectConsumable, SelectHackingTool, CycleWeapons, NextWeapon, Ping }

public static class InputMapper
{
    /// <summary>Host: the mouse wheel this frame.</summary>
    public static float ScrollDelta { get; set; }

    public static bool GetButtonDownKeyMouseGamepad(InputAction action)
    {
        var key = KeyFor(action);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    public static float GetAxisKeyMouse(InputAction action) => action == InputAction.CycleWeapons ? ScrollDelta : 0f;

    private static KeyCode KeyFor(InputAction action) => action switch
    {
        InputAction.Use => KeyCode.E,
        InputAction.Reload => KeyCode.R,
        InputAction.Flashlight => KeyCode.F,
        InputAction.SelectStandard => KeyCode.Alpha1,
        InputAction.SelectSpecial => KeyCode.Alpha2,
        InputAction.SelectTool => KeyCode.Alpha3,
        InputAction.SelectMelee => KeyCode.Alpha4,
        InputAction.SelectResourcePack => KeyCode.Alpha5,
        InputAction.SelectConsumable => KeyCode.Alpha6,
        InputAction.SelectHackingTool => KeyCode.Alpha7,
        _ => KeyCode.None,
    };

    /// <summary>The key bound to an action, by the game's default bindings.</summary>
    public static string GetBindingName(InputAction action) => action switch
    {
        InputAction.Use => "E",
        InputAction.Reload => "R",
        InputAction.Jump => "Space",
        InputAction.Crouch => "Ctrl",
        InputAction.Flashlight => "F",
        InputAction.SelectStandard => "1",
        InputAction.SelectSpecial => "2",
        InputAction.SelectTool => "3",
        InputAction.SelectMelee => "4",
        InputAction.SelectResourcePack => "5",
        InputAction.SelectConsumable => "6",
        _ => action.ToString(),
    };
}

public static class WardenObjectiveManager
{
    /// <summary>
    /// Runs an event after its Delay: a type that ExtraObjectiveSetup has a definition for goes to
    /// it; any other type is printed as executed.
    /// </summary>
    public static void CheckAndExecuteEventsOnTrigger(WardenObjectiveEventData eventToTrigger, eWardenObjectiveEventTrigger trigger, bool ignoreTrigger = false, float currentDuration = 0f)
    {
        if (!ignoreTrigger && eventToTrigger.Trigger != trigger) return;
        if (ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager.Current.TryExecute(eventToTrigger, currentDuration)) return;
        if (eventToTrigger.Delay > 0f) StandIn.Frames.Start(Delayed(eventToTrigger));
        else Execute(eventToTrigger);
    }

    private static IEnumerator Delayed(WardenObjectiveEventData e)
    {
        yield return new WaitForSeconds(e.Delay);
        Execute(e);
    }

    public static void CheckAndExecuteEventsOnTrigger(Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> eventsToTrigger, eWardenObjectiveEventTrigger trigger, bool ignoreTrigger = false, float currentDuration = 0f)
    {
        foreach (var e in eventsToTrigger.ToArray()) CheckAndExecuteEventsOnTrigger(e, trigger, ignoreTrigger, currentDuration);
    }

    /// <summary>The game's rule: the expedition has failed when every player in the level is down.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CheckExpeditionFailed()
        => PlayerManager.PlayerAgentsInLevel.Count > 0 && PlayerManager.PlayerAgentsInLevel.All(p => !p.Alive);

    /// <summary>Each frame in a level: a failed expedition ends.</summary>
    public static void Update()
    {
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel && CheckExpeditionFailed())
            GameStateManager.ChangeState(eGameStateName.ExpeditionFail);
    }

    private static void Execute(WardenObjectiveEventData e)
    {
        Console.WriteLine($"[Game] warden event {(int)e.Type} executed (filter '{e.WorldEventObjectFilter}', count {e.Count}, enabled {e.Enabled})");
    }
}

public class Interact_Base : MonoBehaviour
{
    private bool m_active = true;

    public bool IsActive => m_active;
    public bool IsSelected { get; private set; }
    public string InteractionMessage { get; set; } = "";
    public InputAction InputAction { get; set; } = InputAction.Use;

    public virtual void SetActive(bool active)
    {
        m_active = active;
        Console.WriteLine($"[Game] interaction '{name}' {(active ? "active" : "inactive")}");
    }

    /// <summary>Host: the local player looks at (or away from) this interaction.</summary>
    public virtual void PlayerSetSelected(bool selected, PlayerAgent agent) => IsSelected = selected;
}

public class Interact_Timed : Interact_Base
{
    public float InteractDuration { get; set; } = 1f;
    public Il2CppSystem.Func<PlayerAgent, bool>? ExternalPlayerCanInteract;
    public Il2CppSystem.Action<PlayerAgent, bool>? OnInteractionSelected;
    public Il2CppSystem.Action<PlayerAgent>? OnInteractionTriggered;

    public override void PlayerSetSelected(bool selected, PlayerAgent agent)
    {
        base.PlayerSetSelected(selected, agent);
        OnInteractionSelected?.Invoke(agent, selected);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual bool PlayerCanInteract(PlayerAgent source)
        => IsActive && (ExternalPlayerCanInteract == null || ExternalPlayerCanInteract.Invoke(source));

    /// <summary>Whether the agent's held input counts for this interaction this frame.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual bool PlayerCheckInput(PlayerAgent agent) => true;

    /// <summary>
    /// Host: the agent holds the use key. Each frame the input must count and the interaction must
    /// allow the agent; after InteractDuration the interaction triggers. Returns whether it did.
    /// </summary>
    public bool Hold(PlayerAgent agent, float dt = 0.1f)
    {
        float held = 0f;
        do
        {
            if (!PlayerCanInteract(agent) || !PlayerCheckInput(agent))
            {
                Console.WriteLine($"[Game] {agent.PlayerName} cannot use '{name}'");
                return false;
            }
            StandIn.Frames.Step(dt);
            held += dt;
        } while (held < InteractDuration - 1e-4f);
        Console.WriteLine($"[Game] {agent.PlayerName} used '{name}' ({held:0.#} s)");
        OnInteractionTriggered?.Invoke(agent);
        return true;
    }
}

namespace AK
{
    public static class EVENTS
    {
        public const uint AMMOPACK_APPLY = 3410498390u;
    }
}
