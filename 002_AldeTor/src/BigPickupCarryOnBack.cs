/*
 * Loads per-level-layout JSON definitions from a feature folder, keyed by level layout id and then
 * item id, and reloads them whenever a JSON file there changes. The manager answers whether the
 * local player's in-level carry item has enabled settings in the active layout. Two Harmony
 * postfixes consume those answers: one scales horizontal movement while such an item is carried
 * but not wielded, the other overrides the pickup interaction duration when a big pickup is set
 * up. Until Init runs the definition map is empty, so every query returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GTFO.API.Utilities;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace AldeTor;

internal sealed class MELDARIABigPickupCarryOnBackManager
{
	/// <summary>
	/// Single shared instance; the constructor is private, so all callers and both patches read the
	/// same definition map.
	/// </summary>
	internal static MELDARIABigPickupCarryOnBackManager Current { get; } = new();

	private const string DefinitionFolderName = "BigPickupCarryOnBack";
	private const string TemplateFileName = "Template.json";

	private static readonly JsonSerializerOptions SerializerOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		AllowTrailingCommas = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		WriteIndented = true
	};

	/// <summary>
	/// Resolved once when the singleton is built; every later load, template write and listener
	/// uses this folder.
	/// </summary>
	private readonly string _definitionPath = MELDARIAConfigPaths.GetFeaturePath(DefinitionFolderName);
	private LiveEditListener? _liveEditListener;

	/// <summary>
	/// Outer key is the resolved level layout id, inner key is the item id. A reload replaces the
	/// whole reference rather than mutating it, so a reader sees either the old set or the new one.
	/// </summary>
	private Dictionary<uint, Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition>> _definitions = new();

	private MELDARIABigPickupCarryOnBackManager()
	{
	}

	/// <summary>
	/// Creates the folder and template, loads every file, then registers the live-edit listener.
	/// The null check keeps repeated calls from attaching a second handler. Any exception is logged
	/// and swallowed, leaving whatever was loaded so far in place.
	/// </summary>
	internal void Init()
	{
		try
		{
			EnsureDefinitionPath();
			ReloadDefinitionsFromDisk();

			if (_liveEditListener == null)
			{
				_liveEditListener = LiveEdit.CreateListener(_definitionPath, "*.json", true);
				_liveEditListener.FileChanged += FileChanged;
			}

			MELDARIARuntime.Log?.LogMessage($"BigPickupCarryOnBack definitions path: '{_definitionPath}'.");
		}
		catch (Exception e)
		{
			MELDARIARuntime.Log?.LogError($"BigPickupCarryOnBack Init failed: {e.GetType().Name}: {e.Message}");
		}
	}

	internal bool HasActiveDefinitions()
	{
		return TryGetActiveDefinitions(out Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition> carryable) && carryable.Count > 0;
	}

	/// <summary>
	/// Succeeds only when the active layout has an entry for this item and that entry is Enabled.
	/// The trailing clause just assigns settings after all checks pass; on false, settings stays
	/// null.
	/// </summary>
	internal bool TryGetSettings(uint itemId, out MELDARIABigPickupCarryOnBackDefinition settings)
	{
		settings = null!;

		return TryGetActiveDefinitions(out Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition> carryable)
			&& carryable.TryGetValue(itemId, out MELDARIABigPickupCarryOnBackDefinition? found)
			&& found.Enabled
			&& (settings = found) != null;
	}

	internal bool IsTargetCarried()
	{
		return IsTargetCarried(out _, out _);
	}

	/// <summary>
	/// Reads the local player's InLevelCarry slot and then looks up settings for that item. Any
	/// exception, for example when no local player exists yet, yields false with both outputs null.
	/// </summary>
	internal bool IsTargetCarried(out BackpackItem? carryItem, out MELDARIABigPickupCarryOnBackDefinition? settings)
	{
		carryItem = null;
		settings = null;

		try
		{
			return PlayerBackpackManager.TryGetItem(SNet.LocalPlayer, InventorySlot.InLevelCarry, out carryItem!)
				&& carryItem != null
				&& TryGetSettings(carryItem.ItemID, out settings);
		}
		catch
		{
			carryItem = null;
			settings = null;
			return false;
		}
	}

	/// <summary>
	/// Fires on the frame either key goes down; both keys come from PrepareDefinition, which
	/// substitutes defaults for unparseable names.
	/// </summary>
	internal bool IsSwitchBackKeyPressed(MELDARIABigPickupCarryOnBackDefinition settings)
	{
		return Input.GetKeyDown(settings.ParsedSwitchBackKey)
			|| Input.GetKeyDown(settings.ParsedAlternateSwitchBackKey);
	}

	/// <summary>
	/// The active layout is read from the current expedition. If there is none, the access throws
	/// and the method returns false instead of propagating the exception.
	/// </summary>
	private bool TryGetActiveDefinitions(out Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition> definitions)
	{
		definitions = null!;

		try
		{
			uint layoutId = RundownManager.ActiveExpedition.LevelLayoutData;
			if (!_definitions.TryGetValue(layoutId, out Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition>? active))
				return false;

			definitions = active;
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// The template is written only when absent, so edits to it survive restarts. Its single entry
	/// has Enabled false and ItemId 0, and reload drops both cases, so the template never activates
	/// anything.
	/// </summary>
	private void EnsureDefinitionPath()
	{
		Directory.CreateDirectory(_definitionPath);

		string templatePath = Path.Combine(_definitionPath, TemplateFileName);
		if (File.Exists(templatePath))
			return;

		const string template = "{\n"
			+ "  \"MainLevelLayout\": 0,\n"
			+ "  \"Definitions\": [\n"
			+ "    {\n"
			+ "      \"Enabled\": false,\n"
			+ "      \"ItemId\": 0,\n"
			+ "      \"InteractDuration\": 1.5,\n"
			+ "      \"MoveSpeedMultiplier\": 0.7,\n"
			+ "      \"SwitchBackKey\": \"Alpha8\",\n"
			+ "      \"AlternateSwitchBackKey\": \"Keypad8\"\n"
			+ "    }\n"
			+ "  ]\n"
			+ "}\n";
		File.WriteAllText(templatePath, template);
		MELDARIARuntime.Log?.LogMessage($"BigPickupCarryOnBack template generated: '{templatePath}'.");
	}

	private void FileChanged(LiveEditEventArgs e)
	{
		MELDARIARuntime.Log?.LogMessage($"BigPickupCarryOnBack LiveEdit file changed: '{e.FullPath}'.");
		ReloadDefinitionsFromDisk();
	}

	/// <summary>
	/// Files are read from all subfolders in case-insensitive path order, and a later file
	/// overwrites an earlier one for the same layout and item. For example, if a/x.json and
	/// b/y.json both define ItemId 5 for layout 100, the entry from b/y.json is kept. A file that
	/// fails is counted and skipped without stopping the others. A file whose layout resolves still
	/// creates an inner map even when it has no usable entries.
	/// </summary>
	private void ReloadDefinitionsFromDisk()
	{
		Dictionary<uint, Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition>> reloaded = new();
		int filesLoaded = 0;
		int filesFailed = 0;

		foreach (string file in Directory.EnumerateFiles(_definitionPath, "*.json", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
		{
			if (!TryLoadFile(file, out uint layoutId, out List<MELDARIABigPickupCarryOnBackDefinition> definitions))
			{
				filesFailed++;
				continue;
			}

			if (!reloaded.TryGetValue(layoutId, out var byItemId))
			{
				byItemId = new Dictionary<uint, MELDARIABigPickupCarryOnBackDefinition>();
				reloaded[layoutId] = byItemId;
			}

			foreach (MELDARIABigPickupCarryOnBackDefinition definition in definitions)
			{
				// Disabled entries and ItemId 0 are dropped here, so lookups never encounter them.
				if (!definition.Enabled || definition.ItemId == 0)
					continue;

				if (byItemId.ContainsKey(definition.ItemId))
				{
					MELDARIARuntime.Log?.LogWarning($"BigPickupCarryOnBack duplicate MainLevelLayout={layoutId}, ItemId={definition.ItemId}; later file '{file}' takes precedence.");
				}

				byItemId[definition.ItemId] = definition;
			}

			filesLoaded++;
		}

		_definitions = reloaded;
		string activeLayoutIds = reloaded.Count == 0
			? "<none>"
			: string.Join(",", reloaded.Keys.OrderBy(id => id));
		MELDARIARuntime.Log?.LogMessage($"BigPickupCarryOnBack config reload complete. FilesLoaded={filesLoaded}, FilesFailed={filesFailed}, MainLevelLayouts={activeLayoutIds}.");
	}

	/// <summary>
	/// The layout value is resolved through the timed-terminal manager's shared helper, which also
	/// reports a source string for the log. A missing Definitions array counts as success with zero
	/// entries. Any parse or IO error returns false.
	/// </summary>
	private bool TryLoadFile(string file, out uint layoutId, out List<MELDARIABigPickupCarryOnBackDefinition> definitions)
	{
		layoutId = 0;
		definitions = new List<MELDARIABigPickupCarryOnBackDefinition>();

		try
		{
			MELDARIABigPickupCarryOnBackConfig? config = JsonSerializer.Deserialize<MELDARIABigPickupCarryOnBackConfig>(File.ReadAllText(file), SerializerOptions);
			if (config == null || !MELDARIATimedTerminalSequenceManager.TryResolveMainLevelLayoutForExternalConfig(config.MainLevelLayout, out layoutId, out string? source))
			{
				MELDARIARuntime.Log?.LogError($"BigPickupCarryOnBack config '{file}' has an invalid MainLevelLayout.");
				return false;
			}

			definitions = config.Definitions ?? new List<MELDARIABigPickupCarryOnBackDefinition>();
			foreach (MELDARIABigPickupCarryOnBackDefinition definition in definitions)
			{
				PrepareDefinition(definition, file);
			}

			MELDARIARuntime.Log?.LogMessage($"BigPickupCarryOnBack config '{file}' MainLevelLayout resolved as {layoutId} ({source}), Definitions={definitions.Count}.");
			return true;
		}
		catch (Exception e)
		{
			MELDARIARuntime.Log?.LogError($"BigPickupCarryOnBack config reload failed for '{file}': {e.GetType().Name}: {e.Message}");
			return false;
		}
	}

	/// <summary>
	/// Clamps negative multipliers to 0, which stops horizontal movement entirely; there is no
	/// upper bound. Key names are parsed case-insensitively into KeyCode, and invalid names fall
	/// back to Alpha8 and Keypad8.
	/// </summary>
	private static void PrepareDefinition(MELDARIABigPickupCarryOnBackDefinition definition, string file)
	{
		definition.MoveSpeedMultiplier = Mathf.Max(0f, definition.MoveSpeedMultiplier);

		if (!Enum.TryParse(definition.SwitchBackKey, ignoreCase: true, out KeyCode switchBackKey))
		{
			MELDARIARuntime.Log?.LogWarning($"BigPickupCarryOnBack config '{file}' has invalid SwitchBackKey '{definition.SwitchBackKey}', using Alpha8.");
			switchBackKey = KeyCode.Alpha8;
		}

		if (!Enum.TryParse(definition.AlternateSwitchBackKey, ignoreCase: true, out KeyCode alternateSwitchBackKey))
		{
			MELDARIARuntime.Log?.LogWarning($"BigPickupCarryOnBack config '{file}' has invalid AlternateSwitchBackKey '{definition.AlternateSwitchBackKey}', using Keypad8.");
			alternateSwitchBackKey = KeyCode.Keypad8;
		}

		definition.ParsedSwitchBackKey = switchBackKey;
		definition.ParsedAlternateSwitchBackKey = alternateSwitchBackKey;
	}
}

[HarmonyPatch(typeof(PLOC_Base), nameof(PLOC_Base.GetHorizontalVelocityFromInput))]
internal static class MELDARIABigPickupCarryOnBackMovementPatch
{
	/// <summary>
	/// Runs last among postfixes so it scales the final velocity. It applies only to the local
	/// player, and only while the carry slot is not the wielded one. For example, (4, 0, 2) with
	/// multiplier 0.7 becomes (2.8, 0, 1.4).
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPriority(Priority.Last)]
	private static void Post_GetHorizontalVelocityFromInput(PLOC_Base __instance, ref Vector3 __result)
	{
		if (!__instance.m_owner.Owner.IsLocal)
			return;

		MELDARIABigPickupCarryOnBackManager manager = MELDARIABigPickupCarryOnBackManager.Current;
		if (manager.IsTargetCarried(out _, out MELDARIABigPickupCarryOnBackDefinition? settings)
			&& __instance.m_owner.Inventory.WieldedSlot != InventorySlot.InLevelCarry)
		{
			__result *= settings!.MoveSpeedMultiplier;
		}
	}
}

[HarmonyPatch(typeof(LG_PickupItem), nameof(LG_PickupItem.SetupBigPickupItemWithItemId))]
internal static class MELDARIABigPickupCarryOnBackSetupPatch
{
	[HarmonyPostfix]
	private static void Post_SetupBigPickupItemWithItemId(LG_PickupItem __instance, uint itemId)
	{
		// A negative InteractDuration leaves the pickup's duration unchanged, while 0 is applied.
		// The lookup uses whichever layout is active when setup runs.
		if (!MELDARIABigPickupCarryOnBackManager.Current.TryGetSettings(itemId, out MELDARIABigPickupCarryOnBackDefinition? settings)
			|| settings!.InteractDuration < 0)
		{
			return;
		}

		// If the root has no CarryItemPickup_Core child, the null-conditional yields null and
		// nothing is changed.
		Interact_Pickup_PickupItem? pickupInteract = __instance.m_root.GetComponentInChildren<CarryItemPickup_Core>()?.m_interact.Cast<Interact_Pickup_PickupItem>();
		if (pickupInteract != null)
		{
			pickupInteract.InteractDuration = settings.InteractDuration;
		}
	}
}
