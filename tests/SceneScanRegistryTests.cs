/*
 * Tests the SceneScanRegistry patch on Object.FindObjectsOfType and FindObjectsByType with
 * inactive objects excluded. After each change, every answer is compared, id by id and in order,
 * with the engine's own scan that includes inactive objects and is then filtered by
 * activeInHierarchy. The small MonoBehaviour types below give the registry Awake methods to hook,
 * a subclass with its own Awake, a type scanned too slowly and a type with no Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace NorteTo.Tests;

/// <summary>
/// CarLever derives from Lever but declares its own Awake, so hooking Lever.Awake alone would miss
/// CarLever instances.
/// </summary>
public class Lever : MonoBehaviour { void Awake() { } }
public class CarLever : Lever { void Awake() { } }
public class Gear : MonoBehaviour { void Awake() { } }
public class SlowGear : MonoBehaviour { void Awake() { } }
/// <summary>
/// NoAwake declares no Awake, so the registry has nothing to hook on it.
/// </summary>
public class NoAwake : MonoBehaviour { }

public class SceneScanRegistryTests
{
    /// <summary>
    /// The ids keep the order the scan returned, so Assert.Equal also checks order; the stub's scan
    /// returns live objects in instance-id order.
    /// </summary>
    static int[] Ids(IEnumerable<Object> objects) => objects.Select(o => o.GetInstanceID()).ToArray();

    // Checks both scans against the engine's own answer, asked for with inactive objects, which always go to it.
    static void AssertScansMatchTheEngine(Type type)
    {
        var engine = Ids(Object.FindObjectsOfType(type, true).Where(o => ((Component)o).gameObject.activeInHierarchy));
        Assert.Equal(engine, Ids(Object.FindObjectsOfType(type, false)));
        Assert.Equal(engine, Ids(Object.FindObjectsByType(type, FindObjectsInactive.Exclude, FindObjectsSortMode.None)));
    }

    [Fact]
    public void ScansOfATrackedTypeAreAnsweredFromTheRegistryAsTheEngineAnswersThem()
    {
        int before = Game.Log().Length;
        // Three webs are created, and the tracking line must report them as 3 live.
        var webs = Enumerable.Range(0, 3).Select(i => new GameObject($"Web{i}").AddComponent<SandSpiderWebTrap>()).ToArray();
        AssertScansMatchTheEngine(typeof(SandSpiderWebTrap));
        Assert.Contains("SceneScanRegistry: tracking SandSpiderWebTrap (hooked SandSpiderWebTrap.Awake, 3 live)", Game.Log()[before..]);
        new GameObject("Web3").AddComponent<SandSpiderWebTrap>();
        AssertScansMatchTheEngine(typeof(SandSpiderWebTrap));
        // In the stub, destroying the GameObject also destroys its components, so this web leaves
        // the live set.
        Object.Destroy(webs[0].gameObject);
        AssertScansMatchTheEngine(typeof(SandSpiderWebTrap));
        // A deactivated web stays live: Exclude scans must drop it, while an Include scan still
        // returns it.
        webs[1].gameObject.SetActive(false);
        AssertScansMatchTheEngine(typeof(SandSpiderWebTrap));
        Assert.Contains(webs[1], Object.FindObjectsByType(typeof(SandSpiderWebTrap), FindObjectsInactive.Include, FindObjectsSortMode.None));

        // The scene load validates the tracked set. Four webs were made, one was destroyed and one
        // was deactivated, which leaves the 2 live the log must show.
        SceneManager.LoadScene("Level1");
        AssertScansMatchTheEngine(typeof(SandSpiderWebTrap));
        Assert.Matches(@"SandSpiderWebTrap validated \(2 live, [1-9]\d* served so far\)", Game.Log()[before..]);
    }

    [Fact]
    public void AnUnseenSubclassWithItsOwnAwakeIsAdoptedAndCheckedAgain()
    {
        int before = Game.Log().Length;
        // Each helper call makes two scans that exclude inactive objects, so three calls give six,
        // the same count after which Gear becomes tracked below.
        new GameObject("Lever").AddComponent<Lever>();
        for (int i = 0; i < 3; i++) AssertScansMatchTheEngine(typeof(Lever));
        Assert.Contains("SceneScanRegistry: tracking NorteTo.Tests.Lever", Game.Log()[before..]);

        SceneManager.LoadScene("Level1");
        // A subclass with its own Awake makes the registry hook that Awake too and validate again
        // instead of dropping Lever.
        new GameObject("CarLever").AddComponent<CarLever>();
        AssertScansMatchTheEngine(typeof(Lever));
        Assert.Contains("SceneScanRegistry: Lever: hooked a subclass Awake, re-validating", Game.Log()[before..]);
        // A second CarLever needs no new hook, and tracking must go on.
        new GameObject("CarLever").AddComponent<CarLever>();
        AssertScansMatchTheEngine(typeof(Lever));
        Assert.DoesNotContain("stopped tracking", Game.Log()[before..]);
    }

    [Fact]
    public void OnlyAMonoBehaviourWithAnAwakeScannedOftenEnoughWithinTheWindowIsTracked()
    {
        int before = Game.Log().Length;
        // Five scans are not enough; the sixth one below starts tracking.
        for (int i = 0; i < 5; i++) Object.FindObjectsOfType(typeof(Gear), false);
        Assert.DoesNotContain("tracking NorteTo.Tests.Gear", Game.Log()[before..]);
        Object.FindObjectsOfType(typeof(Gear), false);
        Assert.Contains("tracking NorteTo.Tests.Gear", Game.Log()[before..]);

        // Bind returns the plugin's existing entry, so its default is ignored. Setting Value saves
        // the file and raises SettingChanged.
        var window = Game.Plugin.Config.Bind("SceneScans", "AutoTrackWindow", 10f, "");
        window.Value = 0.001f;
        try { for (int i = 0; i < 6; i++) { Thread.Sleep(5); Object.FindObjectsOfType(typeof(SlowGear), false); } }
        finally { window.Value = 10f; }
        Assert.DoesNotContain("tracking NorteTo.Tests.SlowGear", Game.Log()[before..]);

        // Each type is scanned six times, enough to be considered, and both must then be refused
        // with the reason the log states.
        for (int i = 0; i < 6; i++) { Object.FindObjectsOfType(typeof(NoAwake), false); Object.FindObjectsOfType(typeof(Texture2D), false); }
        Assert.Contains("not tracking NorteTo.Tests.NoAwake: no Awake to hook", Game.Log()[before..]);
        Assert.Contains("not tracking UnityEngine.Texture2D: not a MonoBehaviour type", Game.Log()[before..]);
    }
}
