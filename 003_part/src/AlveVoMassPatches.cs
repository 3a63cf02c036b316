/*
 * Zeroes the mass of two specific part types once they are attached to a parent, in flight or
 * editor scenes. Harmony postfixes run after Part's FixedUpdate and UpdateMass, so each mass
 * recalculation is overwritten with zero, along with four crew and inventory mass fields reached
 * by reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class AlveVoMassPatches : MonoBehaviour
{
    /// <summary>
    /// A field not found on Part is null here and is skipped in Normalize.
    /// </summary>
    private static readonly FieldInfo[] fields = new FieldInfo[]
    {
        AccessTools.Field(typeof(Part), "kerbalMass"),
        AccessTools.Field(typeof(Part), "kerbalInventoryMass"),
        AccessTools.Field(typeof(Part), "kerbalResourceMass"),
        AccessTools.Field(typeof(Part), "inventoryMass")
    };

    private void Awake()
    {
        var harmony = new Harmony("dorvolia.cosmetic.crew.mass");
        // Priority.Last runs this postfix after other postfixes, so their mass values are
        // overwritten.
        var normalize = new HarmonyMethod(typeof(AlveVoMassPatches), nameof(Normalize)) { priority = Priority.Last };
        harmony.Patch(AccessTools.Method(typeof(Part), "FixedUpdate"), postfix: normalize);
        harmony.Patch(AccessTools.Method(typeof(Part), "UpdateMass"), postfix: normalize);
        DontDestroyOnLoad(gameObject);
    }

    public static void Normalize(Part __instance)
    {
        Part part = __instance;
        // Root parts, which have no parent, keep their normal mass.
        if (part == null || part.parent == null || part.partInfo == null)
            return;

        string name = part.partInfo.name;
        if (name != "kda-race-seat" && name != "kda-doorway-marker")
            return;
        if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor)
            return;

        part.mass = 0f;
        part.physicsMass = 0.0;
        foreach (FieldInfo field in fields)
        {
            if (field != null)
                field.SetValue(part, 0f);
        }
    }
}
