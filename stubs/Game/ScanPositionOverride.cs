// Stand-in for the ScanPositionOverride mod: only its plug-in, which AldeTor names as a hard
// dependency; nothing of it is called.
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace ScanPositionOverride
{
    [BepInPlugin("ScanPositionOverride", "ScanPositionOverride", "1.0.0")]
    public sealed class EntryPoint : BasePlugin
    {
        public override void Load() => Log.LogInfo("ScanPositionOverride stand-in ready");
    }
}
