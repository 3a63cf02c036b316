/*
 * Builds starter cars, renders collection thumbnails and draws the collection panel for the
 * garage, and holds the step that switches the editor into garage mode. PrepareCar first looks in
 * the save for a craft file whose body matches the chosen entry. If none exists, it writes one,
 * either from the entry's template or from a chassis that BuildImportedChassis assembles with
 * PrebuildPart, then refreshes the list and raises a load request. UpdateCollectionPreview fills
 * in preview textures lazily, one car per call, from a saved thumbnail or from RenderCarPreview,
 * and ClearPreviews destroys them. DrawCollection reads the cars list, the search text and
 * analysis fields that other parts of the class keep current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using KSP.UI.Screens;
using KSP.UI;

public sealed partial class KDAGarage : MonoBehaviour
{
    /// <summary>
    /// Reuses an existing craft for the entry's body if one is found, otherwise writes a new one;
    /// in both cases it closes the prebuild dialog and queues the craft as loadRequest. Any
    /// exception becomes the error text and also closes the dialog.
    /// </summary>
    void PrepareCar(PrebuildEntry entry)
    {
        try {
            // Resolves to saves/<current save folder>/Ships under the game root, the parent of the
            // SPH and VAB folders.
            string savedShips = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"), HighLogic.SaveFolder, "Ships");
            string source = null;
            // SPH is searched before VAB and subfolders are included, so the first matching file
            // in that order wins.
            foreach (string type in new[] { "SPH", "VAB" }) {
                string dir = Path.Combine(savedShips, type);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.craft", SearchOption.AllDirectories))
                    try { if (CraftBody(ConfigNode.Load(file)) == entry.Body.name) { source = file; break; } } catch { }
                if (source != null) break;
            }
            if (source == null) {
                bool approximate = false;
                // With no template, the chassis is built in code and approximate reports whether
                // the door position was guessed. Otherwise the template path is loaded as is.
                ConfigNode craft = entry.Template == null ? BuildImportedChassis(entry.Body, out approximate) : ConfigNode.Load(entry.Template);
                string missing = "";
                // missing collects the names of absent parts for the message. A null craft throws
                // too, and the outer catch reports it.
                if (craft == null || !ShipConstruction.AllPartsFound(craft, ref missing)) throw new IOException("Prebuild requires missing parts: " + missing);
                string folder = ShipConstruction.GetCurrentGameShipsPathFor(EditorDriver.editorFacility);
                Directory.CreateDirectory(folder);
                // The craft's ship value names the file, falling back to the body title. SaveStem
                // turns that name into the file stem.
                string name = craft.GetValue("ship") ?? entry.Body.title, stem = KDAEditorCraftNames.SaveStem(name, '_', true, folder), path = Path.Combine(folder, stem + ".craft");
                // Avoids overwriting: if "Car.craft" exists, it tries "Car (2).craft", then "Car
                // (3).craft", and so on.
                for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, stem + " (" + i + ").craft");
                if (!craft.Save(path)) throw new IOException("Prebuilt craft could not be saved.");
                source = path;
                // Picks one of three messages: template-based, chassis with a guessed door, or
                // chassis with a located door.
                status = entry.Template != null ? "Complete car created from its supplied template." : approximate ? "Chassis created. Door position is approximate; check it and add a seat." : "Chassis created. Check the door marker and add a seat.";
            }
            ConfigNode selected = ConfigNode.Load(source);
            // The file is reread from disk so the part count matches what was saved. Both reused
            // and newly written crafts are labelled "Your save".
            CarEntry car = new CarEntry { Path = source, Name = selected.GetValue("ship") ?? entry.Body.title, Source = "Your save", Parts = selected.GetNodes("PART").Length };
            prebuildDialog = false;
            RefreshCars();
            // Setting loadRequest makes ModalOpen true, so the load prompt takes over from the
            // closed prebuild dialog.
            loadRequest = car;
        } catch (Exception ex) { error = "Could not prebuild car: " + ex.Message; prebuildDialog = false; }
    }

    /// <summary>
    /// The "R" format with the invariant culture writes round-trippable floats with a '.' decimal,
    /// the form ParsePosition reads back.
    /// </summary>
    static string Vec(Vector3 v) { return v.x.ToString("R", CultureInfo.InvariantCulture) + "," + v.y.ToString("R", CultureInfo.InvariantCulture) + "," + v.z.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Components are written in x, y, z, w order, the same order ParseRotation expects.
    /// </summary>
    static string Rot(Quaternion q) { return Vec(new Vector3(q.x, q.y, q.z)) + "," + q.w.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Appends one PART node. Its part key is name_id, the form RenderCarPreview later splits at
    /// the last underscore. parent is an index into the PART list: -1 marks the root, and 0 is the
    /// body, because the body is added first.
    /// </summary>
    static ConfigNode PrebuildPart(ConfigNode craft, string name, int id, Vector3 position, Quaternion rotation, Vector3 local, Quaternion relative, int parent)
    {
        ConfigNode part = craft.AddNode("PART");
        part.AddValue("part", name + "_" + id); part.AddValue("partName", "Part"); part.AddValue("persistentId", id);
        part.AddValue("pos", Vec(position)); part.AddValue("rot", Rot(rotation)); part.AddValue("attPos", Vec(local)); part.AddValue("attPos0", Vec(local));
        // The initial attachment values attPos0 and attRot0 start equal to the current ones.
        part.AddValue("attRot", Rot(relative)); part.AddValue("attRot0", Rot(relative)); part.AddValue("mir", "1,1,1"); part.AddValue("symMethod", "Mirror");
        part.AddValue("attachMode", 0); part.AddValue("inverseStage", 0); part.AddValue("parent", parent);
        return part;
    }
    /// <summary>
    /// Writes a rover craft: the body part as root, four corner wheels attached to its nodes, and a
    /// doorway marker surface-attached at the door position. It throws IOException when a wheel,
    /// node, marker part or valid metadata is missing.
    /// </summary>
    ConfigNode BuildImportedChassis(AvailablePart bodyInfo, out bool approximate)
    {
        ConfigNode craft = new ConfigNode(); craft.AddValue("ship", bodyInfo.title); craft.AddValue("version", VersioningBase.GetVersionString()); craft.AddValue("type", EditorDriver.editorFacility.ToString()); craft.AddValue("size", "2,2,5"); craft.AddValue("vesselType", "Rover");
        // The body is laid flat by a 90° turn about X, with its root 2 m above the origin. Every
        // child world position is root + flat * local.
        Quaternion flat = Quaternion.Euler(90f, 0f, 0f);
        Vector3 root = new Vector3(0f, 2.0f, 0f);
        ConfigNode bodyNode = PrebuildPart(craft, bodyInfo.name, 100, root, flat, Vector3.zero, flat, -1);
        // For example, "roadster-body" becomes prefix "roadster", and the wheels are then looked
        // up as "roadster-FL", "roadster-FR" and so on. A name without the suffix is used whole.
        string wheelPrefix = bodyInfo.name.EndsWith("-body", StringComparison.Ordinal) ? bodyInfo.name.Substring(0, bodyInfo.name.Length - 5) : bodyInfo.name;
        bodyNode.AddValue("mass", bodyInfo.partPrefab.mass.ToString("R", CultureInfo.InvariantCulture));
        // Ids run 100 for the body, 101–104 for the wheels in FL, FR, RL, RR order, and 105 for
        // the marker.
        int id = 101; float halfWidth = 0.0f;
        foreach (string corner in new[] { "FL", "FR", "RL", "RR" }) {
            // All four corners need both an attach node on the body and a matching wheel part. A
            // single gap aborts the build.
            AttachNode node = bodyInfo.partPrefab.attachNodes.Find(n => n.id == corner);
            AvailablePart wheel = PartLoader.getPartInfoByName(wheelPrefix + "-" + corner);
            if (node == null || wheel == null) throw new IOException("Missing wheel or attachment node " + corner + ". This package cannot be prebuilt safely.");
            // halfWidth ends as the largest |x| over the wheel nodes. Wheels with negative x are
            // turned 180° about Y.
            Vector3 pos = node.position; halfWidth = Mathf.Max(halfWidth, Mathf.Abs(pos.x)); bool right = pos.x < 0f;
            Quaternion relative = right ? new Quaternion(0f, 1f, 0f, 0f) : Quaternion.identity;
            string wheelKey = wheel.name + "_" + id;
            // The node position serves as the wheel's local attach offset. Its world position is
            // rotated by flat and added to root.
            ConfigNode wheelPart = PrebuildPart(craft, wheel.name, id++, root + flat * pos, relative, pos, Quaternion.Inverse(flat) * relative, 0);
            // The attachment is recorded on both sides: the body gets a link and an attN per
            // corner, and the wheel's top node points back to the body key, body name plus "_100".
            wheelPart.AddValue("mass", wheel.partPrefab.mass.ToString("R", CultureInfo.InvariantCulture)); bodyNode.AddValue("link", wheelKey); bodyNode.AddValue("attN", corner + "," + wheelKey); wheelPart.AddValue("attN", "top," + bodyInfo.name + "_100");
        }
        // The default door sits on the negative-x side, 0.12 m beyond the widest wheel node and
        // 0.45 m back. approximate stays true unless a door mesh or metadata replaces it.
        Vector3 door = new Vector3(-halfWidth - 0.12f, 0f, -0.45f); approximate = true;
        foreach (MeshFilter filter in bodyInfo.partPrefab.GetComponentsInChildren<MeshFilter>(true)) {
            string name = filter.name.ToLowerInvariant();
            // Door-named meshes count, but handles, hinges and meshes with no shared mesh are
            // skipped.
            if (!name.Contains("door") || name.Contains("handle") || name.Contains("hinge") || filter.sharedMesh == null) continue;
            // The mesh bounds centre is taken to world space and then into the prefab root's local
            // space, the space the wheel nodes use.
            Vector3 center = bodyInfo.partPrefab.transform.InverseTransformPoint(filter.transform.TransformPoint(filter.sharedMesh.bounds.center));
            if (Mathf.Abs(center.x) < halfWidth * 0.5f || center.x > 0f) continue;
            // A door mesh counts only if its centre lies on the negative-x side and at least half
            // of halfWidth out. It is pushed outward to clear the body, for example with
            // halfWidth 0.9 and centre x -0.8 the result is -max(1.02, 0.85) = -1.02.
            door = center; door.x = -Mathf.Max(halfWidth + 0.12f, Mathf.Abs(center.x) + 0.05f); approximate = false; break;
        }
        // This runs after the mesh search, so a KDA_PREBUILD entry for this part overrides it, and
        // the first matching entry wins. Non-finite components or |x| under 0.05 are rejected.
        foreach (ConfigNode meta in GameDatabase.Instance.GetConfigNodes("KDA_PREBUILD"))
            if (meta.GetValue("part") == bodyInfo.name && meta.HasValue("doorPosition")) { door = ParsePosition(meta.GetValue("doorPosition")); if (float.IsNaN(door.x) || float.IsInfinity(door.x) || float.IsNaN(door.y) || float.IsInfinity(door.y) || float.IsNaN(door.z) || float.IsInfinity(door.z) || Mathf.Abs(door.x) < 0.05f) throw new IOException("Invalid door position in package prebuild metadata."); approximate = false; break; }
        if (PartLoader.getPartInfoByName("kda-doorway-marker") == null) throw new IOException("Install the KDA doorway marker first.");
        // The outward side follows the sign of door.x, so a metadata door with positive x faces
        // right. The direction is rotated by flat into craft space.
        Vector3 outward = flat * (door.x < 0f ? Vector3.left : Vector3.right);
        Quaternion direction = Quaternion.LookRotation(outward, Vector3.up); string markerKey = "kda-doorway-marker_" + id;
        bodyNode.AddValue("link", markerKey);
        // id is 105 here, after the four wheels were numbered.
        ConfigNode marker = PrebuildPart(craft, "kda-doorway-marker", id, root + flat * door, direction, door, Quaternion.Inverse(flat) * direction, 0);
        marker.AddValue("mass", PartLoader.getPartInfoByName("kda-doorway-marker").partPrefab.mass.ToString("R", CultureInfo.InvariantCulture));
        // The marker switches from node attachment to surface attachment (attachMode 1) and points
        // srfN at the body.
        marker.SetValue("attachMode", 1, false); marker.AddValue("srfN", "srfAttach," + bodyInfo.name + "_100");
        craft.AddValue("description", approximate ? "Prebuilt chassis. Door location is approximate: check marker placement and outward arrow; add and position a KDA seat before driving." : "Prebuilt chassis. Check wheels and outward door marker; add and position a KDA seat before driving.");
        return craft;
    }
    /// <summary>
    /// Destroys each preview texture and nulls it, so UpdateCollectionPreview can build it again.
    /// PreviewFailed flags are left unchanged.
    /// </summary>
    void ClearPreviews()
    {
        foreach (CarEntry entry in cars) if (entry.Preview != null) { Destroy(entry.Preview); entry.Preview = null; }
    }

    public int PreviewCount { get { int count = 0; foreach (CarEntry entry in cars) if (entry.Preview != null) count++; return count; } }

    void UpdateCollectionPreview()
    {
        // Runs only in the Cars view and at most once every 0.08 s of real time, which spreads
        // preview work across frames.
        if (view != GarageView.Cars || Time.realtimeSinceStartup < nextPreview) return;
        nextPreview = Time.realtimeSinceStartup + 0.08;
        // The break at the end of the loop body means only the first entry still needing a preview
        // is handled per call.
        foreach (CarEntry entry in cars) {
            if (entry.Preview != null || entry.PreviewFailed) continue;
            try {
                // The thumbnail is looked up as <name>.png in the Thumbs folder under the game
                // root.
                string name = ShipConstruction.GetPlayerCraftThumbnailName(Path.GetDirectoryName(entry.Path), Path.GetFileNameWithoutExtension(entry.Path));
                string image = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "Thumbs"), name + ".png");
                if (File.Exists(image)) {
                    // The 2×2 size is a placeholder, since LoadImage resizes the texture. A failed
                    // decode destroys it, and the code falls back to rendering.
                    Texture2D thumbnail = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    if (ImageConversion.LoadImage(thumbnail, File.ReadAllBytes(image))) entry.Preview = thumbnail;
                    else Destroy(thumbnail);
                }
                if (entry.Preview == null) entry.Preview = RenderCarPreview(entry.Path);
                // A failure is recorded so the loop skips this entry afterwards. Exceptions set it
                // too and are logged as warnings.
                entry.PreviewFailed = entry.Preview == null;
            } catch (Exception ex) { entry.PreviewFailed = true; Debug.LogWarning("[KDA Garage] Preview: " + ex.Message); }
            break;
        }
    }

    /// <summary>
    /// Reads "x,y,z" with invariant parsing, for example "1.5,2,-3". Null is treated as the origin,
    /// fewer than three fields give Vector3.zero, extra fields are ignored, and a bad number throws
    /// FormatException.
    /// </summary>
    static Vector3 ParsePosition(string text)
    {
        string[] v = (text ?? "0,0,0").Split(','); return v.Length >= 3 ? new Vector3(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture)) : Vector3.zero;
    }
    /// <summary>
    /// Same rules as ParsePosition for "x,y,z,w": null or fewer than four fields give the identity
    /// rotation.
    /// </summary>
    static Quaternion ParseRotation(string text)
    {
        string[] v = (text ?? "0,0,0,1").Split(','); return v.Length >= 4 ? new Quaternion(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture), float.Parse(v[3], CultureInfo.InvariantCulture)) : Quaternion.identity;
    }

    /// <summary>
    /// Rebuilds the craft's visible meshes offscreen from part prefabs, frames them with an
    /// orthographic camera and reads back a 384×192 texture. Returns null when the file or its
    /// meshes yield nothing.
    /// </summary>
    Texture2D RenderCarPreview(string path)
    {
        GameObject root = new GameObject("KDA Garage preview");
        Camera camera = null; RenderTexture target = null; RenderTexture active = RenderTexture.active;
        // The copies are placed 10 000 m out on every axis, away from the editor scene.
        Vector3 offset = new Vector3(10000f, 10000f, 10000f);
        try {
            ConfigNode craft = ConfigNode.Load(path); if (craft == null) return null;
            int copied = 0;
            foreach (ConfigNode part in craft.GetNodes("PART")) {
                // Strips the id suffix, so "roadster-FL_101" becomes "roadster-FL". A name with no
                // underscore, or one only at the start, is used as is.
                string name = part.GetValue("part") ?? ""; int cut = name.LastIndexOf('_');
                AvailablePart info = PartLoader.getPartInfoByName(cut > 0 ? name.Substring(0, cut) : name); if (info == null || info.partPrefab == null) continue;
                Matrix4x4 relative = Matrix4x4.TRS(offset + ParsePosition(part.GetValue("pos")), ParseRotation(part.GetValue("rot")), Vector3.one);
                foreach (MeshRenderer renderer in info.partPrefab.GetComponentsInChildren<MeshRenderer>(true)) {
                    // Disabled renderers, layer-16 objects and renderers without a mesh are not
                    // copied.
                    if (renderer.enabled == false || renderer.gameObject.layer == 16) continue; MeshFilter mesh = renderer.GetComponent<MeshFilter>(); if (mesh == null || mesh.sharedMesh == null) continue;
                    bool visible = true;
                    // A renderer is skipped if it or any ancestor up to the prefab root is
                    // inactive.
                    for (Transform scan = renderer.transform; scan != null && scan != info.partPrefab.transform; scan = scan.parent) if (!scan.gameObject.activeSelf) { visible = false; break; }
                    if (!visible) continue;
                    // partSpace places the mesh relative to the prefab root. Multiplying by the
                    // craft's pos/rot matrix gives its preview world transform.
                    Matrix4x4 partSpace = info.partPrefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    // Layer 31 matches the culling masks of the preview camera and lights,
                    // isolating the copies from the scene.
                    GameObject copy = new GameObject("mesh"); copy.layer = 31; copy.transform.SetParent(root.transform, false);
                    Matrix4x4 world = relative * partSpace; copy.transform.position = world.MultiplyPoint3x4(Vector3.zero); copy.transform.rotation = world.rotation; copy.transform.localScale = world.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                    MeshRenderer output = copy.AddComponent<MeshRenderer>(); output.sharedMaterials = renderer.sharedMaterials; output.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; output.receiveShadows = false;
                    copied++;
                }
            }
            // With no copied meshes, no bounds exist. The caller then treats the null result as a
            // failed preview.
            if (copied == 0) return null;
            MeshRenderer[] rendered = root.GetComponentsInChildren<MeshRenderer>(); Bounds bounds = rendered[0].bounds; foreach (MeshRenderer r in rendered) bounds.Encapsulate(r.bounds);
            GameObject cameraObject = new GameObject("Preview camera"); cameraObject.transform.SetParent(root.transform); camera = cameraObject.AddComponent<Camera>(); camera.enabled = false; camera.cullingMask = 1 << 31;
            // The view scales with the craft. For example, extents magnitude 2 gives an
            // orthographic size of 1.44 and a camera distance of 6 m along the (1, 0.5, -1)
            // direction.
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(0.045f, 0.065f, 0.08f); camera.orthographic = true; camera.orthographicSize = Mathf.Max(0.3f, bounds.extents.magnitude * 0.72f); camera.nearClipPlane = 0.01f; camera.farClipPlane = 100f;
            camera.transform.position = bounds.center + new Vector3(1f, 0.5f, -1f).normalized * (bounds.extents.magnitude * 3f); camera.transform.LookAt(bounds.center);
            // Adds a warm key light and a cooler, weaker fill from another angle, both limited to
            // layer 31.
            for (int i = 0; i < 2; i++) { GameObject lightObject = new GameObject("Preview light"); lightObject.transform.SetParent(root.transform); Light light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.cullingMask = 1 << 31; light.intensity = i == 0 ? 1.15f : 0.65f; light.color = i == 0 ? new Color(1f,0.96f,0.9f) : new Color(0.74f,0.86f,1f); lightObject.transform.rotation = Quaternion.Euler(i == 0 ? 35 : 15, i == 0 ? 145 : 310, 0); }
            // The camera is disabled, so Render() draws exactly once. Making the target active
            // lets ReadPixels copy from it.
            target = new RenderTexture(384, 192, 24, RenderTextureFormat.ARGB32); camera.targetTexture = target; camera.Render(); RenderTexture.active = target;
            Texture2D image = new Texture2D(384, 192, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 384, 192), 0, 0); image.Apply(); return image;
        }
        finally {
            // The finally block also runs on the early null returns, restoring the previous active
            // render texture and releasing the target.
            RenderTexture.active = active; if (camera != null) camera.targetTexture = null;
            if (target != null) { target.Release(); Destroy(target); }
            // Destroy finishes at the end of this frame; explicitly deactivate so this local preview
            // can never render into the next hangar scene before that deferred cleanup occurs.
            root.SetActive(false); Destroy(root);
        }
    }

    /// <summary>
    /// Coordinates follow the 1440×900 layout that GarageMouse maps to: a collection strip along
    /// the bottom and a specifications panel on the right.
    /// </summary>
    void DrawCollection()
    {
        Box(new Rect(0, 610, 1080, 220), PanelColor); Box(new Rect(1080, 100, 360, 730), PanelColor);
        GUI.Label(new Rect(22, 614, 180, 27), "YOUR COLLECTION", sectionStyle);
        GUI.SetNextControlName("DORVOLIA.Text.CarSearch");
        search = GUI.TextField(new Rect(208, 615, 235, 28), search, field);
        if (Button(new Rect(453, 615, 130, 28), "REFRESH")) RefreshCars();
        if (Button(new Rect(593, 615, 175, 28), "PREBUILD CAR")) OpenPrebuild();
        GUI.Label(new Rect(785, 615, 270, 28), cars.Count + " saved / included cars", small);
        // The filter is a case-insensitive substring match. An empty search matches every car,
        // since IndexOf returns 0 for an empty string.
        List<CarEntry> visible = cars.FindAll(c => c.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        // Each card takes 198 px, so the content grows past the 1040 px minimum once there are
        // more than five visible cars.
        carScroll = GUI.BeginScrollView(new Rect(12, 652, 1056, 173), carScroll, new Rect(0, 0, Mathf.Max(1040, visible.Count * 198), 148));
        float x = 0;
        foreach (CarEntry car in visible) {
            // i is the position in the full cars list, not the filtered one, so selection and
            // deletion refer to the right car.
            int i = cars.IndexOf(car); Rect card = new Rect(x + 4, 0, 186, 124);
            if (Button(card, "", i == selectedCar)) RequestCar(i);
            if (car.Preview != null) GUI.DrawTexture(new Rect(x + 13, 5, 168, 64), car.Preview, ScaleMode.ScaleToFit); else GUI.Label(new Rect(x+13,5,168,64), car.PreviewFailed ? "Preview unavailable" : "Loading preview…", small);
            GUI.Label(new Rect(x+12, 71, 170, 37), car.Name, label); GUI.Label(new Rect(x+12,108,170,18), car.Source + " / " + car.Parts + " parts", small);
            // The shared button style is shrunk only for the delete button and then restored.
            int old = button.fontSize; button.fontSize = 11;
            if (Button(new Rect(x+4,128,186,20), "DELETE CAR")) RequestCarDelete(i);
            button.fontSize = old;
            x += 198;
        }
        GUI.EndScrollView();
        // Analysis is refreshed before body and the stat fields are read below.
        RefreshAnalysis();
        if (Button(new Rect(1100, 118, 151, 32), "SPECIFICATIONS", !powerGraph)) powerGraph = false;
        if (Button(new Rect(1263, 118, 151, 32), "POWER GRAPH", powerGraph)) powerGraph = true;
        if (body == null) { GUI.Label(new Rect(1100, 170, 314, 130), "Choose a car from your collection to view it and its specifications.", label); return; }
        GUI.Label(new Rect(1100, 161, 314, 72), body.partInfo.title, heading);
        GUI.Label(new Rect(1100, 243, 314, 62), engineDescription, label);
        if (powerGraph) { DrawPowerGraph(); return; }
        Stat(321, "Drive", drive); Stat(366, "Mass", carMass.ToString("0") + " kg");
        // 1.341022 converts kW to mechanical hp, so 100 kW shows as "134 hp". Zero or negative
        // values read "Not supplied".
        Stat(411, "Imported power", peakKw > 0 ? peakKw.ToString("0") + " kW / " + (peakKw * 1.341022).ToString("0") + " hp" : "Not supplied");
        Stat(456, "Imported torque", peakTorque > 0 ? peakTorque.ToString("0") + " Nm" : "Not supplied");
        Stat(501, "Transmission", gearDescription);
        // frontWeight is a fraction: 0.55 is shown as "55.0 %".
        Stat(546, "Front weight", (frontWeight*100).ToString("0.0") + " %"); Stat(591, "Wheelbase", wheelbase.ToString("0.00") + " m"); Stat(636, "Track F / R", frontTrack.ToString("0.00") + " / " + rearTrack.ToString("0.00") + " m");
        GUI.Label(new Rect(1100, 704, 314, 108), "Power and torque include the full exported boost. These are full-load crank ratings, not wheel power or a transient driving readout. Weight and balance describe the loaded editor craft.", small);
    }
    /// <summary>
    /// Draws a title, a value and a 1 px divider 38 px below, on the right panel at height y.
    /// </summary>
    void Stat(float y, string title, string value) { GUI.Label(new Rect(1100, y, 140, 35), title, small); GUI.Label(new Rect(1243, y, 174, 35), value, valueStyle); Box(new Rect(1100, y+38, 314, 1), new Color(0.13f,0.19f,0.22f)); }

    public int CurrentTuningCamera { get { return tuningCamera; } }
    public GarageView CurrentView { get { return view; } }
    public int CarCount { get { return cars.Count; } }
    public int PaletteCount { get { return palette.Count; } }
    public bool ShowroomSpinning { get { return spinning; } }
    public Vector3 FramingCenter { get; private set; }
    /// <summary>
    /// True only when at least one canvas was hidden and none of the recorded canvases has since
    /// been enabled.
    /// </summary>
    public bool StockUIHidden { get { foreach (CanvasState state in hiddenCanvas) if (state.Canvas != null && state.Canvas.enabled) return false; return hiddenCanvas.Count > 0; } }
    public bool ModalOpen { get { return prebuildDialog || saveDialog || loadRequest != null || deleteRequest != null; } }
    /// <summary>
    /// True when the editor holds a selected part that is not in the current ship, or when there is
    /// no ship.
    /// </summary>
    public bool HasLoosePart { get { Part part = EditorLogic.SelectedPart; return part != null && (ship == null || !ship.parts.Contains(part)); } }
    /// <summary>
    /// In Tune view with graphs shown, the area spans x 442 to 1076, a width of 634. Other non-Cars
    /// views run from x 330 to the 1440 edge.
    /// </summary>
    public Rect CarRect { get { return view == GarageView.Cars ? new Rect(0, 100, 1080, 510) : new Rect(view == GarageView.Tune ? 442 : 330, 100, (view == GarageView.Tune && showGraphs ? 1076 : 1440) - (view == GarageView.Tune ? 442 : 330), 730); } }
    /// <summary>
    /// Flips Unity's bottom-up mouse Y and scales to 1440×900. On a 1920×1080 screen, the point
    /// (960, 270) maps to (720, 675).
    /// </summary>
    Vector2 GarageMouse() { return new Vector2(Input.mousePosition.x * 1440f / Screen.width, (Screen.height - Input.mousePosition.y) * 900f / Screen.height); }
    /// <summary>
    /// Records the canvas's prior enabled state before turning it off. Null canvases are ignored.
    /// </summary>
    void HideCanvas(Canvas canvas) { if (canvas == null) return; hiddenCanvas.Add(new CanvasState { Canvas = canvas, Enabled = canvas.enabled }); canvas.enabled = false; }
    /// <summary>
    /// Puts the editor into garage mode: it resets garage view state, hides the stock UI, restricts
    /// the part list and records then loosens the editor camera's settings.
    /// </summary>
    void OpenEditor()
    {
        view = GarageView.Cars; spinning = true; showGraphs = false; tuningCamera = 0; CancelModal(); error = "";
        UIMasterController ui = UIMasterController.Instance; if (ui != null) { HideCanvas(ui.mainCanvas); HideCanvas(ui.appCanvas); }
        // Adds an exclude filter built on IsKDAPart to the editor part list and refreshes it so
        // the change shows at once.
        EditorPartList parts = EditorPartList.Instance; if (parts != null) { garageFilter = new EditorPartListFilter<AvailablePart>("KDA.Garage.Parts", IsKDAPart, "KDA garage parts only"); parts.ExcludeFilters.AddFilter(garageFilter); parts.Refresh(); }
        editorCamera = EditorLogic.fetch.editorCamera;
        // The editor camera's viewport, projection, aspect, clear flags and background are kept in
        // fields before any garage changes.
        if (editorCamera != null) { originalViewport = editorCamera.rect; originalProjection = editorCamera.projectionMatrix; originalAspect = editorCamera.aspect; originalClearFlags = editorCamera.clearFlags; originalBackground = editorCamera.backgroundColor; }
        // Only the camera for the current facility is kept, so at most one of sph and vab is
        // non-null.
        sph = EditorDriver.fetch == null || EditorDriver.editorFacility != EditorFacility.SPH ? null : EditorDriver.fetch.sphCamera;
        vab = EditorDriver.fetch == null || EditorDriver.editorFacility != EditorFacility.VAB ? null : EditorDriver.fetch.vabCamera;
        // The current orbit and limits are saved, then the limits are relaxed to a 1.2 m minimum
        // distance, zero minimum height and 90° maximum pitch, allowing close, low views of a car.
        if (sph != null) { savedPivot=sph.pivotPosition; savedDistance=sph.Distance; savedPitch=sph.camPitch; savedHeading=sph.camHdg; savedOffset=sph.offset; savedMinDistance=sph.minDistance; savedMinHeight=sph.minHeight; savedMinPitch=sph.minPitch; savedMaxPitch=sph.maxPitch; sph.minDistance=1.2f; sph.minHeight=0f; sph.maxPitch=90f; }
        else if (vab != null) { savedPivot=vab.GetPivot().position; savedDistance=vab.Distance; savedPitch=vab.camPitch; savedHeading=vab.camHdg; savedMinDistance=vab.minDistance; savedMinHeight=vab.minHeight; savedMinPitch=vab.minPitch; savedMaxPitch=vab.maxPitch; vab.minDistance=1.2f; vab.minHeight=0f; vab.maxPitch=90f; }
        // The car and palette lists are loaded before FrameCar so framing and later updates see
        // current data.
        RefreshCars(); RefreshPalette(); FrameCar(); SetCinematic(cinematic); MaintainGarageCanvases(); UpdateEditor(); UpdateLock();
    }
}
