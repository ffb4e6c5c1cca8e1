/*
 * Checks the plugin's startup as Game performs it. The checks cover the features it logs as on,
 * the settings it writes to calmebex.optimizations.cfg, the stack trace types it sets, and when
 * scene loads log the feature counters. The last test runs the example program twice as a child
 * process in a fresh folder, editing its settings between the runs.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace NorteTo.Tests;

public class PluginTests
{
    [Fact]
    public void StartAppliesEachFeatureAndKeepsEverySettingInTheFile()
    {
        // Reading the log first runs Game's static constructor, so the startup lines are already
        // there.
        var log = Game.Log();
        foreach (var feature in new[] { "UnityStackTraces", "SceneScanRegistry", "FairAIConfigCache", "TheComplexProcTextures" })
            Assert.Contains($"[Info   :NorteTo] {feature}: on", log);
        var settings = File.ReadAllText("BepInEx/config/calmebex.optimizations.cfg");
        // Game's file held only VerboseLogging; the other lines appear because the stub's Bind
        // rewrites the file with every bound entry.
        foreach (var setting in new[] { "VerboseLogging = true", "TypeLookupIndex = true", "TheComplexTextureCache = true",
                                        "TheComplexFastMeshAppend = true", "SkipIdleOpenXR = true", "SkipLogStackTraces = true" })
            Assert.Contains(setting, settings);
    }

    [Fact]
    public void LogAndWarningLoseTheirStackTracesAndErrorKeepsItsOwn()
    {
        // All three types read ScriptOnly before the change, which is the stub's answer for a type
        // never set.
        Assert.Contains("Stack trace types before: Log=ScriptOnly Warning=ScriptOnly Error=ScriptOnly", Game.Log());
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Error));
    }

    [Fact]
    public void OnlyTheFirstMainMenuLoadLogsTheStartupLine()
    {
        // Game's constructor already loaded MainMenu once, so after this second load the whole log
        // must still hold exactly one Startup line.
        SceneManager.LoadScene("MainMenu");
        var log = Game.Log();
        Assert.Single(Regex.Matches(log, @"\] Startup: "));
        Assert.Contains("Startup: preloader not installed (BepInEx/patchers/NorteTo), TypeLookupIndex inactive", log);
    }

    [Fact]
    public void ASceneLoadLogsTheFeatureCountersOnlyWhenTheyChanged()
    {
        // This load lets counters moved by other tests be logged before the length is noted, so
        // the Level2 load has nothing to report.
        SceneManager.LoadScene("Level1");
        int before = Game.Log().Length;
        SceneManager.LoadScene("Level2");
        Assert.Equal("", Game.Log()[before..]);
        // A single Fair AI lookup moves that cache's counters, so the Level3 load logs one line
        // carrying both features' Stats.
        FairAI.Plugin.Can("Turret");
        SceneManager.LoadScene("Level3");
        Assert.Equal($"[Info   :NorteTo] {TheComplexProcTextures.Stats()}; {FairAIConfigCache.Stats()}\n", Game.Log()[before..]);
    }

    [Fact]
    public void TheExampleRestoresItsTexturesAtTheNextStartAndUsesEditedSettings()
    {
        // A separate folder keeps the example's config and cache files apart from Game's folder.
        var folder = Directory.CreateTempSubdirectory("norteto-example-").FullName;
        var first = RunExample(folder);
        // The cache starts empty, and the example makes seven generator calls. Each call counts as
        // one generated, even MakeWear(4, 64), which returns four textures, so the total is 7.
        Assert.Contains("TheComplexProcTextures: 0 restored from cache in 0 ms, 7 generated", first);
        Assert.Contains("SceneScanRegistry: tracking SandSpiderWebTrap", first);
        var settings = Path.Combine(folder, "BepInEx/config/calmebex.optimizations.cfg");
        // Replace changes every line reading Enabled = true, not just one. The three edits must
        // show up in the second run as features reported off.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("SkipLogStackTraces = true", "SkipLogStackTraces = false")
            .Replace("Enabled = true", "Enabled = false").Replace("FairAIConfigCache = true", "FairAIConfigCache = false"));

        var second = RunExample(folder);
        Assert.Contains("UnityStackTraces: off", second);
        Assert.Contains("SceneScanRegistry: off", second);
        Assert.Contains("FairAIConfigCache: off", second);
        Assert.DoesNotContain("tracking SandSpiderWebTrap", second);
        Assert.DoesNotContain("patched Fair AI", second);
        // TheComplexTextureCache was left on, so the files the first run wrote during its closing
        // one-second sleep restore all seven calls.
        Assert.Contains("TheComplexProcTextures: 7 restored from cache", second);
    }

    static string RunExample(string folder)
    {
        // The working directory becomes the game's folder, because the stub's Paths build the
        // config and cache paths from the current directory.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
            { WorkingDirectory = folder, RedirectStandardOutput = true };
        using var example = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child process.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Equal(0, example.ExitCode);
        return output;
    }
}
