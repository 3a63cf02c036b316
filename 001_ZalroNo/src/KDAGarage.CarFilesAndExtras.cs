/*
 * Handles garage-screen housekeeping around the car. It blocks editor input while the garage is
 * open and restores it afterwards. It binds extra engine, brake, tire-grip and exhaust values into
 * the shared settings list and draws their panels. It remembers which craft file the loaded car
 * came from, so the name and save path can be reused. Saved craft files are deleted only after
 * path checks and a SHA-256 fingerprint match taken at request time. Car loading runs as a
 * coroutine that waits frames around the editor's own load, and FinishCarLoad clears the loading
 * flag when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using ZalroNo;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

public sealed partial class KDAGarage : MonoBehaviour {
    /// <summary>
    /// Safe to call repeatedly. The overlay canvas is built once, and each call then disables
    /// raycasters under hidden canvases and hides part-list icons again. Original states are
    /// recorded only the first time an object is seen, so ReleaseGarageInput restores the real
    /// original rather than an already-disabled state.
    /// </summary>
    private void MaintainGarageInput() {
        if (inputShield == null) {
            inputShield = new GameObject("KDA Garage pointer shield", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster));
            Canvas canvas = inputShield.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sortingOrder puts this overlay above screen-space canvases with lower
            // orders, both for drawing and for receiving pointer raycasts.
            canvas.sortingOrder = 30000;
            var area = new GameObject("KDA panel hit area", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(KDAGarageInputShield));
            area.transform.SetParent(inputShield.transform, false);
            RectTransform rect = area.GetComponent<RectTransform>();
            // Zero offsets with 0..1 anchors stretch the hit area over the whole screen.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Fully transparent, but the Image still counts as a raycast target, so pointer events
            // land on the shield instead of the editor UI.
            area.GetComponent<UnityEngine.UI.Image>().color=Color.clear;
            area.GetComponent<KDAGarageInputShield>().Garage=this;
        }

        foreach (CanvasState state in hiddenCanvas) {
            if (state.Canvas != null)
                foreach (UnityEngine.UI.GraphicRaycaster raycaster in state.Canvas.GetComponentsInChildren<UnityEngine.UI.GraphicRaycaster>(true)) {
                    if (!hiddenRaycasters.ContainsKey(raycaster)) hiddenRaycasters.Add(raycaster, raycaster.enabled);
                    raycaster.enabled = false;
                }
        }

        EditorPartList list = EditorPartList.Instance;
        if (list != null)
            foreach (EditorPartIcon icon in list.GetComponentsInChildren<EditorPartIcon>(true)) {
                if (icon.PartIcon == null) continue;
                GameObject button = icon.PartIcon.gameObject;
                if (!hiddenIcons.ContainsKey(button)) hiddenIcons.Add(button, button.activeSelf);
                button.SetActive(false);
            }
        UIMasterController master = UIMasterController.Instance;
        if (master != null && master.CurrentTooltip != null) {
            string tooltipType = master.CurrentTooltip.GetType().Name;
            // Tooltips are matched by type-name substring, so only part-list style tooltips are
            // closed and others stay up.
            if (tooltipType.Contains("PartList") || tooltipType.Contains("EditorPartIcon"))
                master.DestroyCurrentTooltip();
        }
    }

    /// <summary>
    /// Reverses MaintainGarageInput. Null checks skip objects Unity destroyed in the meantime, and
    /// clearing both maps lets a later Maintain call record fresh original states.
    /// </summary>
    private void ReleaseGarageInput() {
        if (inputShield != null) {
            inputShield.SetActive(false);
            Destroy(inputShield);
            inputShield = null;
        }
        foreach (KeyValuePair<UnityEngine.UI.GraphicRaycaster, bool> pair in hiddenRaycasters) {
            if (pair.Key != null) pair.Key.enabled = pair.Value;
        }
        hiddenRaycasters.Clear();
        foreach (KeyValuePair<GameObject, bool> pair in hiddenIcons) {
            if (pair.Key != null) pair.Key.SetActive(pair.Value);
        }
        hiddenIcons.Clear();
    }

    /// <summary>
    /// Registers engine extras only when the body has a KDAEngine, and AddExtra silently skips any
    /// field that module lacks. Arguments after the unit are min, max, step and help, so brake
    /// power runs from 0 to 200 in steps of 5.
    /// </summary>
    private void BindExtraTuning() {
        if (body == null) return;
        KDAEngine engine = body.FindModuleImplementing<KDAEngine>();
        if (engine == null) return;
        AddExtra(engine, "brakePowerPercent", "Service braking power", "%", 0f, 200f, 5f, "100% is the original service brake torque.");
        AddExtra(engine, "afterfireTune", "Afterfire tune", "", 0f, 2f, 1f, "");
        AddExtra(engine, "afterfireAmount", "Pops / bangs frequency", "x", 0f, 3f, .1f, "0 disables afterfire. Higher settings add more events.");
        AddExtra(engine, "afterfireVolume", "Pops / bangs sound", "", 0f, 1f, .05f, "Separate sound level; also respects ship/engine volume.");
        AddExtra(engine, "flameSize", "Flame size", "x", .25f, 3f, .05f, "Scales particle width and flame reach.");
        AddExtra(engine, "flameDuration", "Flame duration", "x", .5f, 3f, .1f, "Scales each burst's lifetime; 1x is the original duration.");
    }

    /// <summary>
    /// Reads the field's current value into both Value and Original, so the setting starts
    /// unchanged. Convert.ToSingle accepts non-float field types. Front is false, so these are
    /// later found with Find(false, name). A repeated name is not merged; a second setting is
    /// appended.
    /// </summary>
    private void AddExtra(PartModule module, string name, string title, string unit, float min, float max, float step, string help) {
        BaseField field = module.Fields[name];
        if (field == null) return;
        float value = Convert.ToSingle(field.GetValue(module));
        Setting setting = new Setting { Name = name, Label = title, Unit = unit, Help = help, Front = false, Value = value, Original = value, Min = min, Max = max, Step = step, Text = Number(value) };
        setting.Targets.Add(new Target { Module = module, Field = field });
        settings.Add(setting);
    }

    /// <summary>
    /// Always looks up settings with Front false, which covers every extra and the rear grip row
    /// but never the front grip row.
    /// </summary>
    public bool PreviewCarSetting(string name, float value) {
        return PreviewValue(false, name, value);
    }

    /// <summary>
    /// Draws nothing below the heading when the engine has no brakePowerPercent field. Row gets
    /// offset 0 because the group already places it at y 372.
    /// </summary>
    private void DrawBrakeTuning() {
        GUI.Label(new Rect(29, 316, 375, 35), "SERVICE BRAKES", sectionStyle);
        Setting setting = Find(false, "brakePowerPercent");
        if (setting == null) return;
        GUI.BeginGroup(new Rect(24, 372, 390, 120));
        Row(setting, 0);
        GUI.EndGroup();
        GUI.Label(new Rect(29, 510, 375, 165), "Adjusts the normal brake pedal's power on all wheels. In Drift mode, B still brakes only the front axle.\n\nEngine braking, automatic SC/TCS brake torque, the rear handbrake and burnout hold keep their original strength.", label);
        GUI.Label(new Rect(29, 711, 375, 65), "Apply to car, then Save Car. ABS retains control when enabled.", small);
    }

    /// <summary>
    /// Groups every KDAGrip on the body's direct children into one front and one rear setting by
    /// the sign of the wheel's local y. A wheel at y 1.2 is front, y -0.8 is rear, and exactly 0
    /// counts as rear. Every wheel becomes a Target, so one edit writes to all wheels on that axle.
    /// </summary>
    private void BindTireGrip() {
        if (body == null) return;
        foreach (Part part in body.children) {
            KDAGrip grip = part.FindModuleImplementing<KDAGrip>();
            if (grip == null) continue;
            bool front = body.transform.InverseTransformPoint(part.transform.position).y > 0f;
            float value = grip.gripMultiplier;
            Setting setting = Find(front, "gripMultiplier");
            if (setting == null) {
                setting = new Setting { Name = "gripMultiplier", Label = front ? "Front tire grip" : "Rear tire grip", Unit = "x", Help = "1.00x = original imported tire calibration.", Front = front, Value = value, Original = value, Min = .4f, Max = 3f, Step = .05f, Text = Number(value) };
                settings.Add(setting);
            } else if (Mathf.Abs(setting.Original - value) > .0001f) {
                setting.Mixed = true;
            }
            setting.Targets.Add(new Target { Module = grip, Field = grip.Fields["gripMultiplier"] });
        }
    }

    private void DrawTireGrip() {
        GUI.BeginGroup(new Rect(24, 310, 406, 474));
        GUI.Label(new Rect(4, 0, 375, 28), "TIRE GRIP", sectionStyle);
        for (int index = 0; index < 2; index++) {
            Setting setting = Find(index == 0, "gripMultiplier");
            // Index 0 is the front row at y 48 and index 1 is the rear row at y 152. A missing
            // axle leaves its slot empty.
            if (setting != null) Row(setting, 48 + index * 104);
        }
        GUI.Label(new Rect(4, 272, 375, 125), "Adjust grip without changing springs, ride height or the chassis preset. Front and rear can be tuned separately.\n\nChoosing a chassis preset later replaces these values with that preset's grip. Apply, then Save Car to keep your setup.", small);
        if (Button(new Rect(4, 412, 370, 36), "RESET BOTH AXLES TO 1.00x", false)) {
            bool[] axles = {true, false};
            foreach (bool front in axles) {
            Setting setting = Find(front, "gripMultiplier");
            // Resets each axle that exists to 1 via Set; an axle with no grip wheels is skipped.
            if (setting != null) Set(setting, 1, true);
            }
        }
        GUI.EndGroup();
    }


    /// <summary>
    /// Uses reflection on non-public EditorLogic members. Copying the current undo level into the
    /// last-save index makes the editor treat the present state as saved, and the name and full
    /// path are recorded beside it. If any member is absent, GetField or GetMethod returns null and
    /// the call throws.
    /// </summary>
    private static void MarkEditorSaved(string path, string name) {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic; System.Type type=typeof(EditorLogic);
        type.GetField("undoIndexAtLastSave", Flags).SetValue(EditorLogic.fetch, type.GetField("undoLevel", Flags).GetValue(EditorLogic.fetch));
        type.GetField("vesselNameAtLastSave", Flags).SetValue(EditorLogic.fetch, name);
        type.GetMethod("SetLastSanitizedSaveName",Flags).Invoke(EditorLogic.fetch,null);
        type.GetField("savedCraftPath", Flags).SetValue(EditorLogic.fetch, System.IO.Path.GetFullPath(path));
    }

    /// <summary>
    /// Ties the remembered path and names to the current ship instance. savedCarName comes from the
    /// file's "ship" value and falls back to the editor's ship name when the file can't be parsed
    /// or lacks that key.
    /// </summary>
    private void RememberCarPath(string path) {
        ConfigNode node = ConfigNode.Load(path);
        savedPathShip = EditorLogic.fetch.ship;
        savedCarPath = System.IO.Path.GetFullPath(path); nativeCarName = savedPathShip.shipName;
        savedCarName = node != null ? node.GetValue("ship") ?? nativeCarName : nativeCarName;
        RestoreCarName(); KDAEditorCraftNames.Remember(path);
    }
    /// <summary>
    /// Offers the file's name only while the same ship is loaded and its name still matches either
    /// remembered form. Once the user types a different name, that name wins.
    /// </summary>
    private string SuggestedCarName() { return savedPathShip == ship && (ship.shipName == nativeCarName || ship.shipName == savedCarName) ? savedCarName : ship.shipName; }
    private void RestoreCarName() {
        // Does nothing once another ship has replaced the one the path was remembered for.
        if (savedPathShip != EditorLogic.fetch.ship) return;
        EditorLogic.fetch.shipNameField.text = savedCarName; savedPathShip.shipName = savedCarName;
    }
    /// <summary>
    /// Overwrites the original file only when the name is unchanged and that file lies inside the
    /// target directory; otherwise a new stem-based .craft path is built. The appended separator
    /// stops a folder like "SPH2" from matching the prefix "SPH".
    /// </summary>
    private string CarSavePath(string directory, string name) {
        if (savedPathShip == ship && name == savedCarName && !string.IsNullOrEmpty(savedCarPath)) {
            string prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (savedCarPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return savedCarPath;
        }
        return Path.Combine(directory, KDAEditorCraftNames.SaveStem(name, '_', true, directory) + ".craft");
    }
    /// <summary>
    /// An empty or missing ship never counts as loaded. Otherwise the remembered path is used for
    /// the same ship instance, or the editor's pending startup file, and paths are compared
    /// case-insensitively after full resolution.
    /// </summary>
    private bool IsLoadedCarFile(string path) {
        if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null || EditorLogic.fetch.ship.parts.Count == 0) return false;
        string loaded = savedPathShip == EditorLogic.fetch.ship ? savedCarPath : EditorDriver.StartupBehaviour == EditorDriver.StartupBehaviours.LOAD_FROM_FILE ? EditorDriver.filePathToLoad : "";
        return !string.IsNullOrEmpty(loaded) && string.Equals(Path.GetFullPath(loaded), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Pending preview edits are discarded, the model pose is reset, and the editor goes to Place
    /// mode with no part selected before the reflected new-ship call. After that, every remembered
    /// name and path is cleared and the garage rebinds to the empty ship.
    /// </summary>
    private void ClearDeletedCar() {
        DiscardPreview();
        if (model != null) { model.localPosition = modelPosition; model.localRotation = modelRotation; }
        if (EditorLogic.fetch.toolsUI != null) EditorLogic.fetch.toolsUI.SetMode(ConstructionMode.Place, true);
        if (UIPartActionController.Instance != null) UIPartActionController.Instance.Deselect(true);
        NewEmptyShip.Invoke(EditorLogic.fetch, null);
        EditorDriver.filePathToLoad = ""; savedPathShip = null;
        savedCarPath = savedCarName = nativeCarName = saveName = ""; view = GarageView.Cars; powerGraph = false;
        BindCraft(); MaintainGarageCanvases(); UpdateNavigationLock();
    }
    /// <summary>
    /// Hashes the whole file's contents. It throws if the file can't be opened, and callers turn
    /// that into error text.
    /// </summary>
    private static string CraftFingerprint(string path) {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return Convert.ToBase64String(sha.ComputeHash(stream));
    }
    /// <summary>
    /// Allows only existing .craft files under the save's or the root's Ships/SPH or Ships/VAB
    /// folders. A reparse point on the file or any ancestor up to the game root rejects it. For a
    /// file at root/saves/s1/Ships/SPH/car.craft, the walk checks SPH, Ships, s1, saves and then
    /// the root, which returns true.
    /// </summary>
    private bool DeletableCraftPath(string path) {
        string full = Path.GetFullPath(path), root = Path.GetFullPath(KSPUtil.ApplicationRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(Path.GetExtension(full), ".craft", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return false;
        string ships = Path.Combine(root, "saves", HighLogic.SaveFolder, "Ships");
        string[] permitted = { Path.Combine(ships, "SPH"), Path.Combine(ships, "VAB"), Path.Combine(root, "Ships", "SPH"), Path.Combine(root, "Ships", "VAB") };
        foreach (string directory in permitted) {
            string prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The permitted folder itself must resolve inside the root, and the file must sit
            // strictly below that folder.
            if (!prefix.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !full.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false;
            for (DirectoryInfo current = new DirectoryInfo(Path.GetDirectoryName(full)); current != null; current = current.Parent) {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                if (string.Equals(current.FullName.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Refuses while the garage is closed, a car is loading, a modal is open, a part is loose, or
    /// the index is out of range. The stored fingerprint lets ConfirmCarDelete detect edits made
    /// between request and confirmation.
    /// </summary>
    public bool RequestCarDelete(int index) {
        if (!open || loadingCar || ModalOpen || HasLoosePart || index < 0 || index >= cars.Count) return false;
        try {
            CarEntry car = cars[index];
            if (!DeletableCraftPath(car.Path)) { error = "This saved craft cannot be deleted from the garage."; return false; }
            deleteFingerprint = CraftFingerprint(car.Path); deleteRequest = car; selectedCar = index; error = ""; return true;
        } catch (Exception exception) { error = "Could not select saved craft: " + exception.Message; return false; }
    }
    /// <summary>
    /// Rechecks the path and fingerprint before deleting, then drops the list entry and its preview
    /// texture. Selection shifts to match the removal: with the entry at 2 removed, a selection of
    /// 4 becomes 3 and a selection of 2 becomes -1.
    /// </summary>
    public bool ConfirmCarDelete() {
        if (!open || loadingCar || deleteRequest == null) return false;
        CarEntry car = deleteRequest;
        try {
            if (!DeletableCraftPath(car.Path)) throw new IOException("The saved craft is missing or its path is no longer valid.");
            if (CraftFingerprint(car.Path) != deleteFingerprint) throw new IOException("The saved craft changed. Cancel and select Delete Car again to review it.");
            bool loaded = IsLoadedCarFile(car.Path);
            // A loaded car must be cleared after deletion, which needs the reflected new-ship
            // method, so the check runs before any file is touched.
            if (loaded && NewEmptyShip == null) throw new IOException("This KSP version cannot clear the loaded car safely.");
            // The index is taken before Remove because the selection shift below depends on it.
            File.Delete(car.Path); int removed = cars.IndexOf(car);
            if (car.Preview != null) Destroy(car.Preview);
            cars.Remove(car);
            if (selectedCar == removed) selectedCar = -1;
            else if (selectedCar > removed) selectedCar--;
            deleteRequest = null; deleteFingerprint = ""; error = "";
            // The inner catch still returns true because the file is already gone; the status line
            // is skipped and the error text explains what remains.
            if (loaded) try { ClearDeletedCar(); } catch (Exception exception) {
                error = "The craft file was deleted, but the editor could not clear it: " + exception.GetBaseException().Message;
                return true;
            }
            status = "Deleted saved craft: " + car.Name + (loaded ? ". Garage empty; choose another car." : ". Installed vehicle parts are still available.");
            return true;
        } catch (Exception exception) { error = "Could not delete saved craft: " + exception.Message; return false; }
    }
    /// <summary>
    /// Expects deleteRequest to be set, since car.Name is read unchecked. The path is shown
    /// relative to the game root when it lies inside it, and any pending error replaces the
    /// explanation text.
    /// </summary>
    private void DrawDeleteConfirmation() {
        CarEntry car = deleteRequest;
        GUI.Label(new Rect(450, 281, 540, 42), "DELETE SAVED CAR?", heading);
        GUI.Label(new Rect(450, 329, 540, 43), car.Name, label);
        string root = Path.GetFullPath(KSPUtil.ApplicationRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(car.Path), shown=full.StartsWith(root,StringComparison.OrdinalIgnoreCase)?full.Substring(root.Length):full;
        GUI.Label(new Rect(450, 375, 540, 62), shown, small);
        GUI.Label(new Rect(450, 440, 540, 79), error.Length > 0 ? error : IsLoadedCarFile(car.Path) ? "Permanently deletes this .craft file and unloads the current car, including unsaved changes. The garage will be empty until you load another car." : "Permanently deletes this .craft file. Your currently loaded car and installed vehicle parts remain available.", label);
        if (Button(new Rect(450, 529, 245, 44), "CANCEL", false)) CancelModal();
        Color old = GUI.backgroundColor; GUI.backgroundColor = new Color(.70f, .22f, .18f);
        // The result is not used here. Success shows up next frame as a cleared deleteRequest, and
        // failure as error text.
        if (GUI.Button(new Rect(717, 529, 273, 44), "DELETE CRAFT FILE", button)) ConfirmCarDelete();
        GUI.backgroundColor = old;
    }
    /// <summary>
    /// Styles and the embedded logo are created once, keyed on brandHeading. If the resource is
    /// missing, sparky stays null, the logo is skipped, and the load is not retried.
    /// </summary>
    private void DrawGarageBrand() {
        if (brandHeading == null) {
            brandHeading = new GUIStyle(heading) { fontSize = 23, wordWrap = false };
            brandCredit = new GUIStyle(small) { fontSize = 13 };
            brandCredit.normal.textColor = new Color(0.30f, 0.95f, 0.48f, 1f);
            using (Stream stream = typeof(KDAGarage).Assembly.GetManifestResourceStream("KDA.Sparky.png")) {
                if (stream != null) using (MemoryStream data = new MemoryStream()) {
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    stream.CopyTo(data); sparky = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(sparky, data.ToArray()); sparky.name = "KDA Sparky logo";
                    sparky.wrapMode = TextureWrapMode.Clamp; sparky.filterMode = FilterMode.Bilinear;
                }
            }
        }
        if (sparky != null) GUI.DrawTexture(new Rect(23, 7, 81, 81), sparky, ScaleMode.ScaleToFit, true);
        GUI.Label(new Rect(110, 8, 421, 34), "ZALRONO", brandHeading);
        GUI.Label(new Rect(112, 41, 410, 23), "by Northwind Works", brandCredit);
        // Shows the loading name during a load, a prompt when the ship has no parts, and otherwise
        // the ship's name.
        GUI.Label(new Rect(112, 65, 414, 25), "GARAGE   /   " + (loadingCar ? loadingName : ship == null || ship.parts.Count == 0 ? "Choose your car" : ship.shipName), small);
    }


    public bool IsCarLoading { get { return loadingCar; } }

    /// <summary>
    /// Waits for end of frame plus one more frame before loading, and stops early if the garage was
    /// closed meanwhile. After a successful load it waits again before CompleteNativeCar. Both the
    /// early exit and normal completion go through FinishCarLoad.
    /// </summary>
    private IEnumerator LoadCarInGarage(string path) {
        yield return new WaitForEndOfFrame();
        yield return null;
        if (!open) { FinishCarLoad(); yield break; }
        bool loaded = LoadNativeCar(path);
        if (loaded) {
            yield return null;
            yield return new WaitForEndOfFrame();
            if (open && EditorLogic.fetch != null) CompleteNativeCar();
        }
        FinishCarLoad();
    }

    /// <summary>
    /// A missing file throws into the catch, so every failure becomes error text. After a failure
    /// the garage rebinds to whatever ship the editor still holds.
    /// </summary>
    private bool LoadNativeCar(string path) {
        try {
            if (!File.Exists(path)) throw new IOException("The selected craft file is no longer available.");
            EditorLogic.LoadShipFromFile(path);
            RememberCarPath(path); BindCraft(); MaintainGarageCanvases(); return true;
        } catch (Exception exception) {
            error = "Car was not loaded: " + exception.Message;
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null) BindCraft();
            return false;
        }
    }

    /// <summary>
    /// Binds again after the waited frames, then sets minDistance 1.2 and minHeight 0 on whichever
    /// of sph and vab exist before updating the preview and framing the car.
    /// </summary>
    private void CompleteNativeCar() {
        try {
            BindCraft();
            if (sph != null) { sph.minDistance = 1.2f; sph.minHeight = 0f; }
            if (vab != null) { vab.minDistance = 1.2f; vab.minHeight = 0f; }
            UpdatePreview(); FrameCar(); status = "Loaded " + loadingName + ".";
        } catch (Exception exception) { error = "Car loaded, but garage binding failed: " + exception.Message; }
    }

    /// <summary>
    /// Hides the main and app canvases. The first time, HideCanvas records their state; later they
    /// are only disabled again, so the recorded state is not overwritten. Input blocking is
    /// refreshed at the end.
    /// </summary>
    private void MaintainGarageCanvases() {
        UIMasterController master = UIMasterController.Instance;
        if (master == null) return;
        Canvas[] canvases = { master.mainCanvas, master.appCanvas };
        foreach (Canvas canvas in canvases) {
            if (canvas == null) continue;
            bool tracked = false;
            foreach (CanvasState state in hiddenCanvas) if (state.Canvas == canvas) { tracked = true; break; }
            if (!tracked) HideCanvas(canvas);
            else canvas.enabled = false;
        }
        MaintainGarageInput();
    }

    /// <summary>
    /// Clears loading state unconditionally, but reapplies canvas hiding and navigation lock only
    /// while the garage is open and the editor exists.
    /// </summary>
    private void FinishCarLoad() {
        loadingCar = false; loadingName = "";
        carLoadRoutine = null;
        if (open && EditorLogic.fetch != null) { MaintainGarageCanvases(); UpdateNavigationLock(); }
    }

    private void DrawLoadingCar() {
        // A 360 by 96 box is centred in CarRect, with a 3-pixel accent strip along its top edge.
        Rect rect = CarRect, box = new Rect(rect.center.x - 180, rect.center.y - 48, 360, 96);
        Box(box, PanelColor); Box(new Rect(box.x, box.y, 360, 3), Accent);
        GUI.Label(new Rect(box.x + 18, box.y + 17, 324, 30), "LOADING CAR", sectionStyle);
        GUI.Label(new Rect(box.x + 18, box.y + 48, 324, 32), loadingName, small);
    }
    public int ExhaustDraft { get { return exhaustDraft; } }
    /// <summary>
    /// Dirty only when an audio target is bound and the draft differs from the value read at bind
    /// time.
    /// </summary>
    private bool ExhaustDirty { get { return exhaustTarget != null && exhaustOriginal != exhaustDraft; } }
    /// <summary>
    /// State is reset first, so a car without audio leaves no stale target. KDASampleAudio is
    /// preferred over KDAAudio, and its volume field has a different name.
    /// </summary>
    private void BindExhaust() {
        exhaustTarget = null;
        exhaustOriginal = exhaustDraft = 0;
        if (body == null) return;
        PartModule module = (PartModule)body.FindModuleImplementing<KDASampleAudio>() ?? body.FindModuleImplementing<KDAAudio>();
        if (module == null || module.Fields["exhaustSound"] == null) return;
        exhaustTarget = new Target { Module = module, Field = module.Fields["exhaustSound"] };
        exhaustOriginal = exhaustDraft = Convert.ToInt32(exhaustTarget.Field.GetValue(module));
        AddExtra(module, module is KDASampleAudio ? "volume" : "engineVolume", "Engine volume", "", 0f, 1f, .05f, "Local engine volume; respects the KSP ship volume setting.");
    }
    public bool PreviewExhaust(int mode) {
        // Accepts only indices inside ExhaustLabels and only stores the draft; nothing is written
        // to the module here.
        if (!open || loadingCar || exhaustTarget == null || mode < 0 || mode >= HybridAudioCore.ExhaustLabels.Length) return false;
        exhaustDraft = mode; return true;
    }
    private void DrawExhaust() {
        // Content is 1090 tall inside a 474-high panel, so the section scrolls.
        scroll = GUI.BeginScrollView(new Rect(24, 310, 406, 474), scroll, new Rect(0, 0, 380, 1090));
        GUI.Label(new Rect(4, 0, 370, 30), "ENGINE SOUND", sectionStyle);
        Setting volume = Find(false, "volume") ?? Find(false, "engineVolume");
        if (volume != null) Row(volume, 42);
        GUI.Label(new Rect(4, 146, 370, 30), "EXHAUST", sectionStyle);
        // Exhaust buttons are disabled without a target, and the previous GUI.enabled is restored
        // afterwards so later controls are unaffected.
        bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && exhaustTarget != null;
        for (int order = 0; order < ExhaustOrder.Length; order++) {
            int index = ExhaustOrder[order];
            // Two columns, 190 apart, with rows 43 apart: order 0 sits at (4,184), order 1 at
            // (194,184), and order 2 at (4,227).
            if (Button(new Rect(4 + order % 2 * 190, 184 + order / 2 * 43, 180, 36), HybridAudioCore.ExhaustLabels[index], exhaustDraft == index)) PreviewExhaust(index);
        }
        GUI.enabled = oldEnabled;
        GUI.Label(new Rect(4, 318, 370, 60), exhaustTarget == null ? "Engine audio module unavailable." : HybridAudioCore.ExhaustHelp[HybridAudioCore.ExhaustIndex(exhaustDraft)] + " Sound only.", small);
        GUI.Label(new Rect(4, 386, 370, 60), "Engine character follows the imported engine. Apply, then Save Car to keep volume and exhaust settings.", small);
        GUI.Label(new Rect(4, 474, 370, 29), "POPS, BANGS & FLAMES", sectionStyle);
        Setting tune = Find(false, "afterfireTune");
        // The tune value maps to the three buttons by truncation, so a value of 1.5 highlights
        // CRACKLE.
        if (tune != null) { string[] names={"STOCK","CRACKLE","FLAME"}; for (int item=0;item<3;item++) if (Button(new Rect(4+item*126,512,118,36),names[item],(int)tune.Value==item)) Set(tune,item,true); }
        string[] controls = { "afterfireAmount", "afterfireVolume", "flameSize", "flameDuration" };
        // The four rows land at y 567, 659, 751 and 843; missing fields leave gaps.
        for (int index = 0; index < controls.Length; index++) { Setting setting = Find(false, controls[index]); if (setting != null) Row(setting, 567 + index * 92); }
        GUI.Label(new Rect(4, 964, 370, 67), "Exhaust sound does not change power, fuel or handling. Flame-kit controls are separate. Apply, then Save Car.", small);
        GUI.EndScrollView();
    }
    /// <summary>
    /// Availability depends only on a grade volume having been created.
    /// </summary>
    public bool CinematicAvailable { get { return gradeVolume != null; } }
    public bool CinematicEnabled { get { return cinematic && CinematicAvailable; } }

    /// <summary>
    /// The flag is stored even when no grade volume exists, so CinematicEnabled stays false until
    /// one does. The volume's public "weight" field is set through reflection to 1 when enabled and
    /// 0 otherwise.
    /// </summary>
    public void SetCinematic(bool enabled) {
        cinematic = enabled;
        EnsureGarageGrade();
        if (gradeVolume != null) gradeVolume.GetType().GetField("weight").SetValue(gradeVolume, enabled ? 1f : 0f);
    }
}
