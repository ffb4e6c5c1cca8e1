// Stand-in for the Fair AI mod (FairAI.dll), which can't be had here: its plugin and the two lookups that
// FairAIConfigCache patches. Like the mod, each lookup forms a config key from its arguments and reads its
// answer from its own config on every call.
using BepInEx;

namespace FairAI;

[BepInPlugin("FairAI", "FairAI", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static Plugin Instance = null!;

    void Awake() => Instance = this;

    // Whether the turret or mine named identifier targets enemies at all.
    public static bool Can(string identifier) =>
        Instance.Config.Bind("General", $"{identifier} targets enemies", true, $"Whether {identifier} targets enemies.").Value;

    // Whether that turret or mine, on its parent, targets this kind of enemy.
    public static bool CanMob(string parentIdentifier, string identifier, string mobName) =>
        Instance.Config.Bind(parentIdentifier, $"{identifier} targets {mobName}", true, $"Whether {identifier} targets {mobName}.").Value;
}
