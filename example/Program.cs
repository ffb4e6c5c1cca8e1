// The host's part: plays the mod loader and the game around the plugin, with the current directory as the
// game's folder (BepInEx/config and BepInEx/cache appear there).
using System;
using System.Linq;
using System.Threading;
using BackroomsLevel0;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The mod loader starts the plugins on its manager object; the game shows its main menu.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<NorteTo.Plugin>();
manager.AddComponent<FairAI.Plugin>();
SceneManager.LoadScene("MainMenu");

// The lobby load paints The Complex's textures.
GrimeTextures.Make(1, 64); GrimeTextures.MakeTear(2, 64); GrimeTextures.MakeFloor(3, 128); GrimeTextures.MakeWear(4, 32);
L0Carpet.StainTexture(128); PoolroomsLight.MakeCaustics(8, 64); PoolroomsLight.MakeHaze(64);
SceneManager.LoadScene("Lobby");

// Each frame, turrets and mines ask Fair AI whether to target the enemies near them.
string[] traps = { "Turret", "Landmine", "SpikeRoofTrap" }, mobs = { "Crawler", "Flowerman", "Blob" };
void Frames(int count)
{
    for (int frame = 0; frame < count; frame++)
        foreach (var trap in traps) { FairAI.Plugin.Can(trap); foreach (var mob in mobs) FairAI.Plugin.CanMob("Ship", trap, mob); }
}
Frames(10);
Console.WriteLine($"Turret targets Crawler: {FairAI.Plugin.CanMob("Ship", "Turret", "Crawler")}");
// The player switches it in Fair AI's settings.
var setting = FairAI.Plugin.Instance.Config.Bind("Ship", "Turret targets Crawler", true, "");
setting.Value = !setting.Value;
Console.WriteLine($"Turret targets Crawler: {FairAI.Plugin.CanMob("Ship", "Turret", "Crawler")}");
Frames(10);
SceneManager.LoadScene("Level1");

// Sand spider webs, which mods rescan periodically.
var webs = Enumerable.Range(1, 3).Select(i => new GameObject($"Web{i}").AddComponent<SandSpiderWebTrap>()).ToList();
void Scan(string when) => Console.WriteLine(
    $"{when}: FindObjectsOfType {Object.FindObjectsOfType(typeof(SandSpiderWebTrap), false).Length} webs, " +
    $"FindObjectsByType {Object.FindObjectsByType(typeof(SandSpiderWebTrap), FindObjectsInactive.Exclude, FindObjectsSortMode.None).Length} webs");
for (int i = 1; i <= 3; i++) Scan($"Scan {i}");
new GameObject("Web4").AddComponent<SandSpiderWebTrap>();
Object.Destroy(webs[0].gameObject);
webs[1].gameObject.SetActive(false);
Scan("After adding, destroying and deactivating one");
SceneManager.LoadScene("Level2");
Scan("After a scene load");
Scan("Again");

// Back to the menu; the game runs on while the plugin's cache files are written in the background.
SceneManager.LoadScene("MainMenu");
Thread.Sleep(1000);

// The game's web trap.
public class SandSpiderWebTrap : MonoBehaviour
{
    void Awake() => name = "SandSpiderWebTrap";
}
