/*
 * Provides one persistent toolbar launcher for the Space Center and both editors that opens a
 * small panel leading into the garage. The single instance is created at the main menu and
 * survives scene loads. It re-registers its button when the launcher becomes ready or a scene's
 * GUI is ready, and retries in Update. A scene load request dismisses the panel and removes the
 * button. While the panel is shown, input is locked in the editor or at the KSC facilities. Its
 * button opens the placed world garage if present, otherwise the overlay garage. Opening the
 * garage by any route closes the panel.
 */
using UnityEngine;
using KSP.UI.Screens;

// A direct, location-independent garage launcher on the Space Center, SPH and
// VAB toolbars.
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class KDAGarageLauncher : MonoBehaviour
{
    /// <summary>
    /// One lock id serves both the editor lock and the KSC control lock, so Hide clears whichever
    /// UpdateLock set.
    /// </summary>
    const string LockName = "KDA.Garage.Launcher";
    /// <summary>
    /// Singleton reference; any later copy destroys itself in Awake.
    /// </summary>
    static KDAGarageLauncher instance;
    ApplicationLauncherButton button;
    ApplicationLauncher owner;
    Texture2D icon;
    bool menu;
    /// <summary>
    /// Stops AddButton from registering a second button while a registration is still in progress.
    /// </summary>
    bool registering;
    /// <summary>
    /// Blocks re-registration between a scene load request and the new scene's GUI being ready,
    /// since Update calls AddButton every frame.
    /// </summary>
    bool sceneChanging;

    bool Supported { get { return HighLogic.LoadedSceneIsEditor || HighLogic.LoadedScene == GameScenes.SPACECENTER; } }

    void Awake()
    {
        if (instance != null && instance != this) { Destroy(base.gameObject); return; }
        // Keep this once-only MonoBehaviour alive across scene loads so the
        // launcher is available in every supported scene.
        instance = this;
        DontDestroyOnLoad(base.gameObject);
    }

    void Start()
    {
        // A duplicate that survived to Start subscribes to nothing.
        if (instance != this) return;
        GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
        GameEvents.onGameSceneLoadRequested.Add(SceneChanging);
        GameEvents.onLevelWasLoadedGUIReady.Add(SceneReady);
        AddButton();
    }

    void SceneChanging(GameScenes scene)
    {
        sceneChanging = true;
        Dismiss();
        RemoveButton();
    }

    void SceneReady(GameScenes scene)
    {
        sceneChanging = false;
        AddButton();
    }

    void RemoveButton()
    {
        // The button is removed from the launcher it was added to, which owner keeps, rather than
        // whatever launcher Instance holds now.
        if (button != null && owner != null) owner.RemoveModApplication(button);
        button = null; owner = null;
    }

    void AddButton()
    {
        if (instance != this || registering || sceneChanging || !Supported ||
            button != null || ApplicationLauncher.Instance == null || !ApplicationLauncher.Ready) return;
        registering = true;
        try
        {
            // The icon is created once and reused for every scene's button.
            if (icon == null) { icon = KDAHudLauncher.CreateIcon(); icon.name = "KDA garage toolbar"; }
            owner = ApplicationLauncher.Instance;
            button = owner.AddModApplication(Show, Hide, null, null, null, null,
                ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH |
                ApplicationLauncher.AppScenes.SPACECENTER, icon);
        }
        finally { registering = false; }
    }

    void Show()
    {
        menu = true;
        // Refresh the placed garage locations so an open from the toolbar
        // includes any registered since the overlay was built.
        if (KDAWorldGarage.Instance != null) {
            // Match a location that was placed after the overlay was built.
            try { KDAWorldGarage.Instance.RefreshLocations(); }
            catch (System.Exception error) { Debug.LogWarning("[KDA Garage] Discovery: " + error.Message); }
        }
        // The lock is applied right away rather than waiting for the next Update.
        UpdateLock();
    }

    void Hide()
    {
        menu = false;
        InputLockManager.RemoveControlLock(LockName);
    }

    /// <summary>
    /// SetFalse(false) untoggles the button without invoking the Hide callback a second time.
    /// </summary>
    void Dismiss() { Hide(); if (button != null) button.SetFalse(false); }

    void UpdateLock()
    {
        if (!menu) return;
        // Re-applied every frame from Update while the panel is shown; outside an editor the KSC
        // facilities are locked instead.
        if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null) EditorLogic.fetch.Lock(true, true, true, LockName);
        else InputLockManager.SetControlLock(ControlTypes.KSC_FACILITIES, LockName);
    }

    void Update()
    {
        if (!Supported) { Dismiss(); return; }
        AddButton();
        // The panel closes once the garage itself is open.
        if (KDAGarage.Instance != null && KDAGarage.Instance.IsOpen) { Dismiss(); return; }
        UpdateLock();
    }

    void OnGUI()
    {
        if (!menu || !Supported) return;
        GUISkin saved = GUI.skin;
        GUI.skin = HighLogic.Skin;
        float width = 294f;
        // The panel sits 314 px from the right and 232 px from the bottom, clamped to an 8 px
        // margin on small screens.
        Rect r = new Rect(Mathf.Max(8, Screen.width - 314), Mathf.Max(8, Screen.height - 232), width, 160f);
        GUI.Box(r, GUIContent.none);
        GUIStyle title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        GUI.Label(new Rect(r.x + 14f, r.y + 5f, width - 28f, 23f), "KDA GARAGE", title);
        GUIStyle help = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
        const string message = "Open the placed garage workshop. Your current editor car is kept.";
        KDAWorldGarage worldGarage = KDAWorldGarage.Instance;
        // The text depends on whether any placed garage locations are known.
        GUI.Label(new Rect(r.x + 14f, r.y + 30f, width - 28f, 49f), worldGarage != null && worldGarage.Locations.Count > 0 ?
            message : "Open the garage overlay in the SPH. A placed KK garage is optional.", help);
        if (GUI.Button(new Rect(r.x + 14f, r.y + 84f, width - 28f, 36f), "GO TO KDA GARAGE")) {
            Dismiss();
            // The placed world garage is preferred, with the overlay garage as the fallback.
            if (worldGarage != null) worldGarage.OpenFromToolbar();
            else if (KDAGarage.Instance != null) KDAGarage.Instance.Open();
        }
        if (GUI.Button(new Rect(r.x + 14f, r.y + 126f, width - 28f, 25f), "CLOSE")) Dismiss();
        // Escape is consumed so it does not also reach other GUI handlers.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Dismiss(); Event.current.Use(); }
        // The previous skin is restored so other IMGUI drawing is unaffected.
        GUI.skin = saved;
    }

    void OnDestroy()
    {
        // Only the live instance unsubscribes and clears the lock, the button, the icon texture
        // and the singleton.
        if (instance != this) return;
        GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
        GameEvents.onGameSceneLoadRequested.Remove(SceneChanging);
        GameEvents.onLevelWasLoadedGUIReady.Remove(SceneReady);
        Hide(); RemoveButton();
        if (icon != null) Destroy(icon);
        instance = null;
    }
}
