/*
 * Turns the loaded car into a steady-cornering roll estimate and an engine power rating for the
 * garage screens, and supplies chassis presets, an optional colour-grading look, build-tool
 * buttons and the prebuild car picker. RefreshAnalysis walks all craft parts for mass and centre
 * of gravity, then the body's wheel children for track, wheelbase and CG height, and fills
 * rollInput, which DrawAnalysis and EstimatedRollAtOneG pass to GarageRollCore.Estimate. When the
 * body changes, it calls ReadEngineStats, which builds the EngineCore that DrawPowerGraph samples.
 * ApplyExistingPreset hands off to a coroutine that rebinds the craft after a short wait.
 * OpenPrebuild fills prebuildCars, which DrawPrebuild lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed partial class KDAGarage : MonoBehaviour
{
    /// <summary>
    /// Re-runs the analysis on every read, so it follows the current drafts; NaN means either that
    /// the analysis reported an issue or that the 1 g estimate is marked invalid.
    /// </summary>
    public double EstimatedRollAtOneG
    {
        get
        {
            RefreshAnalysis();
            var p = GarageRollCore.Estimate(rollInput, 1);
            return analysisIssue.Length == 0 && p.Valid ? p.Degrees : double.NaN;
        }
    }
    public string AnalysisIssue { get { return analysisIssue; } }
    /// <summary>
    /// On any failure it sets analysisIssue and returns early, leaving rollInput as the last
    /// successful run filled it, so callers must check analysisIssue before trusting rollInput.
    /// </summary>
    void RefreshAnalysis()
    {
        if (body == null || ship == null)
        {
            analysisIssue = "Load a four-wheel KDA car.";
            return;
        }
        double mass = 0, sprung = 0;
        Vector3 massMoment = Vector3.zero;
        float frontY = 0, rearY = 0;
        // Left bounds start at MaxValue and right bounds at MinValue, so the first wheel on an
        // axle sets both ends of that axle's track.
        float fl = float.MaxValue, fr = float.MinValue, rl = float.MaxValue, rr = float.MinValue;
        float forward = 0;
        int frontWheels = 0, rearWheels = 0;
        // Total mass includes resources; parts without a KDASuspension module add to the sprung
        // mass, so the suspension parts make up the unsprung share.
        foreach (Part p in ship.parts)
        {
            if (p == null) continue;
            // Negative part mass is clamped to zero so it cannot reduce the total.
            double m = Math.Max(0, p.mass + p.GetResourceMass());
            mass += m;
            // Each part's CoM is moved into the body's local frame and weighted by mass; dividing
            // by the total mass later gives the craft CG in body coordinates.
            massMoment += body.transform.InverseTransformPoint(p.transform.TransformPoint(p.CoMOffset)) * (float)m;
            if (p.FindModuleImplementing<KDASuspension>() == null) sprung += m;
        }
        // Guards the division below, so an empty or massless craft stops here.
        if (mass <= 0) { analysisIssue = "No usable craft mass."; return; }
        Vector3 craftCg = massMoment / (float)mass;
        // Only direct children of the body that carry KDASuspension count as wheels; local y > 0
        // puts a wheel on the front axle, otherwise the rear, and local x gives its lateral
        // position.
        foreach (Part p in body.children)
        {
            KDASuspension sus = p.FindModuleImplementing<KDASuspension>();
            if (sus == null) continue;
            Vector3 local = body.transform.InverseTransformPoint(p.transform.position);
            ModuleWheelBase wheel = p.FindModuleImplementing<ModuleWheelBase>();
            // Adds the wheel radius to the wheel's local z, or 0.3 when there is no wheel module;
            // the average over all wheels is the contact-plane offset from which the CG's z is
            // later subtracted.
            forward += local.z + (wheel == null ? 0.3f : wheel.radius);
            if (local.y > 0)
            {
                frontWheels++; frontY += local.y;
                fl = Mathf.Min(fl, local.x); fr = Mathf.Max(fr, local.x);
            }
            else
            {
                rearWheels++; rearY += local.y;
                rl = Mathf.Min(rl, local.x); rr = Mathf.Max(rr, local.x);
            }
        }
        // Set before the axle check, so carMass is updated even when the roll estimate is
        // rejected.
        carMass = mass * 1000;
        // Exactly two wheels per axle are required, which also keeps the averaging divisions below
        // from dividing by zero.
        if (frontWheels != 2 || rearWheels != 2) { analysisIssue = "Roll estimate needs two wheels per axle."; return; }
        frontY /= frontWheels; rearY /= rearWheels; forward /= frontWheels + rearWheels;
        // Example: front wheels averaging y 1.3 and rear wheels averaging y -1.2 give a wheelbase
        // of 2.5.
        wheelbase = frontY - rearY;
        frontTrack = fr - fl; rearTrack = rr - rl;
        // On an axle with a long-travel kit drafted, the track widens by twice the lateral offset
        // that LongTravelCore.Lateral gives at static sag, once per side.
        foreach (bool front in new[] { true, false })
            if (DraftValue(front, "suspensionKit") > 0)
            {
                double sag = LongTravelCore.StaticDepth(DraftLoad(front), DraftValue(front, "springRateNmm"), DraftTravel(front));
                double lat = LongTravelCore.Lateral(DraftTravel(front), DraftValue(front, "rideHeightMm"), sag, sag, DraftValue(front, "trackExtensionMm"));
                if (front) frontTrack += 2 * lat; else rearTrack += 2 * lat;
            }
        // Any dimension under 0.2 is rejected, which also keeps the frontWeight division away from
        // zero or negative wheelbases.
        if (wheelbase < .2 || frontTrack < .2 || rearTrack < .2) { analysisIssue = "Wheel geometry is incomplete."; return; }
        // Front share is the CG's distance ahead of the rear axle divided by the wheelbase,
        // clamped to 0.10–0.90; for example, a CG at y 0.1 with the rear axle at -1.2 and a
        // wheelbase of 2.5 gives 1.3 / 2.5 = 0.52.
        frontWeight = Math.Max(.10, Math.Min(.90, (craftCg.y - rearY) / wheelbase));
        // PreviewHeaveMm is converted from millimetres to metres before being added.
        cgHeight = forward - craftCg.z + PreviewHeaveMm * .001;
        rollInput = new GarageRollCore.Input {
            Mass = mass, SprungMass = sprung, Height = cgHeight, RollAxis = assumedRollAxis, FrontShare = frontWeight,
            FrontTrack = frontTrack, RearTrack = rearTrack,
            FrontSpring = DraftValue(true, "springRateNmm"), RearSpring = DraftValue(false, "springRateNmm"),
            FrontBar = DraftValue(true, "antiRollRate"), RearBar = DraftValue(false, "antiRollRate"), Gravity = 9.80665 };
        rollInput.FrontTravel = DraftTravel(true); rollInput.RearTravel = DraftTravel(false);
        rollInput.FrontLong = DraftValue(true, "suspensionKit") > 0; rollInput.RearLong = DraftValue(false, "suspensionKit") > 0;
        rollInput.FrontBumpStart = DraftValue(true, "bumpStopStart"); rollInput.RearBumpStart = DraftValue(false, "bumpStopStart");
        // An empty string marks a usable estimate; a roll axis equal to the CG height also fails.
        analysisIssue = cgHeight <= assumedRollAxis ? "Assumed roll axis must be below the CG." : "";

        // Engine stats are rebuilt only when the body changes, not on each GUI frame.
        if (statsBody != body)
        {
            statsBody = body;
            ReadEngineStats();
        }
    }
    /// <summary>
    /// Fills the drive layout and peak rating for the current body; ratingSource stays null when no
    /// usable torque curve is found, and DrawPowerGraph treats that as having no curve.
    /// </summary>
    void ReadEngineStats()
    {
        var e = body.FindModuleImplementing<KDAEngine>();
        engineDescription = e == null ? "" : e.importedEngineName;
        gearDescription = e == null ? "" : e.gearboxSetupName;
        bool front = false, rear = false;
        // A wheel counts as driven when its motor is enabled and its DriveWeight is positive; the
        // axle is chosen by local y, as in RefreshAnalysis.
        foreach (Part wheel in body.children)
        {
            var m = wheel.FindModuleImplementing<KDAWheelMotor>();
            if (m == null || !m.motorEnabled || m.DriveWeight <= 0) continue;
            if (body.transform.InverseTransformPoint(wheel.transform.position).y > 0) front = true; else rear = true;
        }
        drive = front && rear ? "AWD" : rear ? "RWD" : front ? "FWD" : "No driven wheels";
        ratingSource = null;
        peakKw = peakTorque = 0;
        if (body.partInfo == null || body.partInfo.partConfig == null) return;
        // Reads the curves from the part's config, not from the live module, and uses the first
        // KDAEngine node that has at least two valid torque points, then stops.
        foreach (ConfigNode m in body.partInfo.partConfig.GetNodes("MODULE"))
        {
            if (m.GetValue("name") != "KDAEngine") continue;
            ConfigNode curve = m.GetNode("engineTorqueCurve");
            if (curve == null || e == null) continue;
            SortedDictionary<double, double> torquePoints = ReadRatingCurve(curve);
            if (torquePoints.Count < 2) continue;
            var core = new ZalroNo.EngineCore { CurveRpm = new double[torquePoints.Count], CurveTorque = new double[torquePoints.Count] };
            // SortedDictionary enumerates by key, so the arrays come out in ascending rpm order.
            int n = 0; foreach (var p in torquePoints) { core.CurveRpm[n] = p.Key; core.CurveTorque[n++] = p.Value; }
            // A missing boost node gives empty boost arrays rather than null.
            SortedDictionary<double, double> boostPoints = ReadRatingCurve(m.GetNode("importedBoostCurve"));
            core.BoostRpm = new double[boostPoints.Count]; core.BoostGauge = new double[boostPoints.Count]; n = 0;
            foreach (var p in boostPoints) { core.BoostRpm[n] = p.Key; core.BoostGauge[n++] = p.Value; }
            // Max boost is clamped to 0–8 when imported boost calibration is on, otherwise to 0–2.
            core.LimitRpm = e.referenceRpm; core.MaxBoost = ZalroNo.EngineCore.Clamp(e.maxBoostBar, 0, e.importedBoostCalibration ? 8 : 2);
            core.ImportedPeakBoost = e.importedPeakBoostBar; core.BoostTorqueGain = e.boostTorqueGain; core.BoostStartRpm = e.boostStartRpm; core.BoostFullRpm = e.boostFullRpm;
            // The imported boost map is used only with calibration on and induction setup 0, 4 or
            // 6; setup 4 without calibration gets a parasitic factor of 0.9 instead of 1.
            core.ImportedBoostMap = e.importedBoostCalibration && (e.inductionSetup == 0 || e.inductionSetup == 4 || e.inductionSetup == 6);
            core.ParasiticFactor = e.inductionSetup == 4 && !e.importedBoostCalibration ? .9 : 1;
            ZalroNo.InductionCore.Configure(core, e.inductionSetup);
            ratingSource = core;
            var r = GaragePowerRating.Calculate(core);
            peakTorque = r.TorqueNm; peakKw = r.PowerKw;
            break;
        }
    }
    /// <summary>
    /// Takes rpm and value from the first two whitespace-separated tokens of each key line, parsed
    /// with the invariant culture; lines with fewer tokens, or with unparsable, NaN, infinite or
    /// negative numbers, are skipped. A repeated rpm keeps its last value, and a null node yields
    /// an empty map.
    /// </summary>
    static SortedDictionary<double, double> ReadRatingCurve(ConfigNode curve)
    {
        var points = new SortedDictionary<double, double>();
        if (curve == null) return points;
        foreach (string key in curve.GetValues("key"))
        {
            string[] tokens = key.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double rpm, value;
            if (tokens.Length >= 2 && double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out rpm) && double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(rpm) && !double.IsInfinity(rpm) && !double.IsNaN(value) && !double.IsInfinity(value) && rpm >= 0 && value >= 0) points[rpm] = value;
        }
        return points;
    }

    /// <summary>
    /// Plots power and torque from GaragePowerRating.AtRpm at 161 evenly spaced rpm samples between
    /// the first curve rpm and LimitRpm, on one shared grid with separate left and right scales.
    /// </summary>
    void DrawPowerGraph()
    {
        if (ratingSource == null || peakKw <= 0 || peakTorque <= 0)
        {
            GUI.Label(new Rect(1100, 330, 310, 100), "No usable imported engine curve.", label);
            return;
        }
        Rect r = new Rect(1134, 365, 244, 236);
        // Axis tops round the peaks up to the next 50 kW and 100 Nm; for example, 173 kW and 312
        // Nm give 200 and 400, so each curve peaks at or below its axis top.
        float maxKw = (float)(Math.Ceiling(peakKw / 50) * 50), maxNm = (float)(Math.Ceiling(peakTorque / 100) * 100);
        double minRpm = Math.Max(0, ratingSource.CurveRpm[0]), maxRpm = ratingSource.LimitRpm;
        GUI.Label(new Rect(1100, 311, 314, 28), "FULL-BOOST CRANK CURVES", sectionStyle);
        Box(r, new Color(.06f, .08f, .10f));
        for (int i = 0; i <= 4; i++)
        {
            float y = r.yMax - r.height * i / 4;
            Line(new Vector2(r.x, y), new Vector2(r.xMax, y), new Color(.18f, .23f, .27f), 1f);
            // Left labels are kW and right labels are Nm, each at quarter steps of its rounded
            // maximum.
            GUI.Label(new Rect(1093, y - 10, 40, 22), (maxKw * i / 4).ToString("0"), small);
            GUI.Label(new Rect(1382, y - 10, 54, 22), (maxNm * i / 4).ToString("0"), small);
        }
        for (int i = 0; i <= 4; i++)
        {
            float x = r.x + r.width * i / 4;
            Line(new Vector2(x, r.y), new Vector2(x, r.yMax), new Color(.18f, .23f, .27f), 1f);
            // Rpm labels are in thousands; a range of 1000 to 7000 rpm gives 1.0, 2.5, 4.0, 5.5
            // and 7.0.
            GUI.Label(new Rect(x - 22, r.yMax + 6, 55, 22), ((minRpm + (maxRpm - minRpm) * i / 4) / 1000).ToString("0.0"), small);
        }
        Color old = GUI.color; GUI.color = Accent; GUI.Label(new Rect(1100, 338, 140, 23), "POWER / kW", small);
        GUI.color = Orange; GUI.Label(new Rect(1276, 338, 140, 23), "TORQUE / Nm", small); GUI.color = old;
        for (int series = 0; series < 2; series++)
        {
            Vector2 prev = Vector2.zero;
            for (int step = 0; step <= 160; step++)
            {
                double rpm = minRpm + (maxRpm - minRpm) * step / 160;
                var point = GaragePowerRating.AtRpm(ratingSource, rpm);
                // Series 0 draws power and series 1 draws torque; the fraction is subtracted from
                // yMax because GUI y grows downward.
                var q = new Vector2(r.x + r.width * step / 160, r.yMax - (float)((series == 0 ? point.PowerKw / maxKw : point.TorqueNm / maxNm) * r.height));
                if (step > 0) Line(prev, q, series == 0 ? Accent : Orange, 2);
                prev = q;
            }
        }
        GUI.Label(new Rect(1190, 632, 180, 24), "ENGINE RPM × 1000", small);
        // 1.341022 converts kW to mechanical horsepower.
        GUI.Label(new Rect(1100, 674, 314, 28), peakKw.ToString("0") + " kW / " + (peakKw * 1.341022).ToString("0") + " hp  ·  " + peakTorque.ToString("0") + " Nm", label);
        GUI.Label(new Rect(1100, 718, 314, 92), "Full exported boost applied once. Power uses the left axis; torque uses the right. Source engine rating, before drivetrain losses; not a live dyno measurement.", small);
    }
    /// <summary>
    /// Refuses unless the garage is open in Tune view with no pending drafts, valid inputs, no
    /// preset already running, a mode of 0–3 and a controller on the body. On success, presetBusy
    /// blocks further presets until FinishPreset clears it.
    /// </summary>
    public bool ApplyExistingPreset(int mode)
    {
        if (!open || loadingCar || view != GarageView.Tune || PendingChanges != 0 || !ValidInputs || presetBusy || mode < 0 || mode > 3 || body == null) return false;
        var c = body.FindModuleImplementing<KDAController>();
        if (c == null) return false;
        presetBusy = true;
        c.chassisMode = mode;
        c.ApplyPreset();
        StartCoroutine(FinishPreset());
        return true;
    }
    /// <summary>
    /// Waits one frame and then for the end of the next frame, and only then rebinds the craft and
    /// saves an editor backup; if the garage has closed in the meantime, it only clears presetBusy.
    /// </summary>
    IEnumerator FinishPreset()
    {
        yield return null;
        yield return new WaitForEndOfFrame();
        if (open && EditorLogic.fetch != null)
        {
            BindCraft(); EditorLogic.fetch.SetBackup();
            status = "Existing chassis preset applied, including its tire grip multiplier.";
        }
        presetBusy = false;
    }
    /// <summary>
    /// The button order matches the mode index passed to ApplyExistingPreset, and the highlighted
    /// button is the controller's current chassisMode.
    /// </summary>
    void DrawPresets()
    {
        KDAController c = body == null ? null : body.FindModuleImplementing<KDAController>();
        GUI.Label(new Rect(25, 110, 390, 25), "CHASSIS PRESET  /  suspension + tire grip", sectionStyle);
        // Saves GUI.enabled and ANDs the preset conditions into it, so an outer disabled state
        // still applies; the saved value is restored after the buttons.
        bool old = GUI.enabled; GUI.enabled = old && PendingChanges == 0 && ValidInputs && !presetBusy && c != null;
        string[] names = { "ROAD", "SPORT", "RACE", "DRIFT" };
        for (int i = 0; i < 4; i++) if (Button(new Rect(25 + i * 103, 143, 98, 32), names[i], c != null && c.chassisMode == i)) ApplyExistingPreset(i);
        GUI.enabled = old;
        GUI.Label(new Rect(25, 179, 390, 38), PendingChanges > 0 ? "Apply or discard drafts before choosing a preset." : c != null && c.chassisMode == 3 ? "Drift: compliant rear, mild toe-in, 1.15x grip. Driving mode unchanged." : "Applies suspension and grip immediately. Driving mode unchanged.", small);
    }
    /// <summary>
    /// Samples the roll estimate from 0 to 1.5 g in 0.02 g steps (76 points). The vertical axis is
    /// 1.7 times the 1 g roll, at least 0.5 degrees, or 2 degrees when the 1 g point is invalid.
    /// </summary>
    void DrawAnalysis()
    {
        RefreshAnalysis();
        if (analysisIssue.Length > 0) { GUI.Label(new Rect(1094, 230, 310, 110), analysisIssue, label); return; }
        GUI.Label(new Rect(1094, 225, 310, 28), "STEADY CORNERING ESTIMATE", sectionStyle);
        var one = GarageRollCore.Estimate(rollInput, 1);
        float yMax = (float)Math.Max(.5, one.Valid ? one.Degrees * 1.7 : 2);
        Rect g = new Rect(1094, 296, 308, 188); Axes(g, yMax, "Body roll (degrees)", "0                    lateral acceleration                    1.5 g");
        bool hasPrevious = false; Vector2 prev = Vector2.zero;
        for (int i = 0; i <= 75; i++)
        {
            double ay = i * .02;
            var point = GarageRollCore.Estimate(rollInput, ay);
            // Clearing hasPrevious breaks the line, so invalid points leave a gap instead of a
            // joining segment.
            if (!point.Valid) { hasPrevious = false; continue; }
            Vector2 q = new Vector2(g.x + (float)(ay / 1.5) * g.width, g.yMax - (float)point.Degrees / yMax * g.height);
            if (hasPrevious) Line(prev, q, Accent, 2f); prev = q; hasPrevious = true;
        }
        GUI.Label(new Rect(1094, 517, 310, 28), one.Valid ? "At 1 g: " + one.Degrees.ToString("0.00") + " deg" : "At 1 g: outside model limits", label);
        GUI.Label(new Rect(1094, 550, 310, 28), "CG above contact plane: " + cgHeight.ToString("0.000") + " m", small);
        GUI.Label(new Rect(1094, 582, 310, 26), "Assumed roll-axis height: " + assumedRollAxis.ToString("0.00") + " m", small);
        // The slider's upper bound keeps the roll axis at least 0.02 below the CG and no higher
        // than 1; when the CG is below 0.02, the range collapses to zero.
        assumedRollAxis = GUI.HorizontalSlider(new Rect(1094, 617, 308, 18), assumedRollAxis, 0, (float)Math.Max(0, Math.Min(1, cgHeight - .02)));
        GUI.Label(new Rect(1094, 647, 310, 157), "Kerbin gravity, level ground, direct wheel rates. Uses draft springs and capped anti-roll model. Roll-axis height is an analysis assumption, not an imported value. Excludes aero, tire compliance, transient damping and geometric load transfer. Curve stops when its loaded-wheel/travel assumptions fail; it does not predict rollover.", small);
    }

    /// <summary>
    /// Builds the colour-grading volume once, through reflection, so the post-processing assembly
    /// is optional; missing types, or a camera without a post-process layer, leave it absent
    /// without retries. After an exception, the catch sets gradeAttempted back to true because
    /// ReleaseGarageGrade clears it.
    /// </summary>
    void EnsureGarageGrade()
    {
        if (gradeAttempted || editorCamera == null) return;
        gradeAttempted = true;
        try
        {
            Type profileType = Type.GetType("UnityEngine.Rendering.PostProcessing.PostProcessProfile, TUFX");
            Type volumeType = Type.GetType("UnityEngine.Rendering.PostProcessing.PostProcessVolume, TUFX");
            Type gradeType = Type.GetType("UnityEngine.Rendering.PostProcessing.ColorGrading, TUFX");
            Type layerType = Type.GetType("UnityEngine.Rendering.PostProcessing.PostProcessLayer, TUFX");
            if (profileType == null || volumeType == null || gradeType == null || layerType == null) return;
            Component layer = editorCamera.GetComponent(layerType);
            if (layer == null) return;
            int volumeMask = ((LayerMask)layerType.GetField("volumeLayer").GetValue(layer)).value;
            // Takes the lowest set bit of the camera layer's volume mask, so the new volume sits
            // on a layer the camera reads; for example, mask 0b1000 gives index 3, and a mask of
            // zero ends the attempt.
            int layerIndex = 0; while (layerIndex < 32 && (volumeMask & (1 << layerIndex)) == 0) layerIndex++;
            if (layerIndex == 32) return;
            gradeProfile = ScriptableObject.CreateInstance(profileType);
            gradeSettings = (ScriptableObject)profileType.GetMethod("AddSettings", new[] { typeof(Type) }).Invoke(gradeProfile, new object[] { gradeType });
            SetGradeParameter("enabled", true);
            SetGradeParameter("gradingMode", "HighDefinitionRange");
            SetGradeParameter("tonemapper", "ACES");
            SetGradeParameter("temperature", -4f);
            SetGradeParameter("contrast", 12f);
            SetGradeParameter("saturation", 4f);
            SetGradeParameter("postExposure", 0.10f);
            gradeObject = new GameObject("KDA Garage cinematic look");
            gradeObject.layer = layerIndex;
            gradeVolume = gradeObject.AddComponent(volumeType);
            volumeType.GetField("sharedProfile").SetValue(gradeVolume, gradeProfile);
            volumeType.GetField("isGlobal").SetValue(gradeVolume, true);
            // A global volume with a very high priority takes precedence over other volumes; a
            // weight of 0 keeps it loaded but without effect while cinematic is off.
            volumeType.GetField("priority").SetValue(gradeVolume, 10000f);
            volumeType.GetField("weight").SetValue(gradeVolume, cinematic ? 1f : 0f);
        }
        catch (Exception e) { Debug.LogWarning("[KDA Garage] Cinematic filter unavailable: " + e.Message); ReleaseGarageGrade(); gradeAttempted = true; }
    }
    /// <summary>
    /// Sets a settings parameter's value and marks it as overridden; unknown field names are
    /// skipped silently. Enum fields take their value as a name string, which is parsed, so callers
    /// pass enum members as strings.
    /// </summary>
    void SetGradeParameter(string name, object value)
    {
        FieldInfo field = gradeSettings.GetType().GetField(name);
        if (field == null) return;
        object parameter = field.GetValue(gradeSettings);
        FieldInfo valueField = parameter.GetType().GetField("value");
        FieldInfo stateField = parameter.GetType().GetField("overrideState");
        if (valueField == null || stateField == null) return;
        if (valueField.FieldType.IsEnum) value = Enum.Parse(valueField.FieldType, (string)value);
        valueField.SetValue(parameter, value);
        stateField.SetValue(parameter, true);
    }
    /// <summary>
    /// Destroys the objects in reverse order of creation and clears gradeAttempted, so a later
    /// EnsureGarageGrade builds the volume again.
    /// </summary>
    void ReleaseGarageGrade()
    {
        if (gradeObject != null) { gradeObject.SetActive(false); Destroy(gradeObject); }
        if (gradeSettings != null) Destroy(gradeSettings);
        if (gradeProfile != null) Destroy(gradeProfile);
        gradeObject = null; gradeVolume = null; gradeSettings = gradeProfile = null; gradeAttempted = false;
    }
    void DrawGarageTools()
    {
        Rect r = CarRect;
        if (Button(new Rect(r.x + 330, r.y + 16, 154, 32), CinematicAvailable ? (cinematic ? "LOOK: CINEMATIC" : "LOOK: ORIGINAL") : "LOOK: TUFX NEEDED", CinematicEnabled)) SetCinematic(!cinematic);
        if (view != GarageView.Build) return;
        Box(new Rect(r.x + 12, r.y + 58, Mathf.Min(900, r.width - 24), 47), PanelColor);
        string[] names = { "1  PLACE", "2  MOVE", "3  ROTATE", "4  ROOT" };
        // The button index is cast to ConstructionMode, so the highlight follows the editor's
        // current mode.
        for (int i = 0; i < 4; i++)
            if (Button(new Rect(r.x + 20 + i * 117, r.y + 65, 109, 32), names[i], (int)EditorLogic.fetch.EditorConstructionMode == i))
                SelectBuildTool((ConstructionMode)i);
        if (Button(new Rect(r.x + 496, r.y + 65, 105, 32), "LOCAL / WORLD", false) && EditorLogic.fetch.coordSpaceBtn != null) { BeginBuildCommand(); EditorLogic.fetch.coordSpaceBtn.onClick.Invoke(); }
        // Symmetry and angle snap are toggled by passing a synthesized left-click pointer event to
        // the editor's button handlers.
        if (Button(new Rect(r.x + 609, r.y + 65, 105, 32), "SYMMETRY", false)) { BeginBuildCommand(); EditorLogic.fetch.symButton(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }); }
        if (Button(new Rect(r.x + 722, r.y + 65, 105, 32), "ANGLE SNAP", false)) { BeginBuildCommand(); EditorLogic.fetch.snapButton(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }); }
    }

    /// <summary>
    /// Scans the save's SPH and VAB craft files, including subfolders, to map each body part name
    /// to a saved file, then maps the prebuild template folder. It then lists every available KDA
    /// part with an engine module, paired with its template and saved craft. All name lookups
    /// ignore case.
    /// </summary>
    void OpenPrebuild()
    {
        prebuildCars.Clear();
        error = ""; prebuildScroll = Vector2.zero;
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string root = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"), HighLogic.SaveFolder);
        // SPH is scanned first, and the first saved file found for a body wins; unreadable files
        // are logged and skipped.
        foreach (string facility in new[] { "SPH", "VAB" })
        {
            string folder = Path.Combine(Path.Combine(root, "Ships"), facility);
            if (!Directory.Exists(folder)) continue;
            foreach (string file in Directory.GetFiles(folder, "*.craft", SearchOption.AllDirectories))
                try { string b = CraftBody(ConfigNode.Load(file)); if (b != "" && !installed.ContainsKey(b)) installed.Add(b, file); }
                catch (Exception e) { Debug.LogWarning("[KDA Prebuild] " + e.Message); }
        }
        var templates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string templateFolder = Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "KDAVehicles"), "Prebuilds");
        if (Directory.Exists(templateFolder))
            foreach (string file in Directory.GetFiles(templateFolder, "*.craft"))
            {
                // For templates, a later file with the same body replaces an earlier one, unlike
                // saved craft.
                try { string b = CraftBody(ConfigNode.Load(file)); if (b != "") templates[b] = file; }
                catch (Exception e) { Debug.LogWarning("[KDA Prebuild] Template: " + e.Message); }
            }
        foreach (AvailablePart part in PartLoader.LoadedPartsList)
        {
            if (!IsKDAPart(part) || !part.partPrefab.Modules.Contains("KDAEngine") || !PartAvailable(part)) continue;
            string template, saved;
            templates.TryGetValue(part.name, out template); installed.TryGetValue(part.name, out saved);
            prebuildCars.Add(new PrebuildEntry { Body = part, Template = template, Saved = saved });
        }
        // Entries are ordered by the body's display title, ignoring case.
        prebuildCars.Sort((a, b) => string.Compare(a.Body.title, b.Body.title, StringComparison.OrdinalIgnoreCase));
        prebuildDialog = true;
    }

    /// <summary>
    /// Each row's label reflects its entry: a saved craft outranks a template, and a body with
    /// neither is offered as a bare chassis.
    /// </summary>
    void DrawPrebuild()
    {
        GUI.Label(new Rect(450, 280, 540, 35), "PREBUILD CAR", heading);
        GUI.Label(new Rect(450, 319, 540, 64), "Included cars use saved seat and doorway positions. Other imports get wheels and an outward door marker: check placement and add a seat. Existing saved cars are loaded, never duplicated.", small);
        // The content height is 47 px per row with a minimum of 110, matching the row spacing of
        // the buttons.
        prebuildScroll = GUI.BeginScrollView(new Rect(450, 389, 540, 125), prebuildScroll, new Rect(0, 0, 515, Mathf.Max(110, prebuildCars.Count * 47)));
        for (int i = 0; i < prebuildCars.Count; i++)
        {
            PrebuildEntry e = prebuildCars[i];
            if (Button(new Rect(0, i * 47, 510, 41), (e.Saved != null ? "LOAD SAVED: " : e.Template != null ? "COMPLETE: " : "CHASSIS: ") + e.Body.title, false)) PrepareCar(e);
        }
        GUI.EndScrollView();
        if (prebuildCars.Count == 0) GUI.Label(new Rect(460, 390, 510, 40), "No unlocked KDA car packages installed.", small);
        if (Button(new Rect(450, 535, 540, 38), "CANCEL", false)) CancelModal();
    }

    /// <summary>
    /// Returns the name of the first PART whose loaded prefab has a KDAEngine module, or an empty
    /// string for a null craft or when there is no match; callers test for the empty string to skip
    /// a file.
    /// </summary>
    static string CraftBody(ConfigNode craft)
    {
        if (craft == null) return "";
        foreach (ConfigNode node in craft.GetNodes("PART"))
        {
            string name = CraftPartName(node); AvailablePart info = PartLoader.getPartInfoByName(name);
            if (info != null && info.partPrefab != null && info.partPrefab.Modules.Contains("KDAEngine")) return name;
        }
        return "";
    }
    /// <summary>
    /// Drops the text from the last underscore onward; a raw value with no underscore, or with its
    /// only underscore at index 0, is returned whole.
    /// </summary>
    static string CraftPartName(ConfigNode node) { string raw = node.GetValue("part") ?? ""; int i = raw.LastIndexOf('_'); return i > 0 ? raw.Substring(0, i) : raw; }
}
