/*
 * Drives a purely visual exhaust flame for a part. In the editor it only adds a green aiming
 * arrow. In flight, OnStart builds one cone particle system with a procedural soft-dot texture and
 * three colour gradients. Each Update then finds the vessel's first KDAEngine and its
 * KDAAfterfire, picks a gradient and emits particles by hand, because rate emission is switched
 * off. Nitrous and the plume tune feed steady streams through fractional accumulators, while other
 * tunes emit a burst only when the afterfire Serial changes; OnDestroy releases the runtime
 * objects OnStart created.
 */
using UnityEngine;
using System.Globalization;

// Cosmetic exhaust. Invisible in flight; the multi-frame flame plume tracks KDAAfterfire. No thrust or fuel use.
public class DORVOLIAExhaust:PartModule {
 /// <summary>
 /// The engine is cached between frames and looked up again when it no longer belongs to this
 /// vessel; flames stays null in the editor, outside flight, or when no particle shader is found,
 /// and Update then does nothing.
 /// </summary>
 private KDAEngine engine;private ParticleSystem flames;private Material material;private Texture2D texture;
 /// <summary>
 /// lastSerial holds the afterfire Serial from the previous frame so that a change marks one pop;
 /// nitrousParticles and fireParticles carry the fractional part of each stream's particle count
 /// from one frame to the next.
 /// </summary>
 private GameObject arrow;private int lastSerial;private float nitrousParticles;float fireParticles;Gradient normalFlame,nitrousFlame,firePlume;
 /// <summary>
 /// Counts frames in which the plume emitted plus each pop burst, not individual particles.
 /// </summary>
 public int FlameEvents{get;private set;}
 public int ParticleCount{get{return flames==null?0:flames.particleCount;}}
 /// <summary>
 /// When set, the flame attaches to the visible model at outletPosition/outletDirection and the
 /// part stays rendered; when clear, the part is hidden in flight and the flame sits at the part
 /// origin pointing along +Y.
 /// </summary>
 [KSPField]public bool integratedOutlet;
 // Real tailpipe coordinate and outward direction, as part-local center + unit vector (e.g. "0,0.4,-3.1").
 [KSPField]public string outletPosition="0,0,0";
 [KSPField]public string outletDirection="0,1,0";
 [KSPField(isPersistant=true,guiActiveEditor=true,guiName="Exhaust flames")]public bool flamesEnabled=true;
 public override void OnStart(StartState s){
  base.OnStart(s);
  // Build-time aiming arrow: the real outlet goes where +Y points.
  if(HighLogic.LoadedSceneIsEditor){
   // Integrated outlets take their placement from config, so the editor shows neither the flame
   // toggle nor the arrow.
   if(integratedOutlet){Fields["flamesEnabled"].guiActiveEditor=false;return;}
   // Unity's cylinder primitive is two units tall, so a Y scale of .1 and an offset of .1 make a
   // 0.2-long rod running from the part origin along +Y.
   arrow=GameObject.CreatePrimitive(PrimitiveType.Cylinder);arrow.name="Exhaust direction +Y";
   arrow.transform.SetParent(part.transform,false);arrow.transform.localPosition=new Vector3(0,.1f,0);
   // The collider is removed so the arrow adds no physical shape to the part.
   arrow.transform.localScale=new Vector3(.02f,.1f,.02f);Object.Destroy(arrow.GetComponent<Collider>());
   arrow.GetComponent<Renderer>().material.color=new Color(.2f,1,.25f);return;}
  if(!HighLogic.LoadedSceneIsFlight)return;
  // A hull-mounted exhaust vanishes entirely in flight: every renderer and collider on the part is
  // switched off.
  if(!integratedOutlet){foreach(Renderer renderer in part.GetComponentsInChildren<Renderer>())renderer.enabled=false;foreach(Collider collider in part.GetComponentsInChildren<Collider>())collider.enabled=false;}
  // Without a shader the method returns before flames is assigned, so Update exits on its null
  // check.
  Shader shader=Shader.Find("Particles/Additive")??Shader.Find("Legacy Shaders/Particles/Additive");if(shader==null){Debug.LogError("[DORVOLIA] Flame shader unavailable");return;}
  texture=new Texture2D(32,32,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp};Color[] pixels=new Color[1024];
  // Radial falloff alpha=(1-r²)² with r measured from the texture centre: pixel (15,15) gives
  // about 0.996, and any pixel at r≥1, such as (0,15), gives 0. RGB equals alpha so the additive
  // shader fades colour and alpha together.
  for(int y=0;y<32;y++)for(int x=0;x<32;x++){float nx=(x-15.5f)/15.5f,ny=(y-15.5f)/15.5f;float alpha=Mathf.Pow(Mathf.Clamp01(1-nx*nx-ny*ny),2);pixels[y*32+x]=new Color(alpha,alpha,alpha,alpha);}
  texture.SetPixels(pixels);texture.Apply();material=new Material(shader){mainTexture=texture};
  GameObject flameObject=new GameObject("DORVOLIA exhaust flame");
  // Optional integrated RigidHardware outlet follows the active model; hidden outlets keep the hull-mounted fallback.
  Transform flameParent=part.transform;if(integratedOutlet){var rigid=part.FindModelTransform("RigidHardware");flameParent=rigid!=null?rigid.parent:(part.FindModelTransform("model")??part.transform);}flameObject.transform.SetParent(flameParent,false);
  Vector3 localDirection=Vector3.up;
  // outletPosition is read in the chosen parent's local space.
  if(integratedOutlet){flameObject.transform.localPosition=ParseVector(outletPosition);
  // The cone emits along its local +Z, so this rotation turns +Z onto the outlet direction;
  // without an integrated outlet that direction is part +Y, matching the editor arrow.
  localDirection=ParseVector(outletDirection).normalized;}flameObject.transform.localRotation=Quaternion.FromToRotation(Vector3.forward,localDirection);
  flames=flameObject.AddComponent<ParticleSystem>();flames.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  // Local simulation space keeps emitted particles moving with the part; the 50-particle cap is
  // shared by all streams and bursts.
  var main=flames.main;main.loop=false;main.playOnAwake=false;main.simulationSpace=ParticleSystemSimulationSpace.Local;main.maxParticles=50;
  main.startLifetime=new ParticleSystem.MinMaxCurve(.06f,.14f);main.startSpeed=new ParticleSystem.MinMaxCurve(2.2f,4.2f);main.startSize=new ParticleSystem.MinMaxCurve(.05f,.11f);
  // With rate emission disabled, particles appear only through the Emit calls in Update.
  var emission=flames.emission;emission.enabled=false;var shape=flames.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=7;shape.radius=.018f;
  var color=flames.colorOverLifetime;color.enabled=true;normalFlame=new Gradient();normalFlame.SetKeys(new[]{new GradientColorKey(new Color(.25f,.45f,1),0),new GradientColorKey(new Color(1,.65f,.12f),.3f),new GradientColorKey(new Color(1,.12f,.01f),1)},
  new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});color.color=new ParticleSystem.MinMaxGradient(normalFlame);
  nitrousFlame=new Gradient();nitrousFlame.SetKeys(new[]{new GradientColorKey(new Color(.6f,.9f,1),0),new GradientColorKey(new Color(.08f,.35f,1),.5f),new GradientColorKey(new Color(.02f,.08f,.8f),1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});
  // Single-nozzle post-combustion torch: pale core transitions to lower orange; no separate plume object or second emitter.
  firePlume=new Gradient();firePlume.SetKeys(new[]{new GradientColorKey(new Color(1,.95f,.6f),0),new GradientColorKey(new Color(1f,.5f,.055f),.3f),new GradientColorKey(new Color(.8f,.055f,.008f),1)},
  new[]{new GradientAlphaKey(.9f,0),new GradientAlphaKey(.65f,.55f),new GradientAlphaKey(0,1)});
  flameObject.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;flames.Play();
 }
 /// <summary>
 /// Expects three comma-separated numbers parsed with invariant culture, so "0,0.4,-3.1" gives
 /// (0,0.4,-3.1); extra values are ignored, fewer values throw an index exception and non-numbers
 /// throw a format exception, either of which aborts OnStart.
 /// </summary>
 private static Vector3 ParseVector(string text){string[] parts=text.Split(',');return new Vector3(float.Parse(parts[0],CultureInfo.InvariantCulture),float.Parse(parts[1],CultureInfo.InvariantCulture),float.Parse(parts[2],CultureInfo.InvariantCulture));}
 private void Update(){
  // Nitrous and plume flames emit continuously; a pop only adds a single burst at the same outlet.
  if(flames==null||vessel==null||part.packed||FlightDriver.Pause||Time.timeScale==0||TimeWarp.CurrentRate>1)return;
  // Takes the first part in vessel order that has a KDAEngine; the search repeats whenever the
  // cached engine is missing or sits on another vessel.
  if(engine==null||engine.vessel!=vessel){engine=null;foreach(Part p in vessel.parts){engine=p.FindModuleImplementing<KDAEngine>();if(engine!=null)break;}}
  if(engine==null)return;
  KDAAfterfire afterfire=engine.Afterfire;if(afterfire==null)return;
  // Any change of Serial since the last frame counts as one pop, however many occurred in between;
  // lastSerial starts at 0, so a nonzero Serial on the first frame also counts.
  bool pop=afterfire.Serial!=lastSerial;lastSerial=afterfire.Serial;
  // Nitrous visuals run only on the vessel under player control.
  bool nitrous=engine.NitrousActive&&vessel==FlightGlobals.ActiveVessel;
  // Nitrous selects the blue gradient, the plume tune the orange torch, otherwise the normal flame.
  var colorModule=flames.colorOverLifetime;colorModule.color=new ParticleSystem.MinMaxGradient(nitrous?nitrousFlame:engine.afterfireTune==2?firePlume:normalFlame);
  // Shot power scales size and speed linearly from 0.8 at 0 hp to 1.8 at 300 hp or more, e.g. 150
  // hp gives 1.3 and start sizes of 0.078 to 0.143. Every stream rewrites size, speed and lifetime
  // before emitting, because main-module settings persist across frames and branches.
  if(nitrous&&flamesEnabled){var nitrousMain=flames.main;float nitrousScale=Mathf.Lerp(.8f,1.8f,Mathf.Clamp01(engine.nitrousShotHp/300));nitrousMain.startSize=new ParticleSystem.MinMaxCurve(.06f*nitrousScale,.11f*nitrousScale);nitrousMain.startSpeed=new ParticleSystem.MinMaxCurve(3f*nitrousScale,5f*nitrousScale);
  // The accumulator adds 90 particles per second, with frame time capped at 0.1 s. At 0.02 s it
  // gains 1.8, emits 1 and keeps 0.8; the next frame it reaches 2.6, emits 2 and keeps 0.6.
  nitrousMain.startLifetime=new ParticleSystem.MinMaxCurve(.1f,.18f);nitrousParticles+=Mathf.Min(.1f,Time.deltaTime)*90;int emitted=(int)nitrousParticles;nitrousParticles-=emitted;if(emitted>0)flames.Emit(emitted);}else nitrousParticles=0;
  // Post-combustion bypasses the pop gate: the plume emits continuously while the afterfire plume is active.
  if(!nitrous&&engine.afterfireTune==2&&afterfire.FlamePlume>0&&flamesEnabled){float sizeScale=Mathf.Clamp(engine.flameSize,.25f,3);float durationScale=Mathf.Clamp(engine.flameDuration,.5f,3);
  // Activity flickers between 0.84 and 1.0 times FlamePlume at 37 radians per second, offset by
  // flightID so separate parts stay out of phase.
  var plumeMain=flames.main;float plumeActivity=afterfire.FlamePlume*(Mathf.Sin(Time.time*37+part.flightID)*.08f+.92f);
  // The longest lifetime is capped at 0.5 s, e.g. durationScale 3 would give 0.66 s but becomes
  // 0.5.
  plumeMain.startSize=new ParticleSystem.MinMaxCurve(.055f*sizeScale,.115f*sizeScale);plumeMain.startSpeed=new ParticleSystem.MinMaxCurve(2.8f*sizeScale,5.2f*sizeScale);plumeMain.startLifetime=new ParticleSystem.MinMaxCurve(.1f*durationScale,Mathf.Min(.5f,.22f*durationScale));
  // Uses the same 90-per-second accumulator as nitrous, scaled by plume activity.
  fireParticles+=Mathf.Min(.1f,Time.deltaTime)*90*plumeActivity;int emitted=(int)fireParticles;fireParticles-=emitted;if(emitted>0){flames.Emit(emitted);FlameEvents++;}}else fireParticles=0;
  // Bursts serve only tunes other than 2; tune 1 also requires a bang, while any other tune fires
  // on every pop.
  if(pop&&!nitrous&&engine.afterfireTune!=2&&flamesEnabled&&(engine.afterfireTune!=1||afterfire.Bang)){float sizeScale=Mathf.Clamp(engine.flameSize,.25f,3);float durationScale=Mathf.Clamp(engine.flameDuration,.5f,3);
  var main=flames.main;
  main.startSize=new ParticleSystem.MinMaxCurve(.05f*sizeScale,.11f*sizeScale);main.startSpeed=new ParticleSystem.MinMaxCurve(2.2f*sizeScale,4.2f*sizeScale);
  // Bangs emit 16 particles and ordinary pops 12.
  main.startLifetime=new ParticleSystem.MinMaxCurve(.06f*durationScale,.14f*durationScale);flames.Emit(afterfire.Bang?16:12);FlameEvents++;
  }
 }
 /// <summary>
 /// Reading the arrow's Renderer.material gave that renderer its own material instance when the
 /// colour was set, so the instance is destroyed together with the arrow.
 /// </summary>
 private void OnDestroy(){ if(flames!=null)Destroy(flames.gameObject);if(material!=null)Destroy(material);if(texture!=null)Destroy(texture);if(arrow!=null){Renderer arrowRenderer=arrow.GetComponent<Renderer>();if(arrowRenderer!=null)Destroy(arrowRenderer.material);Destroy(arrow);}}
 /// <summary>
 /// Shown as the part's info text.
 /// </summary>
 public override string GetInfo(){return "Invisible in flight. Place at the tailpipe opening; green arrow points along the flame direction (+Y). Shared engine pops and bangs with synchronized sound. Tune frequency, volume, flame size and duration in Garage / Tune / Sound & FX. Cosmetic only; no thrust or fuel use.";}
}
