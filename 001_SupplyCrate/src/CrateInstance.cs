/*
 * Keeps the runtime state of one supply crate and connects it to its timed interaction, its world
 * UI and the crate manager. The constructor cleans the definition's profiles, builds the UI,
 * registers interaction callbacks and then selects profile position 0. Every state change
 * (profile, enabled flag, remaining uses) goes through UpdateActive, which turns the interaction
 * on or off, repaints the sprites and rewrites the prompt. A local trigger either applies the
 * profile at once (unlimited profiles) or passes the use to CrateManager.RequestUse. Use counting
 * goes through Consume and SetRemaining, and the step that reaches zero fires the depletion sound
 * and events.
 */
using Agents;
using BepInEx.Unity.IL2CPP.Utils;
using GameData;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SupplyCrate
{
    /// <summary>Runtime state of a container within a loaded map layer.</summary>
    internal class CrateInstance
    {
        /// <summary>
        /// While true, the ExternalPlayerCanInteract callback refuses every player, even when the
        /// crate is Usable.
        /// </summary>
        public bool Pending;
        public float PendingSince;

        public int Id { get; }

        public string Filter => Def.WorldEventObjectFilter;

        public CrateDefinition Def { get; }

        public CrateCategory Category => Def.Category;

        public List<CrateProfile> Profiles { get; } = new();

        /// <summary>
        /// Index into Profiles, not the profile's own Index value. -1 means no profile, and then
        /// Profile is null.
        /// </summary>
        public int ProfilePos { get; private set; } = -1;

        public GameObject? Root { get; }

        public Interact_Timed? Interact { get; private set; }

        public bool Enabled { get; private set; }

        public int Remaining { get; private set; }

        public CrateProfile? Profile =>
            ProfilePos < 0 || ProfilePos >= Profiles.Count ? null : Profiles[ProfilePos];

        /// <summary>
        /// Sound IDs passed to CellSound.Post: by SetEnabled on a state change, and by OnDepleted
        /// for the disable sound.
        /// </summary>
        public const uint SOUND_ENABLE = 1532659459u;

        public const uint SOUND_DISABLE = 463916619u;

        private const string USES_COLOR = "#00C8C8";

        public CrateInstance(int id, CrateDefinition def, GameObject? root, Interact_Timed? interact)
        {
            // The order matters. Interact and m_ui must be set before ApplyProfile, because
            // UpdateActive and UpdateSprites read them. Enabled must be set before ApplyProfile(0)
            // so the first Usable check sees the definition's value. With no valid profiles,
            // ApplyProfile(0) falls back to ProfilePos -1 and Remaining 0.
            Id = id;
            Def = def;
            Root = root;
            Interact = interact;
            BuildProfiles();
            m_ui = (root != null) ? new CrateUI(root, def.WorldEventObjectFilter) : null;
            SetupInteraction();
            Enabled = def.Enabled;
            ApplyProfile(0);
        }

        /// <summary>
        /// Cleans each profile of the definition in place and keeps only those with a valid Type.
        /// Resource profiles lose their gear lists and get PackUses 1 by default. Any category
        /// other than Resource is treated as weapon: it loses its resource fields and keeps only
        /// the gear entries whose slots match.
        /// </summary>
        private void BuildProfiles()
        {
            foreach (CrateProfile? raw in Def.ProfileList ?? new List<CrateProfile>())
            {
                if (raw == null)
                {
                    continue;
                }
                // The normalized Type replaces the raw string, so later code
                // (Texts.ResourceHeader, DefaultItemID, the Uniform check) sees the normalized
                // form.
                string? type = Effects.NormalizeType(raw.Type, Category);
                if (type == null)
                {
                    Plugin.L.LogError($"Crate '{Filter}' (" +
                        $"{Category}): profile {raw.Index} has invalid Type " +
                        $"'{raw.Type}', skipped");
                    continue;
                }
                raw.Type = type;
                if (Category == CrateCategory.Resource)
                {
                    if (raw.GearList != null || raw.GearMap != null)
                    {
                        Plugin.L.LogWarning($"Crate '{Filter}': resource profile " +
                            $"{raw.Index} contains weapon settings, ignored");
                    }
                    raw.GearList = null;
                    raw.GearMap = null;
                    raw.PackUses ??= 1;
                }
                else
                {
                    if (raw.PackUses != null || raw.ItemID != null)
                    {
                        Plugin.L.LogWarning($"Crate '{Filter}': weapon profile " +
                            $"{raw.Index} contains resource settings, ignored");
                    }
                    raw.PackUses = null;
                    raw.ItemID = null;
                    if (type == "Uniform")
                    {
                        raw.GearList ??= new List<UniformEntry>();
                        int before = raw.GearList.Count;
                        raw.GearList.RemoveAll(e => e == null || e.Slot == null);
                        if (raw.GearList.Count != before)
                        {
                            Plugin.L.LogWarning($"Crate '{Filter}': Uniform profile " +
                                $"{raw.Index} has {before - raw.GearList.Count} entry(s) " +
                                $"without 'Slot', skipped");
                        }
                        // Walks backwards so that RemoveAt(i) only shifts entries that have
                        // already been checked. An entry stays only when To resolves to the same
                        // inventory slot as its Slot.
                        for (int i = raw.GearList.Count - 1; i >= 0; i--)
                        {
                            UniformEntry entry = raw.GearList[i];
                            GearSlot gearSlot = entry.Slot!.Value;
                            Player.InventorySlot slot = Effects.ToInventorySlot(gearSlot);
                            if (!CheckGear(entry.To, $"Uniform profile {raw.Index} GearList[{i}].To",
                                out Player.InventorySlot? to) || to != slot)
                            {
                                // When CheckGear failed, it has already logged the error and left
                                // `to` null. This only adds a log for a valid gear block that sits
                                // in the wrong slot.
                                if (to != null)
                                {
                                    Plugin.L.LogError($"Crate '{Filter}': Uniform profile {raw.Index} " +
                                        $"GearList[{i}] skipped: Slot = {entry.Slot} ({slot})" +
                                        $", To '{entry.To}' is {to}");
                                }
                                raw.GearList.RemoveAt(i);
                            }
                        }
                        raw.GearMap = null;
                    }
                    else
                    {
                        raw.GearMap ??= new List<MapEntry>();
                        raw.GearMap.RemoveAll(e => e == null);
                        // Same backwards removal. A map entry stays only when From and To both
                        // resolve and fall in the same inventory slot. For example, a From in one
                        // slot paired with a To in another slot is removed.
                        for (int i = raw.GearMap.Count - 1; i >= 0; i--)
                        {
                            MapEntry entry = raw.GearMap[i];
                            bool fromOk = CheckGear(entry.From,
                                $"Map profile {raw.Index} GearMap[{i}].From", out Player.InventorySlot? from);
                            bool toOk = CheckGear(entry.To, $"Map profile {raw.Index} GearMap[{i}].To",
                                out Player.InventorySlot? to);
                            if (!fromOk || !toOk || from != to)
                            {
                                if (fromOk && toOk)
                                {
                                    Plugin.L.LogError($"Crate '{Filter}': Map profile {raw.Index} " +
                                        $"GearMap[{i}] skipped: From '{entry.From}' is {from}, To '{entry.To}' is {to}");
                                }
                                raw.GearMap.RemoveAt(i);
                            }
                        }
                        raw.GearList = null;
                    }
                }
                Profiles.Add(raw);
            }
            if (Profiles.Count == 0)
            {
                Plugin.L.LogError($"Crate '{Filter}': no valid profile");
            }
        }

        /// <summary>
        /// Validates a crate gear reference and reports its inventory slot. Logs an error
        /// and returns false when the reference is empty or not a valid gear block.
        /// </summary>
        private bool CheckGear(GearRef? r, string where,
            out Player.InventorySlot? slot)
        {
            slot = null;
            if (r == null)
            {
                Plugin.L.LogError($"Crate '{Filter}': {where} is empty, entry skipped");
                return false;
            }
            // The gear block is resolved through GearRef.Resolve and Effects.GetGearSlot. A null
            // slot means the block is not a known gear data block.
            uint index = r.Resolve();
            slot = Effects.GetGearSlot(index);
            if (slot == null)
            {
                Plugin.L.LogError($"Crate '{Filter}': {where} '{r}' is not a valid " +
                    "PlayerOfflineGearDataBlock, entry skipped");
                return false;
            }
            return true;
        }

        /// <summary>List position of profile Index, or -1 when there is no such profile.</summary>
        public int FindProfilePos(int index) => Profiles.FindIndex(p => p.Index == index);

        /// <summary>
        /// Switches to profile position pos (-1 or out-of-range: no profile) and applies
        /// its per-profile use limit (<0: unlimited, 0: unusable). Enabled untouched.
        /// </summary>
        public void ApplyProfile(int pos)
        {
            // An out-of-range pos gives Remaining 0, so Usable becomes false. A profile with Limit
            // -1 sets Remaining to -1, which Usable treats as available.
            if (pos < 0 || pos >= Profiles.Count)
            {
                ProfilePos = -1;
                Remaining = 0;
            }
            else
            {
                ProfilePos = pos;
                Remaining = Profiles[pos].Limit;
            }
            UpdateActive();
        }

        /// <summary>Enables or disables the crate; plays a sound when the state changes.</summary>
        public void SetEnabled(bool enabled)
        {
            // Compare before assigning. Calling SetEnabled with the current value only refreshes
            // the interaction and plays no sound.
            bool changed = Enabled != enabled;
            Enabled = enabled;
            UpdateActive();
            if (changed)
            {
                PlaySound(enabled ? SOUND_ENABLE : SOUND_DISABLE);
            }
        }

        /// <summary>Posts a sound at the crate's position; failures are logged.</summary>
        private void PlaySound(uint id)
        {
            try
            {
                // The sound position falls back from the interaction to Root, then to the world
                // origin. After Unhook, Root is used.
                Vector3 pos = (Interact != null) ? Interact.transform.position :
                    (Root != null) ? Root.transform.position : Vector3.zero;
                CellSound.Post(id, pos);
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"Crate '{Filter}' sound {id}: {e.Message}");
            }
        }

        private void UpdateSprites()
        {
            // Weapon crates always show the "Gear" sprite set, whatever their profile Type.
            // Without a profile, null is passed.
            string? category = Category == CrateCategory.Gear ? "Gear" : Profile?.Type;
            m_ui?.Apply(Profile == null ? null : category, Usable);
        }

        /// <summary>
        /// Only Remaining 0 blocks use. Negative values mean unlimited.
        /// </summary>
        public bool Usable => Enabled && Profile != null && Remaining != 0;

        public void Consume()
        {
            // Unlimited (negative) and exhausted (0) counts stay as they are. For example,
            // Remaining 1 becomes 0 through SetRemaining, which then runs OnDepleted.
            if (Remaining > 0)
            {
                SetRemaining(Remaining - 1);
            }
        }

        /// <summary>Sets the current profile's remaining uses; runs depletion when they reach zero.</summary>
        public void SetRemaining(int value)
        {
            // Depletion fires only on a change from nonzero to zero, so setting 0 twice fires it
            // once. Going from -1 to 0 also counts as depletion.
            bool depleted = Remaining != 0 && value == 0;
            Remaining = value;
            UpdateActive();
            if (depleted)
            {
                OnDepleted();
            }
        }

        /// <summary>Restores synced state. Remaining via its setter.</summary>
        public void ApplyState(bool enabled, int profilePos, int remaining)
        {
            // ProfilePos is assigned without a range check, and Enabled is set directly, so no
            // enable or disable sound plays. Only the remaining-use transition can trigger
            // OnDepleted.
            ProfilePos = profilePos;
            Enabled = enabled;
            SetRemaining(remaining);
        }

        /// <summary>Plays the disable sound (if enabled) and fires the configured
        /// EventsOnUsed warden objective events.</summary>
        private void OnDepleted()
        {
            Plugin.Debug($"Crate '{Filter}' depleted");
            // The disable sound is skipped for a disabled crate.
            if (Enabled)
            {
                PlaySound(SOUND_DISABLE);
            }
            if (Def.EventsOnUsed == null)
            {
                return;
            }
            foreach (WardenObjectiveEventData? evt in Def.EventsOnUsed)
            {
                if (evt == null)
                {
                    continue;
                }
                try
                {
                    // Each event runs in its own try block, so one failing event does not stop the
                    // ones after it.
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(evt,
                        eWardenObjectiveEventTrigger.None, true, 0f);
                }
                catch (Exception e)
                {
                    Plugin.L.LogError($"Crate '{Filter}' EventsOnUsed: {e}");
                }
            }
        }

        /// <summary>
        /// Nothing happens once Interact is null. This includes after Unhook and for crates without
        /// an interaction, so their sprites and prompt are not updated either.
        /// </summary>
        private void UpdateActive()
        {
            if (Interact == null)
            {
                return;
            }
            // SetActive is called only when the state actually changes.
            bool shouldBeActive = Usable;
            if (Interact.IsActive != shouldBeActive)
            {
                Interact.SetActive(shouldBeActive);
            }
            UpdateSprites();
            RefreshPrompt();
        }

        private void SetupInteraction()
        {
            if (Interact == null)
            {
                return;
            }
            // A negative InteractDuration keeps the duration the interaction component already
            // has.
            if (Def.InteractDuration >= 0)
            {
                Interact.InteractDuration = Def.InteractDuration;
            }
            // The managed delegates are cast to Il2Cpp delegate types so they can be attached to
            // the game's events. The lambda reads Usable and Pending at call time.
            Interact.ExternalPlayerCanInteract += (Il2CppSystem.Func<Player.PlayerAgent, bool>)
                new Func<Player.PlayerAgent, bool>(delegate (Player.PlayerAgent _)
                {
                    return Usable && !Pending;
                });
            Interact.OnInteractionSelected += (Il2CppSystem.Action<Player.PlayerAgent, bool>)
                new Action<Player.PlayerAgent, bool>(OnSelected);
            Interact.OnInteractionTriggered += (Il2CppSystem.Action<Player.PlayerAgent>)
                new Action<Player.PlayerAgent>(OnTriggered);
        }

        private void OnSelected(Player.PlayerAgent agent, bool selected)
        {
            if (selected && agent != null && agent.IsLocallyOwned)
            {
                // force skips the IsSelected test in RefreshPrompt, so the prompt is written on
                // selection.
                RefreshPrompt(true);
            }
        }

        /// <summary>
        /// True when a weapon crate's current profile cannot swap for the agent's gear;
        /// resource crates never block.
        /// </summary>
        public bool BlockInput(Player.PlayerAgent agent) => Category == CrateCategory.Gear ?
            !Effects.Resolve(Profile!, agent).Valid : false;

        /// <summary>Localized remaining uses for the prompt suffix, in cyan; empty for unlimited profiles.</summary>
        private string UsesSuffix()
        {
            CrateProfile? profile = Profile;
            if (profile == null || profile.Limit < 0)
            {
                return "";
            }
            // Example: a formatted " (2/5)" splits into the leading space and "(2/5)". The result
            // is " <color=#00C8C8>(2/5)</color>", which keeps the spacing outside the color tag.
            string text = Texts.Format("InGame.OnAdditionalInteractionText.SupplyCrate.Uses",
                " ({0}/{1})", Remaining, profile.Limit);
            string body = text.TrimStart();
            return text[..(text.Length - body.Length)] + $"<color={USES_COLOR}>{body}</color>";
        }

        private string Button(string additionalId, string additionalFallback)
        {
            string bindingName;
            try
            {
                // Any failure while looking up the binding (including a null Interact) falls back
                // to the literal "[E]".
                bindingName = Localization.Text.Format(827,
                    new Il2CppSystem.Object[] { InputMapper.GetBindingName(Interact!.InputAction) });
            }
            catch
            {
                bindingName = "[E]";
            }
            // The result is the key binding, then the localized action text, then the uses suffix.
            return bindingName + Texts.Get(additionalId, additionalFallback) + UsesSuffix();
        }

        private static string Orange(string s) => "<color=orange>" + s + "</color>";

        /// <summary>
        /// Sets the interaction prompt for the local player. Resource crates show the resource
        /// header with the ResourceStation line; weapon crates show the WeaponStation swap line,
        /// or a red line with the remaining uses when the current gear cannot be swapped.
        /// </summary>
        public void RefreshPrompt(bool force = false)
        {
            // Without force, the prompt is only rewritten while the interaction is selected.
            // Unusable crates keep whatever prompt they had.
            if (Interact == null || !Usable || (!force && !Interact.IsSelected))
            {
                return;
            }
            Player.PlayerAgent? agent = Player.PlayerManager.GetLocalPlayerAgent();
            if (agent == null)
            {
                return;
            }
            string header, additional;
            if (Category == CrateCategory.Resource)
            {
                header = Texts.ResourceHeader(Profile!.Type);
                additional = Button("InGame.OnAdditionalInteractionText.ResourceStation", " TO REPLENISH");
            }
            else
            {
                // The swap plan is computed again on every refresh from the local agent's current
                // gear, so the prompt follows weapon changes.
                Effects.SwapPlan plan = Effects.Resolve(Profile!, agent);
                if (plan.Valid)
                {
                    header = Texts.Format("InGame.InteractionPrompt.WeaponStation.Swap",
                        "将 {0} 换为 {1}", Orange(plan.FromName), Orange(plan.ToName));
                    additional = Button("InGame.OnAdditionalInteractionText.WeaponStation", " 以交换");
                }
                else
                {
                    header = "<color=red>" + Texts.Get("InGame.InteractionPrompt.WeaponStation.CannotSwap",
                        "当前武器无法交换") + "</color>";
                    // The cannot-swap line shows no key binding, only the trimmed uses count.
                    additional = UsesSuffix().Trim();
                }
            }
            Interact.InteractionMessage = header;
            GuiManager.InteractionLayer.SetInteractPrompt(header, additional, default(ePUIMessageStyle));
        }

        private void OnTriggered(Player.PlayerAgent agent)
        {
            // Only the local owner's trigger is handled. Other players' triggers are ignored here.
            if (agent == null || !agent.IsLocallyOwned || !Usable)
            {
                return;
            }
            try
            {
                // A weapon crate whose swap is not valid for this agent does nothing, and no use
                // is consumed.
                if (Category == CrateCategory.Gear && !Effects.Resolve(Profile!, agent).Valid)
                {
                    return;
                }
                // Unlimited profile of either category: apply immediately on trigger.
                if (Profile!.Limit < 0)
                {
                    Execute(agent);
                }
                else
                {
                    // Limited profiles do not apply or count down here. The request is passed to
                    // CrateManager.
                    CrateManager.RequestUse(this, agent);
                }
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"Crate '{Filter}' OnTriggered: {e}");
            }
        }

        /// <summary>Applies the current profile to the agent: resource pack or weapon swap.</summary>
        public void Execute(Player.PlayerAgent agent)
        {
            // Execute does not change Remaining. The caller is responsible for counting uses.
            CrateProfile? profile = Profile;
            if (profile == null)
            {
                return;
            }
            bool ok = false;
            if (Category == CrateCategory.Resource)
            {
                // With no ItemID, the type's default item is used, and PackUses falls back to 1.
                Effects.GiveResourcePack(agent, profile.ItemID ?? Effects.DefaultItemID(profile.Type),
                    profile.PackUses ?? 1);
                ok = true;
            }
            else
            {
                ok = Effects.Swap(Effects.Resolve(profile, agent));
            }
            if (ok)
            {
                // The apply sound plays only after a successful pack or swap.
                agent.Sound.Post(AK.EVENTS.AMMOPACK_APPLY, true);
            }
            Plugin.Debug($"Crate '{Filter}' used by {agent.PlayerName} ok={ok}");
        }

        /// <summary>Level changing / rundown: stop touching destroyed objects.</summary>
        public void Unhook()
        {
            // Only the interaction is released. After this, UpdateActive and RefreshPrompt return
            // early, while m_ui and Root stay set.
            Interact = null;
        }

        /// <summary>
        /// Null when the crate has no root object, so UpdateSprites skips the UI.
        /// </summary>
        private readonly CrateUI? m_ui;
    }
}
