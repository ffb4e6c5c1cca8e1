/*
 * Turns off stack-trace capture for Unity's Log and Warning messages, process-wide, when its
 * config option is on.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorteTo;

/// <summary>
/// By default Unity captures a stack trace for every Debug.Log/Debug.LogWarning, whether or not anything
/// reads it, which allocates a little garbage for every logged line.
///
/// Errors and exceptions keep their trace. The change is process-wide (it is a global Unity application
/// setting), so it is applied once at load rather than per scene.
/// </summary>
internal sealed class UnityStackTraces : Feature
{
    private ConfigEntry<bool> _enabled;

    internal override string Name => "UnityStackTraces";

    internal override bool Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Logging", "SkipLogStackTraces", true,
            "Stop Unity from capturing a stack trace for every Debug.Log/LogWarning (errors and exceptions keep theirs).");
        return _enabled.Value;
    }

    internal override void Apply()
    {
        // Records the previous settings first, so the verbose log shows what was replaced.
        Plugin.Verbose($"Stack trace types before: Log={Application.GetStackTraceLogType(LogType.Log)} Warning={Application.GetStackTraceLogType(LogType.Warning)} Error={Application.GetStackTraceLogType(LogType.Error)}");
        // Only Log and Warning change; Error, Assert and Exception keep whatever trace setting
        // they already had.
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
    }
}
