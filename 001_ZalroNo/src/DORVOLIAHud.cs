/*
 * Draws a draggable driving dashboard for the part's vehicle with Unity's immediate-mode GUI, and
 * keeps driver-camera offsets and the window position in persistent fields. OnStart cleans up the
 * loaded camera offsets, builds a per-part input-lock name, finds the engine and places the
 * window. In flight it also reuses or adds the telemetry and driver-camera components, and hands
 * the camera a reference back to this module. Each OnGUI call checks visibility, builds styles on
 * the first visible frame, and clamps the window to the screen. It then holds a control lock while
 * the left mouse button is down over the window and draws DrawWindow, which reads the engine and
 * sibling modules afresh every frame. Textures made for styles are tracked and freed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DORVOLIAHud: PartModule
{
    static readonly Color Accent = new Color (.2f, .89f, .75f);
    /// <summary>
    /// Holds every 3x3 texture made by Surface so OnDestroy can free them; the 1x1 pixel texture is
    /// freed separately.
    /// </summary>
    readonly List<Texture2D> styleTextures = new List<Texture2D> ();
    /// <summary>
    /// Camera offsets are in metres (CameraSlider shows value*100 as cm), saved with the part and
    /// kept by SetCameraPosition within ±0.3, ±0.6 and ±0.35.
    /// </summary>
    [KSPField (isPersistant = true)] public float cameraSide;
    [KSPField (isPersistant = true)] public float cameraForward;
    [KSPField (isPersistant = true)] public float cameraHeight;
    [KSPField (isPersistant = true)] public bool showHud = true;
    /// <summary>
    /// A value of -1 means no saved position, so OnStart anchors the window near the bottom-right
    /// corner; OnGUI writes the live position back on each drawn frame.
    /// </summary>
    [KSPField (isPersistant = true)] public float hudX = -1f, hudY = -1f;
    bool cameraSettings;
    KDAEngine engine; Rect window;
    GUIStyle label, small, large, title, gear, button, brand;
    /// <summary>
    /// OnStart makes LockName unique per part so several HUDs never share a lock; locked records
    /// whether this instance currently holds it, so Unlock removes only its own.
    /// </summary>
    Texture2D pixel; string LockName = "KDAHUD"; bool locked; KDATelemetry telemetry;
    public bool CameraSettingsOpen { get { return cameraSettings; } }
    /// <summary>
    /// Height is negated on z: cameraHeight 0.2 yields (side, forward, -0.2).
    /// </summary>
    public Vector3 CameraPositionBody { get { return new Vector3 (cameraSide, cameraForward, -cameraHeight); } }

    public void ToggleCameraSettings()
    {
        cameraSettings = !cameraSettings;
    }

    /// <summary>
    /// NaN or infinity becomes 0; other values are clamped to ±limit and then rounded to whole
    /// centimetres, e.g. 0.1234 → 12.34 → 12 → 0.12, and 0.4567 with limit 0.3 → 0.3.
    /// </summary>
    static float CameraValue (float value, float limit)
    {
        if (float.IsNaN (value) || float.IsInfinity (value))
            return 0f;
        return Mathf.Round (Mathf.Clamp (value, -limit, limit) * 100f) / 100f;
    }

    /// <summary>
    /// Called on start to clean up loaded values, by RESET with zeros, and after each frame of
    /// slider edits.
    /// </summary>
    public void SetCameraPosition (float side, float forward, float height)
    {
        cameraSide = CameraValue (side, .3f);
        cameraForward = CameraValue (forward, .6f);
        cameraHeight = CameraValue (height, .35f);
    }

    /// <summary>
    /// Counts only Repaint passes of DrawWindow, not the layout or input passes that OnGUI also
    /// runs.
    /// </summary>
    public int DrawFrames { get; private set; }

    public override void OnStart (StartState s)
    {
        base.OnStart (s);
        // Persisted values may be out of range or non-finite, so they are passed through the same
        // clamp and rounding as live edits.
        SetCameraPosition (cameraSide, cameraForward, cameraHeight);
        LockName = "KDAHUD" + part.GetInstanceID ();
        engine = part.FindModuleImplementing<KDAEngine> ();
        // The window is 445 px wide; with no saved position it sits 20 px from the right edge,
        // e.g. on 1920x1080 at (1455, 660). DrawWindow recomputes the height later.
        window = new Rect (hudX < 0 ? Screen.width - 465 : hudX, hudY < 0 ? Screen.height - 420 : hudY, 445, 385);
        if (HighLogic.LoadedSceneIsFlight)
        {
            // Existing components on the GameObject are reused before adding new ones, so
            // restarting the part does not stack duplicates.
            telemetry = part.gameObject.GetComponent<KDATelemetry> ();
            if (telemetry == null)
                telemetry = part.gameObject.AddComponent<KDATelemetry> ();
            telemetry.Body = part;
            var cam = part.gameObject.GetComponent<DORVOLIADriverCamera> ();
            if (cam == null)
                cam = part.gameObject.AddComponent<DORVOLIADriverCamera> ();
            cam.Hud = this;
        }
    }
    public void SetHudVisible (bool visible)
    {
        // Unlocking here frees controls at once when the HUD is hidden while the pointer lock is
        // held, instead of waiting for the next OnGUI.
        showHud = visible;
        Unlock ();
    }

    [KSPEvent (guiActive = true, guiName = "Show/hide driving HUD", active = true)]
    public void ToggleHud ()
    {
        SetHudVisible (!showHud);
    }

    [KSPAction ("Show/hide driving HUD")]
    public void ToggleHudAction (KSPActionParam p)
    {
        ToggleHud ();
    }

    [KSPEvent (guiActive = true, guiName = "Reset HUD position", active = true)]
    public void ResetHud ()
    {
        // Clears the saved position and puts the window back near the bottom-right; OnGUI's clamp
        // pulls it back on screen if the current height does not fit.
        hudX = hudY = -1;
        window.x = Screen.width - 465;
        window.y = Screen.height - 380;
    }

    /// <summary>
    /// Must run inside OnGUI because GUI.skin can only be read there, which is why OnGUI calls it
    /// lazily while pixel is null. The white pixel is tinted through GUI.color by Box and Line.
    /// </summary>
    void Styles ()
    {
        pixel = new Texture2D (1, 1);
        pixel.SetPixel (0, 0, Color.white);
        pixel.Apply ();
        label = new GUIStyle (GUI.skin.label) {fontSize = 14, alignment = TextAnchor.MiddleCenter};
        label.normal.textColor = Color.white;
        small = new GUIStyle (label) {fontSize = 11};
        small.normal.textColor = new Color (.67f, .76f, .79f);
        large = new GUIStyle (label) {fontSize = 46, fontStyle = FontStyle.Bold};
        title = new GUIStyle (label) {fontSize = 12, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip};
        gear = new GUIStyle (large) {fontSize = 29};
        brand = new GUIStyle (title) {fontSize = 15, fontStyle = FontStyle.Bold}; brand.normal.textColor = Accent;
        // A one-pixel border on the 3x3 Surface textures keeps the outer ring at edge width and
        // stretches only the centre fill.
        button = new GUIStyle (GUI.skin.button) {fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = new RectOffset (1, 1, 1, 1), padding = new RectOffset (3, 3, 2, 2)};
        button.normal.background = Surface (new Color (.075f, .115f, .13f), new Color (.18f, .27f, .29f));
        button.normal.textColor = new Color (.85f, .92f, .94f);
        button.hover.background = Surface (new Color (.1f, .23f, .23f), Accent); button.hover.textColor = Color.white;
        button.active.background = Surface (new Color (.1f, .37f, .32f), Accent); button.active.textColor = Color.white;
        button.focused.background = button.hover.background; button.focused.textColor = Color.white;
    }

    /// <summary>
    /// Builds a 3x3 texture whose centre pixel is the fill and whose eight outer pixels are the
    /// edge; point filtering keeps the edge sharp when scaled.
    /// </summary>
    Texture2D Surface (Color fill, Color edge)
    {
        var result = new Texture2D (3, 3, TextureFormat.ARGB32, false);
        for (int y = 0; y < 3; y++)
        for (int x = 0; x < 3; x++)
            result.SetPixel (x, y, x == 1 && y == 1 ? fill : edge);
        result.filterMode = FilterMode.Point;
        result.Apply ();
        styleTextures.Add (result);
        return result;
    }

    bool Button (Rect r, string text)
    {
        return Button (r, new GUIContent (text));
    }

    bool Button (Rect r, GUIContent content)
    {
        return GUI.Button (r, content, button);
    }

    bool Visible ()
    {
        // Every condition must hold: flight scene, the active, unpacked vessel, HUD switched on,
        // map view closed, and the game UI showing. A missing UIMasterController counts as UI
        // showing.
        return HighLogic.LoadedSceneIsFlight && part != null && engine != null && vessel != null && vessel == FlightGlobals.ActiveVessel && !vessel.packed && showHud && !MapView.MapIsEnabled && (KSP.UI.UIMasterController.Instance == null || KSP.UI.UIMasterController.Instance.IsUIShowing);
    }

    void OnGUI ()
    {
        if (!Visible ())
        {
            // Releasing the lock while hidden stops controls staying blocked after the HUD
            // disappears mid-drag.
            Unlock ();
            return;
        }
        if (pixel == null)
            Styles ();
        // Mathf.Max(0, …) keeps the upper bound non-negative, so a window larger than the screen
        // is pinned to 0 rather than given a reversed clamp range.
        window.x = Mathf.Clamp (window.x, 0, Mathf.Max (0, Screen.width - window.width));
        window.y = Mathf.Clamp (window.y, 0, Mathf.Max (0, Screen.height - window.height));
        // Input.mousePosition counts y from the bottom and GUI rects from the top, so y is
        // flipped: on a 1080 px screen, mouse y 100 is GUI y 980.
        bool pointer = Input.GetMouseButton (0) && window.Contains (new Vector2 (Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        // The lock is taken once when the button is held over the window. It stays while the hold
        // continues there and is released once the button is up or the pointer leaves.
        if (pointer && !locked)
        {
            InputLockManager.SetControlLock (ControlTypes.ALL_EXCEPT_KSC | ControlTypes.TWEAKABLES | ControlTypes.ACTIONS_ALL | ControlTypes.HUD_ACTIONS | ControlTypes.TRANSLATION | ControlTypes.ROTATION, LockName);
            locked = true;
        }
        else if (!pointer)
        {
            Unlock ();
        }
        // The window id is derived from the part's instance id so each HUD has its own window;
        // GUIStyle.none drops the frame because DrawWindow paints its own background.
        window = GUI.Window (part.GetInstanceID () + 19418, window, DrawWindow, "", GUIStyle.none);
        hudX = window.x;
        hudY = window.y;
    }

    void DrawWindow (int id)
    {
        if (Event.current.type == EventType.Repaint)
            DrawFrames++;
        // Drive mode 3 adds a 32 px drift row and supported lighting adds a 32 px row; both push
        // the following rows and the panel height down.
        var controller = part.FindModuleImplementing<KDAController> (); float driftBand = controller != null && controller.driveMode == 3 ? 32 : 0;
        var lights = part.FindModuleImplementing<KDALighting> (); float lightingBand = lights != null && lights.Supported ? 32 : 0;
        // Example: drift mode with lights gives 385+32+32 = 449 and nitrousY = 441; a nitrous kit
        // adds 36 → 485, so the nitrous row lands in the added space. The window is then 517, or
        // 671 with camera settings.
        float panelHeight = 385 + driftBand + lightingBand, nitrousY = panelHeight - 8;
        if (engine.nitrousKit == 1)
            panelHeight += 36;
        window.height = panelHeight + 32 + (cameraSettings ? 154 : 0);
        Box (new Rect (0, 0, 445, window.height), new Color (.018f, .032f, .042f, .98f));
        Box (new Rect (0, 0, 445, 3), Accent);
        GUI.Label (new Rect (14, 6, 280, 24), "DORVOLIA  /  DRIVE", brand);
        GUI.Label (new Rect (310, 7, 121, 23), "LIVE TELEMETRY", small);
        Box (new Rect (12, 31, 421, 1), new Color (.13f, .24f, .26f));
        // The group shifts everything below by the 32 px header, so the coordinates that follow
        // are relative to it.
        GUI.BeginGroup (new Rect (0, 32, 445, window.height - 32)); Box (new Rect (12, 80, 142, 145), new Color (.035f, .065f, .077f)); Box (new Rect (291, 80, 142, 145), new Color (.035f, .065f, .077f));
        
        // Header.
        GUI.Label (new Rect (14, 8, 325, 23), (part.partInfo == null ? "DORVOLIA Vehicle" : part.partInfo.title) + "  /  " + engine.transmissionDisplay, title);
        if (Button (new Rect (410, 8, 23, 23), new GUIContent ("×", "Hide HUD / reopen with the DORVOLIA toolbar button")))
            SetHudVisible (false);
        // The button has no text; DrawSettingsGear paints the gear icon at (392, 19), the centre
        // of this 24x23 rect.
        if (Button (new Rect (380, 8, 24, 23), new GUIContent ("", "Driver camera settings")))
            ToggleCameraSettings ();
        DrawSettingsGear (new Vector2 (392, 19));

        // Utility.
        if (Button (new Rect (14, 36, 130, 25), engine.engineRunning ? "ENGINE: STOP" : "ENGINE: START"))
        {
            if (engine.engineRunning)
                engine.StopEngine ();
            else
                engine.StartEngine ();
        }
        var control = part.FindModuleImplementing<KDACarControls> ();
        if (control != null)
        {
            // Button is evaluated first so it is always drawn; a click is ignored while
            // DriftLocked.
            if (Button (new Rect (155, 36, 66, 25), "TCS ON") && !control.DriftLocked)
                control.EnableTcs ();
            if (Button (new Rect (225, 36, 66, 25), "TCS OFF"))
                control.DisableTcs ();
            GUI.Label (new Rect (155, 61, 136, 17), control.DriftLocked ? "TCS LOCKED / DRIFT" : control.TcsActive ? "TCS ENABLED" : "TCS DISABLED", small);
        }
        var protection = part.FindModuleImplementing<KDAProtection> ();
        if (protection != null)
        {
            // GUI.enabled is saved and restored so greying out the flip button does not disable
            // the rest of the panel.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && protection.CanFlip; if (Button (new Rect (310, 36, 123, 25), new GUIContent ("FLIP UPRIGHT", "Upside down, landed, and settled below 1.8 km/h"))) {
                protection.FlipUpright ();
            }
            GUI.enabled = oldEnabled;
        }

        // Readouts.
        Gauge (new Vector2 (89, 127), 65, engine.engineRpm, Mathf.Max (9000, engine.revLimitRpm), "RPM ×1000", true);
        Gauge (new Vector2 (357, 127), 65, engine.boostBar, Mathf.Max (1.2f, engine.HudMaximumBoost), "BOOST / BAR", false);
        GUI.Label (new Rect (160, 75, 125, 55), engine.speedKmh.ToString ("F0"), large);
        GUI.Label (new Rect (160, 128, 125, 20), "km/h", label);
        Box (new Rect (192, 158, 60, 43), new Color (.06f, .2f, .19f)); Box (new Rect (192, 200, 60, 2), Accent); GUI.Label (new Rect (192, 158, 60, 43), engine.gearDisplay, gear);
        GUI.Label (new Rect (20, 194, 140, 23), engine.engineRpm.ToString ("F0") + " rpm", label);
        GUI.Label (new Rect (287, 194, 140, 23), engine.boostBar.ToString ("F2") + " bar", label);
        // Fuel is the part's own LiquidFuel fraction; it stays 0 when the resource is missing or
        // has no capacity, which avoids dividing by zero.
        float fuel = 0; var liquid = part.Resources ["LiquidFuel"];
        if (liquid != null && liquid.maxAmount > 0)
            fuel = (float)(liquid.amount / liquid.maxAmount);
        Box (new Rect (16, 232, 413, 3), new Color (.18f, .22f, .26f));
        Box (new Rect (16, 232, 413 * Mathf.Clamp01 (fuel), 3), new Color (.25f, .75f, .58f));
        // Burnout text takes priority over the rev limiter, which takes priority over the normal
        // status with the fuel percentage; both warnings are drawn in amber.
        string state = engine.BurnoutActive ? "BURNOUT  /  RELEASE W OR S TO EXIT" : engine.LimiterEngaged ? "REV LIMITER" : engine.status + "   /   FUEL " + (fuel * 100).ToString ("F0") + "%";
        Color oldColour = GUI.color;
        GUI.color = engine.BurnoutActive || engine.LimiterEngaged ? new Color (1, .68f, .22f) : Color.white;
        GUI.Label (new Rect (12, 235, 421, 19), state, small);
        GUI.color = oldColour;
        if (controller != null)
        {
            GUI.Label (new Rect (12, 258, 104, 23), "SC / " + controller.ModeName, small);
            // Mode buttons 0–3 read ROAD, SPORT, RACE, DRIFT at x = 120 + m*76 (DRIFT at 348), and
            // the current mode is tinted through GUI.color.
            for (int m = 0; m < 4; m++)
            {
                GUI.color = m == controller.driveMode ? new Color (.35f, 1, .85f) : Color.white;
                if (Button (new Rect (120 + m * 76, 258, 72, 23), m == 2 ? "RACE" : m == 1 ? "SPORT" : m == 0 ? "ROAD" : "DRIFT"))
                    controller.SelectDriveMode (m);
            }
            GUI.color = oldColour;
            if (driftBand > 0)
            {
                GUI.Label (new Rect (12, 285, 150, 23), "SC lock: " + controller.driftSteeringLock.ToString ("F0") + "° (+15° keys)", small);
                // The slider spans 25–75 and is rounded to whole degrees; its value is passed to
                // SetDriftSteeringLock on every frame, changed or not.
                controller.SetDriftSteeringLock (Mathf.Round (GUI.HorizontalSlider (new Rect (166, 293, 205, 20), controller.driftSteeringLock, 25, 75)));
                if (Button (new Rect (379, 285, 25, 23), "−"))
                    controller.SetDriftSteeringLock (controller.driftSteeringLock - 5);
                if (Button (new Rect (408, 285, 25, 23), "+"))
                    controller.SetDriftSteeringLock (controller.driftSteeringLock + 5);
            }
            // The shown power is ThrottleScale, multiplied by RoadSportCore.PowerCap when that
            // applies to the mode; e.g. scale 1 and cap 0.8 display "power 80%".
            float cap = controller.ThrottleScale;
            if (RoadSportCore.Applies (controller.driveMode))
                cap *= (float)RoadSportCore.PowerCap (controller.driveMode, controller.stabilityEnabled && controller.assistance > 0f, control != null && control.TcsActive);
            GUI.Label (new Rect (12, 285 + driftBand, 421, 19), controller.status + " / power " + (cap * 100).ToString ("F0") + "%", small);
            if (control != null)
            {
                if (Button (new Rect (12, 312 + driftBand, 104, 25), control.absEnabled ? "ABS: ON" : "ABS: OFF"))
                    control.absEnabled = !control.absEnabled;
                if (Button (new Rect (120, 312 + driftBand, 104, 25), controller.stabilityEnabled ? "SC: ON" : "SC: OFF"))
                    controller.stabilityEnabled = !controller.stabilityEnabled;
                if (Button (new Rect (228, 312 + driftBand, 98, 25), "ALL OFF"))
                    control.DisableAll ();
                if (Button (new Rect (330, 312 + driftBand, 103, 25), "ALL ON"))
                    control.EnableAll ();
            }
        }
        // Utility that remains usable while the settings panel is open.
        if (telemetry != null)
        {
            if (Button (new Rect (12, 344 + driftBand, 124, 25), telemetry.Recording ? "STOP RECORDING" : "RECORD"))
            {
                if (telemetry.Recording)
                    telemetry.Stop ("HUD stop");
                else
                    telemetry.Begin ();
            }

            GUI.Label (new Rect (140, 344 + driftBand, 208, 25), telemetry.Recording ? "REC / " + telemetry.Samples + " samples" : string.IsNullOrEmpty (telemetry.Status) ? "Driving telemetry" : telemetry.Status, small);
            bool oldEnabled = GUI.enabled;
            // MARK is only clickable while a recording is running.
            GUI.enabled = telemetry.Recording;
            if (Button (new Rect (356, 344 + driftBand, 77, 25), "MARK"))
                telemetry.Mark ();
            GUI.enabled = oldEnabled;
        }
        if (lights != null && lights.Supported)
        {
            // The lighting row sits at 376 plus the drift row, inside the band that was added to
            // panelHeight.
            float y = 376 + driftBand;
            if (Button (new Rect (12, y, 116, 25), lights.HeadlightsOn ? "LIGHTS: ON" : "LIGHTS: OFF"))
                lights.ToggleHeadlights ();
            if (Button (new Rect (132, y, 86, 25), lights.highBeams ? "HIGH BEAM" : "LOW BEAM"))
                lights.highBeams = !lights.highBeams;
            // Indicator state 1 lights the left label, 2 the right and 3 the hazards label.
            if (Button (new Rect (222, y, 48, 25), lights.indicators == 1 ? "< ON" : "<"))
                lights.Left ();
            if (Button (new Rect (274, y, 48, 25), lights.indicators == 2 ? "ON >" : ">"))
                lights.Right ();
            if (Button (new Rect (326, y, 107, 25), lights.indicators == 3 ? "HAZARDS: ON" : "HAZARDS"))
                lights.Hazard ();
        }
        if (engine.nitrousKit == 1)
        {
            Color glow = engine.NitrousActive ? new Color (.25f, .65f, 1) : Accent;
            // The stored key number is cast to KeyCode so its name is shown in the hold hint; the
            // charge is clamped to 0–100% for both text and bar.
            GUI.Label (new Rect (12, nitrousY, 421, 20), "NITROUS  " + (engine.NitrousActive ? "SPRAYING" : engine.NitrousDriftRecharge ? "DRIFT RECHARGE x3" : "HOLD " + (KeyCode)engine.nitrousKey) + "  /  " + (Mathf.Clamp01 (engine.nitrousCharge) * 100).ToString ("F0") + "%", small);
            Box (new Rect (16, nitrousY + 24, 413, 4), new Color (.13f, .24f, .26f)); Box (new Rect (16, nitrousY + 24, 413 * Mathf.Clamp01 (engine.nitrousCharge), 4), glow);
        }
        if (cameraSettings)
        {
            // The camera block starts just above panelHeight and fills the extra 154 px added to
            // the window height.
            float y = panelHeight - 5;
            Box (new Rect (12, y, 421, 1), new Color (.2f, .55f, .59f));
            GUI.Label (new Rect (12, y + 5, 270, 22), "DRIVER CAMERA POSITION", title);
            if (Button (new Rect (337, y + 5, 96, 22), "RESET"))
                SetCameraPosition (0, 0, 0);
            cameraSide = CameraSlider (y + 31, "Left / right", cameraSide, .3f);
            cameraForward = CameraSlider (y + 62, "Back / forward", cameraForward, .6f);
            cameraHeight = CameraSlider (y + 93, "Lower / higher", cameraHeight, .35f);
            // CameraSlider already clamps each value; this repeats the shared rounding path used
            // elsewhere.
            SetCameraPosition (cameraSide, cameraForward, cameraHeight);
            GUI.Label (new Rect (12, y + 122, 421, 22), "Live in driver view / saved with this car", small);
        }
        GUI.EndGroup ();
        // Only the top 375x67 strip drags the window, which stops short of the gear and close
        // buttons at x ≥ 380.
        GUI.DragWindow (new Rect (0, 0, 375, 67));
    }

    float CameraSlider (float y, string caption, float value, float limit)
    {
        // The "+0;-0;0" format gives an explicit sign: 0.12 shows "+12 cm" and 0 shows "0 cm". The
        // − and + buttons step by 1 cm before the value is clamped.
        GUI.Label (new Rect (12, y, 155, 22), caption + " " + (value * 100).ToString ("+0;-0;0") + " cm", small);
        if (Button (new Rect (171, y, 24, 22), "−"))
            value -= .01f;
        value = GUI.HorizontalSlider (new Rect (202, y + 8, 195, 18), value, -limit, limit);
        if (Button (new Rect (405, y, 28, 22), "+"))
            value += .01f;
        return CameraValue (value, limit);
    }

    void DrawSettingsGear (Vector2 center)
    {
        // Small always-visible gear in the header.
        for (int tooth = 0; tooth < 8; tooth++)
        {
            float angle = tooth * 45f;
            Line (Point (center, 7f, angle), Point (center, 10f, angle), Color.white, 3f);
        }

        for (int segment = 0; segment < 16; segment++)
            Line (Point (center, 6f, segment * 22.5f), Point (center, 6f, (segment + 1) * 22.5f), Color.white, 2f);
        Box (new Rect (center.x - 2, center.y - 2, 4, 4), new Color (.1f, .14f, .17f));
    }

    void Gauge (Vector2 center, float radius, float value, float max, string caption, bool rpm)
    {
        // Fifty-two 3° segments sweep from -130° to +130°, and segment i is lit when i/51 ≤
        // value/max. On the rpm gauge, segments at or above 92% of the rev limit turn red, e.g.
        // max 9000 with limit 8000 reddens i ≥ 42.
        for (int i = 0; i < 52; i++)
        {
            float angle = Mathf.Lerp (-130, 130, i / 51f);
            bool danger = rpm && i / 51f * max >= engine.revLimitRpm * .92f, filled = i / 51f <= Mathf.Clamp01 (value / max);
            Line (Point (center, radius, angle), Point (center, radius, angle + 3), danger ? new Color (1, .28f, .23f) : filled ? Accent : new Color (.13f, .25f, .28f), filled ? 4 : 2);
        }
        for (int tick = 0; tick <= 6; tick++)
        {
            float angle = Mathf.Lerp (-130, 130, tick / 6f);
            Line (Point (center, radius - 3, angle), Point (center, radius - 11, angle), Color.white, 1);
            // Seven labels divide max into sixths, with rpm shown in thousands: a 9000 max reads
            // 0.0, 1.5 … 9.0.
            float unit = max * tick / 6 / (rpm ? 1000 : 1);
            GUI.Label (new Rect (Point (center, radius - 23, angle).x - 15, Point (center, radius - 23, angle).y - 9, 30, 18), unit.ToString ("F1"), small);
        }
        // The needle points to radius-15 at the same clamped fraction as the lit segments.
        Line (center, Point (center, radius - 15, Mathf.Lerp (-130, 130, Mathf.Clamp01 (value / max))), new Color (1, .67f, .28f), 2);
        Box (new Rect (center.x - 3, center.y - 3, 6, 6), Color.white);
        GUI.Label (new Rect (center.x - 67, center.y + 42, 134, 19), caption, small);
    }

    /// <summary>
    /// Angle 0 points straight up and grows clockwise, because screen y runs downward: angle 90
    /// gives center + (radius, 0).
    /// </summary>
    Vector2 Point (Vector2 center, float radius, float angle)
    {
        float radians = angle * Mathf.Deg2Rad;
        return center + new Vector2 (Mathf.Sin (radians), -Mathf.Cos (radians)) * radius;
    }

    void Box (Rect r, Color c)
    {
        Color old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture (r, pixel);
        GUI.color = old;
    }

    void Line (Vector2 a, Vector2 b, Color c, float width)
    {
        // The GUI matrix and colour are saved because the rotation changes the matrix for all
        // later drawing; both are restored after the strip is drawn.
        Matrix4x4 matrix = GUI.matrix;
        Color oldColour = GUI.color;
        GUI.color = c;
        // Rotates about a by the direction of b, then draws a horizontal strip of length |b-a| and
        // the given width centred on a's y.
        GUIUtility.RotateAroundPivot (Mathf.Atan2 (b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
        GUI.DrawTexture (new Rect (a.x, a.y - width / 2, (b - a).magnitude, width), pixel);
        GUI.matrix = matrix;
        GUI.color = oldColour;
    }

    void Unlock ()
    {
        // Removes the lock only if this instance set it, so calling this every hidden frame is
        // harmless.
        if (!locked)
            return;
        InputLockManager.RemoveControlLock (LockName);
        locked = false;
    }

    void OnDisable ()
    {
        // Disabling the component drops any held control lock along with it.
        Unlock ();
    }

    void OnDestroy ()
    {
        Unlock ();
        // Frees the textures made by Styles and Surface; the list is cleared so later code does
        // not hit destroyed entries.
        if (pixel != null)
            UnityEngine.Object.Destroy (pixel);
        for (int i = 0; i < styleTextures.Count; i++)
        {
            if (styleTextures [i] != null)
                UnityEngine.Object.Destroy (styleTextures [i]);
        }
        styleTextures.Clear ();
    }
}
