// Starts the plugin once for the whole run, as the mod loader does, in a new game folder whose settings turn
// VerboseLogging on; Fair AI starts after it. Everything logged is kept for the tests to read.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorteTo.Tests;

static class Game
{
    static readonly StringWriter Output = new();
    internal static readonly Plugin Plugin;

    static Game()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("norteto-game-").FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/calmebex.optimizations.cfg", "[General]\nVerboseLogging = true\n");
        Console.SetOut(Output);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        StartFairAI();
        SceneManager.LoadScene("MainMenu");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void StartFairAI() => new GameObject("FairAI").AddComponent<FairAI.Plugin>();

    // All that was logged so far; a test reads what it caused from the length it noted before.
    internal static string Log() => Output.ToString();
}
