/*
 * Boots the mod assemblies and checks, scene by scene, which addons exist, which Harmony ids have
 * patched which game methods, and which toolbar buttons appear. Scenes are visited in one order
 * (main menu, space center, SPH editor, flight), so each check sees the scene just entered.
 */
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Harmony gives null patch info for a method nobody patched; that becomes an empty array, so a
    /// missing patch fails the Contains check instead of throwing.
    /// </summary>
    static string[] Owners(System.Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.ToArray() ?? new string[0];

    // S1: the host creates each scene's addons from the loaded mod assemblies, and their patches are in place.
    [Fact]
    public void BootCreatesAddonsByScene()
    {
        // Boot has to run before any scene check, because it installs the assemblies that the
        // addon lists come from.
        Harness.Boot();
        Assert.Contains("DRALANIABootstrap", Host.AddonsCreatedIn(GameScenes.LOADING));
        foreach (string addon in new[] { "KDAGarageLauncher", "KDAWorldGarage", "KDAWarpGrounding", "KDATerrainKillPatch", "AlveVoMassPatches" })
            Assert.Contains(addon, Host.AddonsCreatedIn(GameScenes.MAINMENU));
        Assert.NotNull(Harness.Addon<KDAGarageLauncher>());
        Assert.Contains("kda.protected.car.terrain", Owners(typeof(Vessel), "CheckKill"));
        Assert.Contains("kda.warp.wheel.clearance", Owners(typeof(Vessel), "getLowestPoint"));
        Assert.Contains("dorvolia.cosmetic.crew.mass", Owners(typeof(Part), "UpdateMass"));
        Assert.Contains("ZalroNo.OptionalRoverECU", Owners(typeof(KSPWheelController), "DoUpdateBlocks"));

        Host.GoTo(GameScenes.SPACECENTER);
        Assert.Contains(Host.ToolbarButtons, b => b.texture.name == "KDA garage toolbar");
        // The garage is created only in the editor: absent here and again in flight.
        Assert.Null(Harness.Addon<KDAGarage>());

        Host.GoToEditor(EditorFacility.SPH);
        Assert.NotNull(Harness.Addon<KDAGarage>());
        Assert.NotNull(Harness.Addon<KDAEditorCraftNames>());
        Assert.Contains("kda.editor.craft.identity", Owners(typeof(ShipConstruction), "SaveShipToPath"));
        Assert.Contains(Host.ToolbarButtons, b => b.texture.name == "KDA garage toolbar");

        Host.GoTo(GameScenes.FLIGHT);
        Assert.NotNull(Harness.Addon<KDAHudLauncher>());
        Assert.Null(Harness.Addon<KDAGarage>());
        Assert.Contains(Host.ToolbarButtons, b => b.texture.name == "DORVOLIA driving HUD");
    }
}
