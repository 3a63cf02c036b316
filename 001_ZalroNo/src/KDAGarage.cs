/*
 * Runs the editor garage. The car is bound into per-axle Setting drafts, each pointing at the
 * module fields it mirrors. UI edits change only the drafts, and UpdatePreview poses the model
 * from the ride heights. ApplyPreview writes the changed drafts back to the fields, and undoes
 * every write if anything throws. Update rebinds whenever the craft changes and keeps the preview,
 * editor and input lock current each frame. OnGUI draws everything on a 1440×900 virtual canvas
 * and handles Escape.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

public sealed partial class KDAGarage : MonoBehaviour {
    /// <summary>
    /// Set in Awake, so the most recently created garage is the one reachable from outside.
    /// </summary>
    public static KDAGarage Instance { get; private set; }
    void Awake() { Instance = this; }
    public bool IsOpen { get { return open; } }
    public void ReportWorldStatus(string text) { status = text; }
    public Part Body { get { return body; } }
    public int DrawFrames { get; private set; }

    private Part FindBody() {
        if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return null;
        // The first part carrying a KDAEngine is taken as the car body.
        foreach (Part p in EditorLogic.fetch.ship.parts)
            if (p != null && p.FindModuleImplementing<KDAEngine>() != null) return p;
        return null;
    }

    /// <summary>
    /// An already open session is closed first so its locks and preview offsets are undone before
    /// the craft is bound again.
    /// </summary>
    public bool Open() {
        if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null) return false;
        if (open) Close();
        stockPresentation = false;
        BindCraft();
        open = true;
        section = graphAxle = 0;
        scroll = Vector2.zero;
        OpenEditor();
        UpdatePreview();
        FrameCar();
        return true;
    }

    /// <summary>
    /// Pivots and the model are restored before anything is re-read, so the rest positions recorded
    /// below never include preview offsets. The settings list is cleared before the exhaust, tuning
    /// and nitrous extras are bound, so those land in the fresh list even when no body is found.
    /// </summary>
    private void BindCraft() {
        RestoreTravelPreview();
        if (model != null) { model.localPosition = modelPosition; model.localRotation = modelRotation; }
        body = FindBody();
        model = null;
        PreviewHeaveMm = PreviewPitchDegrees = 0f;
        ship = EditorLogic.fetch.ship;
        partCount = ship.parts.Count;
        settings.Clear();
        links.Clear();
        statsBody = null;
        BindExhaust();
        BindExtraTuning();
        BindNitrous();
        if (body == null) return;
        foreach (Part p in body.children) {
            var sus = p.FindModuleImplementing<KDASuspension>();
            if (sus == null) continue;
            // A part counts as front when it lies on the positive local y side of the body.
            // UpdatePreview uses the same test.
            bool front = body.transform.InverseTransformPoint(p.transform.position).y > 0;
            var link = p.FindModuleImplementing<KDAAxle>();
            if (link != null) links.Add(link);
            for (int i = 0; i < Names.Length; i++) {
                var f = sus.Fields[Names[i]];
                var range = f == null ? null : f.uiControlEditor as UI_FloatRange;
                // Fields without a float slider range, or hidden in the editor, get no Setting.
                if (f == null || range == null || !f.guiActiveEditor) continue;
                float original = Convert.ToSingle(f.GetValue(sus), CultureInfo.InvariantCulture);
                var setting = Find(front, Names[i]);
                if (setting == null) {
                    setting = new Setting {
                        Name = Names[i], Label = Labels[i], Unit = Units[i], Help = Help[i],
                        Front = front, Value = original, Original = original, Min = range.minValue,
                        Max = range.maxValue, Step = Mathf.Max(0.001f, range.stepIncrement)
                    };
                    setting.Text = Number(original);
                    settings.Add(setting);
                } else if (Mathf.Abs(setting.Original - original) > 0.00001f) setting.Mixed = true;
                setting.Targets.Add(new Target { Module = sus, Field = f });
            }
        }
        BindTireGrip();
        BindTravelFields();
        // The model's rest pose is captured here; every restore returns to these values.
        model = body.transform.Find("model");
        if (model != null) { modelPosition = model.localPosition; modelRotation = model.localRotation; }
        status = settings.Count > 0
            ? "Preview changes, then Apply to car. Save the craft normally in the editor."
            : "This car has no supported adjustable suspension.";
    }

    /// <summary>
    /// Undoes the preview, stops any car load and releases the editor lock. Unless the object is
    /// being destroyed, it then runs the stock presentation at once so the closed editor shows the
    /// applied values.
    /// </summary>
    public void Close() {
        RestoreTravelPreview();
        if (carLoadRoutine != null) StopCoroutine(carLoadRoutine);
        carLoadRoutine = null;
        loadingCar = false;
        loadingName = "";
        if (model != null) { model.localPosition = modelPosition; model.localRotation = modelRotation; }
        model = null;
        open = false;
        PreviewHeaveMm = PreviewPitchDegrees = 0f;
        CloseEditor();
        if (locked && EditorLogic.fetch != null) EditorLogic.fetch.Unlock(LockName);
        locked = false;
        if (Event.current != null) GUIUtility.keyboardControl = 0;
        stockPresentation = false;
        if (!destroying) UpdateStockPresentation();
    }

    /// <summary>
    /// Linear search returning the first match on axle and name.
    /// </summary>
    private Setting Find(bool front, string name) {
        foreach (var setting in settings)
            if (setting.Front == front && setting.Name == name) return setting;
        return null;
    }
    /// <summary>
    /// A missing setting reads as 0, so a car without suspensionKit is treated as standard
    /// hardware.
    /// </summary>
    public float DraftValue(bool front, string name) { var setting = Find(front, name); return setting != null ? setting.Value : 0f; }
    /// <summary>
    /// Rejects NaN and infinity. The value is clamped but not snapped, unlike the slider and the
    /// +/− buttons.
    /// </summary>
    public bool PreviewValue(bool front, string name, float input) {
        var setting = Find(front, name);
        if (!open || loadingCar || setting == null || float.IsNaN(input) || float.IsInfinity(input)) return false;
        Set(setting, input, false);
        UpdatePreview();
        return true;
    }
    private static string Number(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Clamps, then optionally snaps to the step grid counted from Min. For example, with Min
    /// 93.75, Step 2.5 and input 101: (101 − 93.75) / 2.5 = 2.9 rounds to 3, giving 101.25.
    /// </summary>
    private void Set(Setting s, float input, bool snap) {
        float value = Mathf.Clamp(input, s.Min, s.Max);
        if (snap) value = Mathf.Clamp(s.Min + Mathf.Round((value - s.Min) / s.Step) * s.Step, s.Min, s.Max);
        s.Value = value;
        s.Text = Number(value);
        s.Edited = true;
    }
    public int PendingChanges {
        get {
            // A changed exhaust counts as one change alongside the changed settings.
            int n = ExhaustDirty ? 1 : 0;
            foreach (var s in settings) if (s.Dirty) ++n;
            return n;
        }
    }
    public int SettingCount { get { return settings.Count; } }
    public bool ValidInputs {
        get { foreach (var s in settings) if (!s.Valid) return false; return TravelSetupIssue.Length == 0; }
    }
    /// <summary>
    /// Ranges are adjusted again because suspensionKit may revert to a different kit value.
    /// </summary>
    public void DiscardPreview() {
        foreach (var s in settings) { s.Value = s.Original; s.Text = Number(s.Value); s.Edited = false; }
        AdjustTravelDraftRanges();
        travelPose = 0;
        exhaustDraft = exhaustOriginal;
        status = "Unapplied changes discarded.";
        UpdatePreview();
    }
    /// <summary>
    /// Old field values are recorded before each write. If a write, AcceptGarageSetup or Capture
    /// throws, every recorded field is set back, the links are captured again and the drafts stay
    /// pending. Integer settings and afterfireTune are written as int.
    /// </summary>
    public bool ApplyPreview() {
        if (!open || loadingCar || !ValidInputs || EditorLogic.fetch == null || EditorLogic.fetch.ship != ship || body == null) return false;
        var changed = new List<Target>();
        var oldValues = new List<object>();
        try {
            foreach (var setting in settings) {
                if (!setting.Dirty) continue;
                foreach (var t in setting.Targets) {
                    changed.Add(t);
                    oldValues.Add(t.Field.GetValue(t.Module));
                    t.Field.SetValue(setting.Integer || setting.Name == "afterfireTune" ? (object)(int)setting.Value : setting.Value, t.Module);
                }
            }
            if (ExhaustDirty) {
                changed.Add(exhaustTarget);
                oldValues.Add(exhaustTarget.Field.GetValue(exhaustTarget.Module));
                exhaustTarget.Field.SetValue(exhaustDraft, exhaustTarget.Module);
            }
            foreach (var p in body.children) {
                var s = p.FindModuleImplementing<KDASuspension>();
                if (s != null) s.AcceptGarageSetup();
            }
            foreach (var link in links) if (link != null) link.Capture();
        } catch (Exception exception) {
            for (int i = 0; i < changed.Count; i++) changed[i].Field.SetValue(oldValues[i], changed[i].Module);
            foreach (var link in links) if (link != null) link.Capture();
            status = "Could not apply tuning: " + exception.Message;
            return false;
        }
        foreach (var setting in settings) {
            if (!setting.Dirty) continue;
            setting.Original = setting.Value;
            setting.Mixed = false;
            setting.Edited = false;
        }
        exhaustOriginal = exhaustDraft;
        // On success, SetBackup records the new state in the editor before the status is shown.
        EditorLogic.fetch.SetBackup();
        status = "Applied to this craft. Use the editor Save button to keep the setup.";
        return true;
    }
    /// <summary>
    /// While closed, only the stock presentation runs. During a car load, only the canvases,
    /// projection and lock are maintained. Leaving the editor closes the garage. A new ship, a
    /// changed part count or a body removed from the ship triggers a rebind.
    /// </summary>
    void Update() {
        if (!open) { UpdateStockPresentation(); return; }
        if (loadingCar) {
            if (!HighLogic.LoadedSceneIsEditor) { Close(); return; }
            if (EditorLogic.fetch != null) { MaintainGarageCanvases(); UpdateGarageProjection(); UpdateLock(); }
            return;
        }
        if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null) {
            Close();
            return;
        }
        if (EditorLogic.fetch.ship != ship || ship.parts.Count != partCount || (body != null && !ship.parts.Contains(body)))
            BindCraft();
        UpdatePreview();
        UpdateEditor();
        UpdateLock();
    }
    private void UpdateLock() {
        var m = GarageMouse();
        // The mouse is locked while loading, in a modal or editing text, outside the car rect, in
        // its top band (62 in Build, 108 otherwise) or in its bottom 62.
        bool lockMouse = loadingCar || ModalOpen || editingText || !CarRect.Contains(m)
            || m.y < CarRect.y + (view == GarageView.Build ? 62 : 108) || m.y > CarRect.yMax - 62;
        EditorLogic.fetch.Lock(lockMouse, true, view == GarageView.Build ? lockMouse : true, LockName);
        locked = true; cameraLocked = lockMouse;
        if (!lockMouse) {
            // When the pointer is free, bit 10 of the control lock is removed, and also bit 39 in
            // Build view.
            var controls = InputLockManager.GetControlLock(LockName) & ~(ControlTypes)(1UL << 10);
            if (view == GarageView.Build) controls &= ~(ControlTypes)(1UL << 39);
            InputLockManager.SetControlLock(controls, LockName);
        }
        UpdateNavigationLock();
    }
    private void UpdatePreview() {
        // Needs a bound body and model; it also works while closed when the stock presentation is
        // active.
        if ((!open && !stockPresentation) || body == null || model == null) return;
        if (!stockPresentation && view == GarageView.Build) {
            model.localPosition = modelPosition; model.localRotation = modelRotation;
            PreviewHeaveMm = PreviewPitchDegrees = 0f;
            UpdateTravelPreview();
            return;
        }
        float front = 0, rear = 0;
        int frontParts = 0, rearParts = 0;
        foreach (var p in body.children) {
            if (p.FindModuleImplementing<KDASuspension>() == null) continue;
            float y = body.transform.InverseTransformPoint(p.transform.position).y;
            if (y > 0) { front += y; frontParts++; }
            else { rear += y; rearParts++; }
        }
        // Both axles must have wheels, and an axle span under 0.1 is ignored, to avoid a near-zero
        // divide in the slope.
        if (frontParts == 0 || rearParts == 0) return;
        front /= frontParts; rear /= rearParts;
        float span = front - rear;
        if (span < 0.1f) return;
        float frontHeight = DisplayedSuspensionValue(true, "rideHeightMm") * 0.001f;
        float rearHeight = DisplayedSuspensionValue(false, "rideHeightMm") * 0.001f;
        // Worked example: front wheels average y = 1.2 and rear y = -1.3 give span 2.5. Front ride
        // height 120 mm and rear 100 mm give slope 0.02 / 2.5 = 0.008. The heave is then 0.1
        // + 0.008 * 1.3 = 0.1104 m (110.4 mm), and the pitch is about -0.46 degrees.
        float slope = (frontHeight - rearHeight) / span;
        float heave = rearHeight - slope * rear;
        PreviewHeaveMm = heave * 1000f;
        PreviewPitchDegrees = -Mathf.Atan(slope) * Mathf.Rad2Deg;
        model.localPosition = modelPosition + new Vector3(0f, 0f, -heave);
        model.localRotation = Quaternion.AngleAxis(PreviewPitchDegrees, Vector3.right) * modelRotation;
        UpdateTravelPreview();
    }
    public float PreviewHeaveMm { get; private set; }
    public float PreviewPitchDegrees { get; private set; }

    /// <summary>
    /// Created lazily from OnGUI because GUI.skin can only be read during a GUI call.
    /// </summary>
    private void Styles() {
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        label = new GUIStyle(GUI.skin.label) {
            fontSize = 15,
            alignment = TextAnchor.MiddleLeft,
            wordWrap = true
        };
        label.normal.textColor = new Color(0.92f, 0.95f, 0.97f);
        small = new GUIStyle(label) { fontSize = 12 };
        heading = new GUIStyle(label) { fontSize = 25, fontStyle = FontStyle.Bold };
        valueStyle = new GUIStyle(label) { alignment = TextAnchor.MiddleRight, fontSize = 16 };
        button = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true };
        field = new GUIStyle(GUI.skin.textField) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
        sectionStyle = new GUIStyle(label) { fontSize = 14, fontStyle = FontStyle.Bold };
        sectionStyle.normal.textColor = Accent;
    }
    private void Box(Rect r, Color color) {
        var old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(r, pixel);
        GUI.color = old;
    }
    /// <summary>
    /// Rotates the GUI matrix by the segment's angle at a, then draws a box of length |b − a|
    /// centred on the line's width.
    /// </summary>
    private void Line(Vector2 a, Vector2 b, Color color, float width) {
        var old = GUI.matrix;
        var d = b - a;
        GUI.matrix = old * Matrix4x4.TRS(new Vector3(a.x, a.y, 0),
            Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
        Box(new Rect(0, -width * 0.5f, d.magnitude, width), color);
        GUI.matrix = old;
    }
    private bool Button(Rect r, string text, bool selected = false) {
        var old = GUI.backgroundColor;
        GUI.backgroundColor = selected ? Accent : new Color(0.30f, 0.37f, 0.43f);
        bool pushed = GUI.Button(r, text, button);
        GUI.backgroundColor = old;
        return pushed;
    }
    private void OnGUI() {
        if (!HighLogic.LoadedSceneIsEditor) return;
        // The window is hidden with the rest of the editor UI, except while a car is loading.
        if (!loadingCar && KSP.UI.UIMasterController.Instance != null && !KSP.UI.UIMasterController.Instance.IsUIShowing) return;
        if (pixel == null) Styles();
        if (!open) return;
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 900f, 1));
        try {
            DrawEditor();
            // Row and the save dialog give their text fields this name prefix, so editingText is
            // true while one of them has focus.
            editingText = GUI.GetNameOfFocusedControl().StartsWith("DORVOLIA.Text.", StringComparison.Ordinal);
        } finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
        // Key capture runs before Escape handling, so Escape while picking a key cancels only the
        // picking.
        if (CaptureNitrousKey()) return;
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
            if (!loadingCar) {
                // Escape closes a modal first, then leaves an active world session, and otherwise
                // closes the garage.
                if (ModalOpen) CancelModal(); else if (KDAWorldGarage.ActiveSession) KDAWorldGarage.Instance.ExitEditor(); else Close();
            }
            Event.current.Use();
        }
    }
    private void DrawFooter() {
        Box(new Rect(0, 830, 1440, 70), PanelColor);
        Box(new Rect(0, 830, 1440, 1), new Color(0.16f, 0.22f, 0.25f));
        // Message priority is: error, then the travel issue or range hint, then the pending count,
        // then status.
        string message = error.Length > 0 ? error
            : !ValidInputs ? (TravelSetupIssue.Length > 0 ? TravelSetupIssue : "Enter a value within the slider limits.")
            : PendingChanges > 0 ? PendingChanges + " changes in preview" : status;
        GUI.Label(new Rect(24, 842, view == GarageView.Tune ? 700 : 980, 42), message, small);
        if (view == GarageView.Tune) {
            if (Button(new Rect(750, 847, 176, 36), "DISCARD", false)) DiscardPreview();
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && PendingChanges > 0 && ValidInputs;
            if (Button(new Rect(936, 847, 176, 36), "APPLY TO CAR", true)) ApplyPreview();
            GUI.enabled = wasEnabled;
        }
        bool enabled = GUI.enabled;
        // Saving needs no pending or invalid changes, a non-empty craft and no loose part.
        GUI.enabled = enabled && ship != null && ship.parts.Count > 0 && PendingChanges == 0 && ValidInputs && !HasLoosePart;
        if (Button(new Rect(1124, 847, 140, 36), "SAVE CAR", false)) {
            saveName = SuggestedCarName();
            saveDialog = true;
            error = "";
        }
        if (Button(new Rect(1276, 847, 140, 36), KDAWorldGarage.ActiveSession ? "DRIVE OUT" : "CREW / LAUNCH", false)) {
            if (KDAWorldGarage.ActiveSession) KDAWorldGarage.Instance.Launch();
            else { Close(); EditorLogic.fetch.SelectPanelCrew(); }
        }
        GUI.enabled = enabled;
    }
    private void DrawModal() {
        Box(new Rect(0, 0, 1440, 900), new Color(0f, 0f, 0f, 0.68f));
        Box(new Rect(420, 260, 600, 344), PanelColor);
        Box(new Rect(420, 260, 600, 3), Accent);
        // Modal priority is prebuild, then delete, then load, and otherwise the save dialog.
        if (prebuildDialog) { DrawPrebuild(); return; }
        if (deleteRequest != null) { DrawDeleteConfirmation(); return; }
        if (loadRequest != null) {
            GUI.Label(new Rect(450, 285, 540, 40), "LOAD " + loadRequest.Name + "?", heading);
            GUI.Label(new Rect(450, 341, 540, 103), "This replaces the car in the editor. A recovery copy of your current craft will be kept in this save's KDA-Garage-Recovery folder. Unapplied tuning previews are discarded.", label);
            if (Button(new Rect(450, 529, 245, 44), "CANCEL", false)) CancelModal();
            if (Button(new Rect(717, 529, 273, 44), "LOAD CAR", true)) { ConfirmCarLoad(); return; }
        } else {
            GUI.Label(new Rect(450, 285, 540, 40), "SAVE CAR", heading);
            GUI.Label(new Rect(450, 337, 540, 32), "Car name", label);
            GUI.SetNextControlName("DORVOLIA.Text.SaveName");
            string typed = GUI.TextField(new Rect(450, 379, 540, 38), saveName, field);
            if (typed != saveName) {
                saveName = typed;
                // Typing a new name resets overwrite, so a replace must be confirmed again.
                overwrite = false;
            }
            GUI.Label(new Rect(450, 433, 540, 68), error.Length > 0 ? error
                : overwrite ? "A craft with this name already exists. Confirm to replace it."
                : "Saves the complete craft and its applied tuning to this game's save.", label);
            if (Button(new Rect(450, 529, 245, 44), "CANCEL", false)) CancelModal();
            if (Button(new Rect(717, 529, 273, 44), overwrite ? "REPLACE SAVED CAR" : "SAVE", true)) SaveCar(saveName, overwrite);
        }
    }
    private void DrawTuning() {
        if (body == null) {
            GUI.Label(new Rect(25, 180, 380, 100), "Load a DORVOLIA car from Cars to tune it.", label);
            return;
        }
        DrawPresets();
        string[] names = { "SPRINGS", "DAMPERS", "ROLL / TOE", "BRAKES", "SOUND / FX", "TRAVEL / KIT", "NITROUS", "TIRES" };
        for (int i = 0; i < 8; i++)
            if (Button(new Rect(25 + i % 4 * 103, 223 + i / 4 * 38, 99, 32), names[i], section == i)) {
                section = i;
                travelPose = 0;
                scroll = Vector2.zero;
                GUIUtility.keyboardControl = 0;
            }
        if (section == 7) DrawTireGrip();
        else if (section == 6) DrawNitrous();
        else if (section == 5) DrawTravelTuning();
        else if (section == 4) DrawExhaust();
        else if (section == 3) DrawBrakeTuning();
        else {
            // Sections 0..2 share this generic list; the damping section is taller to fit four
            // rows per axle.
            scroll = GUI.BeginScrollView(new Rect(24, 310, 406, 474), scroll, new Rect(0, 0, 380, section == 1 ? 830 : 480));
            float y = 4;
            for (int side = 0; side < 2; side++) {
                bool front = side == 0;
                GUI.Label(new Rect(4, y, 370, 28), front ? "FRONT AXLE" : "REAR AXLE", sectionStyle);
                y += 34;
                foreach (var s in settings) if (s.Front == front && InSection(s.Name)) { Row(s, y); y += 87; }
                y += 20;
            }
            GUI.EndScrollView();
        }
        if (!showGraphs) return;
        Box(new Rect(1076, 100, 364, 730), PanelColor);
        // Graph page indices are 0 spring, 2 damping and 1 body roll, independent of button order.
        if (Button(new Rect(1094, 111, 97, 29), "SPRING", graphPage == 0)) graphPage = 0;
        if (Button(new Rect(1200, 111, 97, 29), "DAMPING", graphPage == 2)) graphPage = 2;
        if (Button(new Rect(1306, 111, 97, 29), "BODY ROLL", graphPage == 1)) graphPage = 1;
        if (graphPage == 1) { DrawAnalysis(); return; }
        if (Button(new Rect(1094, 147, 150, 32), "FRONT", graphAxle == 0)) graphAxle = 0;
        if (Button(new Rect(1252, 147, 150, 32), "REAR", graphAxle == 1)) graphAxle = 1;
        if (graphPage == 2) { DrawDampingGraphs(); return; }
        DrawSpringGraph();
        GUI.Label(new Rect(1094, 684, 310, 25), "Wheel travel: " + (DraftTravel(graphAxle == 0) * 1000).ToString("0") + " mm", label);
        GUI.Label(new Rect(1094, 714, 310, 67), "Stance is a model preview. Curves describe the current spring and damping model; they are not a measured roll or handling prediction.", small);
    }
    /// <summary>
    /// Anything other than sections 0 and 2 falls through to the damper names; it is only reached
    /// for sections 0..2.
    /// </summary>
    private bool InSection(string name) {
        if (section == 0) return name == "rideHeightMm" || name == "springRateNmm";
        if (section == 2) return name == "antiRollRate" || name == "toeIn";
        return name == "bumpDamping" || name == "reboundDamping" || name == "fastBumpDamping" || name == "fastReboundDamping";
    }
    private void Row(Setting s, float y) {
        GUI.Label(new Rect(4, y, 250, 25), s.Label + (s.Mixed && !s.Edited ? " (mixed)" : ""), label);
        GUI.Label(new Rect(267, y, 108, 25), s.Unit, valueStyle);
        if (Button(new Rect(4, y + 29, 32, 27), "−", false)) Set(s, s.Value - s.Step, true);
        float sliderValue = GUI.HorizontalSlider(new Rect(44, y + 39, 184, 16), s.Value, s.Min, s.Max);
        if (Mathf.Abs(sliderValue - s.Value) > 0.00001f) Set(s, sliderValue, true);
        var oldColor = GUI.color;
        if (!s.Valid) GUI.color = new Color(1f, 0.5f, 0.4f);
        // The axle flag is part of the name so front and rear fields stay distinct.
        GUI.SetNextControlName("DORVOLIA.Text." + s.Front + s.Name);
        string typed = GUI.TextField(new Rect(237, y + 29, 96, 27), s.Text, field);
        GUI.color = oldColor;
        if (typed != s.Text) {
            s.Text = typed;
            float parsed;
            // Typed text is clamped but not snapped. Text that does not parse leaves Value
            // unchanged while Text keeps what was typed.
            if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed)) {
                s.Value = Mathf.Clamp(parsed, s.Min, s.Max);
                s.Edited = true;
            }
        }
        if (Button(new Rect(341, y + 29, 32, 27), "+", false)) Set(s, s.Value + s.Step, true);
        GUI.Label(new Rect(4, y + 59, 370, 25), s.Help, small);
    }
    /// <summary>
    /// Draws five gridlines at 0, 25, 50, 75 and 100% of ymax, with labels kept inside the rect.
    /// </summary>
    private void Axes(Rect r, float ymax, string top, string bottom) {
        GUI.Label(new Rect(r.x, r.y - 29, r.width, 25), top, label);
        Box(r, new Color(0.06f, 0.08f, 0.10f));
        for (int i = 0; i <= 4; i++) {
            float y = r.yMax - r.height * i / 4;
            Line(new Vector2(r.x, y), new Vector2(r.xMax, y), new Color(0.18f, 0.23f, 0.27f), 1);
            GUI.Label(new Rect(r.x + 3, Mathf.Clamp(y - 19, r.y + 2, r.yMax - 20), 65, 20), (ymax * i / 4).ToString("0.##", CultureInfo.InvariantCulture), small);
        }
        GUI.Label(new Rect(r.x, r.yMax + 4, r.width, 23), bottom, small);
    }
}
