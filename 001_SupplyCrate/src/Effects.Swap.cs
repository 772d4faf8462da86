using System;
using System.Linq;
using GameData;
using Il2CppInterop.Runtime;
using Player;

namespace SupplyCrate;

internal static partial class Effects {
    /// <summary>
    /// Plans the swap of the agent's wielded gear slot. Uniform: the GearList entry for that slot
    /// gives the target, unless it is already worn. Map: the GearMap entry whose From is the worn
    /// gear gives the target. No target (or no profile, or a wielded slot that holds no gear) gives
    /// an invalid plan.
    /// </summary>
    public static SwapPlan Resolve(CrateProfile profile, PlayerAgent agent) {
        var plan = new SwapPlan();
        if (profile == null || agent == null) return plan;
        plan.Slot = agent.Inventory.WieldedSlot;
        if (!IsGearSlot(plan.Slot)) return plan;
        var worn = GetGear(agent, plan.Slot);
        uint? wornId = GetOfflineGearID(worn);
        uint target = 0;
        if (profile.Type == "Uniform") {
            target = profile.GearList?.FirstOrDefault(e => ToInventorySlot(e.Slot!.Value) == plan.Slot)?.To?.Resolve() ?? 0;
            if (target == wornId) target = 0;
        } else if (wornId != null) {
            target = profile.GearMap?.FirstOrDefault(e => e.From?.Resolve() == wornId)?.To?.Resolve() ?? 0;
        }
        plan.Target = target == 0 ? null : PlayerOfflineGearDataBlock.GetBlock(target);
        plan.FromName = DisplayName(worn);
        plan.ToName = plan.Target == null ? null : GearName(plan.Target);
        return plan;
    }

    /// <summary>
    /// Reads an archetype's PublicName straight from IL2CPP memory: the field offsets of
    /// PublicName, LocalizedText.Id and LocalizedText.UntranslatedText are looked up once from the
    /// objects' classes. False when a field is not found.
    /// </summary>
    private static unsafe bool RawLocalizedText(IntPtr archPtr, out uint id, out string untranslated) {
        id = 0;
        untranslated = null;
        if (archPtr == IntPtr.Zero) return false;
        if (!s_rawInit) {
            IntPtr pub = IL2CPP.GetIl2CppField(IL2CPP.il2cpp_object_get_class(archPtr), "<PublicName>k__BackingField");
            if (pub == IntPtr.Zero) { s_rawInit = true; return false; }
            s_offPublicName = IL2CPP.il2cpp_field_get_offset(pub);
            IntPtr sample = *(IntPtr*)(archPtr + (int)s_offPublicName);
            if (sample == IntPtr.Zero) return false;
            IntPtr textClass = IL2CPP.il2cpp_object_get_class(sample);
            IntPtr fid = IL2CPP.GetIl2CppField(textClass, "Id"), ftext = IL2CPP.GetIl2CppField(textClass, "UntranslatedText");
            s_rawInit = true;
            s_rawOk = fid != IntPtr.Zero && ftext != IntPtr.Zero;
            if (s_rawOk) {
                s_offId = IL2CPP.il2cpp_field_get_offset(fid);
                s_offText = IL2CPP.il2cpp_field_get_offset(ftext);
            }
        }
        if (!s_rawOk) return false;
        IntPtr text = *(IntPtr*)(archPtr + (int)s_offPublicName);
        if (text == IntPtr.Zero) return false;
        id = *(uint*)(text + (int)s_offId);
        untranslated = IL2CPP.Il2CppStringToManaged(*(IntPtr*)(text + (int)s_offText));
        return true;
    }
}
