/*
 * Holds the garage screen's state and draws its suspension graphs, with the pure suspension maths
 * and a landing tracker alongside. The spring and damping pages read the draft values through
 * DraftValue, DraftTravel and DraftLoad, and plot curves with LongTravelCore and SuspensionCore.
 * DampingForcePreview is the single function both damping curves and their selected-speed markers
 * are sampled from. LongTravelCore is stateless: every input is clamped to a fixed range before
 * use. SuspensionTravelMonitor is fed one sample per step and keeps counters between calls.
 */
using System;
using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Reflection;using System.Text;using UnityEngine;using UnityEngine.UI;
using KSP.UI.Screens;
public sealed partial class KDAGarage:MonoBehaviour{
public enum GarageView{Cars,Build,Tune}
public enum TuningCamera{ThreeQuarter,Left,Right,Front,Rear,Top}
sealed class PrebuildEntry{public AvailablePart Body;public string Template;public string Saved;}
sealed class CarEntry{public string Path;public string Name;public string Source;public string BodyPart;public int Parts;public Texture2D Preview;public bool PreviewFailed;}
sealed class CanvasState{public Canvas Canvas;public bool Enabled;}
sealed class Target{public PartModule Module;public BaseField Field;}
sealed class Setting{public string Name;public string Label;public string Unit;public string Help;public string Text;public bool Front;public bool Mixed;public bool Edited;public bool Integer;public float Value,Original,Min,Max,Step;public readonly List<Target> Targets=new List<Target>();
/// <summary>
/// An edited Mixed setting counts as dirty even when Value equals Original. Otherwise a change
/// below 0.00001 is treated as no change.
/// </summary>
public bool Dirty{get{return Edited&&(Mixed||Mathf.Abs(Value-Original)>0.00001f);}}
/// <summary>
/// Parsing uses the invariant culture, so "1.5" reads the same under any locale. NaN, infinities
/// and values outside Min..Max are rejected, and an Integer setting also rejects "2.5".
/// </summary>
public bool Valid{get{float n;return float.TryParse(Text,NumberStyles.Float,CultureInfo.InvariantCulture,out n)&&!float.IsNaN(n)&&!float.IsInfinity(n)&&n>=Min&&n<=Max&&(!Integer||n==Mathf.Round(n));}}}

static readonly string[] TravelFields={"suspensionKit","travelMm","targetSagPercent","bumpStopStart","bumpStopStrength","bypassDamping","droopDamping","trackExtensionMm"};
/// <summary>
/// GetMethod returns null if EditorLogic has no non-public instance method of that name.
/// </summary>
static readonly MethodInfo NewEmptyShip=typeof(EditorLogic).GetMethod("OnNewShipConfirm",BindingFlags.Instance|BindingFlags.NonPublic);
static readonly int[] ExhaustOrder={2,0,4,3,5,1};
readonly List<PrebuildEntry> prebuildCars=new List<PrebuildEntry>();
static readonly Color PanelColor=new Color(0.025f,0.035f,0.045f,1);
static readonly Color Muted=new Color(0.58f,0.65f,0.69f,1);
/// <summary>
/// Names, Labels, Units and Help are parallel arrays of eight entries. Index i in each describes
/// the same setting, so their order must stay in step.
/// </summary>
static readonly string[] Names={"rideHeightMm","springRateNmm","antiRollRate","toeIn","bumpDamping","reboundDamping","fastBumpDamping","fastReboundDamping"};
static readonly string[] Labels={"Ride height offset","Spring rate","Anti-roll rate","Toe per wheel","Compression","Rebound","Fast compression","Fast rebound"};
static readonly string[] Units={"mm","N/mm","N/mm","deg","ratio","ratio","ratio","ratio"};
static readonly string[] Help={"Visual stance preview. Applies the existing ride-height setting in flight.","Spring force gained for each millimetre of compression.","Links left/right wheel compression to resist body roll.","Positive values point the fronts of the tires inward.","Damping during slow compression.","Damping as the wheel extends after compression.","Compression damping at high shaft speed; useful for sharp impacts.","Extension damping at high shaft speed."};
static readonly Color Accent=new Color(0.24f,0.86f,0.77f),Orange=new Color(1,0.66f,0.3f);
readonly List<CarEntry> cars=new List<CarEntry>();
readonly List<AvailablePart> palette=new List<AvailablePart>();
string search="";string partSearch="";string saveName="";string error="";int selectedCar=-1;bool spinning=true;
readonly List<Setting> settings=new List<Setting>();
readonly List<KDAAxle> links=new List<KDAAxle>();
string status="";float graphStroke=.35f;float graphDamperSpeed=.25f;
bool open,loadingCar,destroying,stockPresentation,editingText,locked,cameraLocked,presetBusy,showGraphs,powerGraph,saveDialog,prebuildDialog,overwrite,gradeAttempted;
GarageView view=GarageView.Cars;int section,graphAxle,graphPage,partGroup,partCount,tuningCamera;Vector2 scroll,carScroll,partScroll,prebuildScroll;double nextPreview;
Part body,statsBody;ShipConstruct ship,savedPathShip;Transform model;Vector3 modelPosition;Quaternion modelRotation;CarEntry loadRequest,deleteRequest;Coroutine carLoadRoutine;
GUIStyle small,label,heading,button,field,sectionStyle,valueStyle,brandHeading,brandCredit;Texture2D pixel,sparky;GameObject inputShield;
Camera editorCamera;SPHCamera sph;VABCamera vab;Rect originalViewport;Matrix4x4 originalProjection;float originalAspect;CameraClearFlags originalClearFlags;Color originalBackground;
Vector3 savedPivot,savedOffset;float savedDistance,savedPitch,savedHeading,savedMinDistance,savedMinHeight,savedMinPitch,savedMaxPitch;
EditorPartListFilter<AvailablePart> garageFilter;Target exhaustTarget;int exhaustDraft,exhaustOriginal;
GarageRollCore.Input rollInput;float assumedRollAxis;double carMass,cgHeight,frontTrack,rearTrack,wheelbase,frontWeight,peakKw,peakTorque;ZalroNo.EngineCore ratingSource;
ScriptableObject gradeProfile,gradeSettings;Component gradeVolume;GameObject gradeObject;

/// <summary>
/// graphAxle 0 selects the front axle. The scale top is spring times travel, raised by half the
/// bump-stop strength with the kit. For example, 50 N/mm over 0.3 m gives 15 kN, and 30 kN at
/// strength 2.
/// </summary>
void DrawSpringGraph(){bool front=graphAxle==0;float spring=DraftValue(front,"springRateNmm"),travel=DraftTravel(front);bool kit=DraftValue(front,"suspensionKit")>0;
Rect r=new Rect(1094,226,308,142);float max=Mathf.Max(1,spring*travel*(kit?1+.5f*DraftValue(front,"bumpStopStrength"):1));
Axes(r,max,kit?"Spring + bump stop force (kN)":"Added spring force (kN)","0                  compression                  "+(1000*travel).ToString("0")+" mm");Vector2 p0=Vector2.zero;
// The curve uses 81 samples across the travel. With the kit, spring force only starts after the
// first 10% of travel and bump force is added. Y is subtracted from yMax because GUI y grows
// downward.
for(int i=0;i<=80;i++){float x=travel*i/80;float y=kit?(float)(spring*Math.Max(0,x-.1*travel)+LongTravelCore.BumpForce(spring,travel,x,DraftValue(front,"bumpStopStart"),DraftValue(front,"bumpStopStrength"))):spring*x;Vector2 p=new Vector2(r.x+r.width*i/80,r.yMax-y/max*r.height);if(i>0)Line(p0,p,Accent,2);p0=p;}
GUI.Label(new Rect(1094,402,308,24),"Spring: "+Number(spring)+" N/mm",small);
// StaticDepth already includes the 10% offset. With 0.3 m travel and a depth of 0.12 m, this shows
// 40.0% sag and 180 mm of bump travel left.
float depth=(float)LongTravelCore.StaticDepth(DraftLoad(front),spring,travel);GUI.Label(new Rect(1094,434,308,54),"Estimated parked sag: "+(depth/travel*100).ToString("0.0")+"%\nBump travel left: "+(Mathf.Max(0,travel-depth)*1000).ToString("0")+" mm",small);
if(Button(new Rect(1094,505,308,35),"OPEN DAMPING GRAPHS",false))graphPage=2;
GUI.Label(new Rect(1094,554,308,97),"Spring = support as the wheel compresses.\nDamper = resistance while the wheel moves.\nThe Damping tab shows compression and rebound separately, in newtons.",small);}

void DrawDampingGraphs(){bool front=graphAxle==0;bool kit=DraftValue(front,"suspensionKit")>0;float travel=DraftTravel(front);float staticDepth=(float)LongTravelCore.StaticDepth(DraftLoad(front),DraftValue(front,"springRateNmm"),travel);
GUI.Label(new Rect(1094,191,308,28),"DAMPER FORCE / ONE WHEEL",sectionStyle);GUI.Label(new Rect(1094,221,308,33),"Higher force = more resistance to wheel movement.",small);
// Position gain only applies with the kit (see DampingForcePreview), so the stroke controls are
// disabled without it. AT REST jumps to the parked sag fraction.
GUI.Label(new Rect(1094,261,210,23),kit?"Compressed: "+(graphStroke*100).ToString("0")+"% of travel":"Standard: no position gain",small);bool enabled=GUI.enabled;GUI.enabled=enabled&&kit;if(Button(new Rect(1313,257,89,28),"AT REST",false))graphStroke=Mathf.Clamp01(staticDepth/travel);
// GUI.enabled is restored here, so only the AT REST button and the stroke slider are disabled
// without the kit.
graphStroke=GUI.HorizontalSlider(new Rect(1094,293,308,13),graphStroke,0,1);GUI.enabled=enabled;GUI.Label(new Rect(1094,316,308,23),"Test wheel speed: "+(graphDamperSpeed*1000).ToString("0")+" mm/s",small);
graphDamperSpeed=GUI.HorizontalSlider(new Rect(1094,345,308,13),graphDamperSpeed,0,1);
// The scale starts at 100 N and takes the peak of both curves over 81 speeds. It then pads that
// peak by 10% and rounds up to a whole hundred, so a 437 N peak becomes 500.
float max=100;for(int m=0;m<2;m++)for(int i=0;i<=80;i++)max=Mathf.Max(max,DampingForcePreview(front,m==0,i/80f));max=Mathf.Ceil(max*1.1f/100)*100;
// Pass 0 draws compression in Accent at y 398, and pass 1 draws rebound in Orange at y 603. Slider
// fraction x maps 0 to 1 onto 0 to 1000 mm/s.
for(int t=0;t<2;t++){bool comp=t==0;Color color=comp?Accent:Orange;Rect r=new Rect(1094,comp?398:603,308,105);DampingAxes(r,max,comp?"Push up / COMPRESSION (N)":"Return down / REBOUND (N)");Vector2 p0=Vector2.zero;for(int i=0;i<=80;i++){float x=i/80f;Vector2 p=new Vector2(r.x+x*r.width,r.yMax-DampingForcePreview(front,comp,x)/max*r.height);if(i>0)Line(p0,p,color,2);p0=p;}
float value=DampingForcePreview(front,comp,graphDamperSpeed);Vector2 selected=new Vector2(r.x+graphDamperSpeed*r.width,r.yMax-value/max*r.height);Line(new Vector2(selected.x,r.y),new Vector2(selected.x,r.yMax),new Color(.55f,.6f,.65f,.5f),1);Box(new Rect(selected.x-3,selected.y-3,6,6),color);Color old=GUI.color;GUI.color=color;GUI.Label(new Rect(1094,r.yMax+31,308,23),"At "+(graphDamperSpeed*1000).ToString("0")+" mm/s: "+value.ToString("0")+" N",small);GUI.color=old;}
GUI.Label(new Rect(1094,774,308,44),"Wheel speed is suspension movement, not road speed. Model forces, not a measured damper dyno.",small);}

void DampingAxes(Rect r,float max,string title){GUI.Label(new Rect(r.x,r.y-29,r.width,25),title,label);Box(r,new Color(.06f,.08f,.1f));
// Five grid lines sit at quarters of max, but only 0, half and max are labelled. Labels are
// clamped so they stay inside the plot.
for(int i=0;i<=4;i++){float y=r.yMax-r.height*i/4;Line(new Vector2(r.x,y),new Vector2(r.xMax,y),new Color(.18f,.23f,.27f),1);if(i%2==0)GUI.Label(new Rect(r.x+3,Mathf.Clamp(y-19,r.y+2,r.yMax-20),75,20),(max*i/4).ToString("0",CultureInfo.InvariantCulture),small);}GUI.Label(new Rect(r.x,r.yMax+4,r.width,23),"0         Wheel movement speed        1000 mm/s",small);}

/// <summary>
/// Speed is clamped to 0..1 and treated as m/s. Load is divided by standard gravity and floored at
/// 0.01. Rebound velocity is forced negative with a magnitude of at least 0.000001, so its sign
/// survives at zero speed. Without the kit, Rate floors the spring at 93.75.
/// </summary>
public float DampingForcePreview(bool front,bool compression,float speed){speed=Mathf.Clamp(speed,0,1);bool kit=DraftValue(front,"suspensionKit")>0;double spring=LongTravelCore.Rate(kit?1:0,DraftValue(front,"springRateNmm"));double load=Math.Max(.01,DraftLoad(front)/9.80665);double velocity=compression?speed:-Math.Max(.000001,speed);
// Each damping ratio is clamped to its own range before it reaches SuspensionCore.Damper.
double force=SuspensionCore.Damper(spring,load,velocity,Mathf.Clamp(DraftValue(front,"bumpDamping"),.3f,2.1f),Mathf.Clamp(DraftValue(front,"reboundDamping"),.45f,2.6f),Mathf.Clamp(DraftValue(front,"fastBumpDamping"),.25f,2.1f),Mathf.Clamp(DraftValue(front,"fastReboundDamping"),.375f,2.6f));
// The position gain is evaluated at graphStroke times travel, which is the stroke slider the user
// sets.
if(kit)force*=LongTravelCore.DampingGain(DraftTravel(front),graphStroke*DraftTravel(front),velocity,DraftValue(front,"bypassDamping"),DraftValue(front,"droopDamping"));
// Scaling by speed times 1000 (mm/s) means zero speed always gives zero force.
return (float)(force*speed*1000);}

/// <summary>
/// destroying is set before Close runs. Instance is cleared only if it still points to this object.
/// </summary>
void OnDestroy(){destroying=true;Close();if(pixel!=null)Destroy(pixel);if(sparky!=null)Destroy(sparky);if(Instance==this)Instance=null;}
string clearance="Preview wheel clearance before launch.";readonly Dictionary<Transform,Vector3> wheelPreviewPositions=new Dictionary<Transform,Vector3>();
readonly Dictionary<GameObject,bool> hiddenIcons=new Dictionary<GameObject,bool>();readonly Dictionary<GraphicRaycaster,bool> hiddenRaycasters=new Dictionary<GraphicRaycaster,bool>();string deleteFingerprint="";
string savedCarPath="",savedCarName="",nativeCarName="",loadingName="";bool cinematic=true;
readonly List<CanvasState> hiddenCanvas=new List<CanvasState>();
string analysisIssue="Load a four-wheel KDA car.";string drive="",engineDescription="",gearDescription="";
}

public static class LongTravelCore{
public const double OffRoadLoadReserve=1.75;
/// <summary>
/// A NaN or infinite x returns the lower bound a rather than propagating.
/// </summary>
public static double Clamp(double x,double a,double b){return double.IsNaN(x)||double.IsInfinity(x)?a:Math.Max(a,Math.Min(b,x));}
/// <summary>
/// Without the kit, travel is fixed at 0.16 m. With it, millimetres are clamped to 200..700 and
/// converted, so 450 becomes 0.45 m.
/// </summary>
public static double Travel(int kit,double mm){return kit==0?.16:Clamp(mm,200,700)*.001;}
/// <summary>
/// The lower limit is 93.75 without the kit and 5 with it, and the upper limit is 280 in both
/// cases.
/// </summary>
public static double Rate(int kit,double rate){return Clamp(rate,kit==0?93.75:5,280);}
public static double Height(int kit,double mm){return Clamp(mm,-20,kit==0?30:350);}
/// <summary>
/// Parked depth is a fixed 10% of travel plus load over spring. Spring is floored at 1, and
/// negative load is treated as zero.
/// </summary>
public static double StaticDepth(double load,double spring,double travel){return .1*travel+Math.Max(0,load)/Math.Max(1,spring);}
public static double Reference(double height,double load,double spring,double travel){return height*.001+load/Math.Max(1,spring)+travel*-.15;}
/// <summary>
/// Solves for the spring that puts reserve times load at the sag fraction above the 10% offset. Sag
/// is clamped to 20..55%. For example, load 10 with travel 0.4 and sag 35% gives 17.5 / 0.1 = 175.
/// </summary>
public static double SuggestedSpring(double load,double travel,double sagPercent){return Clamp(OffRoadLoadReserve*load/(travel*(Clamp(sagPercent,20,55)*.01-.1)),5,280);}
/// <summary>
/// x runs from 0 at the start percentage (clamped to 60..95) to 1 at full travel, and force rises
/// with its cube. With an 80% start at 90% depth, x is 0.5, giving 12.5% of the full spring ×
/// travel × 0.5 × strength.
/// </summary>
public static double BumpForce(double spring,double travel,double depth,double startPercent,double strength){double x=Clamp((depth/travel-Clamp(startPercent,60,95)*.01)/(1-Clamp(startPercent,60,95)*.01),0,1);return spring*travel*.5*Clamp(strength,0,6)*x*x*x;}
/// <summary>
/// Bump force is spread over compression beyond the 10% offset. That span is floored at 0.02 so
/// small depths cannot blow up the rate.
/// </summary>
public static double EffectiveRate(double spring,double travel,double depth,double bumpForce){return spring+Math.Max(0,bumpForce)/Math.Max(.02,depth-.1*travel);}
/// <summary>
/// Bypass gain rises quadratically from 60% to full stroke. Droop gain applies only when velocity
/// is negative and rises as stroke falls below 18%. At 80% stroke the gain is 1 + bypass × 0.25.
/// </summary>
public static double DampingGain(double travel,double depth,double velocity,double bypass,double droop){double s=Clamp(depth/travel,0,1),a=Clamp((s-.6)/.4,0,1),b=Clamp((.18-s)/.18,0,1);return 1+Clamp(bypass,0,3)*a*a+(velocity<0?Clamp(droop,0,3)*b*b:0);}
public static double ArmLength(double travel){return Math.Max(.4,travel*.8+.1);}
/// <summary>
/// The arm length grows with the track extension, and d is the vertical offset, clamped to 96% of
/// the arm to keep the root real. The result is e at d = 0 and shrinks as the arm swings away from
/// level.
/// </summary>
public static double Lateral(double travel,double heightMm,double staticDepth,double compression,double trackMm){double e=Clamp(trackMm,0,350)*.001,a=ArmLength(travel)+e,d=heightMm*.001+staticDepth-compression;d=Clamp(d,-a*.96,a*.96);return e+Math.Sqrt(Math.Max(0,a*a-d*d))-a;}
/// <summary>
/// The bar is limited to the smaller of SuspensionCore's capacity and 45% of the lighter side's
/// load. Negative loads count as zero.
/// </summary>
public static double BarCap(double leftSpring,double rightSpring,double travel,double leftLoad,double rightLoad){return Math.Min(SuspensionCore.BarCapacity(leftSpring,rightSpring,travel),Math.Max(0,Math.Min(leftLoad,rightLoad))*.45);}
}

/// <summary>
/// Tracks airtime, landings and bottoming from per-step samples of grounded state, travel fraction
/// and downward speed. Step must be called once per physics step in order, because each call
/// compares against the previous sample.
/// </summary>
public sealed class SuspensionTravelMonitor{
bool initialized,previousGrounded,bottom;double airborne;
public int BottomingEvents{get;private set;}public int Landings{get;private set;}
public double Airtime {get{return airborne;}}public double LastAirtime{get;private set;}public double LandingSpeed{get;private set;}
/// <summary>
/// A step longer than 0.1 s, or a negative step, is clamped before it is added to airtime.
/// </summary>
public void Step(double dt,bool grounded,double fraction,double previousDownSpeed){dt=LongTravelCore.Clamp(dt,0,.1);
// The first sample seeds previousGrounded, so the first call never sees a false transition.
if(!initialized){initialized=true;previousGrounded=grounded;}
// A landing counts only on an air-to-ground change after at least 0.04 s aloft. Every grounded
// step resets airborne to zero.
if(!grounded)airborne+=dt;else{if(!previousGrounded&&airborne>=.04){Landings++;LastAirtime=airborne;LandingSpeed=Math.Max(0,previousDownSpeed);}airborne=0;}
// Bottoming uses hysteresis: it counts once when a grounded wheel reaches 97% of travel. It
// re-arms only after the wheel drops below 90% or leaves the ground.
if(grounded&&fraction>=.97&&!bottom){BottomingEvents++;bottom=true;}if(!grounded||fraction<.9)bottom=false;
previousGrounded=grounded;}}
