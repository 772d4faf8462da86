// Stand-in for the game's global managers and interactions: the active expedition, the clock,
// sounds and GUI prompts (printed), warden events (run by ExtraObjectiveSetup when it has a
// definition for their type, else printed) and timed interactions driven by the host.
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

public enum InputAction { None, Use, Reload, Fire, Aim, Jump, Crouch, Flashlight, SelectStandard, SelectSpecial, SelectMelee, SelectTool, SelectResourcePack, SelectConsumable, Ping }

public static class InputMapper
{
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

public enum ePUIMessageStyle { Default, Warning, Message }

public class PUI_InteractionPrompt
{
    public string Header { get; private set; } = "";
    public string Additional { get; private set; } = "";

    public void SetInteractPrompt(string header, string additional, ePUIMessageStyle style)
    {
        Header = header; Additional = additional;
        Console.WriteLine($"[GUI] prompt: {header} | {additional}");
    }
}

public static class GuiManager
{
    public static PUI_InteractionPrompt InteractionLayer { get; } = new();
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
        Console.WriteLine($"[Game] {agent.PlayerName} used '{name}'");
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
