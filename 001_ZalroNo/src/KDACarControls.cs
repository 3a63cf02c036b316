/*
 * Holds persistent TCS and ABS switches with editor and flight buttons and action bindings, and
 * exposes a rear-handbrake flag through HandbrakeActive. Apply runs on start, on TCS changes and
 * on every physics tick; it forces TCS off in drive mode 3 and writes fixed settings into every
 * KDAWheelMotor on the ship or vessel. The handbrake is polled each frame and each tick by
 * checking whether the key of any custom action group bound to HoldHandbrake is held.
 */
using UnityEngine; using System.Reflection;

// Car TCS and ABS toggles.
// Rear handbrake is held through the custom action group keys bound to HoldHandbrake.
public class KDACarControls : PartModule {
 /// <summary>
 /// Index i pairs with GameSettings.CustomActionGroup(i+1) in ReadHandbrake, so both arrays must
 /// keep the same order and length.
 /// </summary>
 private static readonly KSPActionGroup[] handbrakeGroups={KSPActionGroup.Custom01,KSPActionGroup.Custom02,KSPActionGroup.Custom03,KSPActionGroup.Custom04,KSPActionGroup.Custom05,KSPActionGroup.Custom06,KSPActionGroup.Custom07,KSPActionGroup.Custom08,KSPActionGroup.Custom09,KSPActionGroup.Custom10};
 private KDAEngine engine;bool previousTcsEnabled;
 public bool HandbrakeActive{get;private set;}
 /// <summary>
 /// Has no body; binding it to custom groups is what ReadHandbrake looks for.
 /// </summary>
 [KSPAction("Rear handbrake (hold key)")] public void HoldHandbrake(KSPActionParam p){}
 private void ReadHandbrake(){
  HandbrakeActive=false;
  // The flag stays false unless this is the focused, unpaused active vessel in flight, with map
  // view closed and action input unlocked.
  if(!HighLogic.LoadedSceneIsFlight||vessel==null||vessel!=FlightGlobals.ActiveVessel||vessel.packed||FlightDriver.Pause||Time.timeScale<=0||!Application.isFocused||MapView.MapIsEnabled||InputLockManager.IsLocked(ControlTypes.ACTIONS_APP))return;
  BaseAction action=Actions["HoldHandbrake"];if(action==null)return;
  KeyBinding[] keys={GameSettings.CustomActionGroup1,GameSettings.CustomActionGroup2,GameSettings.CustomActionGroup3,GameSettings.CustomActionGroup4,GameSettings.CustomActionGroup5,GameSettings.CustomActionGroup6,GameSettings.CustomActionGroup7,GameSettings.CustomActionGroup8,GameSettings.CustomActionGroup9,GameSettings.CustomActionGroup10};
  // actionGroup is a flag set; a held key for any group it includes sets the flag.
  for(int i=0;i<handbrakeGroups.Length;i++)if((action.actionGroup&handbrakeGroups[i])!=KSPActionGroup.None&&keys[i].GetKey(false)){HandbrakeActive=true;return;}
 }
 // Persistent driver aids: ABS may be switched off just like TCS.
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="ABS ENABLE")] public void EnableAbs(){absEnabled=true;}
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="ABS DISABLE")] public void DisableAbs(){absEnabled=false;}
 [KSPAction("Toggle ABS")] public void ToggleAbs(KSPActionParam p){absEnabled=!absEnabled;}
 [KSPAction("Disable all driver aids")] public void DisableAllAction(KSPActionParam p){DisableAll();}
 /// <summary>
 /// Also switches off stability on a KDAController in the same part, if one exists.
 /// </summary>
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="Disable all driver aids")]public void DisableAll(){ tcsEnabled=absEnabled=false;KDAController control=part.FindModuleImplementing<KDAController>();if(control!=null)control.stabilityEnabled=false;Apply();}
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="Enable all driver aids")]public void EnableAll(){ tcsEnabled=absEnabled=true;KDAController control=part.FindModuleImplementing<KDAController>();if(control!=null)control.stabilityEnabled=true;Apply();}
 [KSPField(isPersistant=true,guiActive=true,guiActiveEditor=true,guiName="Car TCS")]public bool tcsEnabled=true;
 [KSPField(isPersistant=true,guiActive=true,guiActiveEditor=true,guiName="Car ABS")]public bool absEnabled=true;
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="TCS ENABLE",active=true)]public void EnableTcs(){ tcsEnabled=true; Apply(); }
 [KSPEvent(guiActive=true,guiActiveEditor=true,guiName="TCS DISABLE",active=true)]public void DisableTcs(){ tcsEnabled=false; Apply(); }
 [KSPAction("TCS enable")]public void EnableAction(KSPActionParam p){EnableTcs();}
 [KSPAction("TCS disable")]public void DisableAction(KSPActionParam p){DisableTcs();}
 [KSPAction("Toggle TCS")]public void ToggleAction(KSPActionParam p){tcsEnabled=!tcsEnabled;Apply();}
 /// <summary>
 /// Drive mode 3 of the part's KDAController locks TCS off, and Apply clears tcsEnabled in that
 /// case.
 /// </summary>
 public bool DriftLocked{get{KDAController control=part.FindModuleImplementing<KDAController>();return control!=null&&control.driveMode==3;}}
 public bool TcsActive{get{return tcsEnabled&&!DriftLocked;}}
 public override void OnStart(PartModule.StartState s){ base.OnStart(s);HandbrakeActive=false;engine=part.FindModuleImplementing<KDAEngine>(); Apply(); }
 public bool Front(Part p){ return part.transform.InverseTransformPoint(p.transform.position).y>0f; }
 public void Apply(){ if(DriftLocked)tcsEnabled=false;if(engine==null)engine=part.FindModuleImplementing<KDAEngine>();
  // In the editor every ship part is set with transient false; in flight, transient reflects the
  // engine's burnout state.
  if(HighLogic.LoadedSceneIsEditor){ if(EditorLogic.fetch!=null) foreach(Part p in EditorLogic.fetch.ship.parts)Set(p,false); }
  else if(vessel!=null) foreach(Part p in vessel.parts)Set(p,engine!=null&&(engine.BurnoutActive||engine.BurnoutLaunching)); }
 /// <summary>
 /// Parts without a KDAWheelMotor are skipped; either value of transient writes autoTorque false,
 /// tractionControlScale 0 and driveLimiter 100.
 /// </summary>
 private void Set(Part p,bool transient){ KDAWheelMotor m=p.FindModuleImplementing<KDAWheelMotor>(); if(m==null)return; if(transient){m.autoTorque=false;m.tractionControlScale=0f;m.driveLimiter=100f;}else{m.autoTorque=false;m.tractionControlScale=0f;m.driveLimiter=100f;} }
 // Keep the stable fields for old saves/tweak compatibility, but do not run the old slip/load/thrust controller.
 public override void OnFixedUpdate(){ ReadHandbrake();Apply(); }
 /// <summary>
 /// previousTcsEnabled starts false, so a default of true triggers one Apply on the first editor
 /// frame, and later only a tweakable change does.
 /// </summary>
 private void Update(){ ReadHandbrake();if(HighLogic.LoadedSceneIsEditor && previousTcsEnabled!=tcsEnabled){previousTcsEnabled=tcsEnabled;Apply();} }
}
