using Agents;
using Enemies;
using GameData;
using HarmonyLib;
using Localization;
using AldeTor.MELDARIAPort.Utils;
using UnityEngine;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Patch_FixScoutFreeze
{
    // 0.48 Scout 프리징 현상 수정

    // Scout 가 0.48 부터 Scream을 실제로 지르는등, 로직이 변경되었다. 이때 CooldownTimer에 등록된 Repel 로직을 실행할때 null exception으로 인해 실행되지 않는 버그가 있었다.

    // Target 이 파괴/제거되는등 null 이 된 상태에서 이런 문제가 발생하였고, null exception 을 throw 하지 않도록 변경했다.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ES_ScoutScream), nameof(ES_ScoutScream.CommonUpdate))]
    static bool Pre_CommonUpdate(ES_ScoutScream __instance)
    {
        // While Target is null, the original CommonUpdate is skipped for that frame. It resumes
        // once a target exists again.
        if (__instance.m_ai.Target == null)
        {
            return false;
        }

        return true;
    }
}
