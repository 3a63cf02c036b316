/*
 * Records per-physics-step driving telemetry for the vessel that owns Body into a new timestamped
 * folder. Begin checks the car and resolves its control modules. It then snapshots every part,
 * module field, mass reading and wheel into setup.cfg, pairs wheels for anti-roll observation,
 * writes a README and opens a TelemetryDisk with one header per CSV file. Only after all of that
 * succeeds is Recording set. FixedUpdate then guards against writer errors and vessel or scene
 * changes and calls Sample, which writes vehicle, wheel and suspension rows each step and part
 * masses plus changed settings about once per game second. Shared previous-step fields feed the
 * finite differences. The Samples counter is the key that joins the files, and Stop ends the log
 * through the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using ModuleWheels;
using VehiclePhysics;
/// <summary>
/// Unity runs FixedUpdate of components with a higher execution order later in each step, so 1200
/// places this sampler after scripts left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(1200)]
public sealed class KDATelemetry:MonoBehaviour{
/// <summary>
/// Body is the part whose transform supplies the local axes for every body-local value. The four
/// modules are looked up on Body alone in Begin. Any of them may be null, and Sample then writes
/// fixed fallback values for their columns.
/// </summary>
public Part Body;TelemetryDisk disk;Vessel car;KDAEngine engine;KDAController sc;KDACarControls controls;KDAAero aero;
/// <summary>
/// startUt is the zero point for time_s, and previousUt gives dt_ut. nextSettings schedules the 1
/// Hz parts and settings pass. The previous* values feed the rate and acceleration columns, and
/// first blanks those derivatives on the first sample. partCount is the part count at start, and
/// any change to it stops recording.
/// </summary>
double startUt,previousUt,nextSettings;Vector3 previousVelocity;float previousYaw,previousSlip;bool first;int partCount;
/// <summary>
/// tires and fields are rebuilt by each Begin. Samples counts the rows already written; it is read
/// as the row key before being incremented at the end of Sample, so the first sample is 0.
/// </summary>
readonly List<Tire> tires=new List<Tire>();readonly List<Field> fields=new List<Field>();public bool Recording{get;private set;}public string Status{get;private set;}public string Folder{get;private set;}public long Samples{get;private set;}
/// <summary>
/// Reflection lookups of Part fields, cached by name. A name that does not exist is cached as null
/// too, so each name is searched for only once per process.
/// </summary>
static readonly Dictionary<string,System.Reflection.FieldInfo> nativeMassFields=new Dictionary<string,System.Reflection.FieldInfo>();
/// <summary>
/// Per-wheel module bundle resolved once at Begin. BarOwner is the suspension of the left-side
/// wheel on the same axle that publishes the anti-roll observation. BarSign is +1 for left wheels
/// and -1 for right wheels, so right rows mirror the owner's force.
/// </summary>
sealed class Tire{public Part Part;public ModuleWheelBase Base;public ModuleWheels.ModuleWheelSteering Steer;public KDAWheelMotor Motor;public KDAWheelBrakes Brake;public KDASuspension Suspension,BarOwner;public KDAGrip Grip;public float BarSign=1f;}
/// <summary>
/// One entry per BaseField of every module on every part. Index is the module's position in its
/// part's module list. Last is the text most recently written to settings.csv, which the 1 Hz pass
/// compares against.
/// </summary>
sealed class Field{public Part Part;public PartModule Module;public BaseField Value;public int Index;public string Last;}
/// <summary>
/// Begin does nothing while already recording, and refuses while the previous disk is not yet
/// Completed. Any exception thrown inside the try reaches the catch below, which stops a disk that
/// was already created and reports the message in Status.
/// </summary>
public void Begin(){if(Recording)return;if(disk!=null&&!disk.Completed){Status="Finishing previous log";return;}try{
// Only the active, unpacked vessel can be recorded; FixedUpdate stops on these same conditions
// later.
car=Body==null?null:Body.vessel;if(car==null||car.packed||car!=FlightGlobals.ActiveVessel){Status="Car unavailable";return;}
engine=Body.FindModuleImplementing<KDAEngine>();sc=Body.FindModuleImplementing<KDAController>();controls=Body.FindModuleImplementing<KDACarControls>();aero=Body.FindModuleImplementing<KDAAero>();
// previousUt equals startUt, so the first sample sees dt 0. nextSettings equals startUt, so the
// first Sample also runs the parts.csv and settings pass.
startUt=previousUt=Planetarium.GetUniversalTime();nextSettings=startUt;first=true;Samples=0;partCount=car.parts.Count;tires.Clear();fields.Clear();
// Every character that is invalid in file names becomes '_', for example "Rally/One" becomes
// "Rally_One". The result is then cut to 60 characters.
string name=car.vesselName;foreach(char c in Path.GetInvalidFileNameChars())name=name.Replace(c,'_');if(name.Length>60)name=name.Substring(0,60);
string root=KSPUtil.ApplicationRootPath;
// The folder name is local time, then the cleaned vessel name, then six hex characters of a new
// GUID. Two starts within the same second therefore still get different folders.
Folder=Path.Combine(root,"KDATelemetry",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+name+"-"+Guid.NewGuid().ToString("N").Substring(0,6));Directory.CreateDirectory(Folder);
var setup=new ConfigNode("KDA_TELEMETRY");
setup.AddValue("schema",10);setup.AddValue("vessel",car.vesselName);setup.AddValue("vessel_id",car.id);setup.AddValue("body",car.mainBody.bodyName);setup.AddValue("mass_tonnes",TelemetryCsv.Value(car.totalMass));setup.AddValue("start_ut",TelemetryCsv.Value(startUt));setup.AddValue("fixed_step_seconds",TelemetryCsv.Value(Time.fixedDeltaTime));
// Hashes the assembly file that contains KDAEngine with SHA-256 and stores it as uppercase hex
// without dashes. If the file cannot be read, the exception aborts Begin.
string runtime=typeof(KDAEngine).Assembly.Location;using(var sha=SHA256.Create())using(var stream=File.OpenRead(runtime))setup.AddValue("runtime_sha256",BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""));
foreach(Part p in car.parts){
// The root part has no parent and gets parent_id 0. InverseTransformPoint expresses the part
// position in Body's local space, including its scale.
var pn=setup.AddNode("PART");pn.AddValue("id",p.flightID);pn.AddValue("name",p.partInfo==null?p.name:p.partInfo.name);pn.AddValue("title",p.partInfo==null?p.name:p.partInfo.title);pn.AddValue("parent_id",p.parent==null?0:p.parent.flightID);pn.AddValue("local_position",VectorText(Body.transform.InverseTransformPoint(p.transform.position)));MassSetup(pn,p);
if(p.partInfo!=null&&p.partInfo.partConfig!=null)pn.AddNode(p.partInfo.partConfig.CreateCopy());
// im counts modules in list order. It becomes Field.Index, which settings.csv rows use to tell
// apart repeated module types on one part.
int im=0;foreach(PartModule m in p.Modules){var mn=pn.AddNode("CURRENT_MODULE");mn.AddValue("index",im);mn.AddValue("type",m.GetType().Name);
// Each field is read once here. The same text goes both into setup.cfg and into Field.Last as the
// baseline for later change detection.
foreach(BaseField f in m.Fields){string v=ReadField(f,m);mn.AddValue(f.name,v);fields.Add(new Field{Part=p,Module=m,Value=f,Index=im,Last=v});}im++;}
// Wheel labels come from the body-local position signs: y>0 is front, x<0 is left. For example
// (-0.8, 1.3, 0.2) gives front_left. A position exactly on x=0 counts as right, and on y=0 as
// rear. Radius and friction are recorded only when the native wheel controller exists.
var wb=p.FindModuleImplementing<ModuleWheelBase>();if(wb!=null){tires.Add(new Tire{Part=p,Base=wb,Steer=p.FindModuleImplementing<ModuleWheelSteering>(),Motor=p.FindModuleImplementing<KDAWheelMotor>(),Brake=p.FindModuleImplementing<KDAWheelBrakes>(),Suspension=p.FindModuleImplementing<KDASuspension>(),Grip=p.FindModuleImplementing<KDAGrip>()});Vector3 ll=Body.transform.InverseTransformPoint(p.transform.position);pn.AddValue("wheel_label",(ll.y>0f?"front":"rear")+"_"+(ll.x<0f?"left":"right"));if(wb.Wheel!=null){pn.AddValue("wheel_radius_m",TelemetryCsv.Value(wb.Wheel.WheelRadius));var fr=pn.AddNode("RUNTIME_FRICTION");ScalarFields(fr,wb.Wheel.tireFriction);}}
}
// For each tire, the first tire in list order that shares its parent part, lies at x<0, is on the
// same front/rear half and has a suspension becomes its BarOwner; a left wheel can pick itself.
// When no tire qualifies, BarOwner stays null and wheels.csv reports no_owner.
foreach(Tire a in tires){Vector3 al=Body.transform.InverseTransformPoint(a.Part.transform.position);a.BarSign=al.x<0f?1f:-1f;foreach(Tire b in tires){Vector3 bl=Body.transform.InverseTransformPoint(b.Part.transform.position);if(b.Part.parent==a.Part.parent&&bl.x<0f&&(bl.y>0f)==(al.y>0f)&&b.Suspension!=null){a.BarOwner=b.Suspension;break;}}}
// The vessel centre of mass is converted with Relative, so it is expressed in body axes rather
// than world space.
setup.AddValue("vessel_com_body_local_m",VectorText(Relative(car.CoM)));
// setup.cfg and README.txt are written synchronously before the background writer exists. A
// failure in either aborts Begin with no CSV files open.
setup.Save(Path.Combine(Folder,"setup.cfg"));File.WriteAllText(Path.Combine(Folder,"README.txt"),"KDA driving telemetry schema 10\nvehicle.csv and wheels.csv share sample/time keys. One sample per physics FixedUpdate after SC and recovery actuation; wheel contact/force data is the latest available native state and can lag the issued command by a step. dt_ut reports actual elapsed game time. World coordinates are KSP world axes; local x=right, y=forward, z=down. Yaw is rad/s about vehicle up; slip is atan2(lateral,forward) in degrees. Native wheel forces/torques are recorded verbatim; body mass is tonnes, aero force is N. Do not assume native wheel force units without checking its API.\nsetup.cfg includes part configs (imported torque/boost/ratios/aero and tire definitions) and all current KSP module fields. settings.csv records initial fields then changes at 1 Hz; SC flight settings also appear every vehicle sample. events.csv contains markers and stop reasons. Active driveline columns describe available imported hardware and pre-TCS torque allocation, not extra power. Reverse/airborne recovery disable vector yaw requests. Imported AWD Drift can request bounded yaw from the progressive less-countersteer input; neutral keys do not ask the axle to straighten the drift. Its active center uses a rear torque floor bounded by exported bias limits. Center/traction bias remain hardware-gated. Schema 8 adds AWD-only powered cornering trim for Race and derived Sport/Road profiles. The yaw target remains the original mode budget: trim responds to its shortfall without accumulating an integrator. It is disabled during lift, brakes, handbrake, wheel loss and slide recovery. Existing Road/Sport throttle and TCS profiles remain in force. awd_cornering_steer is normalized additional steering; yaw_deficit is rad/s; support is 0..1; rear_assist is an additional rear torque-share request only used by an imported active center. powered_rear_minimum is requested before source bias clamping. Missing wheel readings are omitted for that sample, not replaced with zero. summary.txt reports writer errors and dropped packets.\nSchemas 6, 7 and 8 append diagnostics without moving existing columns. com_local_* is actual vessel.CoM in body axes, metres. Contact points/normals are native observations, not new raycasts. ground_reference_valid and grounded_wheels identify the mean currently grounded contact plane; no road height or road-relative angles are reported while fully airborne. One/two-wheel reference planes are approximate. Ground height is perpendicular to the mean contact normal; height_gravity uses radial up. Body-local COM calculations subtract world positions before rotating to reduce float precision loss. signed_roll_* is positive right-side-down, signed_pitch_* positive nose-up; roll/pitch rates are actual angular velocity projections in deg/s, not derivatives of a changing contact plane. Legacy roll_ground_deg remains unsigned total tilt. Static geometry/CG alone does not predict a dynamic rollover.\nparts.csv samples native part mass components, crew count, resource amounts and rigidbody properties at recording start then 1 Hz. Native part.mass already includes KSP mass adjustments; prefab/crew/module/inventory components are diagnostic and must not all be added again. Optional native crew/module/inventory components are read without modifying KSP fields and left blank if unavailable. Rigidbody IDs identify shared bodies; do not sum repeated rigidbody masses. Inertia is each rigidbody principal tensor in native tonnes m2 with its principal-axis rotation, not an assembled vehicle inertia tensor. setup.cfg includes the same initial mass observations and crew names.\nSchema 9 replaces the old body-force bar with bounded native spring preload coupling. antiroll_request/cap/capped/applied_observed are requested elastic spring preload in native kN, not measured tire force. Read actual tire load from load; one-contact/bump-stop conditions can differ from requested preload. bar_preload_m is imposed spring reference displacement, physical_compression_m removes the previous bar displacement to prevent feedback; supported_mass_t updates from current vessel mass and CG. Both airborne resets the bar. The force cap is 25% travel times the softer spring rate. Seats and seated crew have zero vehicle mass through scoped Harmony patches; EVA Kerbals retain stock mass. CG calibration status/reference is in KDAImportedMass setup fields. antiroll_request/cap/capped/applied_observed are native kN; owner ID identifies the one left-wheel actuator for an axle. Right rows mirror the owner observation with opposite signed force. bar_sample_age_s must be zero (within float tolerance) for a current-step observation. A blank request/cap means the actuator never reached force calculation due to a gate; the applied observed force is zero when blocked, not a fabricated uncapped request. The original antiroll_force column is retained for compatibility but can be cleared by per-wheel update order; use antiroll_applied_observed instead. Forces can refer to contact state from the previous native step.\nSchema 7 adds rear_driveline_coupling (0 = open rear path, 1 = coupled), awd_rotation_intent, awd_added_steering, active_yaw_target_rad_s and drift_rear_minimum. Imported AWD handbrake opens the rear drive path: rear drive and engine drag are removed, engine-coupling RPM/load follow the front wheels, and the path reconnects progressively after release. Front drive remains available; this is a KDA virtual rear-coupling feature, not a claim that the source export supplies this clutch. RWD/FWD retain their existing behavior.\nCSV writes are queued on a background thread; no new forces, raycasts or controller tuning are introduced. Schema 10 adds suspension.csv: true stroke corrected for the moved collider reference, travel fraction, remaining bump/droop, target and estimated static sag, base/effective spring rate, bump-stop model force (kN), damping (kN s/m), contact speed, airtime, landing speed and bottoming episode counters, wheel arc offset and approximate proper body acceleration in g. Raw wheels.csv contactDepth/suspensionCompression are native VP diagnostics and omit the adjustable collider-center reference; use suspension.csv for kit stroke.\nRecording stops on vessel change, packing, part-count change, scene exit or shutdown.\n");
// Each file name maps to its header line. Every TelemetryCsv.Row later added to a file must list
// its values in exactly this column order, and new columns are appended at the end.
disk=new TelemetryDisk(Folder,new Dictionary<string,string>{
{"vehicle.csv","sample,time_s,ut,dt_ut,fixed_dt,speed_kmh,forward_mps,lateral_mps,vertical_mps,slip_deg,slip_rate_deg_s,yaw_rad_s,yaw_accel_rad_s2,roll_ground_deg,ax_right_mps2,ax_forward_mps2,ax_up_mps2,velocity_x,velocity_y,velocity_z,position_x,position_y,position_z,mass_t,grounded_wheels,key_a,key_d,key_w,key_s,raw_steer,raw_steer_trim,raw_throttle,raw_throttle_trim,brakes,sas,sc_mode,sc_enabled,sc_active,sc_assistance,allowed_oversteer,cornering_percent,cornering_budget_g,turn_limit,recovery_limit,driver_steer,sc_correction,output_steer,desired_yaw,filtered_slip,filtered_yaw,sc_throttle_scale,sc_yaw_brake,drift_bias,drift_lock,tcs_enabled,tcs_active,abs_enabled,rpm,gear,selector,requested_throttle,engine_throttle,torque_nm,boost_bar,turbo_rotor,engine_load,shifting,limiter,burnout,burnout_launch,aero_downforce_n,dropped_packets,status,filtered_slip_rate_deg_s,race_recovery_bias,race_turn_in_scale,race_settling_weight,handbrake_active,filtered_yaw_rate_rad_s2,active_center,front_vectoring,rear_vectoring,rear_drive_fraction,front_left_drive_fraction,rear_left_drive_fraction,vector_yaw_error_rad_s,com_local_x_m,com_local_y_m,com_local_z_m,ground_reference_valid,ground_reference_wheels,ground_reference_local_x_m,ground_reference_local_y_m,ground_reference_local_z_m,ground_normal_local_x,ground_normal_local_y,ground_normal_local_z,com_height_ground_m,com_height_gravity_m,signed_roll_ground_deg,signed_pitch_ground_deg,signed_roll_gravity_deg,signed_pitch_gravity_deg,roll_rate_deg_s,pitch_rate_deg_s,gravity_mps2,rear_driveline_coupling,awd_rotation_intent,awd_added_steering,active_yaw_target_rad_s,drift_rear_minimum,awd_cornering_steer,awd_cornering_yaw_deficit_rad_s,awd_cornering_support,awd_cornering_rear_assist,powered_rear_minimum,nitrous_installed,nitrous_active,nitrous_charge,nitrous_shot_hp,nitrous_bottle,nitrous_drift_recharge\n"},
{"wheels.csv","sample,time_s,part_id,grounded,actual_steer_deg,max_steer_deg,command_steer,servo_steer,stock_steer_deg,stock_steer_input,auto_steering,response,radius_m,omega_rad_s,local_side_mps,local_forward_mps,slip_x,slip_y,combined_slip,hit_forward_slip,hit_sideways_slip,load,normalized_load,contact_depth,suspension_compression,contact_speed,damper_force,spring_rate,damper_rate,tire_force_x,tire_force_y,surface_force_x,surface_force_y,reaction_torque,drive_torque,brake_torque,max_drive_torque,max_brake_torque,drive_input,brake_input,tcs_torque_scale,longitudinal_slip,aid_brake_pressure,abs_scale,engine_drag,antiroll_force,applied_damper,grip_slider,burnout_grip_scale,friction_multiplier,friction_adherent,friction_peak,friction_sliding,allocated_drive_fraction,hub_local_x_m,hub_local_y_m,hub_local_z_m,contact_local_x_m,contact_local_y_m,contact_local_z_m,contact_normal_local_x,contact_normal_local_y,contact_normal_local_z,suspension_travel_m,antiroll_owner_id,antiroll_partner_id,antiroll_request,antiroll_cap,antiroll_capped,antiroll_applied_observed,antiroll_cap_active,antiroll_gate,bar_sample_age_s,bar_preload_m,physical_compression_m,supported_mass_t\n"},
{"parts.csv","sample,time_s,part_id,prefab_mass_t,runtime_part_mass_t,resource_mass_t,part_plus_resources_t,kerbal_mass_t,kerbal_inventory_mass_t,kerbal_resource_mass_t,inventory_mass_t,module_mass_t,physics_mass_t,crew_count,local_x_m,local_y_m,local_z_m,com_offset_x_m,com_offset_y_m,com_offset_z_m,rigidbody_id,rigidbody_mass_t,rigidbody_com_local_x_m,rigidbody_com_local_y_m,rigidbody_com_local_z_m,inertia_principal_x_t_m2,inertia_principal_y_t_m2,inertia_principal_z_t_m2,inertia_rotation_x,inertia_rotation_y,inertia_rotation_z,inertia_rotation_w,liquidfuel_units,electriccharge_units\n"},
{"suspension.csv","sample,time_s,part_id,kit,travel_m,compression_m,travel_fraction,droop_remaining_m,bump_remaining_m,static_sag_fraction,target_sag_percent,base_rate_n_mm,effective_rate_n_mm,bump_stop_force_kn,damper_kn_s_m,contact_speed_m_s,grounded,airtime_s,last_airtime_s,landings,landing_speed_m_s,bottoming_events,lateral_offset_m,proper_accel_g\n"},
{"settings.csv","time_s,part_id,module_index,module_type,field,value\n"},
{"events.csv","time_s,event,detail\n"}});
// Seeds settings.csv at time 0 with every baseline field value, so later rows only record changes.
foreach(Field f in fields)disk.Add("settings.csv",TelemetryCsv.Row(0,f.Part.flightID,f.Index,f.Module.GetType().Name,f.Value.name,f.Last));
// Recording turns true only after setup completed, so FixedUpdate never samples a partly built
// tire or field list.
Recording=true;Status="Recording";disk.Add("events.csv",TelemetryCsv.Row(0,"START",car.vesselName));Debug.Log("[KDA Telemetry] Recording "+Folder);
}catch(Exception ex){Recording=false;if(disk!=null)disk.Stop("Start failed");Status="Log error: "+ex.Message;Debug.LogError("[KDA Telemetry] "+ex);}}
/// <summary>
/// Subtracts Body's position from the world point in double precision before casting to float, then
/// rotates the offset into body axes. InverseTransformDirection ignores scale, so the result is in
/// metres along Body's axes.
/// </summary>
Vector3 Relative(Vector3d world){return Body.transform.InverseTransformDirection((Vector3)(world-(Vector3d)Body.transform.position));}
/// <summary>
/// Returns the value boxed, or null when it is invalid. Callers use null for a reading that is
/// missing in that sample, instead of a zero.
/// </summary>
static object Available(bool valid,double value){return valid?(object)value:null;}
/// <summary>
/// Writes the same mass quantities as a parts.csv row, plus crew names, as a start-time snapshot.
/// Rigidbody values are added only when the part currently has a rigidbody.
/// </summary>
void MassSetup(ConfigNode node,Part p){ConfigNode mass=node.AddNode("RUNTIME_MASS");mass.AddValue("prefab_mass_t",TelemetryCsv.Value(p.prefabMass));mass.AddValue("runtime_part_mass_t",TelemetryCsv.Value(p.mass));mass.AddValue("resource_mass_t",TelemetryCsv.Value(p.GetResourceMass()));mass.AddValue("kerbal_mass_t",TelemetryCsv.Value(NativeMass(p,"kerbalMass")));mass.AddValue("kerbal_inventory_mass_t",TelemetryCsv.Value(NativeMass(p,"kerbalInventoryMass")));mass.AddValue("kerbal_resource_mass_t",TelemetryCsv.Value(NativeMass(p,"kerbalResourceMass")));mass.AddValue("inventory_mass_t",TelemetryCsv.Value(NativeMass(p,"inventoryMass")));mass.AddValue("module_mass_t",TelemetryCsv.Value(NativeMass(p,"moduleMass")));mass.AddValue("physics_mass_t",TelemetryCsv.Value(p.physicsMass));mass.AddValue("crew_count",p.protoModuleCrew.Count);mass.AddValue("com_offset_m",VectorText(p.CoMOffset));foreach(ProtoCrewMember kerbal in p.protoModuleCrew)mass.AddValue("crew",kerbal.name);if(p.rb!=null){mass.AddValue("rigidbody_id",p.rb.GetInstanceID());mass.AddValue("rigidbody_mass_t",TelemetryCsv.Value(p.rb.mass));mass.AddValue("rigidbody_com_body_local_m",VectorText(Relative(p.rb.worldCenterOfMass)));mass.AddValue("inertia_principal_t_m2",VectorText(p.rb.inertiaTensor));mass.AddValue("inertia_rotation",p.rb.inertiaTensorRotation.ToString("F6"));}}
/// <summary>
/// Looks up public or non-public instance fields on Part by name and returns the raw boxed value.
/// It returns null when the field does not exist or reading it throws.
/// </summary>
static object NativeMass(Part p,string name){System.Reflection.FieldInfo field;if(!nativeMassFields.TryGetValue(name,out field)){field=typeof(Part).GetField(name,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);nativeMassFields[name]=field;}try{return field==null?null:field.GetValue(p);}catch{return null;}}
/// <summary>
/// Adds up the amounts of every resource on the part with that exact name, and returns 0 when there
/// is none.
/// </summary>
static double ResourceAmount(Part p,string name){double amount=0;foreach(PartResource r in p.Resources)if(r.resourceName==name)amount+=r.amount;return amount;}
/// <summary>
/// Builds all part rows into one string and adds it to parts.csv in a single call. When a part has
/// no rigidbody, every rigidbody column goes through Available as null, so the zero and identity
/// placeholders never reach the file. Samples has not yet been incremented here, so these rows
/// share the vehicle.csv sample key.
/// </summary>
void SampleMass(double time){var sb=new StringBuilder();foreach(Part p in car.parts){Vector3 offset=Relative(p.transform.position),com=p.CoMOffset,rbCom=p.rb==null?Vector3.zero:Relative(p.rb.worldCenterOfMass);Vector3 inertia=p.rb==null?Vector3.zero:p.rb.inertiaTensor;Quaternion rotation=p.rb==null?Quaternion.identity:p.rb.inertiaTensorRotation;bool hasRigidbody=p.rb!=null;double resources=p.GetResourceMass();sb.Append(TelemetryCsv.Row(Samples,time,p.flightID,p.prefabMass,p.mass,resources,p.mass+resources,NativeMass(p,"kerbalMass"),NativeMass(p,"kerbalInventoryMass"),NativeMass(p,"kerbalResourceMass"),NativeMass(p,"inventoryMass"),NativeMass(p,"moduleMass"),p.physicsMass,p.protoModuleCrew.Count,offset.x,offset.y,offset.z,com.x,com.y,com.z,hasRigidbody?(object)p.rb.GetInstanceID():null,Available(hasRigidbody,hasRigidbody?p.rb.mass:0f),Available(hasRigidbody,rbCom.x),Available(hasRigidbody,rbCom.y),Available(hasRigidbody,rbCom.z),Available(hasRigidbody,inertia.x),Available(hasRigidbody,inertia.y),Available(hasRigidbody,inertia.z),Available(hasRigidbody,rotation.x),Available(hasRigidbody,rotation.y),Available(hasRigidbody,rotation.z),Available(hasRigidbody,rotation.w),ResourceAmount(p,"LiquidFuel"),ResourceAmount(p,"ElectricCharge")));}disk.Add("parts.csv",sb.ToString());}
static string VectorText(Vector3 v){return TelemetryCsv.Value(v.x)+","+TelemetryCsv.Value(v.y)+","+TelemetryCsv.Value(v.z);}
/// <summary>
/// Vector3 values become three formatted components. Any exception during the read gives the
/// literal "&lt;unavailable&gt;", which the 1 Hz pass then compares as ordinary text.
/// </summary>
static string ReadField(BaseField f,PartModule m){try{var v=f.GetValue(m);if(v is Vector3)return VectorText((Vector3)v);return TelemetryCsv.Value(v);}catch{return "<unavailable>";}}
/// <summary>
/// Records public instance fields whose values are null, strings, bools or IFormattable, which
/// covers numbers, enums and Unity vectors. Other objects are skipped, and a field that throws on
/// read is ignored.
/// </summary>
static void ScalarFields(ConfigNode node,object obj){if(obj==null)return;node.AddValue("type",obj.GetType().FullName);foreach(var f in obj.GetType().GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance)){try{object v=f.GetValue(obj);if(v==null||v is string||v is bool||v is IFormattable)node.AddValue(f.Name,TelemetryCsv.Value(v));}catch{}}}
/// <summary>
/// The marker carries the current sample count, so it lines up with the next CSV row to be written.
/// </summary>
public void Mark(){if(Recording)disk.Add("events.csv",TelemetryCsv.Row(Planetarium.GetUniversalTime()-startUt,"MARK",Samples));}
/// <summary>
/// Safe to call repeatedly: only the first call while recording does anything. The STOP event is
/// added before disk.Stop so it is part of the same log.
/// </summary>
public void Stop(string reason){if(!Recording)return;Recording=false;disk.Add("events.csv",TelemetryCsv.Row(Planetarium.GetUniversalTime()-startUt,"STOP",reason));disk.Stop(reason);Status="Saved "+Samples+" samples";Debug.Log("[KDA Telemetry] Stopped "+Folder);}
/// <summary>
/// Checks are ordered: writer error first, then any vessel or scene change, which stops recording.
/// A paused game (timeScale 0) only skips the step and keeps recording. A sampling exception stops
/// the log and shows the message in Status.
/// </summary>
void FixedUpdate(){if(!Recording)return;if(disk.Error!=""){Stop("Writer error");Status="Log error: "+disk.Error;return;}if(!HighLogic.LoadedSceneIsFlight||Body==null||Body.vessel!=car||car!=FlightGlobals.ActiveVessel||car.packed||car.parts.Count!=partCount){Stop("Vessel/scene changed");return;}if(Time.timeScale==0f)return;try{Sample();}catch(Exception ex){Stop("Sampling error");Status="Log error: "+ex.Message;Debug.LogError("[KDA Telemetry] "+ex);}}
void Sample(){
// dt is the game time actually elapsed since the previous sample, which can differ from
// fixedDeltaTime. time is measured from startUt.
double ut=Planetarium.GetUniversalTime(),dt=ut-previousUt,time=ut-startUt;
// The variable up is the body's -z axis, which the README defines as up. Yaw below is
// therefore the angular rate about the vehicle's up axis.
Vector3 velocity=(Vector3)car.srf_velocity,local=Body.transform.InverseTransformDirection(velocity),up=-Body.transform.forward;
// slip is atan2(right, forward) in degrees. For example, 10 m/s forward with 2 m/s to the right
// gives about 11.3°, and pure rightward motion gives 90°. yaw falls back to 0 when Body has no
// rigidbody.
float slip=Mathf.Atan2(local.x,local.y)*Mathf.Rad2Deg;float yaw=Body.rb==null?0f:Vector3.Dot(Body.rb.angularVelocity,up);
// Finite difference of world surface velocity, rotated into body axes. It is the kinematic
// acceleration without gravity, and it is zero on the first sample or when no time elapsed.
Vector3 accel=first||dt<=0?Vector3.zero:Body.transform.InverseTransformDirection((velocity-previousVelocity)/(float)dt);
// Running sums for the mean contact plane of grounded wheels. Contact points are summed in double,
// relative to Body's position.
int grounded=0;Vector3 normalSum=Vector3.zero;Vector3d contactSum=Vector3d.zero;var wheelCsv=new StringBuilder();
// Wheels with no native controller or state are skipped. Such a wheel has no row in wheels.csv for
// this sample, rather than a row of zeros.
foreach(Tire t in tires){KSPWheelController w=t.Base.Wheel;if(w==null)continue;VehicleBase.WheelState s=w.currentState;if(s==null)continue;
  // Only grounded wheels contribute to the contact-plane sums. grounded becomes the divisor for
  // the mean contact point.
  if(w.IsGrounded){grounded++;normalSum+=s.hit.normal;contactSum+=(Vector3d)s.hit.point-(Vector3d)Body.transform.position;}
  KDAWheelMotor motor=t.Motor;KDAWheelBrakes brakes=t.Brake;KDASuspension susp=t.Suspension;ModuleWheelSteering steer=t.Steer;KDAGrip grip=t.Grip;
  // The contact point and normal are converted even when the wheel is airborne. The Row call
  // blanks them through Available unless the wheel is grounded.
  Vector3 hubLocal=Relative(w.WheelCenter);Vector3 contactLocal=Relative(s.hit.point);Vector3 normalLocal=Body.transform.InverseTransformDirection(s.hit.normal);
  // barFresh requires the owner's sample time to be within 1e-4 s of this step. barObserved also
  // requires that the owner reached its force calculation. Applied force is the signed capped
  // value only when the owner applied it, zero when it is fresh but not applied, and blank when
  // stale. For example, a right wheel (sign -1) whose owner applied a capped 3.0 reports -3.0.
  KDASuspension owner=t.BarOwner;bool barFresh=owner!=null&&Math.Abs(Time.fixedTime-owner.BarSampleTime)<1e-4f;bool barObserved=barFresh&&owner.BarComputed;double barSign=t.BarSign;double barApplied=barFresh&&owner.BarForceApplied?barSign*owner.BarCapped:0.0;
  // Columns follow the wheels.csv header. Missing modules fall back to 1 for scale factors and 0
  // otherwise. antiroll_cap_active is true when |request| exceeds the cap by more than 1e-6. The
  // gate column is no_owner, stale or the owner's own gate text. bar_sample_age_s is fixedTime
  // minus the owner's sample time.
  wheelCsv.Append(TelemetryCsv.Row(Samples,time,t.Part.flightID,w.IsGrounded,s.steerAngle,w.maxSteerAngle,w.steerInput,w.steerState,steer==null?0f:steer.steerAngle,steer==null?0f:steer.steeringInput,steer!=null&&steer.autoSteeringAdjust,w.steeringResponse,w.WheelRadius,s.angularVelocity,s.localWheelVelocity.x,s.localWheelVelocity.y,s.tireSlip.x,s.tireSlip.y,s.combinedTireSlip,s.hit.forwardSlip,s.hit.sidewaysSlip,s.downforce,s.normalizedLoad,s.contactDepth,s.suspensionCompression,s.contactSpeed,s.damperForce,w.wheelCollider==null?null:(object)w.wheelCollider.springRate,w.wheelCollider==null?null:(object)w.wheelCollider.damperRate,s.tireForce.x,s.tireForce.y,s.localSurfaceForce.x,s.localSurfaceForce.y,s.reactionTorque,s.driveTorque,s.brakeTorque,w.maxDriveTorque,w.maxBrakeTorque,w.driveInput,w.brakeInput,motor==null?1f:motor.TcsTorqueScale,motor==null?0.0:motor.LongitudinalSlip,brakes==null?0f:brakes.AidPressure,brakes==null?1f:brakes.AbsScale,brakes==null?0f:brakes.AppliedDrag,susp==null?0f:susp.AppliedAntiRoll,susp==null?0f:susp.AppliedDamper,grip==null?1f:grip.gripMultiplier,grip==null?1f:grip.BurnoutScale,t.Base.frictionMultiplier,t.Base.frictionAdherent,t.Base.frictionPeak,t.Base.frictionLimit,engine==null?0.0:engine.DriveFractionForWheel(motor),hubLocal.x,hubLocal.y,hubLocal.z,Available(w.IsGrounded,contactLocal.x),Available(w.IsGrounded,contactLocal.y),Available(w.IsGrounded,contactLocal.z),Available(w.IsGrounded,normalLocal.x),Available(w.IsGrounded,normalLocal.y),Available(w.IsGrounded,normalLocal.z),w.wheelCollider==null?null:(object)w.wheelCollider.runtimeSuspensionTravel,owner==null?null:(object)owner.part.flightID,barObserved?(object)owner.BarPartnerId:null,Available(barObserved,owner==null?0.0:barSign*owner.BarRequested),Available(barObserved,owner==null?0f:owner.BarForceCap),Available(barObserved,owner==null?0.0:barSign*owner.BarCapped),Available(barFresh,barApplied),barObserved?(object)(Math.Abs(owner.BarRequested)>owner.BarForceCap+1e-6):null,owner==null?"no_owner":(barFresh?owner.BarGate:"stale"),owner==null?null:(object)(Time.fixedTime-owner.BarSampleTime),susp==null?0f:susp.BarPreload,susp==null?0f:susp.PhysicalCompression,susp==null?0f:susp.SupportedMass));
}
 // Unsigned angle between body up and the mean contact normal. When the normal sum is too small
 // (squared magnitude at most 0.01, for example when airborne), it measures against the vessel's
 // radial up axis instead.
 float groundTilt=normalSum.sqrMagnitude>0.01f?Vector3.Angle(up,normalSum.normalized):Vector3.Angle(up,(Vector3)car.upAxis);
 // The ground reference needs at least one grounded wheel and a usable normal sum. Every
 // contact-plane column below is blanked without it.
 FlightCtrlState ctrl=car.ctrlState;Vector3 bodyPosition=Body.transform.position;bool referenceValid=grounded>0&&normalSum.sqrMagnitude>0.01f;
 // Mean contact point of the grounded wheels in body axes. It is zero when nothing is grounded and
 // blanked in the output unless referenceValid.
 Vector3 referenceLocal=grounded>0?Body.transform.InverseTransformDirection((Vector3)(contactSum/grounded)):Vector3.zero;Vector3 groundNormalLocal=referenceValid?Body.transform.InverseTransformDirection(normalSum.normalized):Vector3.zero;
 // upLocal is radial up in body axes and feeds the gravity-based height and angles. worldRate is
 // zero when Body has no rigidbody.
 Vector3 comLocal=Relative(car.CoM);Vector3 upLocal=Body.transform.InverseTransformDirection((Vector3)car.upAxis);Vector3 worldRate=Body.rb==null?Vector3.zero:Body.rb.angularVelocity;
 // The local z component is negated because local z points down, so the third argument is measured
 // along body up. When referenceValid is false the normal is zero and the results are blanked in
 // the row.
 double signedRollGround,signedPitchGround;TelemetryGeometryCore.Angles(groundNormalLocal.x,groundNormalLocal.y,-groundNormalLocal.z,out signedRollGround,out signedPitchGround);
 // The same computation against radial up, so the gravity roll and pitch are always written, even
 // when fully airborne.
 double signedRollGravity,signedPitchGravity;TelemetryGeometryCore.Angles(upLocal.x,upLocal.y,-upLocal.z,out signedRollGravity,out signedPitchGravity);
 // Local gravity magnitude at Body's position, in m/s².
 double gravity=FlightGlobals.getGeeForceAtPosition((Vector3d)Body.transform.position).magnitude;
 // Values follow the vehicle.csv header order. Speed is m/s × 3.6. Vertical velocity and up
 // acceleration negate local z because z points down. Slip rate uses DeltaAngle so wrapping is
 // handled: 179° to -179° over 0.02 s gives 100 deg/s, not -17900. COM heights are the dot product
 // of (COM − mean contact point) with the ground normal or with radial up. Roll and pitch rates
 // are negated projections of angular velocity onto body up and right. Missing modules fall back
 // to fixed defaults.
 disk.Add("vehicle.csv",TelemetryCsv.Row(Samples,time,ut,dt,Time.fixedDeltaTime,velocity.magnitude*3.6f,
   local.y,local.x,-local.z,slip,first||dt<=0?0.0:Mathf.DeltaAngle(previousSlip,slip)/dt,yaw,first||dt<=0?0.0:(yaw-previousYaw)/dt,
   groundTilt,accel.x,accel.y,-accel.z,velocity.x,velocity.y,velocity.z,bodyPosition.x,bodyPosition.y,bodyPosition.z,car.totalMass,grounded,
   Input.GetKey(KeyCode.A),Input.GetKey(KeyCode.D),Input.GetKey(KeyCode.W),Input.GetKey(KeyCode.S),
   sc==null?ctrl.wheelSteer:sc.RawSteering,ctrl.wheelSteerTrim,ctrl.wheelThrottle,ctrl.wheelThrottleTrim,car.ActionGroups[KSPActionGroup.Brakes],car.ActionGroups[KSPActionGroup.SAS],
   sc==null?-1:sc.driveMode,sc!=null&&sc.stabilityEnabled,sc!=null&&sc.ObserverActive,
   sc==null?0f:sc.assistance,sc==null?0f:sc.allowedOversteer,sc==null?0f:sc.corneringAdjustmentPercent,sc==null?0f:sc.corneringBudgetG,
   sc==null?1f:sc.SteeringLimit,sc==null?1f:sc.LastRecoveryLimit,sc==null?0f:sc.DriverSteering,sc==null?0f:sc.SteeringCorrection,ctrl.wheelSteer+ctrl.wheelSteerTrim,
   sc==null?0.0:sc.DesiredYaw,sc==null?0.0:sc.ObservedSlip,sc==null?0.0:sc.ObservedYaw,sc==null?1f:sc.ThrottleScale,sc==null?0f:sc.YawBrakeDemand,
   sc==null?0.0:sc.DriftBias,sc==null?0f:sc.driftSteeringLock,
   controls!=null&&controls.tcsEnabled,controls!=null&&controls.TcsActive,controls!=null&&controls.absEnabled,
   engine==null?0f:engine.engineRpm,engine==null?0:engine.selectedGear,engine==null?0:engine.driveSelector,engine==null?0f:engine.RequestedThrottle,engine==null?0f:engine.AudioThrottle,engine==null?0f:engine.torqueNm,engine==null?0f:engine.boostBar,engine==null?0f:engine.TurboRotor,engine==null?0f:engine.EstimatedEngineLoad,engine!=null&&engine.IsShifting,engine!=null&&engine.AtRevLimiter,engine!=null&&engine.BurnoutActive,engine!=null&&engine.BurnoutLaunching,
   aero==null?0f:aero.downforceN,disk.Dropped,sc==null?"":sc.status,
   sc==null?0.0:sc.ObservedSlipRate,sc==null?0.0:sc.RaceRecoveryBias,sc==null?1f:sc.raceTurnInScale,sc==null?0f:sc.raceSettlingWeight,
   controls!=null&&controls.HandbrakeActive,sc==null?0.0:sc.ObservedYawRate,
   engine!=null&&engine.ActiveCenterHardware,engine!=null&&engine.FrontVectoringHardware,engine!=null&&engine.RearVectoringHardware,
   engine==null?0f:engine.rearDriveFraction,engine==null?0.5:engine.frontLeftDriveFraction,engine==null?0.5:engine.rearLeftDriveFraction,
   engine==null?0f:engine.vectorYawError,comLocal.x,comLocal.y,comLocal.z,referenceValid,grounded,Available(referenceValid,referenceLocal.x),Available(referenceValid,referenceLocal.y),Available(referenceValid,referenceLocal.z),
   Available(referenceValid,groundNormalLocal.x),Available(referenceValid,groundNormalLocal.y),Available(referenceValid,groundNormalLocal.z),Available(referenceValid,Vector3.Dot(comLocal-referenceLocal,groundNormalLocal)),Available(referenceValid,Vector3.Dot(comLocal-referenceLocal,upLocal)),
   Available(referenceValid,signedRollGround),Available(referenceValid,signedPitchGround),signedRollGravity,signedPitchGravity,
   -Vector3.Dot(worldRate,Body.transform.up)*Mathf.Rad2Deg,-Vector3.Dot(worldRate,Body.transform.right)*Mathf.Rad2Deg,gravity,engine==null?1f:engine.RearDrivelineCoupling,
   sc==null?0.0:sc.AwdRotationIntent,sc==null?0.0:sc.AwdAddedSteering,engine==null?0f:engine.ActiveYawTarget,engine==null?0f:engine.DriftRearMinimum,
   sc==null?0.0:sc.AwdCorneringSteer,sc==null?0.0:sc.AwdCorneringYawDeficit,sc==null?0.0:sc.AwdCorneringSupport,sc==null?0.0:sc.AwdCorneringRearAssist,engine==null?0f:engine.PoweredRearMinimum,
   engine!=null&&engine.nitrousKit==1,engine!=null&&engine.NitrousActive,engine==null?0f:engine.nitrousCharge,engine==null?0f:engine.nitrousShotHp,engine==null?0:engine.nitrousBottle,engine!=null&&engine.NitrousDriftRecharge));
 // All wheel rows for this sample go in as one block. It is empty when no wheel had usable state.
 disk.Add("wheels.csv",wheelCsv.ToString());
 // Reuses this step's acceleration, so proper acceleration agrees with the vehicle.csv
 // acceleration columns.
 SampleSuspension(time,accel);
 // Runs on the first sample and then once ut reaches nextSettings. The next time is set from the
 // current ut, so with 0.02 s steps starting at ut 100 the passes fall near 100, 101, 102 and so
 // on. Only field text that differs from Last is written, and Last is then updated.
 if(ut>=nextSettings){SampleMass(time);nextSettings=ut+1.0;foreach(Field f in fields){string v=ReadField(f.Value,f.Module);if(v!=f.Last){disk.Add("settings.csv",TelemetryCsv.Row(time,f.Part.flightID,f.Index,f.Module.GetType().Name,f.Value.name,v));f.Last=v;}}}
 // The previous-step values are updated last, so every rate in this sample used the prior step.
 // Samples is incremented after all files received their rows, so all of them share one index.
 previousVelocity=velocity;previousYaw=yaw;previousSlip=slip;previousUt=ut;first=false;Samples++;}
/// <summary>
/// Writes one suspension.csv row per wheel that has a suspension module and native state.
/// </summary>
void SampleSuspension(double time,Vector3 acceleration){
 // Local gravitational acceleration rotated into body axes.
 var sb=new StringBuilder();Vector3 expected=Body.transform.InverseTransformDirection((Vector3)FlightGlobals.getGeeForceAtPosition((Vector3d)Body.transform.position));
 // Proper acceleration in g: |kinematic acceleration − gravity| / |gravity|, with the divisor
 // floored at 0.1. At rest this gives |0 − g|/g = 1. In free fall the acceleration equals gravity,
 // giving 0.
 float gForce=(acceleration-expected).magnitude/Mathf.Max(0.1f,expected.magnitude);
 foreach(Tire t in tires){var s=t.Suspension;var w=t.Base.Wheel;if(s==null||w==null||w.currentState==null)continue;
 // travel_fraction is compression over travel, and the droop_remaining column is written with the
 // compression value. bump_remaining is travel minus compression, floored at 0.
 // static_sag_fraction is StaticSag over travel. Proper acceleration is blank on the first sample,
 // since acceleration is zero there.
 var kit=s.TravelMonitor;sb.Append(TelemetryCsv.Row(Samples,time,t.Part.flightID,s.suspensionKit,s.Travel,s.PhysicalCompression,s.PhysicalCompression/s.Travel,s.PhysicalCompression,Mathf.Max(0f,s.Travel-s.PhysicalCompression),s.StaticSag/s.Travel,s.targetSagPercent,s.springRateNmm,s.EffectiveRate,s.BumpStopForce,s.AppliedDamper,w.currentState.contactSpeed,w.IsGrounded,kit.Airtime,kit.LastAirtime,kit.Landings,kit.LandingSpeed,kit.BottomingEvents,s.LateralOffset,first?(object)null:gForce));}
 disk.Add("suspension.csv",sb.ToString());
}
/// <summary>
/// Both handlers rely on Stop doing nothing when not recording, so calling it twice is harmless. On
/// quit, the disk is waited on with a limit of 2000 so queued rows can still be written.
/// </summary>
void OnDestroy(){Stop("Scene exit");}void OnApplicationQuit(){Stop("Application exit");if(disk!=null)disk.Wait(2000);}
}
