/*
 * Lets the editor garage tune nitrous and long-travel suspension, and previews how the wheels
 * move. Nitrous options are added as extras on the engine and are read with the rear (front =
 * false) key. Each suspension module field is mirrored into one Setting per axle, and the pivot
 * rest positions are recorded in wheelPreviewPositions. UpdateTravelPreview offsets those pivots
 * from their recorded rest positions, so binding must happen before any preview.
 * RestoreTravelPreview puts them back. The clearance check sweeps approximate tire boxes through
 * the sampled travel and steering, and the stock presentation keeps the plain editor view in step
 * with the applied values while the garage is closed.
 */
using System;
using UnityEngine;
using ModuleWheels;
using ZalroNo;

[KSPAddon(KSPAddon.Startup.EditorAny, false)]
public sealed partial class KDAGarage : MonoBehaviour {
    private const string LockName = "KDA.Garage";
    public const float TravelMm = 160f;

    /// <summary>
    /// Set by the key button in DrawNitrous and cleared by CaptureNitrousKey, which OnGUI calls
    /// once the window has been drawn.
    /// </summary>
    private bool pickingNitrousKey;
    /// <summary>
    /// Selected axle tab in the travel section: 0 is front, 1 is rear.
    /// </summary>
    private int travelAxle;
    /// <summary>
    /// Preview pose 0..3, matching the RIDE, FULL BUMP, FULL DROOP and ARTICULATE buttons; clamped
    /// by SetTravelPreview.
    /// </summary>
    private int travelPose;

    /// <summary>
    /// Registers the four nitrous settings on the engine part. Every later lookup uses front =
    /// false, so DrawNitrous and CaptureNitrousKey must use the same flag.
    /// </summary>
    private void BindNitrous() {
        if (body == null) return;
        var engine = body.FindModuleImplementing<KDAEngine>(); if (engine == null) return;
        AddExtra(engine, "nitrousKit", "Nitrous kit", "", 0f, 1f, 1f, "Installs canister and feed. Check emissions rules first.");
        AddExtra(engine, "nitrousShotHp", "Shot size", "hp", 25f, 300f, 25f, "Added crank horsepower while spraying.");
        AddExtra(engine, "nitrousBottle", "Bottle size", "", 0f, 2f, 1f, "Small about 3s, medium about 6s, large about 12s at default shot.");
        AddExtra(engine, "nitrousKey", "Activation key", "", 0f, 329f, 1f, "");
        // Kit, bottle and key are marked Integer so ApplyPreview writes them as int; the shot size
        // stays a float.
        foreach (string n in new[] { "nitrousKit", "nitrousBottle", "nitrousKey" }) { var s = Find(false, n); if (s != null) s.Integer = true; }
        pickingNitrousKey = false;
    }
    /// <summary>
    /// Stores the next plain key press as the nitrous key. It acts only on KeyDown while picking,
    /// in the Tune view on section 6. Escape cancels. KeyCode values from Mouse0 upward are mouse
    /// and joystick buttons, so those are ignored. It returns true when it consumed the event,
    /// which makes OnGUI skip its own Escape handling.
    /// </summary>
    private bool CaptureNitrousKey() {
        if (!pickingNitrousKey || view != GarageView.Tune || section != 6 || Event.current.type != EventType.KeyDown) return false;
        var key = Event.current.keyCode;
        if (key == KeyCode.Escape) { pickingNitrousKey = false; Event.current.Use(); return true; }
        if (key != KeyCode.None && key < KeyCode.Mouse0) {
            var s = Find(false, "nitrousKey");
            if (s != null) Set(s, (int)key, true);
            pickingNitrousKey = false;
            Event.current.Use(); return true;
        }
        return false;
    }
    private void DrawNitrous() {
        GUI.BeginGroup(new Rect(24f, 310f, 406f, 474f));
        GUI.Label(new Rect(4f, 0f, 375f, 28f), "RECHARGING NITROUS", sectionStyle);
        var kit = Find(false, "nitrousKit"); var bottle = Find(false, "nitrousBottle"); var shot = Find(false, "nitrousShotHp"); var key = Find(false, "nitrousKey");
        // If any nitrous setting is missing, the group is closed before returning so BeginGroup
        // and EndGroup stay balanced.
        if (kit == null || bottle == null || shot == null || key == null) { GUI.EndGroup(); return; }
        for (int i = 0; i < 2; i++) if (Button(new Rect(4f + i * 190f, 35f, 180f, 36f), i == 0 ? "OFF" : "INSTALLED", (int)kit.Value == i)) Set(kit, i, true);
        Row(shot, 84f);
        GUI.Label(new Rect(4f, 182f, 375f, 25f), "BOTTLE SIZE", sectionStyle);
        string[] sizes = { "SMALL", "MEDIUM", "LARGE" };
        for (int i = 0; i < 3; i++) if (Button(new Rect(4f + i * 126f, 215f, 118f, 36f), sizes[i], (int)bottle.Value == i)) Set(bottle, i, true);
        // Spray time is capacity × 100 / shot, with the shot floored at 25 hp. For example, a
        // capacity of 6 at a 100 hp shot gives 6 seconds; at 200 hp it gives 3.
        double duration = NitrousCore.Capacity((int)bottle.Value) * 100.0 / Mathf.Max(25f, shot.Value);
        GUI.Label(new Rect(4f, 259f, 375f, 43f), "About " + duration.ToString("0.#") + " seconds of spray at this shot size.", small);
        if (Button(new Rect(4f, 304f, 370f, 37f), pickingNitrousKey ? "PRESS A KEY / ESC TO CANCEL" : "HOLD KEY: " + ((KeyCode)(int)key.Value) + "  /  CHANGE", pickingNitrousKey)) {
            pickingNitrousKey = !pickingNitrousKey;
            // Focus is cleared so a focused text field cannot take the key press meant for
            // CaptureNitrousKey.
            GUI.FocusControl(""); GUIUtility.keyboardControl = 0;
        }
        GUI.Label(new Rect(4f, 352f, 375f, 110f), "Hold while accelerating in Drive above 1500 rpm. Release to recharge. Grounded drifts above 15 km/h recharge 3x faster.\n\nApply, then Save Car. You can also bind the engine's Nitrous (hold key) action in KSP.", small);
        GUI.EndGroup();
    }

    /// <summary>
    /// Builds travel settings from each suspended child part. The first part on an axle creates the
    /// Setting, taking its range from the field's UI_FloatRange or falling back to 0..2 in steps of
    /// 1. Later parts on the same axle only add their Target, and they set Mixed when their value
    /// differs from the first one.
    /// </summary>
    private void BindTravelFields() {
        if (body == null) return;
        foreach (var p in body.children) {
            var s = p.FindModuleImplementing<KDASuspension>(); if (s == null) continue;
            // A part counts as front when it lies on the positive local y side of the body, the
            // same test BindCraft uses.
            bool front = body.transform.InverseTransformPoint(p.transform.position).y > 0f;
            foreach (var n in TravelFields) {
                var f = s.Fields[n]; if (f == null) continue;
                float value = Convert.ToSingle(f.GetValue(s));
                var setting = Find(front, n);
                var r = f.uiControlEditor as UI_FloatRange;
                if (setting == null) {
                    setting = new Setting{Name=n,Label=n,Unit="",Help="",Front=front,Value=value,Original=value,Text=Number(value),
                        Min=r==null?0f:r.minValue,Max=r==null?2f:r.maxValue,Step=r==null?1f:r.stepIncrement,Integer=n=="suspensionKit"};
                    settings.Add(setting);
                } else if (Mathf.Abs(setting.Original - value)>.0001f) setting.Mixed = true;
                setting.Targets.Add(new Target{Module=s,Field=f});
            }
            // BindCraft runs RestoreTravelPreview first, so the position stored here is the
            // unposed rest position that every preview offset starts from.
            var pivot=p.FindModelTransform("suspensionPivot"); if(pivot!=null) wheelPreviewPositions[pivot]=pivot.localPosition;
        }
        SetTravelLabels();
        AdjustTravelDraftRanges();
    }
    /// <summary>
    /// Only settings whose names appear here get a friendlier label; the rest keep the raw field
    /// name as their label.
    /// </summary>
    private void SetTravelLabels() {
        foreach (var s in settings) switch (s.Name) {
            case "rideHeightMm":s.Help="Static body height; independent of wheel travel.";break;
            case "springRateNmm":s.Help="Effective wheel rate; calculator can suggest a value.";break;
            case "travelMm":s.Label="Total wheel travel";s.Unit="mm";s.Help="Full bump to full droop; separate from ride height.";break;
            case "targetSagPercent":s.Label="Sag ceiling for spring calculator";s.Unit="%";s.Help="Suggest adds 75% load reserve; actual sag is shown above.";break;
            case "bumpStopStart":s.Label="Bump stop begins";s.Unit="% travel";s.Help="Progressive resistance beyond this compression.";break;
            case "bumpStopStrength":s.Label="Bump stop strength";s.Help="Resistance rises smoothly near full bump.";break;
            case "bypassDamping":s.Label="Position damping gain";s.Help="More damping toward full compression.";break;
            case "droopDamping":s.Label="Extension limit damping";s.Help="Slows rebound as wheels approach full droop.";break;
            case "trackExtensionMm":s.Label="Track extension per side";s.Unit="mm";s.Help="Widens the long-travel kit; inspect body clearance.";break;
        }
    }
    /// <summary>
    /// With a kit fitted (suspensionKit &gt; 0), the spring minimum becomes 5 in steps of 1 and
    /// ride height can reach 350 in steps of 5. On standard hardware the spring minimum is 93.75 in
    /// steps of 2.5 and height is capped at 30 in steps of 2.
    /// </summary>
    private void AdjustTravelDraftRanges() {
        for(int axle=0;axle<2;axle++){bool front=axle==0; bool kit=DraftValue(front,"suspensionKit")>0f;
            var spring=Find(front,"springRateNmm"); if(spring!=null){spring.Min=kit?5f:93.75f;spring.Step=kit?1f:2.5f;}
            var height=Find(front,"rideHeightMm"); if(height!=null){height.Max=kit?350:30;height.Step=kit?5:2;}
        }
    }
    /// <summary>
    /// LongTravelCore.Travel returns metres; DrawTravelTuning multiplies by 1000 to show
    /// millimetres.
    /// </summary>
    private float DraftTravel(bool front){return (float)LongTravelCore.Travel((int)DraftValue(front,"suspensionKit"),DraftValue(front,"travelMm"));}
    /// <summary>
    /// Uses the corner load of the first suspension found on that axle. It falls back to 2.5 when
    /// there is no body or no suspended part on that side.
    /// </summary>
    private float DraftLoad(bool front){
        if(body==null)return 2.5f;
        foreach(var p in body.children){var s=p.FindModuleImplementing<KDASuspension>();
            if(s!=null&&body.transform.InverseTransformPoint(p.transform.position).y>0f==front)return s.EditorCornerLoad();}
        return 2.5f;
    }

    /// <summary>
    /// Returns false when the garage is closed or loading, has no body, gets a mode outside 0..2,
    /// or finds no suspensionKit setting. Mode 0 restores the chassis preset, using chassis mode 1
    /// when there is no controller. Modes 1 and 2 write rally or desert defaults.
    /// </summary>
    public bool PreviewHardware(bool front, int mode) {
        if (!open || loadingCar || body == null || mode < 0 || mode > 2) return false;
        var hardware = Find(front, "suspensionKit"); if (hardware == null) return false;
        // Ranges are adjusted before the drafts are written, because DraftSet clamps. Otherwise a
        // desert ride height of 180 mm would be clamped to the standard 30 mm maximum.
        Set(hardware, mode, true); AdjustTravelDraftRanges();
        if (mode == 0) {
            var c = body.FindModuleImplementing<KDAController>();
            var preset = KDACore.Preset(c == null ? 1 : c.chassisMode);
            DraftSet(front, "springRateNmm", (float)(front ? preset.FrontSpring : preset.RearSpring));
            DraftSet(front, "rideHeightMm", (float)preset.Height);
            DraftSet(front, "antiRollRate", (float)(front ? preset.FrontBar : preset.RearBar));
            DraftSet(front, "bumpDamping", (float)preset.Bump);
            DraftSet(front, "reboundDamping", (float)preset.Rebound);
            DraftSet(front, "fastBumpDamping", (float)preset.FastBump);
            DraftSet(front, "fastReboundDamping", (float)preset.FastRebound);
        } else {
            bool desert = mode == 2;
            DraftSet(front, "travelMm", desert ? 550f : 300f);
            DraftSet(front, "rideHeightMm", desert ? 180f : 80f); DraftSet(front, "targetSagPercent", desert ? 40f : 35f);
            DraftSet(front, "trackExtensionMm", desert ? 150f : 0f);
            DraftSet(front, "bumpStopStart", desert ? 75f : 80f); DraftSet(front, "bumpStopStrength", desert ? 3.5f : 3f);
            DraftSet(front, "bypassDamping", desert ? 1.7f : 1.0f); DraftSet(front, "droopDamping", 1.0f);
            DraftSet(front, "antiRollRate", front ? (desert ? 3 : 5) : (desert ? 2 : 3));
            DraftSet(front, "bumpDamping", .65f); DraftSet(front, "reboundDamping", .9f);
            DraftSet(front, "fastBumpDamping", .70f); DraftSet(front, "fastReboundDamping", .80f);
            // This runs last because the suggestion reads the travel and sag target just written.
            SuggestDraftSpring(front);
        }
        travelPose = 0; UpdatePreview(); return true;
    }
    /// <summary>
    /// Writes without snapping, and does nothing when the setting does not exist.
    /// </summary>
    private void DraftSet(bool front, string name, float value) { var s=Find(front,name); if(s!=null) Set(s,value,false); }
    /// <summary>
    /// Refuses on standard hardware (kit 0). It otherwise replaces the spring draft using load,
    /// travel and the sag ceiling.
    /// </summary>
    public bool SuggestDraftSpring(bool front) {
        if (!open || loadingCar || DraftValue(front, "suspensionKit") == 0f) return false;
        DraftSet(front, "springRateNmm", (float)LongTravelCore.SuggestedSpring(DraftLoad(front), DraftTravel(front), DraftValue(front, "targetSagPercent")));
        UpdatePreview(); return true;
    }
    public void SetTravelPreview(int pose) { travelPose = Mathf.Clamp(pose, 0, 3); UpdatePreview(); }
    /// <summary>
    /// Pivots whose transforms have been destroyed are skipped. Clearing the map makes the next
    /// bind record fresh rest positions.
    /// </summary>
    private void RestoreTravelPreview() {
        foreach (var p in wheelPreviewPositions) if (p.Key != null) p.Key.localPosition = p.Value;
        wheelPreviewPositions.Clear();
        if (body!=null) foreach (var v in body.FindModulesImplementing<KDASuspensionVisual>()) v.StopGarageRig();
        travelPose = 0;
    }
    /// <summary>
    /// Shows draft values in garage views other than Build, and the applied Original values in
    /// Build or the closed-garage presentation. Returns 0 when the setting is missing.
    /// </summary>
    private float DisplayedSuspensionValue(bool front,string name){var s=Find(front,name);return s==null?0f:(!stockPresentation && view!=GarageView.Build ? s.Value : s.Original);}
    /// <summary>
    /// Runs from Update while the garage is closed. Outside the editor, or with no ship, it undoes
    /// the pivot and model preview once. Otherwise it rebinds when the ship, its part count or its
    /// body changes. Each frame it then reloads every setting from the live module fields, so the
    /// preview follows edits made outside the garage.
    /// </summary>
    private void UpdateStockPresentation(){
        if(destroying) return;
        if(!HighLogic.LoadedSceneIsEditor||EditorLogic.fetch==null||EditorLogic.fetch.ship==null){
            if(stockPresentation){
                RestoreTravelPreview();
                if(model!=null){model.localPosition=modelPosition;model.localRotation=modelRotation;}
                model=null;
                stockPresentation=false;
            }
            return;
        }
        if(!stockPresentation||EditorLogic.fetch.ship!=ship||ship.parts.Count!=partCount||FindBody()!=body){stockPresentation=true;BindCraft();}
        if(body==null)return;
        foreach(var s in settings){bool first=true;
            foreach(var t in s.Targets){if(t.Module==null)continue;
                float v=Convert.ToSingle(t.Field.GetValue(t.Module));
                // The first live target sets both Value and Original and clears the edit flags;
                // any other target that disagrees marks the setting Mixed.
                if(first){s.Value=s.Original=v;s.Text=Number(v);s.Mixed=s.Edited=false;first=false;}
                else if(Mathf.Abs(v-s.Original)>.0001f)s.Mixed=true;
            }
        }
        travelPose=0;UpdatePreview();
    }
    /// <summary>
    /// Moves each recorded wheel pivot for the chosen pose. Full bump uses extension sag − travel
    /// and full droop uses sag. Articulate puts negative-x wheels at bump and the others at droop.
    /// For example, travel 0.3 m with sag 0.1 m gives −0.2 at bump and 0.1 at droop.
    /// </summary>
    private void UpdateTravelPreview() {
        if (body == null) return;
        foreach (var p in body.children) {
            var s = p.FindModuleImplementing<KDASuspension>(); if(s==null)continue;
            var pivot=p.FindModelTransform("suspensionPivot"); if(pivot==null)continue;
            Vector3 zero; if(!wheelPreviewPositions.TryGetValue(pivot,out zero))continue;
            bool front=body.transform.InverseTransformPoint(p.transform.position).y>0f;
            int mode=(int)DisplayedSuspensionValue(front,"suspensionKit");
            float track=DisplayedSuspensionValue(front,"trackExtensionMm");
            float height=DisplayedSuspensionValue(front,"rideHeightMm");
            float travel=(float)LongTravelCore.Travel(mode,DisplayedSuspensionValue(front,"travelMm"));
            float spring=DisplayedSuspensionValue(front,"springRateNmm");
            float sag=(float)LongTravelCore.StaticDepth(DraftLoad(front),spring,travel);
            float side=Mathf.Sign(body.transform.InverseTransformPoint(p.transform.position).x);
            int pose=!stockPresentation&&view==GarageView.Tune?travelPose:0;
            float extension;
            switch(pose){case 1:extension=sag-travel;break;case 2:extension=sag;break;
                case 3:extension=side<0f?sag-travel:sag;break;default:extension=0f;break;}
            // In the garage Build view the pivots stay at rest; only stock presentation and the
            // other garage views apply the pose.
            bool noPhysicsPose = stockPresentation || view != GarageView.Build;
            // Lateral arm swing applies only with a kit fitted, and its sign follows the wheel's
            // side.
            float lateral=noPhysicsPose&&mode>0?(float)LongTravelCore.Lateral(travel,height,sag,sag-extension,track)*side:0f;
            pivot.localPosition=zero+pivot.parent.InverseTransformVector(body.transform.forward*(noPhysicsPose?extension:0f)+body.transform.right*lateral);
            foreach(var v in body.FindModulesImplementing<KDASuspensionVisual>())
                v.UpdateGarageRig(p,pivot,noPhysicsPose&&mode>0,travel,mode,track);
        }
        CheckTravelClearance();
    }
    /// <summary>
    /// nextClearance limits checks to one every 0.5 s of real time, and clearanceKey skips the
    /// check while the settings hash is unchanged.
    /// </summary>
    private float nextClearance=0f;private int clearanceKey;
    public string ClearanceStatus{get{return clearance;}}
    /// <summary>
    /// Checks each axle that has a kit and returns the first problem, or empty. Sag at or above 80%
    /// of travel fails; for example, travel 0.3 m with sag 0.25 m exceeds 0.24. Ride height plus
    /// sag above 96% of the arm reach (arm length plus track extension in metres) also fails.
    /// ValidInputs requires this to be empty.
    /// </summary>
    public string TravelSetupIssue {
        get {
            for(int axle=0;axle<2;axle++){bool front=axle==0;
                if(DraftValue(front,"suspensionKit")==0f)continue;
                float tr=DraftTravel(front);float sag=(float)LongTravelCore.StaticDepth(DraftLoad(front),DraftValue(front,"springRateNmm"),tr);
                if(sag>=tr*.8f)return (front?"Front":"Rear")+": too little bump travel; use a stronger spring.";
                float reach=(float)LongTravelCore.ArmLength(tr)+DraftValue(front,"trackExtensionMm")*.001f;
                float rest=DraftValue(front,"rideHeightMm")*.001f;
                if(rest+sag>reach*.96f)return (front?"Front":"Rear")+": full droop exceeds arm reach; reduce height or add track width.";
            }
            return "";
        }
    }
    /// <summary>
    /// Runs only while open in the Tune view. The hash mixes the body id with every setting Value,
    /// so any edit triggers a new sweep at the next slot.
    /// </summary>
    private void CheckTravelClearance(){
        if(!open||Time.realtimeSinceStartup<nextClearance||view!=GarageView.Tune)return;nextClearance=Time.realtimeSinceStartup+.5f;
        int key=body.GetInstanceID();foreach(var s in settings)key=key*31+s.Value.GetHashCode();if(key==clearanceKey)return;clearanceKey=key;
        int hits=0;
        foreach(var p in body.children){var s=p.FindModuleImplementing<KDASuspension>();if(s==null)continue;
            bool front=body.transform.InverseTransformPoint(p.transform.position).y>0f;
            if(DraftValue(front,"suspensionKit")==0f)continue;
            // A wheel without ModuleWheelBase is treated as having a 0.3 radius.
            var w=p.FindModuleImplementing<ModuleWheelBase>();float r=w==null?.3f:w.radius;
            float tr=DraftTravel(front),sag=(float)LongTravelCore.StaticDepth(DraftLoad(front),DraftValue(front,"springRateNmm"),tr);
            float side=Mathf.Sign(body.transform.InverseTransformPoint(p.transform.position).x);
            var pivot=p.FindModelTransform("suspensionPivot");if(pivot==null){continue;}Vector3 zero;if(!wheelPreviewPositions.TryGetValue(pivot,out zero))continue;Vector3 home=pivot.parent.TransformPoint(zero);
            var steer=p.FindModuleImplementing<ModuleWheelSteering>();var c=body.FindModuleImplementing<KDAController>();
            // The steering sweep uses the wheel's steer angle, or the drift lock + 15 when the
            // controller's drive mode is 3, capped at 85. Unsteered wheels get 0.
            float angle=steer!=null&&steer.steeringEnabled?Mathf.Min(85f,Mathf.Max(steer.steerAngle,c!=null&&c.driveMode==3?c.driftSteeringLock+15f:0f)):0f;
            // Nine samples run from 0 to the full travel. With steering, each sample is boxed at
            // −angle, 0 and +angle; without it, only at 0. One hit per orientation is counted.
            for(int st=0;st<=8;st++){float ext=tr*st/8f,lat=side*(float)LongTravelCore.Lateral(tr,DraftValue(front,"rideHeightMm"),sag,ext,DraftValue(front,"trackExtensionMm"));Vector3 center=home+body.transform.forward*(sag-ext)+body.transform.right*lat;
                for(int yaw=angle>0?-1:0;yaw<=1;yaw++){foreach(var col in Physics.OverlapBox(center,new Vector3(r*.38f,r*.92f,r*.92f),body.transform.rotation*Quaternion.AngleAxis(yaw*angle,Vector3.back),~0,QueryTriggerInteraction.Ignore))if(col!=null&&col.GetComponentInParent<Part>()==body){hits++;break;} if(angle==0f)break;}}}
        clearance=hits>0?"Body overlap in travel / steering sweep. Adjust height, travel or track; inspect full bump.":"No body overlap in sampled travel / steering sweep. Approximate tire boxes; inspect visually.";
    }
    /// <summary>
    /// The scroll area is 1160 units tall to fit the nine travel rows at 92-unit spacing plus the
    /// notes.
    /// </summary>
    private void DrawTravelTuning() {
        if(Button(new Rect(29f,310f,181f,32f),"FRONT AXLE",travelAxle==0))travelAxle=0;
        if(Button(new Rect(222f,310f,181f,32f),"REAR AXLE",travelAxle==1))travelAxle=1;
        bool front=travelAxle==0;int mode=(int)DraftValue(front,"suspensionKit");
        scroll=GUI.BeginScrollView(new Rect(24f,352f,406f,432f),scroll,new Rect(0f,0f,380f,1160f));
        string[] kits={"STANDARD","RALLY 300","DESERT 550"};for(int i=0;i<3;i++)if(Button(new Rect(4f+i*126f,0f,118f,35f),kits[i],mode==i))PreviewHardware(front,i);
        float tr=DraftTravel(front),load=DraftLoad(front),sp=DraftValue(front,"springRateNmm"),sag=(float)LongTravelCore.StaticDepth(load,sp,tr);
        // For example, travel 0.3 m with sag 0.09 m reads "Travel 300 mm · estimated sag 30%" and
        // "Droop 90 / bump 210 mm".
        GUI.Label(new Rect(4f,44f,370f,56f),"Travel "+(tr*1000).ToString("0")+" mm · estimated sag "+(sag/tr*100).ToString("0")+"%\nDroop "+(sag*1000).ToString("0")+" / bump "+((Mathf.Max(tr-sag,0f)*1000).ToString("0"))+" mm",small);
        // GUI.enabled stays off through the rows below until it is restored, so every travel row
        // is read-only on standard hardware.
        bool was=GUI.enabled;GUI.enabled=was&&mode!=0;if(Button(new Rect(4f,109f,370f,34f),"SUGGEST STIFFER OFF-ROAD SPRING",false))SuggestDraftSpring(front);
        string[] names={"travelMm","rideHeightMm","targetSagPercent","springRateNmm","trackExtensionMm","bumpStopStart","bumpStopStrength","bypassDamping","droopDamping"};
        for(int i=0;i<names.Length;i++){var s=Find(front,names[i]);if(s!=null)Row(s,160+i*92);}
        GUI.enabled=was;
        GUI.Label(new Rect(4f,1002f,370f,135f),"Suggest uses weight + 75% load reserve. Sag ceiling is a calculator input; actual estimated sag is shown above. Changing the input alone does not change the spring. Rate limit: 280 N/mm. Apply then Save. Desert hardware still needs body clearance.",small);
        GUI.EndScrollView();
        var rect=CarRect;
        string[] poses={"RIDE","FULL BUMP","FULL DROOP","ARTICULATE"};
        for(int i=0;i<4;i++)if(Button(new Rect(rect.x+20f+i*120f,rect.yMax-126f,112f,31f),poses[i],travelPose==i))SetTravelPreview(i);
        GUI.Label(new Rect(rect.x+20f,rect.yMax-91f,rect.width-40f,38f),clearance,small);
    }
    /// <summary>
    /// Returns true to block editor pointer input whenever the garage is open, except in plain
    /// Build view. There only the car rect, minus 108 at the top and 62 at the bottom (hence height
    /// − 170), passes through.
    /// </summary>
    public bool StockPointerBlocked(Vector2 mouse) {
        if (!open) return false;
        if (!loadingCar && !ModalOpen && !editingText && view == GarageView.Build) {
            var rect = CarRect;
            return !new Rect(rect.x, rect.y + 108f, rect.width, rect.height - 170f).Contains(mouse);
        }
        return true;
    }
}
