/*
 * Pauses, resumes and stops the objective timer of an external library by reaching its
 * EntryPoint.TimerMods and Coroutines static properties through reflection. Pause stores the
 * current speed modifier, sets it to 0 and enables a hidden MonoBehaviour driver that calls
 * TickPausedCountdown every frame. In countdown mode the tick adds each frame's deltaTime to
 * TimeModifier. A generation counter lets the tick ignore calls from a pause that has already
 * ended. Countdown or count-up is decided from the HUD timer text, and the pause ends on Resume,
 * on Stop, on leaving InLevel, or when a checkpoint reload is detected.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor;

internal static class TOAAWOTimerEvents
{
    /// <summary>
    /// Restored when the captured speed is about 0, and always written by Stop.
    /// </summary>
    private const float DefaultResumeSpeed = 1f;
    /// <summary>
    /// While paused, the HUD text is read again at most once per this many real seconds.
    /// </summary>
    private const float TimerModeProbeInterval = 0.25f;

    /// <summary>
    /// _pauseActive gates the per-frame tick, and _pausedByMELDARIA gates Resume. Every path in this
    /// class sets or clears them together.
    /// </summary>
    private static bool _pauseActive;
    private static bool _pausedByMELDARIA;
    /// <summary>
    /// Incremented by Pause, Resume and Stop. The driver copies it at BeginPause, and a tick
    /// carrying an older value does nothing.
    /// </summary>
    private static int _pauseGeneration;
    /// <summary>
    /// Throttles the pause debug log: first 1 s after Pause, then every 10 s.
    /// </summary>
    private static float _nextPauseTickLogTime;
    private static float _nextTimerModeProbeTime;

    internal static void Pause(GameData.WardenObjectiveEventData eventData)
    {
        if (!AWOTimerBridge.IsAvailable)
        {
            MELDARIARuntime.Log?.LogWarning("MELDARIA_PauseAWOTimer ignored because AWO EntryPoint.TimerMods was not found.");
            return;
        }

        // A second Pause would otherwise read back the 0 speed written below and store that as the
        // resume speed.
        if (_pauseActive)
        {
            MELDARIARuntime.Log?.LogDebug("MELDARIA_PauseAWOTimer ignored because AWO timer is already paused by MELDARIA.");
            return;
        }

        _resumeSpeed = AWOTimerBridge.GetSpeedModifier();
        // For example, a captured speed of 0 is stored as 1, so Resume does not restore a stopped
        // timer.
        if (Mathf.Approximately(_resumeSpeed, 0f))
        {
            _resumeSpeed = DefaultResumeSpeed;
        }

        // If the HUD text is empty, the mode starts as Unknown and stays so until a later probe
        // detects it.
        _lastHudTimerText = AWOTimerBridge.GetHudTimerText();
        _pauseMode = AWOTimerBridge.DetectTimerMode(_lastHudTimerText);
        _nextTimerModeProbeTime = Time.realtimeSinceStartup + TimerModeProbeInterval;
        _pauseActive = true;
        _pausedByMELDARIA = true;
        _pauseGeneration++;
        _nextPauseTickLogTime = Time.realtimeSinceStartup + 1f;

        // Accumulation in the tick starts from a zeroed TimeModifier.
        AWOTimerBridge.ClearTimeModifier();
        AWOTimerBridge.SetSpeedModifier(0f);
        // Ensure creates the driver on first use. BeginPause records the generation and the
        // checkpoint count the tick checks.
        TOAAWOTimerPauseDriver.Ensure().BeginPause(_pauseGeneration);

        MELDARIARuntime.Log?.LogMessage($"MELDARIA_PauseAWOTimer paused AWO timer. StoredResumeSpeed={_resumeSpeed:0.###}, DetectedMode={AWOTimerBridge.TimerModeToString(_pauseMode)}, HudText='{_lastHudTimerText}'.");
    }

    internal static void Resume(GameData.WardenObjectiveEventData eventData)
    {
        if (!AWOTimerBridge.IsAvailable)
        {
            MELDARIARuntime.Log?.LogWarning("MELDARIA_ResumeAWOTimer ignored because AWO EntryPoint.TimerMods was not found.");
            return;
        }

        // Only a pause started by Pause here can be resumed.
        if (!_pausedByMELDARIA)
        {
            MELDARIARuntime.Log?.LogDebug("MELDARIA_ResumeAWOTimer ignored because MELDARIA has not paused an AWO timer.");
            return;
        }

        _pauseActive = false;
        _pausedByMELDARIA = false;
        // Invalidates any tick still pending from the ended pause.
        _pauseGeneration++;
        _pauseMode = TimerMode.Unknown;
        _lastHudTimerText = string.Empty;
        TOAAWOTimerPauseDriver.Ensure().EndPause();

        // Discards the TimeModifier accumulated while paused, then restores the stored speed,
        // falling back to 1 if it is about 0.
        AWOTimerBridge.ClearTimeModifier();
        AWOTimerBridge.SetSpeedModifier(Mathf.Approximately(_resumeSpeed, 0f) ? DefaultResumeSpeed : _resumeSpeed);
        MELDARIARuntime.Log?.LogMessage($"MELDARIA_ResumeAWOTimer resumed AWO timer. ResumeSpeed={AWOTimerBridge.GetSpeedModifier():0.###}.");
    }

    /// <summary>
    /// Runs whether or not a pause is active and resets the local state even if AWO is not present.
    /// The AWO writes only happen when the bridge is available.
    /// </summary>
    internal static void Stop(GameData.WardenObjectiveEventData eventData)
    {
        _pauseActive = false;
        _pausedByMELDARIA = false;
        _pauseGeneration++;
        _pauseMode = TimerMode.Unknown;
        _lastHudTimerText = string.Empty;
        TOAAWOTimerPauseDriver.Ensure().EndPause();

        if (AWOTimerBridge.IsAvailable)
        {
            AWOTimerBridge.ClearTimeModifier();
            AWOTimerBridge.SetSpeedModifier(DefaultResumeSpeed);
            // Writes the current real time into Coroutines.CountdownStarted when that property was
            // found. Otherwise SetFloat returns silently.
            AWOTimerBridge.ResetCountdownStarted();
        }

        // Any exception from the HUD calls becomes a warning instead of reaching the event caller.
        try
        {
            GuiManager.PlayerLayer.m_objectiveTimer.SetTimerActive(false, true);
            GuiManager.PlayerLayer.m_objectiveTimer.SetTimerTextEnabled(false);
            MELDARIARuntime.Log?.LogMessage("MELDARIA_StopAWOTimer stopped and hid the current AWO objective timer HUD.");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogWarning($"MELDARIA_StopAWOTimer could not hide objective timer HUD: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Called each frame from the driver's Update while it is enabled.
    /// </summary>
    internal static void TickPausedCountdown(int generation, int reloadCount)
    {
        if (!_pauseActive || generation != _pauseGeneration)
        {
            return;
        }

        // Ends the pause locally if the game left InLevel or CheckpointUsage rose past the value
        // captured at BeginPause (recorded 2, now 3). This path only clears the local state and
        // disables the driver. It does not change AWO's modifiers here.
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel || reloadCount < CheckpointManager.CheckpointUsage)
        {
            _pauseActive = false;
            _pausedByMELDARIA = false;
            _pauseMode = TimerMode.Unknown;
            _lastHudTimerText = string.Empty;
            TOAAWOTimerPauseDriver.Ensure().EndPause();
            return;
        }

        // Speed 0 is written again every frame, so a speed change made elsewhere is overwritten
        // while the pause lasts.
        AWOTimerBridge.SetSpeedModifier(0f);
        TimerMode mode = GetCurrentPauseMode();
        // At 60 fps each frame adds about 0.0167, so one paused second adds about 1 to
        // TimeModifier. Count-up or Unknown keeps it at 0.
        if (mode == TimerMode.Countdown)
        {
            AWOTimerBridge.AddTimeModifier(Time.deltaTime);
        }
        else
        {
            AWOTimerBridge.ClearTimeModifier();
        }

        // After the first log at 1 s, the next is scheduled 10 s later.
        if (Time.realtimeSinceStartup >= _nextPauseTickLogTime)
        {
            _nextPauseTickLogTime = Time.realtimeSinceStartup + 10f;
            MELDARIARuntime.Log?.LogDebug($"MELDARIA AWO timer pause tick. DetectedMode={AWOTimerBridge.TimerModeToString(mode)}, SpeedModifier={AWOTimerBridge.GetSpeedModifier():0.###}, TimeModifier={AWOTimerBridge.GetTimeModifier():0.###}, HudText='{_lastHudTimerText}'.");
        }
    }

    /// <summary>
    /// Returns the cached mode between probes. A probe that reads Unknown keeps the previous mode,
    /// so a blank HUD frame does not undo a detected countdown.
    /// </summary>
    private static TimerMode GetCurrentPauseMode()
    {
        if (Time.realtimeSinceStartup < _nextTimerModeProbeTime)
        {
            return _pauseMode;
        }

        _nextTimerModeProbeTime = Time.realtimeSinceStartup + TimerModeProbeInterval;
        _lastHudTimerText = AWOTimerBridge.GetHudTimerText();

        TimerMode detected = AWOTimerBridge.DetectTimerMode(_lastHudTimerText);
        if (detected != TimerMode.Unknown)
        {
            _pauseMode = detected;
        }

        return _pauseMode;
    }

    /// <summary>
    /// Speed restored by Resume, captured by Pause.
    /// </summary>
    private static float _resumeSpeed = DefaultResumeSpeed;
    private static TimerMode _pauseMode = TimerMode.Unknown;
    private static string _lastHudTimerText = string.Empty;

    /// <summary>
    /// Local reflection bridge for AWOLib's EntryPoint.TimerMods.
    /// MELDARIA intentionally does not reference AWOLib at compile time or runtime;
    /// this keeps installations without AWOLib safe.
    /// </summary>
    private static class AWOTimerBridge
    {
        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried on later calls.
        /// </summary>
        private static bool _resolved;
        private static Type? _timerModsType;
        private static Type? _coroutinesType;
        private static PropertyInfo? _timeModifier;
        private static PropertyInfo? _speedModifier;
        private static PropertyInfo? _countdownStarted;
        /// <summary>
        /// Compiled delegates are tried first. The PropertyInfo fields serve as the fallback path.
        /// </summary>
        private static Func<float>? _getTimeModifier;
        private static Action<float>? _setTimeModifier;
        private static Func<float>? _getSpeedModifier;
        private static Action<float>? _setSpeedModifier;
        private static Action<float>? _setCountdownStarted;

        /// <summary>
        /// Needs the TimerMods type plus read and write access to both TimeModifier and
        /// SpeedModifier. CountdownStarted is optional.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                Resolve();
                return _timerModsType != null
                    && CanReadWrite(_timeModifier, _getTimeModifier, _setTimeModifier)
                    && CanReadWrite(_speedModifier, _getSpeedModifier, _setSpeedModifier);
            }
        }

        internal static float GetSpeedModifier()
        {
            Resolve();
            // If the speed cannot be read, this returns 1.
            return GetFloat(_speedModifier, _getSpeedModifier, DefaultResumeSpeed);
        }

        internal static void SetSpeedModifier(float value)
        {
            Resolve();
            SetFloat(_speedModifier, _setSpeedModifier, value);
        }

        /// <summary>
        /// Read-modify-write. If the read fails, the sum starts from 0.
        /// </summary>
        internal static void AddTimeModifier(float delta)
        {
            Resolve();
            float current = GetFloat(_timeModifier, _getTimeModifier, 0f);
            SetFloat(_timeModifier, _setTimeModifier, current + delta);
        }

        internal static void ClearTimeModifier()
        {
            Resolve();
            SetFloat(_timeModifier, _setTimeModifier, 0f);
        }

        internal static float GetTimeModifier()
        {
            Resolve();
            return GetFloat(_timeModifier, _getTimeModifier, 0f);
        }

        internal static void ResetCountdownStarted()
        {
            Resolve();
            SetFloat(_countdownStarted, _setCountdownStarted, Time.realtimeSinceStartup);
        }

        internal static string GetDetectedTimerMode()
        {
            return TimerModeToString(DetectTimerMode(GetHudTimerText()));
        }

        /// <summary>
        /// Tags are stripped first. Any colon means Countdown, so
        /// "&lt;color=red&gt;01:30&lt;/color&gt;" becomes "01:30" and counts as Countdown, while
        /// "45" counts as Countup. Null or whitespace text is Unknown.
        /// </summary>
        internal static TimerMode DetectTimerMode(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return TimerMode.Unknown;
            }

            string visible = StripRichText(text);
            return visible.Contains(":") ? TimerMode.Countdown : TimerMode.Countup;
        }

        internal static string TimerModeToString(TimerMode mode)
        {
            return mode switch
            {
                TimerMode.Countdown => "Countdown",
                TimerMode.Countup => "Countup",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Each null link in the chain, or any exception, yields an empty string.
        /// </summary>
        internal static string GetHudTimerText()
        {
            try
            {
                return GuiManager.PlayerLayer?.m_objectiveTimer?.m_timerText?.text ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks for AWO.EntryPoint in any loaded assembly, then its nested TimerMods and
        /// Coroutines types, then their static properties, public or not. Any step that finds
        /// nothing leaves the later fields null.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            Type? entryPoint = FindType("AWO.EntryPoint");
            if (entryPoint == null)
            {
                return;
            }

            _timerModsType = entryPoint.GetNestedType("TimerMods", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _coroutinesType = entryPoint.GetNestedType("Coroutines", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            _timeModifier = _timerModsType?.GetProperty("TimeModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _speedModifier = _timerModsType?.GetProperty("SpeedModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _countdownStarted = _coroutinesType?.GetProperty("CountdownStarted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            _getTimeModifier = CreateGetter(_timeModifier);
            _setTimeModifier = CreateSetter(_timeModifier);
            _getSpeedModifier = CreateGetter(_speedModifier);
            _setSpeedModifier = CreateSetter(_speedModifier);
            _setCountdownStarted = CreateSetter(_countdownStarted);
        }

        /// <summary>
        /// Returns the first assembly's match. An exception from one assembly skips only that
        /// assembly.
        /// </summary>
        private static Type? FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type? type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                    // Some plugin/proxy assemblies may not expose all nested types cleanly.
                }
            }

            return null;
        }

        /// <summary>
        /// True when both delegates exist, or when the property itself is readable and writable.
        /// </summary>
        private static bool CanReadWrite(PropertyInfo? property, Func<float>? getter, Action<float>? setter)
        {
            if (getter != null && setter != null)
            {
                return true;
            }

            return property != null && property.CanRead && property.CanWrite;
        }

        /// <summary>
        /// CreateDelegate throws if the getter is not a static method returning float. That returns
        /// null and leaves only the PropertyInfo path.
        /// </summary>
        private static Func<float>? CreateGetter(PropertyInfo? property)
        {
            try
            {
                MethodInfo? method = property?.GetGetMethod(nonPublic: true);
                return method == null ? null : method.CreateDelegate<Func<float>>();
            }
            catch
            {
                return null;
            }
        }

        private static Action<float>? CreateSetter(PropertyInfo? property)
        {
            try
            {
                MethodInfo? method = property?.GetSetMethod(nonPublic: true);
                return method == null ? null : method.CreateDelegate<Action<float>>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the delegate, then reflection. A missing property, an exception or a non-float
        /// value gives the fallback.
        /// </summary>
        private static float GetFloat(PropertyInfo? property, Func<float>? getter, float fallback)
        {
            if (getter != null)
            {
                try
                {
                    return getter();
                }
                catch
                {
                    // Fall through to PropertyInfo if the delegate cannot be invoked.
                }
            }

            if (property == null)
            {
                return fallback;
            }

            try
            {
                object? value = property.GetValue(null);
                return value is float floatValue ? floatValue : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Only a failure on the reflection path is logged. A missing property is ignored silently.
        /// </summary>
        private static void SetFloat(PropertyInfo? property, Action<float>? setter, float value)
        {
            if (setter != null)
            {
                try
                {
                    setter(value);
                    return;
                }
                catch
                {
                    // Fall through to PropertyInfo if the delegate was created but cannot be invoked in this IL2CPP environment.
                }
            }

            if (property == null)
            {
                return;
            }

            try
            {
                property.SetValue(null, value);
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA AWO timer bridge could not set {property.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the first "&lt;...&gt;" span on each pass, at most 32 passes.
        /// "&lt;b&gt;1:00&lt;/b&gt;" becomes "1:00" after two passes, and a '&lt;' with no later
        /// '&gt;' stops the loop with the rest of the text kept.
        /// </summary>
        private static string StripRichText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            int scanGuard = 0;
            while (scanGuard++ < 32)
            {
                int open = text.IndexOf('<');
                if (open < 0)
                {
                    break;
                }

                int close = text.IndexOf('>', open);
                if (close < 0)
                {
                    break;
                }

                text = text.Remove(open, close - open + 1);
            }

            return text;
        }
    }

    private enum TimerMode
    {
        Unknown,
        Countdown,
        Countup,
    }
}

/// <summary>
/// Used only while MELDARIA is forcing AWO's countdown timer to stay at the value captured before the timer paused.
/// </summary>
internal sealed class TOAAWOTimerPauseDriver : MonoBehaviour
{
    /// <summary>
    /// Compared through UnityEngine.Object's overloaded operator, so a destroyed driver counts as
    /// null and Ensure recreates it.
    /// </summary>
    private static TOAAWOTimerPauseDriver? _instance;
    private int _generation;
    private int _reloadCount;

    static TOAAWOTimerPauseDriver()
    {
        // The type must be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<TOAAWOTimerPauseDriver>();
    }

    internal static TOAAWOTimerPauseDriver Ensure()
    {
        if (_instance != null)
        {
            return _instance;
        }

        // The object is hidden, not saved, and kept across scene loads. It starts disabled, so
        // Update does not run before BeginPause.
        GameObject driverObject = new GameObject("MELDARIA_AWOTimerPauseDriver");
        driverObject.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(driverObject);
        _instance = driverObject.AddComponent<TOAAWOTimerPauseDriver>();
        _instance.enabled = false;
        return _instance;
    }

    /// <summary>
    /// Stores the values TickPausedCountdown checks for staleness and reloads. Enabling the
    /// component starts the Update calls.
    /// </summary>
    internal void BeginPause(int generation)
    {
        _generation = generation;
        _reloadCount = CheckpointManager.CheckpointUsage;
        enabled = true;
    }

    /// <summary>
    /// Disabling stops Update. The stored generation and reload count stay until the next
    /// BeginPause.
    /// </summary>
    internal void EndPause()
    {
        enabled = false;
    }

    private void Update()
    {
        TOAAWOTimerEvents.TickPausedCountdown(_generation, _reloadCount);
    }
}
