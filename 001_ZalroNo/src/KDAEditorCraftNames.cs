/*
 * Keeps a car's original craft name and file name through load and save in the editor, where a car
 * is any ship with a KDAEngine part module. Remember runs when a craft is loaded normally, or once
 * at editor startup for a file load. It reads the file's stored ship name onto the ship and
 * records the file path and both names. On save, patched code routes file naming through SaveStem.
 * SaveStem reuses the original file stem when the same ship object is saved under a remembered
 * name into the folder holding the source file. Otherwise a car keeps its unsanitised name if that
 * name is a valid filename, and every other case uses the game's own sanitising.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.EditorAny, false)]
public sealed class KDAEditorCraftNames : MonoBehaviour
{
    static ShipConstruct sourceShip;
    /// <summary>
    /// Harmony patches are applied once per process; a failure leaves this false, so the next
    /// editor Awake retries.
    /// </summary>
    static bool patched;
    static string sourcePath = "";
    static string sourceName = "";
    static string nativeName = "";
    bool startupChecked;

    void Awake()
    {
        if (patched) return;
        try
        {
            var patcher = new Harmony("kda.editor.craft.identity");
            patcher.Patch(
                AccessTools.Method(typeof(EditorLogic), "ShipToLoadSelected", new Type[] { typeof(string), typeof(CraftBrowserDialog.LoadType) }),
                postfix: new HarmonyMethod(typeof(KDAEditorCraftNames), "Loaded"));
            patcher.Patch(
                AccessTools.Method(typeof(ShipConstruction), "GetSavePath", new Type[] { typeof(string) }),
                postfix: new HarmonyMethod(typeof(KDAEditorCraftNames), "SavePath"));
            patcher.Patch(
                AccessTools.Method(typeof(ShipConstruction), "SaveShipToPath", new Type[] { typeof(string), typeof(string) }),
                postfix: null,
                transpiler: new HarmonyMethod(typeof(KDAEditorCraftNames), "SaveFilename"));
            patched = true;
        }
        catch (Exception exception)
        {
            Debug.LogError("[KDA Garage] Craft name compatibility: " + exception);
        }
    }

    static bool IsCar(ShipConstruct s)
    {
        if (s == null) return false;
        foreach (Part p in s.parts)
            if (p != null && p.Modules.Contains("KDAEngine")) return true;
        return false;
    }
    public static void Remember(string path)
    {
        try
        {
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || !IsCar(editor.ship) || !File.Exists(path)) return;
            ConfigNode craft = ConfigNode.Load(path);
            if (craft == null) return;
            sourceShip = editor.ship;
            sourcePath = Path.GetFullPath(path);
            nativeName = sourceShip.shipName;
            // Falls back to the game-assigned name when the file has no "ship" value.
            sourceName = craft.GetValue("ship") ?? nativeName;
            // Both the name field and the ship are set, so the UI and later saves agree.
            editor.shipNameField.text = sourceName;
            sourceShip.shipName = sourceName;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[KDA Garage] Could not retain craft name: " + exception.Message);
        }
    }

    /// <summary>
    /// Harmony fills __0 and __1 by position; merge and other non-Normal load types are ignored.
    /// </summary>
    static void Loaded(string __0, CraftBrowserDialog.LoadType __1)
    {
        if (__1 == CraftBrowserDialog.LoadType.Normal) Remember(__0);
    }

    /// <summary>
    /// Runs once per editor addon instance, after the ship has parts, to catch a craft loaded at
    /// startup that did not pass through the load dialog hook; the ReferenceEquals check skips a
    /// ship already remembered.
    /// </summary>
    void LateUpdate()
    {
        EditorLogic editor = EditorLogic.fetch;
        if (startupChecked || editor == null || editor.ship == null || editor.ship.parts.Count == 0) return;
        startupChecked = true;
        if (!ReferenceEquals(sourceShip, editor.ship) &&
            EditorDriver.StartupBehaviour == EditorDriver.StartupBehaviours.LOAD_FROM_FILE &&
            !string.IsNullOrEmpty(EditorDriver.filePathToLoad)) Remember(EditorDriver.filePathToLoad);
    }

    static bool Matches(string name)
    {
        // Matching needs the very same ship object still in the editor, and a name that is either
        // the stored name or the name the game gave at load.
        return EditorLogic.fetch != null && ReferenceEquals(sourceShip, EditorLogic.fetch.ship)
            && (name == sourceName || name == nativeName);
    }

    static string RetainedStem(string name, string directory)
    {
        if (!Matches(name) || string.IsNullOrEmpty(directory)) return null;
        // Normalising to exactly one trailing separator stops a folder such as "SPH" from matching
        // a path inside "SPH2", and the comparison ignores case.
        string current = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!sourcePath.StartsWith(current, StringComparison.OrdinalIgnoreCase)) return null;
        return Path.GetFileNameWithoutExtension(sourcePath);
    }

    // For a car, point the save path at the retained or unsanitised filename.
    static void SavePath(string __0, ref string __result)
    {
        if (!HighLogic.LoadedSceneIsEditor) return;
        string current = ShipConstruction.GetCurrentGameShipsPathFor(EditorDriver.editorFacility);
        // The stem is built from the ship name with '_' and spaces allowed, but it only replaces
        // the result for cars.
        string saveName = SaveStem(__0, '_', true, current);
        if (IsCar(EditorLogic.fetch == null ? null : EditorLogic.fetch.ship))
            __result = Path.Combine(current, saveName + ".craft");
    }

    public static string SaveStem(string name, char replacement, bool spaces, string directory)
    {
        if (HighLogic.LoadedSceneIsEditor)
        {
            string retained = RetainedStem(name, directory);
            if (retained != null) return retained;
            // A car name is kept as is when it has no invalid filename characters, is not blank
            // and is not "." or "..".
            if (IsCar(EditorLogic.fetch == null ? null : EditorLogic.fetch.ship) &&
                name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.Trim().Length > 0 &&
                name != "." && name != "..") return name;
        }
        // Outside the editor and for non-cars, this is exactly the game's sanitising call with the
        // caller's arguments.
        return KSPUtil.SanitizeString(name, replacement, spaces);
    }

    static IEnumerable<CodeInstruction> SaveFilename(IEnumerable<CodeInstruction> code)
    {
        MethodInfo sanitize = AccessTools.Method(typeof(KSPUtil), "SanitizeString",
            new Type[] { typeof(string), typeof(char), typeof(bool) });
        foreach (CodeInstruction instruction in code)
        {
            // Each matching SanitizeString call becomes a SaveStem call. Pushing method argument 1
            // beforehand supplies the fourth parameter, the directory, while the original three
            // arguments stay on the stack.
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, sanitize))
            {
                var arg = new CodeInstruction(OpCodes.Ldarg_1);
                // Labels and exception blocks move to the inserted load, so branches that targeted
                // the call still run the whole new sequence with a consistent stack.
                arg.labels.AddRange(instruction.labels); instruction.labels.Clear();
                arg.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                yield return arg;
                instruction.operand = AccessTools.Method(typeof(KDAEditorCraftNames), "SaveStem");
            }
            yield return instruction;
        }
    }
}
