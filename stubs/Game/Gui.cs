// Stand-in for the game's GUI: the layers print what they are asked to show (interaction prompts
// and messages, warden intel, the objective timer, the watermark, the lobby's loadout bars, the
// expedition success and fail pages); the rundown page and its buttons exist as objects; the focus
// state follows the game state.
using System.Runtime.CompilerServices;
using CellMenu;
using GameData;
using Gear;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

public enum ePUIMessageStyle { Default, Warning, Message }

public enum eFocusState { None, MainMenu, Map, FPS, ComputerTerminal, PlayerSuitZoom, Dead }

public static class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; } = eFocusState.Map;

    public static void ChangeState(eFocusState state)
    {
        if (state == CurrentState) return;
        CurrentState = state;
        Console.WriteLine($"[GUI] focus {state}");
    }
}

/// <summary>The interaction prompt and the message (with its timer bar) in the middle of the HUD.</summary>
public class InteractionGuiLayer
{
    private bool m_messageVisible, m_timerVisible;
    private string m_message = "";
    public string Header { get; private set; } = "";
    public string Additional { get; private set; } = "";
    public float MessageTimer { get; private set; }

    public void SetInteractPrompt(string header, string additional, ePUIMessageStyle style)
    {
        Header = header; Additional = additional;
        Console.WriteLine($"[GUI] prompt: {header} | {additional}");
    }

    public bool MessageVisible
    {
        get => m_messageVisible;
        set { if (m_messageVisible != value) Console.WriteLine($"[GUI] message {(value ? $"shown: {m_message.Replace("\n", " | ")}" : "hidden")}"); m_messageVisible = value; }
    }

    public bool MessageTimerVisible
    {
        get => m_timerVisible;
        set { if (m_timerVisible != value) Console.WriteLine($"[GUI] message timer {(value ? "shown" : "hidden")}"); m_timerVisible = value; }
    }

    public string Message => m_message;

    public void SetMessageTimer(float progress01) => MessageTimer = progress01;

    public void SetMessage(string text, ePUIMessageStyle style, int priority)
    {
        m_message = text;
        Console.WriteLine($"[GUI] message ({style}, priority {priority}): {text.Replace("\n", " | ")}");
    }
}

public class PUI_ObjectiveTimer : MonoBehaviour
{
    public TextMeshPro m_timerText = null!;
    public bool IsTimerActive { get; private set; }

    public void SetTimerActive(bool active, bool instant)
    {
        if (active == IsTimerActive) return;
        IsTimerActive = active;
        Console.WriteLine($"[GUI] objective timer {(active ? "shown" : "hidden")}");
    }

    public void SetTimerTextEnabled(bool enabled)
    {
        m_timerText.enabled = enabled;
        Console.WriteLine($"[GUI] objective timer text {(enabled ? "on" : "off")}");
    }

    /// <summary>The timer's text (printed when it changes).</summary>
    public void SetTimerText(string text)
    {
        if (text == m_timerText.text) return;
        m_timerText.SetText(text);
        Console.WriteLine($"[GUI] objective timer: {text}");
    }
}

public class PlayerGuiLayer
{
    public PUI_ObjectiveTimer m_objectiveTimer;

    internal PlayerGuiLayer(GameObject root)
    {
        var go = new GameObject("PUI_ObjectiveTimer");
        go.transform.SetParent(root.transform);
        m_objectiveTimer = go.AddComponent<PUI_ObjectiveTimer>();
        m_objectiveTimer.m_timerText = go.AddComponent<TextMeshPro>();
    }

    public void ShowWardenIntel(string text, float delay = 0f, float duration = 5f)
        => Console.WriteLine($"[GUI] warden intel: {text}");
}

public class PUI_Watermark : MonoBehaviour
{
    public TextMeshPro m_watermarkText = null!;

    /// <summary>The game's watermark: its build line, and the expedition while in a level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWatermark()
    {
        var expedition = RundownManager.ActiveExpedition;
        var inLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel && expedition != null;
        m_watermarkText.SetText("GTFO stand-in build 1" + (inLevel ? $"\n{LevelLayoutDataBlock.GetBlockName(expedition!.LevelLayoutData)}" : ""));
    }
}

public class WatermarkGuiLayer
{
    public PUI_Watermark m_watermark;

    internal WatermarkGuiLayer(GameObject root)
    {
        var go = new GameObject("PUI_Watermark");
        go.transform.SetParent(root.transform);
        m_watermark = go.AddComponent<PUI_Watermark>();
        m_watermark.m_watermarkText = go.AddComponent<TextMeshPro>();
    }

    /// <summary>Updates the watermark and prints it.</summary>
    public void UpdateWatermark()
    {
        m_watermark.UpdateWatermark();
        Console.WriteLine($"[GUI] watermark: {m_watermark.m_watermarkText.text.Replace("\n", " | ")}");
    }
}

public class MainMenuGuiLayer
{
    public static MainMenuGuiLayer Current => GuiManager.MainMenuLayer;

    public CM_PageRundown_New PageRundownNew;
    public CM_PageLoadout PageLoadout;
    public CM_PageExpeditionSuccess PageExpeditionSuccess;
    public CM_PageExpeditionFail PageExpeditionFail;

    internal MainMenuGuiLayer(GameObject root)
    {
        T Page<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            return go.AddComponent<T>();
        }
        PageRundownNew = Page<CM_PageRundown_New>("CM_PageRundown_New");
        PageRundownNew.Setup();
        PageLoadout = Page<CM_PageLoadout>("CM_PageLoadout");
        PageExpeditionSuccess = Page<CM_PageExpeditionSuccess>("CM_PageExpeditionSuccess");
        PageExpeditionSuccess.Setup();
        PageExpeditionFail = Page<CM_PageExpeditionFail>("CM_PageExpeditionFail");
        PageExpeditionFail.Setup();
    }
}

public static class GuiManager
{
    private static GameObject? s_root;
    private static PlayerGuiLayer? s_player;
    private static WatermarkGuiLayer? s_watermark;
    private static MainMenuGuiLayer? s_mainMenu;

    public static InteractionGuiLayer InteractionLayer { get; } = new();
    public static PlayerGuiLayer PlayerLayer => s_player ??= new PlayerGuiLayer(Root);
    public static WatermarkGuiLayer WatermarkLayer => s_watermark ??= new WatermarkGuiLayer(Root);
    public static MainMenuGuiLayer MainMenuLayer => s_mainMenu ??= new MainMenuGuiLayer(Root);

    private static GameObject Root => s_root ??= new GameObject("GuiManager");
}

namespace CellMenu
{
    public class CM_Item : MonoBehaviour
    {
    }

    public class CM_PageRundown_New : MonoBehaviour
    {
        public bool m_isGifEnabled = true;
        public CM_Item m_gifButton = null!, m_tutorialButton = null!, m_creditsButton = null!, m_matchmakeAllButton = null!, m_discordButton = null!, m_aboutTheRundownButton = null!;

        internal void Setup()
        {
            CM_Item Button(string name, float y)
            {
                var go = new GameObject(name);
                go.transform.SetParent(transform);
                go.transform.position = new Vector3(-800f, y, 0f);
                return go.AddComponent<CM_Item>();
            }
            m_gifButton = Button("GifButton", 300f);
            m_tutorialButton = Button("TutorialButton", 200f);
            m_creditsButton = Button("CreditsButton", 100f);
            m_matchmakeAllButton = Button("MatchmakeAllButton", 0f);
            m_discordButton = Button("DiscordButton", -100f);
            m_aboutTheRundownButton = Button("AboutTheRundownButton", -200f);
        }

        public void GifSprite(bool enabled)
        {
            m_isGifEnabled = enabled;
            m_gifButton.gameObject.SetActive(enabled);
        }
    }

    /// <summary>One player's bar in the lobby / ESC loadout view, with its gear slot items.</summary>
    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNet_Player m_player = null!;
        public List<CM_InventorySlotItem> m_slotItems = new();
        public bool LoadoutUIVisible { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideLoadoutUI(bool hide)
        {
            LoadoutUIVisible = !hide;
            Console.WriteLine($"[GUI] lobby bar {m_player.NickName}: loadout {(hide ? "hidden" : "shown")}");
        }
    }

    public class CM_InventorySlotItem : MonoBehaviour
    {
        public CM_PlayerLobbyBar m_parentBar = null!;
        public GearIDRange? m_gear;
        public bool IsClickable { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadData(GearIDRange idRange, bool clickable, bool detailedInfo)
        {
            m_gear = idRange;
            IsClickable = clickable;
            Console.WriteLine($"[GUI] lobby bar {m_parentBar.m_player.NickName}: '{idRange.PublicGearName}' {(clickable ? "clickable" : "not clickable")}");
        }
    }

    /// <summary>
    /// The loadout view: a bar per player. In a level (the ESC menu) the game hides the loadout
    /// and its slots are not clickable; in the lobby the local player's slots are.
    /// </summary>
    public class CM_PageLoadout : MonoBehaviour
    {
        public List<CM_PlayerLobbyBar> m_playerLobbyBars = new();

        public void ShowLoadout()
        {
            var inLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
            foreach (var player in SNet.Players)
            {
                var bar = m_playerLobbyBars.FirstOrDefault(b => b.m_player == player);
                if (bar == null)
                {
                    var go = new GameObject($"CM_PlayerLobbyBar_{player.Slot}");
                    go.transform.SetParent(transform);
                    bar = go.AddComponent<CM_PlayerLobbyBar>();
                    bar.m_player = player;
                    m_playerLobbyBars.Add(bar);
                }
                bar.HideLoadoutUI(inLevel);
                foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee })
                {
                    if (!PlayerBackpackManager.GetBackpack(player).TryGetBackpackItem(slot, out var item) || item.GearIDRange == null) continue;
                    var slotItem = bar.m_slotItems.FirstOrDefault(s => s.name == slot.ToString());
                    if (slotItem == null)
                    {
                        var go = new GameObject(slot.ToString());
                        go.transform.SetParent(bar.transform);
                        slotItem = go.AddComponent<CM_InventorySlotItem>();
                        slotItem.m_parentBar = bar;
                        bar.m_slotItems.Add(slotItem);
                    }
                    slotItem.LoadData(item.GearIDRange, !inLevel && player.IsLocal, false);
                }
            }
        }
    }

    /// <summary>The page shown when an expedition ends in success: a title and a text.</summary>
    public class CM_PageExpeditionSuccess : MonoBehaviour
    {
        public TextMeshPro m_header = null!;
        public TextMeshPro m_text = null!;

        internal void Setup()
        {
            m_header = new GameObject("Header").AddComponent<TextMeshPro>();
            m_header.transform.SetParent(transform);
            m_text = new GameObject("Text").AddComponent<TextMeshPro>();
            m_text.transform.SetParent(transform);
        }

        /// <summary>The game fills in the page for the expedition that ended.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPageData()
        {
            m_header.SetText("EXPEDITION SUCCESSFUL");
            var expedition = RundownManager.ActiveExpedition;
            m_text.SetText(expedition == null ? "" : $"{LevelLayoutDataBlock.GetBlockName(expedition.LevelLayoutData)} completed");
        }

        public void Show()
        {
            SetPageData();
            Console.WriteLine($"[GUI] success page: {m_header.text} | {m_text.text}");
        }
    }

    /// <summary>The page shown when an expedition fails; its text is set up once by the game.</summary>
    public class CM_PageExpeditionFail : MonoBehaviour
    {
        public const string DefaultText = "EXPEDITION FAILED";
        public TextMeshPro m_missionFailed_text = null!;

        internal void Setup()
        {
            m_missionFailed_text = new GameObject("MissionFailedText").AddComponent<TextMeshPro>();
            m_missionFailed_text.transform.SetParent(transform);
            m_missionFailed_text.SetText(DefaultText);
        }

        public void Show() => Console.WriteLine($"[GUI] fail page: {m_missionFailed_text.text}");
    }
}
