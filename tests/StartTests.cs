using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Xunit;

namespace Dow4Observer.Tests;

[Collection("game")]
public class StartTests
{
    readonly Harness h;
    public StartTests(Harness h) => this.h = h;

    [Fact]
    public void LoadMakesFoldersAppliesPatchesAndAttachesBrowser()
    {
        Assert.True(Directory.Exists(Plugin.Dir));
        Assert.True(Directory.Exists(Plugin.ReplayDir));
        Assert.StartsWith(h.Folder, Plugin.ReplayDir);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var m in new[] { "EntitySystemActor.HandleEntitySpawnedMessage", "EntitySystemActor.HandleEntityRemovedMessage",
            "MultiplayerGameStartListener.StartMultiplayer", "ServiceGame.SetupClient", "ServiceGame.StartClient",
            "ServiceGame.StartReplay", "DebugCommandsService.RegisterDebugCommands" })
            Assert.Contains(m, patched);
        var browsers = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Browser>());
        Assert.Equal(1, browsers.Length);
        Assert.True(((Browser)browsers[0]).gameObject.activeInHierarchy);
    }
}
