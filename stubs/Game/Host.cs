// The driver of the stand-in (not part of the game): boots the host at a root folder, moves between
// scenes, runs frames, and gives the player's input (keys, the mouse, clicks on drawn buttons, typed
// text, sliders, toolbar buttons, part-menu events and fields, action groups); it reads back what was
// drawn, the screen messages and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens;

public static class Host
{
    public static string Root { get; private set; }
    static bool booted;

    // A fresh game folder, as a player installs mods: a copy of a GameData folder, with the mod's
    // assemblies under GameData/<folder>/Plugins. Returns the root.
    public static string Install(string gameData, string folder, params string[] assemblies)
    {
        string root = Path.Combine(Path.GetTempPath(), "kda-" + Guid.NewGuid().ToString("N"));
        string target = Path.Combine(root, "GameData"), plugins = Path.Combine(target, folder, "Plugins");
        Directory.CreateDirectory(plugins);
        if (Directory.Exists(gameData))
            foreach (string file in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(gameData, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        foreach (string dll in assemblies) File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)), true);
        return root;
    }

    // Sets the application root, loads GameData and the mod assemblies found under it
    // (GameData/**/*.dll), runs the Instantly addons and goes to the main menu.
    public static void Boot(string root)
    {
        Root = Path.GetFullPath(root);
        KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
        if (booted) Engine.UnloadScene(); else Engine.Reset();
        booted = true;
        if (FlightGlobals.Bodies.Count == 0) Scenes.CreatePlanet();
        Scenes.Reset();
        Engine.BeginFrame -= Scenes.FrameStart; Engine.BeginFrame += Scenes.FrameStart;
        Engine.BeforeFixedUpdate -= Flight.BeforeFixedStep; Engine.BeforeFixedUpdate += Flight.BeforeFixedStep;
        Engine.AfterFixedUpdate -= Flight.AfterFixedStep; Engine.AfterFixedUpdate += Flight.AfterFixedStep;
        Debug.Lines.Clear(); ScreenMessages.Posted.Clear(); InputLockManager.locks.Clear();
        Input.held.Clear(); Input.mouseHeld.Clear(); Input.mousePosition = Vector3.zero; GUI.typed.Clear(); GUI.slid.Clear(); GUI.Focus("");
        HighLogic.CurrentGame = new Game(); HighLogic.SaveFolder = "default";
        foreach (string name in new[] { "Jebediah Kerman", "Bill Kerman", "Bob Kerman", "Valentina Kerman" }) HighLogic.CurrentGame.CrewRoster.AddCrew(name);
        string gameData = Path.Combine(Root, "GameData");
        GameDatabase.Load(gameData);
        Scenes.ModAssemblies.Clear();
        AppDomain.CurrentDomain.AssemblyResolve -= LoadedAssembly; AppDomain.CurrentDomain.AssemblyResolve += LoadedAssembly;
        if (Directory.Exists(gameData))
            foreach (string dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                Scenes.ModAssemblies.Add(LoadAssembly(dll));
        PartLoader.LoadParts();
        HighLogic.LoadedScene = GameScenes.LOADING;
        Scenes.CreateAddons(GameScenes.LOADING);
        Scenes.Load(GameScenes.MAINMENU);
    }

    static Assembly LoadAssembly(string path)
    {
        AssemblyName name = AssemblyName.GetAssemblyName(path);
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(path);
    }
    // As in the game's runtime, an assembly-qualified type name ("T, Name") finds a mod assembly
    // already loaded.
    static Assembly LoadedAssembly(object sender, ResolveEventArgs e) =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

    public static GameScenes Scene => HighLogic.LoadedScene;
    // The addons created in a scene since the process started: once-only ones are created by the
    // first boot only, as in one game session.
    public static IEnumerable<string> AddonsCreatedIn(GameScenes scene) => Scenes.Created.Where(c => c.Key == scene).Select(c => c.Value.Name);

    // Asks for a scene and runs the frame that loads it.
    public static void GoTo(GameScenes scene) { HighLogic.LoadScene(scene); Frames(1); }
    public static void GoToEditor(EditorFacility facility) { EditorDriver.StartEditor(facility); Frames(1); }

    public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
    public static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / Time.fixedDeltaTime));
    static void Frame()
    {
        Engine.Frame();
        Input.pressed.Clear(); Input.mouseUp.Clear();
    }

    // Keys: held until released; a press is held for one frame and also delivered to OnGUI.
    public static void Hold(KeyCode key) { if (Input.held.Add(key)) Input.pressed.Add(key); }
    public static void Release(KeyCode key) => Input.held.Remove(key);
    public static void Press(KeyCode key) { Hold(key); GUI.keyEvents.Add(key); Frames(1); Release(key); }

    // The mouse: moves the pointer to a screen point (pixels from the bottom left); a left click
    // where it is; the left button held at a point until released.
    public static void Mouse(Vector3 screenPoint) { Input.mousePosition = screenPoint; Frames(1); }
    public static void MouseClick() { Input.mouseUp.Add(0); Frames(1); }
    public static void HoldMouse(Vector2 point) { Input.mousePosition = point; Input.mouseHeld.Add(0); Frames(1); }
    public static void ReleaseMouse() { if (Input.mouseHeld.Remove(0)) Input.mouseUp.Add(0); Frames(1); }

    // Clicks the first button drawn with this text (an icon button: its tooltip) in the next frame;
    // false if none was.
    public static bool Click(string text)
    {
        GUI.pendingClick = text;
        Frames(1);
        bool clicked = GUI.clicked;
        GUI.pendingClick = null;
        return clicked;
    }
    // Types into the text field named by GUI.SetNextControlName, which takes the focus.
    public static void Type(string controlName, string text) { GUI.Focus(controlName); GUI.typed[controlName] = text; Frames(1); }
    // Moves the first slider drawn after the last text drawn that contains labelText.
    public static void Slide(string labelText, float value)
    {
        string key = GUI.drawn.LastOrDefault(t => t.Contains(labelText)) ?? labelText;
        GUI.slid[key] = value; Frames(1);
    }

    public static IReadOnlyList<string> Drawn => GUI.drawn;
    public static string DrawnText => string.Join("\n", GUI.drawn);
    public static IReadOnlyList<string> Messages => ScreenMessages.Posted.Select(m => m.message).ToList();
    public static IReadOnlyList<string> Log => Debug.Lines;

    public static IEnumerable<ApplicationLauncherButton> ToolbarButtons => ApplicationLauncher.Instance == null ? Enumerable.Empty<ApplicationLauncherButton>() : ApplicationLauncher.Instance.Visible;
    // Toggles the toolbar button whose icon has this name.
    public static void Toolbar(string iconName)
    {
        ApplicationLauncherButton b = ToolbarButtons.FirstOrDefault(x => x.texture != null && x.texture.name == iconName);
        if (b == null) throw new InvalidOperationException("No toolbar button " + iconName);
        if (b.IsOn) b.SetFalse(); else b.SetTrue();
        Frames(1);
    }

    // The part action window: an event by its guiName, a field by name.
    public static void Event(Part part, string guiName)
    {
        bool editor = HighLogic.LoadedSceneIsEditor;
        BaseEvent e = part.Modules.SelectMany(m => m.Events).FirstOrDefault(x => x.guiName == guiName && x.active && (editor ? x.guiActiveEditor : x.guiActive));
        if (e == null) throw new InvalidOperationException("No event " + guiName + " shown on " + part.name);
        e.Invoke(); Frames(1);
    }
    public static IEnumerable<string> EventsShown(Part part) =>
        part.Modules.SelectMany(m => m.Events).Where(x => x.active && (HighLogic.LoadedSceneIsEditor ? x.guiActiveEditor : x.guiActive)).Select(x => x.guiName);
    public static void SetField(PartModule module, string fieldName, object value)
    {
        BaseField f = module.Fields[fieldName] ?? throw new InvalidOperationException("No field " + fieldName);
        object old = f.GetValue(module);
        f.SetValue(value, module);
        f.OnValueModified?.Invoke(f, old);
        Frames(1);
    }
    public static void ActionGroup(KSPActionGroup group) { FlightGlobals.ActiveVessel.ActionGroups.ToggleGroup(group); Frames(1); }

    // The editor: the player picks a part from the part list. The first becomes the ship's root,
    // lying flat as the SPH places it; the next ones attach at a node of a placed part.
    public static Part Place(string partName)
    {
        AvailablePart info = PartLoader.getPartInfoByName(partName) ?? throw new InvalidOperationException("No part " + partName);
        Part part = PartLoader.Instantiate(info);
        part.transform.position = new Vector3(0f, 2f, 0f);
        part.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        EditorLogic.fetch.ship.Add(part);
        Frames(1);
        return part;
    }
    public static Part Attach(Part parent, string nodeId, string partName)
    {
        AvailablePart info = PartLoader.getPartInfoByName(partName) ?? throw new InvalidOperationException("No part " + partName);
        AttachNode node = parent.attachNodes.Find(n => n.id == nodeId) ?? (nodeId == "attach" ? parent.srfAttachNode : null) ?? throw new InvalidOperationException("No node " + nodeId);
        Part part = PartLoader.Instantiate(info);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = node.position;
        part.parent = parent; parent.children.Add(part); node.attachedPart = part;
        EditorLogic.fetch.ship.Add(part);
        Frames(1);
        return part;
    }
    // The editor's rotate tool: turns a placed part in place about the world axes by these angles.
    public static void Rotate(Part part, Vector3 eulerAngles)
    {
        part.transform.rotation = Quaternion.Euler(eulerAngles) * part.transform.rotation;
        Frames(1);
    }
    // The body with its four wheels <prefix>-FL/-FR/-RL/-RR at the nodes of the same names.
    public static Part BuildCar(string bodyName)
    {
        Part body = Place(bodyName);
        string prefix = bodyName.EndsWith("-body") ? bodyName.Substring(0, bodyName.Length - 5) : bodyName;
        foreach (string corner in new[] { "FL", "FR", "RL", "RR" }) Attach(body, corner, prefix + "-" + corner);
        return body;
    }

    // The editor: loads a craft file the way the craft browser does.
    public static void LoadCraft(string path) { EditorLogic.fetch.ShipToLoadSelected(path, CraftBrowserDialog.LoadType.Normal); Frames(1); }
    // The launch button: the ship is saved and launched, crewed from the roster, into flight. Every
    // seat is filled, or, when kerbals are named, the crew panel keeps only those.
    public static Vessel Launch(params string[] crew)
    {
        string path = ShipConstruction.SaveShipToPath(EditorLogic.fetch.ship.shipName, ShipConstruction.GetCurrentGameShipsPathFor(EditorDriver.editorFacility));
        VesselCrewManifest manifest = HighLogic.CurrentGame.CrewRoster.DefaultCrewForVessel(ConfigNode.Load(path), null, true, true);
        if (crew.Length > 0) foreach (ProtoCrewMember c in manifest.GetAllCrew(false)) if (!crew.Contains(c.name)) manifest.RemoveCrewMember(c.name);
        FlightDriver.StartWithNewLaunch(path, "Squad/Flags/default", "Runway", manifest);
        Frames(2);
        return FlightGlobals.ActiveVessel;
    }
    // The EVA button of a crew portrait: the kerbal is asked out through its part's airlock.
    public static Kerbal Eva(ProtoCrewMember crew) { Kerbal k = FlightEVA.SpawnEVA(crew.KerbalRef); Frames(1); return k; }
}
