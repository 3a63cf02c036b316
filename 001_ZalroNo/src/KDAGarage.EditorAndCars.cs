/*
 * Runs the garage editor session once it is open: it keeps the stock editor camera's projection
 * shifted onto the car area, frames the loaded car or the empty bay, switches between the Cars,
 * Build and Tune views, builds the KDA part palette, scans craft folders, and loads and saves
 * cars, all drawn through the IMGUI layout in DrawEditor. The methods share the view, the sph or
 * vab camera controller, editorCamera, ship and the loadingCar and modal flags, and most entry
 * points refuse to act while a load, a modal or a loose part is pending. CloseEditor writes the
 * saved camera values back into whichever controller is set, then nulls sph, vab and editorCamera,
 * so the per-frame projection and framing methods become no-ops until those are set again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public sealed partial class KDAGarage : MonoBehaviour
{
    /// <summary>
    /// Undoes the session's changes to the editor. Canvases, the part-list filter and the camera
    /// are restored before the controller references are nulled, because those references are what
    /// the restore steps use.
    /// </summary>
    private void CloseEditor()
    {
        // Clearing pending load, delete and save requests first means no dialog state carries over
        // into the next session.
        CancelModal();
        ReleaseGarageGrade();
        ReleaseGarageInput();
        editingText = false;
        InputLockManager.RemoveControlLock("KDA.Garage.Navigation");
        // Puts each hidden canvas back to its recorded enabled flag, skipping canvases that have
        // since been destroyed.
        foreach (CanvasState state in hiddenCanvas)
            if (state.Canvas != null)
                state.Canvas.enabled = state.Enabled;
        // Emptying the list makes a second CloseEditor call harmless instead of reapplying stale
        // states.
        hiddenCanvas.Clear();
        // The exclude filter is removed and the list refreshed, so the stock part list shows its
        // full catalogue again.
        if (garageFilter != null && KSP.UI.Screens.EditorPartList.Instance != null)
        {
            KSP.UI.Screens.EditorPartList.Instance.ExcludeFilters.RemoveFilter(garageFilter);
            KSP.UI.Screens.EditorPartList.Instance.Refresh();
        }
        garageFilter = null;
        // UpdateGarageProjection overwrites rect, aspect, projection, clear flags and background,
        // so all five are put back here.
        if (editorCamera != null)
        {
            editorCamera.rect = originalViewport;
            editorCamera.aspect = originalAspect;
            editorCamera.projectionMatrix = originalProjection;
            editorCamera.clearFlags = originalClearFlags;
            editorCamera.backgroundColor = originalBackground;
        }
        ClearPreviews();
        // Only one controller is restored, with SPH taking precedence; the SPH offset is restored
        // too because FrameCar zeroes it.
        if (sph != null)
        {
            sph.PlaceCamera(savedPivot, savedDistance);
            sph.camPitch = savedPitch; sph.camHdg = savedHeading; sph.offset = savedOffset;
            sph.minDistance = savedMinDistance; sph.minHeight = savedMinHeight;
            sph.minPitch = savedMinPitch; sph.maxPitch = savedMaxPitch;
        }
        else if (vab != null)
        {
            vab.PlaceCamera(savedPivot, savedDistance);
            vab.camPitch = savedPitch; vab.camHdg = savedHeading;
            vab.minDistance = savedMinDistance; vab.minHeight = savedMinHeight;
            vab.minPitch = savedMinPitch; vab.maxPitch = savedMaxPitch;
        }
        // With these null, UpdateGarageProjection, FrameCar and the spin in UpdateEditor do
        // nothing.
        sph = null; vab = null; editorCamera = null;
    }
    /// <summary>
    /// Builds one control-lock mask from a base set, adds further bits when the garage UI blocks
    /// the stock pointer and more while text is edited, a modal is open or the view is not Build,
    /// then sets it under the lock id that CloseEditor and BeginBuildCommand remove.
    /// </summary>
    private void UpdateNavigationLock()
    {
        ControlTypes controls = (ControlTypes)0x80022C1FE0000000UL;
        if (StockPointerBlocked(GarageMouse()))
            controls |= (ControlTypes)0x1E000001000UL;
        if (editingText || ModalOpen || view != GarageView.Build)
            controls |= (ControlTypes)0x13E000000000UL;
        InputLockManager.SetControlLock(controls, "KDA.Garage.Navigation");
    }
    /// <summary>
    /// Per-frame editor upkeep: reprojection, the collection preview, leaving the tuning preset on
    /// a manual orbit, and the showroom spin.
    /// </summary>
    private void UpdateEditor()
    {
        UpdateGarageProjection();
        UpdateCollectionPreview();
        // Orbiting the car overrides its stored tuning presentation.
        if (view == GarageView.Tune && !cameraLocked && !ModalOpen && Input.GetMouseButton(1) && Mathf.Abs(Input.GetAxis("Mouse X")) + Mathf.Abs(Input.GetAxis("Mouse Y")) > 0.01f) tuningCamera = -1;
        // The spin runs only in Cars with a loaded car and pauses while either orbit mouse button
        // is held, so it never fights a manual drag.
        if (view == GarageView.Cars && ship != null && ship.parts.Count > 0 && spinning &&
            !ModalOpen && !loadingCar && !Input.GetMouseButton(1) && !Input.GetMouseButton(2))
        {
            // Unscaled time keeps the spin at 9 degrees per second regardless of the game time
            // scale.
            if (sph != null) sph.camHdg += Time.unscaledDeltaTime * 9f * Mathf.Deg2Rad;
            else if (vab != null) vab.camHdg += Time.unscaledDeltaTime * 9f * Mathf.Deg2Rad;
        }
    }
    /// <summary>
    /// Runs after the frame's Update calls; while a world-garage session has no car, the empty bay
    /// is reframed every frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!open) return;
        MaintainGarageCanvases();
        if (KDAWorldGarage.ActiveSession && (ship == null || ship.parts.Count == 0)) FrameEmptyBay();
        UpdateGarageProjection();
    }
    /// <summary>
    /// Shifts the projection centre onto CarRect, whose coordinates are in the 1440 by 900 GUI
    /// layout used by DrawEditor.
    /// </summary>
    private void UpdateGarageProjection()
    {
        if (editorCamera == null) return;
        if (KDAWorldGarage.ActiveSession)
        {
            editorCamera.clearFlags = CameraClearFlags.SolidColor;
            editorCamera.backgroundColor = new Color(.035f, .045f, .05f);
        }

        // Keep the full-screen viewport and shift the projection centre onto the car area.
        editorCamera.rect = originalViewport;
        // The viewport is full screen, so the aspect is the screen's own.
        editorCamera.aspect = (float)Screen.width / Screen.height;
        Rect r = CarRect;
        Matrix4x4 projection = Matrix4x4.Perspective(editorCamera.fieldOfView, editorCamera.aspect,
            editorCamera.nearClipPlane, editorCamera.farClipPlane);
        // The image centre moves by 2·cx/1440 − 1 in device units: cx = 720 gives m02 = 0 and no
        // shift, while cx = 900 gives m02 = −0.25 and moves the centre a quarter of the half-width
        // to the right.
        projection.m02 = 1f - 2f * r.center.x / 1440f;
        // The sign is reversed from x because GUI y grows downward; cy = 450 gives m12 = 0.
        projection.m12 = 2f * r.center.y / 900f - 1f;
        editorCamera.projectionMatrix = projection;
    }
    /// <summary>
    /// Reprojects and reframes at once rather than waiting for the next LateUpdate.
    /// </summary>
    public void SetGraphsVisible(bool enabled)
    {
        showGraphs = enabled;
        UpdateGarageProjection();
        FrameCar();
    }
    /// <summary>
    /// Returns whether the editor actually ended up in the requested mode, not merely whether the
    /// request was accepted.
    /// </summary>
    public bool SelectBuildTool(ConstructionMode mode)
    {
        if (!open || view != GarageView.Build || ModalOpen || EditorLogic.fetch == null) return false;
        BeginBuildCommand();
        EditorLogic.fetch.toolsUI.SetMode(mode, true);
        return EditorLogic.fetch.EditorConstructionMode == mode;
    }
    /// <summary>
    /// Clears text focus and lifts both the editor lock and the navigation lock, so stock build
    /// input reaches the editor.
    /// </summary>
    private void BeginBuildCommand()
    {
        editingText = false;
        // GUI.FocusControl is only valid inside an OnGUI event, which is why Event.current is
        // checked first.
        if (Event.current != null) GUI.FocusControl("");
        EditorLogic.fetch.Unlock(LockName);
        InputLockManager.RemoveControlLock("KDA.Garage.Navigation");
    }
    /// <summary>
    /// Refuses to switch while loading, while a modal is open or while a part is loose.
    /// </summary>
    public void SelectView(GarageView next)
    {
        if (!open || loadingCar || ModalOpen || HasLoosePart) return;
        // Leaving Build returns the editor to its Place tool.
        if (view == GarageView.Build && next != GarageView.Build)
        {
            // Leaving Build returns the editor to the Place tool and deselects any part-action
            // selection.
            SelectBuildTool(ConstructionMode.Place);
            if (UIPartActionController.Instance != null)
                UIPartActionController.Instance.Deselect(true);
        }
        // Leaving Tune drops the preview and restores the model's stored local position and
        // rotation.
        if (view == GarageView.Tune && next != GarageView.Tune)
        { DiscardPreview(); if (model != null) { model.localPosition = modelPosition; model.localRotation = modelRotation; } }
        if (next == GarageView.Tune && view != next) BindCraft();
        // view is assigned before the refresh, preview, editor and framing calls below, because
        // they read it.
        view = next;
        editingText = false;
        if (Event.current != null) GUI.FocusControl("");
        if (next == GarageView.Build) RefreshPalette();
        UpdatePreview();
        UpdateEditor();
        FrameCar();
        UpdateLock();
    }
    public void SetShowroomSpin(bool enabled)
    {
        spinning = enabled;
    }
    /// <summary>
    /// Accepts only indices from ThreeQuarter through Top; the stored int is the index that
    /// DrawTuningCameras and TuningCameraOffset use.
    /// </summary>
    public bool SelectTuningCamera(TuningCamera next)
    {
        if (!open || view != GarageView.Tune || loadingCar || ModalOpen || body == null || next < TuningCamera.ThreeQuarter || next > TuningCamera.Top) return false;
        tuningCamera = (int)next;
        FrameCar();
        return true;
    }
    /// <summary>
    /// Returns the direction from the car to the camera in the body's axes. Index 0, and any value
    /// outside 1 to 5, gives the three-quarter view.
    /// </summary>
    private Vector3 TuningCameraOffset()
    {
        switch (tuningCamera)
        {
            case 1: return -body.transform.right;
            case 2: return body.transform.right;
            case 3: return body.transform.up;
            case 4: return -body.transform.up;
            case 5: return -body.transform.forward;
            default: return (-body.transform.right + body.transform.up - body.transform.forward * 0.45f).normalized;
        }
    }
    private void DrawTuningCameras()
    {
        if (view != GarageView.Tune) return;
        Rect r = CarRect;
        // Six equal buttons span the car area minus 20 on each side; a width of 1000 gives w = 160
        // and buttons 155 wide with a 5 gap.
        float w = (r.width - 40f) / 6f;
        string[] names = { "3/4", "LEFT", "RIGHT", "FRONT", "REAR", "TOP" };
        for (int i = 0; i < 6; ++i)
            if (Button(new Rect(r.x + 20f + i * w, r.y + 60f, w - 5f, 30f), names[i], tuningCamera == i))
                SelectTuningCamera((TuningCamera)i);
    }
    /// <summary>
    /// Computes the world bounds of the car's visible meshes and places the camera so they fit the
    /// car area. Outside Tune it uses a fixed 12° pitch and 135° heading; in Tune it uses the
    /// preset or the current angles.
    /// </summary>
    public void FrameCar()
    {
        if (editorCamera == null) return;
        if (ship == null || ship.parts.Count == 0) { if (KDAWorldGarage.ActiveSession) FrameEmptyBay(); return; }
        Bounds b = new Bounds(); bool found = false;
        foreach (Part p in ship.parts)
        {
            if (p == null) continue;
            foreach (Renderer rend in p.GetComponentsInChildren<Renderer>(false))
            {
                // Disabled renderers, renderers on layer 16 and anything other than mesh or
                // skinned-mesh renderers are left out of the bounds.
                if (!rend.enabled || rend.gameObject.layer == 16) continue;
                if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                if (!found) { b = rend.bounds; found = true; } else b.Encapsulate(rend.bounds);
            }
        }
        // If no renderer qualifies, the camera is left unchanged.
        if (!found) return;
        // Frame the whole silhouette, including parts that stand above the body.
        FramingCenter = b.center;
        // Horizontal half-diagonal of the bounds, at least 1, so tiny cars are not framed absurdly
        // close.
        float radial = Mathf.Max(1f, new Vector2(b.extents.x, b.extents.z).magnitude);
        float halfVertical = editorCamera.fieldOfView * .5f * Mathf.Deg2Rad;
        float aspect = (float)Screen.width / Screen.height;
        // tan of half the vertical FOV, times the aspect, is the half-width visible per unit of
        // distance; this is scaled to the car area's share of the 1440-wide layout, with an 0.82
        // margin.
        float visualWidth = Mathf.Tan(halfVertical) * aspect * (CarRect.width / 1440f) * .82f;
        float visualHeight = Mathf.Tan(halfVertical) * (CarRect.height / 900f) * .78f;
        // Vertical extent seen from a 12° pitch. Worked example with radial 2 and extents.y 0.8:
        // 0.8·0.978 + 2·0.208 ≈ 1.20.
        float elevation = b.extents.y * Mathf.Cos(.20943952f) + radial * Mathf.Sin(.20943952f);
        // Continuing: FOV 60, aspect 1.6, car area 1080 by 630 gives visualWidth ≈ 0.568 and
        // visualHeight ≈ 0.315, so max(3.7, 3.52, 3.81) = 3.81.
        float neededDistance = Mathf.Max(radial * 1.85f, Mathf.Max(radial / visualWidth, elevation / visualHeight));
        // 0.20943952 rad is 12° and 2.3561945 rad is 135°, the same angles FrameEmptyBay uses.
        float pitch = .20943952f, heading = 2.3561945f;
        if (view == GarageView.Tune && body != null)
        {
            pitch = sph != null ? sph.camPitch : vab != null ? vab.camPitch : pitch;
            heading = sph != null ? sph.camHdg : vab != null ? vab.camHdg : heading;
            if (tuningCamera >= 0)
            {
                Vector3 requested = TuningCameraOffset().normalized;
                pitch = Mathf.Asin(Mathf.Clamp(requested.y, -1f, 1f));
                // A straight top or bottom view has no horizontal direction, so the heading is
                // taken from the body's up axis instead.
                heading = Mathf.Abs(requested.y) > .9999f
                    ? Mathf.Atan2(body.transform.up.x, body.transform.up.z)
                    : Mathf.Atan2(-requested.x, -requested.z);
            }
            Quaternion rotation = Quaternion.Euler(pitch * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, 0f);
            Quaternion inverse = Quaternion.Inverse(rotation);
            // Tune starts from a 1.2 floor and replaces the radial-based distance with the
            // per-corner fit below.
            neededDistance = 1.2f;
            // Fit every corner of the bounds as seen from the chosen vantage.
            float neededWidth = Mathf.Tan(halfVertical) * aspect * (CarRect.width / 1440f) * .86f;
            float neededHeight = Mathf.Tan(halfVertical) * (CarRect.height / 900f) * .60f;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 local = inverse * Vector3.Scale(b.extents, new Vector3(x, y, z));
                        // Each of the 8 bound corners is rotated into the camera frame; the
                        // distance must keep |x| and |y| inside the visible half-sizes, adjusted
                        // by the corner's depth along the view axis.
                        neededDistance = Mathf.Max(neededDistance, Mathf.Max(Mathf.Abs(local.x) / neededWidth, Mathf.Abs(local.y) / neededHeight) - local.z);
                    }
        }
        // The SPH offset is zeroed so the pivot is exactly the bounds centre; the distance never
        // goes below the controller's minDistance.
        if (sph != null) { sph.PlaceCamera(b.center, Mathf.Max(sph.minDistance, neededDistance)); sph.offset = Vector3.zero; sph.camPitch = pitch; sph.camHdg = heading; }
        else if (vab != null) { vab.PlaceCamera(b.center, Mathf.Max(vab.minDistance, neededDistance)); vab.camPitch = pitch; vab.camHdg = heading; }
    }

    /// <summary>
    /// Aims at the workshop bay focus from a fixed 10 units away; it does nothing outside a
    /// world-garage session.
    /// </summary>
    private void FrameEmptyBay()
    {
        KDAWorldGarage garage = KDAWorldGarage.Instance;
        if (garage == null || !KDAWorldGarage.ActiveSession) return;
        FramingCenter = garage.WorkshopBayFocus;
        float pitch = 12f * Mathf.Deg2Rad, heading = 135f * Mathf.Deg2Rad;
        if (sph != null) { sph.PlaceCamera(FramingCenter, 10f); sph.offset = Vector3.zero; sph.camPitch = pitch; sph.camHdg = heading; }
        else if (vab != null) { vab.PlaceCamera(FramingCenter, 10f); vab.camPitch = pitch; vab.camHdg = heading; }
    }

    // Palette: only KDA parts, not the user's whole KSP catalogue.
    public static bool IsKDAPart(AvailablePart part)
    {
        // A part qualifies if its URL starts with KDAVehicles/ in any case, or if its prefab has
        // one of the four KDA modules; null prefabs and the none category are always rejected.
        if (part == null || part.partPrefab == null || part.category == PartCategories.none) return false;
        if (part.partUrl == null || !part.partUrl.StartsWith("KDAVehicles/", StringComparison.OrdinalIgnoreCase))
        {
            if (!part.partPrefab.Modules.Contains("KDAEngine") && !part.partPrefab.Modules.Contains("KDASuspension") &&
                !part.partPrefab.Modules.Contains("KDARaceSeat") && !part.partPrefab.Modules.Contains("KDADoorway")) return false;
        }
        return true;
    }
    private void RefreshPalette()
    {
        palette.Clear();
        foreach (AvailablePart p in PartLoader.LoadedPartsList) if (IsKDAPart(p)) palette.Add(p);
        // Sorted by title without regard to case, which is the order DrawBuild lists them in.
        palette.Sort((a, b) => string.Compare(a.title, b.title, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Looks the name up in the palette, so only parts that already passed IsKDAPart can be placed.
    /// </summary>
    public bool PlaceKDAPart(string name)
    {
        if (!open || view != GarageView.Build || ModalOpen) return false;
        AvailablePart p = palette.Find(x => x.name == name);
        if (p == null || !PartAvailable(p)) return false;
        if (!SelectBuildTool(ConstructionMode.Place)) return false;
        editingText = false;
        if (Event.current != null) GUI.FocusControl("");
        // SelectBuildTool removed the navigation lock; this puts it back, now computed with
        // editingText false.
        UpdateNavigationLock();
        EditorLogic.fetch.Unlock(LockName);
        // Hands the part to the editor as if its stock icon had been tapped.
        EditorLogic.fetch.OnPartListIconTap(p);
        return true;
    }
    /// <summary>
    /// Also applies every stock greyout and exclude filter; when no part list exists, only
    /// IsKDAPart decides.
    /// </summary>
    private bool PartAvailable(AvailablePart part)
    {
        if (!IsKDAPart(part)) return false;
        KSP.UI.Screens.EditorPartList list = KSP.UI.Screens.EditorPartList.Instance;
        if (list != null) foreach (var filter in list.GreyoutFilters) if (!filter.FilterCriteria(part)) return false;
        if (list != null) foreach (var filter in list.ExcludeFilters) if (!filter.FilterCriteria(part)) return false;
        return true;
    }

    private void RefreshCars()
    {
        ClearPreviews();
        cars.Clear();
        // Full paths are compared without regard to case, so the same file reached twice is listed
        // once.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string save = Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "Ships");
        // Save folders are scanned before the included ships, which ScanCars relies on to drop
        // included cars that repeat a saved body.
        ScanCars(Path.Combine(save, "SPH"), "Your save", seen);
        ScanCars(Path.Combine(save, "VAB"), "Your save", seen);
        ScanCars(Path.Combine(KSPUtil.ApplicationRootPath, "Ships", "SPH"), "Included", seen);
        ScanCars(Path.Combine(KSPUtil.ApplicationRootPath, "Ships", "VAB"), "Included", seen);
        // Source is sorted in descending ordinal order, which puts "Your save" before "Included";
        // within a source, cars are ordered by name.
        cars.Sort((a, b) => { int source = string.Compare(b.Source, a.Source, StringComparison.Ordinal); return source == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : source; });
        // Indices change after the rebuild, so any earlier selection is dropped.
        selectedCar = -1;
    }
    /// <summary>
    /// Recursively collects craft files that contain a part with the KDAEngine module. A bad file
    /// is logged and skipped, while a failure to list the folder sets error.
    /// </summary>
    private void ScanCars(string directory, string source, HashSet<string> seen)
    {
        if (!Directory.Exists(directory)) return;
        try
        {
            foreach (string path in Directory.GetFiles(directory, "*.craft", SearchOption.AllDirectories))
            {
                string full = Path.GetFullPath(path);
                if (!seen.Add(full)) continue;
                try
                {
                    ConfigNode node = ConfigNode.Load(full);
                    if (node == null) continue;
                    ConfigNode[] parts = node.GetNodes("PART");
                    bool kda = false;
                    foreach (ConfigNode part in parts)
                    {
                        string partName = part.GetValue("part") ?? "";
                        // Stored part values may carry a suffix after the last underscore, which
                        // is cut off before lookup; a name whose only underscore is first is used
                        // whole.
                        int instance = partName.LastIndexOf('_');
                        AvailablePart info = PartLoader.getPartInfoByName(instance > 0 ? partName.Substring(0, instance) : partName);
                        if (info != null && info.partPrefab != null && info.partPrefab.Modules.Contains("KDAEngine")) { kda = true; break; }
                    }
                    if (kda)
                    {
                        string bodyId = CraftBody(node);
                        // An included car is skipped when a saved car already has the same
                        // CraftBody value.
                        if (source == "Included" && cars.Exists(c => c.Source == "Your save" && c.BodyPart == bodyId)) continue;
                        cars.Add(new CarEntry { Path = full, Name = node.GetValue("ship") ?? Path.GetFileNameWithoutExtension(path), Parts = parts.Length, Source = source, BodyPart = bodyId });
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[KDA Garage] Skipping unreadable craft: " + Path.GetFileName(full) + " / " + ex.Message); }
            }
        }
        catch (Exception e) { error = "Could not read car folder: " + e.Message; }
    }
    /// <summary>
    /// Returns an empty string for any out-of-range index.
    /// </summary>
    public string CarName(int index) { return index < 0 || index >= cars.Count ? "" : cars[index].Name; }
    /// <summary>
    /// Only records the request; ConfirmCarLoad performs the load.
    /// </summary>
    public bool RequestCar(int index)
    {
        if (!open || loadingCar || ModalOpen || HasLoosePart || index < 0 || index >= cars.Count) return false;
        selectedCar = index;
        loadRequest = cars[index];
        return true;
    }
    /// <summary>
    /// Checks the craft's parts, writes a recovery copy of the current car, resets the tuning
    /// preview and starts the load coroutine. Any failure clears the request and reports through
    /// error.
    /// </summary>
    public bool ConfirmCarLoad()
    {
        if (loadingCar || loadRequest == null || EditorLogic.fetch == null) return false;
        CarEntry entry = loadRequest;
        try
        {
            ConfigNode node = ConfigNode.Load(entry.Path);
            string missing = "";
            if (node == null || !ShipConstruction.AllPartsFound(node, ref missing)) { error = "This craft has missing parts. Install its KDA vehicle package first."; loadRequest = null; return false; }
            // Keep a recovery copy of the car being replaced.
            if (ship != null && ship.parts.Count > 0)
            {
                ConfigNode current = ship.SaveShip();
                string recoveryDir = Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "KDA-Garage-Recovery");
                Directory.CreateDirectory(recoveryDir);
                // The millisecond timestamp plus six GUID characters keeps two recovery copies
                // from sharing a file name.
                if (!current.Save(Path.Combine(recoveryDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 6) + ".craft")))
                    throw new IOException("Could not save a recovery copy.");
            }
            // Reset the tuning preview of the car being replaced.
            DiscardPreview();
            if (model != null) { model.localPosition = modelPosition; model.localRotation = modelRotation; }
            loadingName = entry.Name;
            loadingCar = true;
            loadRequest = null;
            error = "";
            status = "Loading " + entry.Name + "...";
            // Drops IMGUI keyboard focus so no text field keeps input during the load.
            GUIUtility.keyboardControl = 0;
            carLoadRoutine = StartCoroutine(LoadCarInGarage(entry.Path));
            return true;
        }
        catch (Exception e) { error = "Car was not loaded: " + e.Message; loadRequest = null; return false; }
    }
    /// <summary>
    /// Clears every modal flag and request at once.
    /// </summary>
    public void CancelModal()
    {
        prebuildDialog = false;
        loadRequest = null;
        deleteRequest = null;
        deleteFingerprint = "";
        saveDialog = false;
        overwrite = false;
    }

    /// <summary>
    /// Refuses while loading, with no parts, with pending changes or with invalid inputs. A name
    /// like "My/Car", ".", ".." or one that is blank after trimming is rejected.
    /// </summary>
    public bool SaveCar(string name, bool allowOverwrite)
    {
        if (loadingCar || ship == null || ship.parts.Count == 0 || PendingChanges > 0 || !ValidInputs) return false;
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
        {
            error = "Use a car name without filename symbols.";
            return false;
        }
        try
        {
            string directory = ShipConstruction.GetCurrentGameShipsPathFor(EditorDriver.editorFacility);
            Directory.CreateDirectory(directory);
            string target = CarSavePath(directory, name);
            // Ask before overwriting a craft file other than the loaded car.
            if (File.Exists(target) && !allowOverwrite && !IsLoadedCarFile(target)) { overwrite = true; return false; }
            ConfigNode saved = ship.SaveShip();
            // The craft's stored name follows the chosen name, even for a car loaded under another
            // name.
            saved.SetValue("ship", name, true);
            if (!saved.Save(target)) throw new IOException("Craft file could not be written.");
            RememberCarPath(target);
            EditorLogic editor = EditorLogic.fetch;
            editor.shipNameField.text = name;
            ship.shipName = name;
            // Keep KSP's backup and saved state in line with the written file.
            editor.SetBackup();
            MarkEditorSaved(target, name);
            saveDialog = false;
            overwrite = false;
            // Rebuilding the list also clears previews and resets selectedCar to -1.
            RefreshCars();
            status = "Saved " + name + " to this save's " + EditorDriver.editorFacility + " craft folder.";
            error = "";
            return true;
        }
        catch (Exception e) { error = "Could not save car: " + e.Message; return false; }
    }

    private void DrawEditor()
    {
        // Counts only Repaint events, not every OnGUI pass.
        if (Event.current.type == EventType.Repaint) ++DrawFrames;
        Box(new Rect(0, 0, 1440f, 100f), PanelColor);
        Box(new Rect(0, 0, 1440f, 3f), Accent);
        DrawGarageBrand();
        bool was = GUI.enabled;
        // Tabs and exit buttons are disabled while loading, during a modal or with a loose part.
        GUI.enabled = was && !loadingCar && !ModalOpen && !HasLoosePart;
        string[] tabs = { "CARS", "BUILD", "TUNE" };
        // Tab i selects (GarageView)i, so the label order must match the view values 0 to 2.
        for (int i = 0; i < 3; ++i) if (Button(new Rect(540 + i * 158, 24, 148, 48), tabs[i], view == (GarageView)i)) SelectView((GarageView)i);
        // GUI.enabled is restored before the early return so later GUI code does not inherit the
        // disabled state.
        if (KDAWorldGarage.ActiveSession && Button(new Rect(1044, 27, 174, 42), EditorDriver.editorFacility == EditorFacility.SPH ? "RETURN TO SPH" : "RETURN TO VAB", false)) { KDAWorldGarage.Instance.ReturnToSPH(); GUI.enabled = was; return; }
        if (Button(new Rect(1224, 27, 192, 42), KDAWorldGarage.ActiveSession ? "EXIT GARAGE" : (EditorDriver.editorFacility == EditorFacility.SPH ? "RETURN TO SPH" : "RETURN TO VAB"), false)) { if (KDAWorldGarage.ActiveSession) KDAWorldGarage.Instance.ExitEditor(); else Close(); GUI.enabled = was; return; }
        GUI.enabled = was && !loadingCar;
        // No lateral panel in Cars: the car stage provides vehicle-first selection.
        if (view != GarageView.Cars) Box(new Rect(0, 100, view == GarageView.Tune ? 442 : 330, 730), PanelColor);
        GUI.enabled = was && !loadingCar && !ModalOpen;
        if (view == GarageView.Cars) DrawCars(); else if (view == GarageView.Build) DrawBuild(); else DrawTuning();
        Rect visual = CarRect;
        if (!loadingCar && view == GarageView.Cars && (ship == null || ship.parts.Count == 0))
            GUI.Label(new Rect(visual.center.x - 220, visual.center.y - 35, 440, 70), "GARAGE EMPTY\nChoose a car from your collection below.", label);
        if (Button(new Rect(visual.x + 18, visual.y + 16, 118, 32), "FRAME CAR", false)) FrameCar();
        if (view == GarageView.Cars && Button(new Rect(visual.x + 146, visual.y + 16, 174, 32), spinning ? "PAUSE ROTATION" : "ROTATE CAR", spinning)) spinning = !spinning;
        if (view == GarageView.Tune && Button(new Rect(visual.x + 146, visual.y + 16, 174, 32), showGraphs ? "HIDE GRAPHS" : "SHOW GRAPHS", showGraphs)) SetGraphsVisible(!showGraphs);
        DrawGarageTools();
        DrawTuningCameras();
        GUI.Label(new Rect(visual.x + 20, visual.yMax - 51, visual.width - 40, 32),
            view == GarageView.Cars ? ("SHOWROOM   /   Right-drag to orbit. Scroll to zoom.")
                : view == GarageView.Build ? ("BUILD   /   Right-drag: orbit. Scroll: zoom. WASDQE: rotate part.  1 Place   2 Move   3 Rotate   4 Root")
                : ("SUSPENSION   /   Ride height previews live. Apply before saving."), small);
        DrawFooter();
        // The overlays below are drawn last and with the caller's enabled state, so they sit above
        // and stay usable over everything drawn before.
        GUI.enabled = was;
        if (loadingCar) DrawLoadingCar();
        if (ModalOpen) DrawModal();
    }
    private void DrawCars()
    {
        DrawCollection();
    }
    /// <summary>
    /// Lists palette parts filtered by title search and group, disabling any that PartAvailable
    /// rejects.
    /// </summary>
    private void DrawBuild()
    {
        GUI.Label(new Rect(24, 115, 282, 34), "KDA PARTS", heading);
        GUI.SetNextControlName("DORVOLIA.Text.PartSearch");
        partSearch = GUI.TextField(new Rect(24, 162, 282, 30), partSearch, field);
        string[] groups = { "ALL", "CARS", "WHEELS", "CREW" };
        int oldBuildButtonSize = button.fontSize;
        // The shared button style is shrunk only for the group row and restored straight after.
        button.fontSize = 12;
        // Changing the group scrolls the list back to the top.
        for (int i = 0; i < 4; ++i) if (Button(new Rect(20 + i * 74, 207, 69, 33), groups[i], partGroup == i)) { partGroup = i; partScroll = Vector2.zero; }
        button.fontSize = oldBuildButtonSize;
        // An empty search matches every title. Groups: 0 is all, 1 has KDAEngine, 2 has
        // KDASuspension, 3 has a race seat or doorway module.
        var shown = palette.FindAll(p => p.title.IndexOf(partSearch, StringComparison.OrdinalIgnoreCase) >= 0 && (partGroup == 0 || (partGroup == 1 && p.partPrefab.Modules.Contains("KDAEngine")) || (partGroup == 2 && p.partPrefab.Modules.Contains("KDASuspension")) || (partGroup == 3 && (p.partPrefab.Modules.Contains("KDARaceSeat") || p.partPrefab.Modules.Contains("KDADoorway")))));
        // Each row is 74 tall plus a 12 gap, 86 per part, with the content height never below 480.
        partScroll = GUI.BeginScrollView(new Rect(12, 256, 308, 486), partScroll, new Rect(0, 0, 280, Mathf.Max(480, shown.Count * 86)));
        float y = 0;
        foreach (AvailablePart p in shown)
        {
            bool was = GUI.enabled; GUI.enabled = was && PartAvailable(p);
            // Parts with neither the engine nor the suspension module are labelled as crew
            // equipment.
            if (Button(new Rect(8, y, 264, 74), p.title + "\n" + (p.partPrefab.Modules.Contains("KDAEngine") ? "Vehicle body" : p.partPrefab.Modules.Contains("KDASuspension") ? "Wheel & suspension" : "Crew equipment"), false)) PlaceKDAPart(p.name);
            GUI.enabled = was; y += 86;
        }
        GUI.EndScrollView();
        GUI.Label(new Rect(24, 751, 282, 60), "Place and attach parts normally. Right-click parts for their settings. Press Delete to remove a selected part.", small);
    }
}
