/*
 * Draws ground-hugging tire smoke for a wheel part as a world-space particle system. FixedUpdate
 * checks the wheel's ground contact and advances the slip envelope and tire heat. Update, when the
 * vessel's engine module has smoke enabled, emits puffs at the contact point, paced by an
 * accumulated credit. LateUpdate then steers every live puff using per-slot arrays filled at
 * emission and found again through the particle's randomSeed modulo the budget. A static bridge
 * looks up wind and brightness in another loaded assembly by reflection and falls back to zero
 * wind and brightness 1. Floating-origin shifts move particles, floors and contact points
 * together.
 */
using System;
using ZalroNo;
using UnityEngine;

namespace ZalroNo {
[DefaultExecutionOrder(1250)]
public class KDATireSmoke : PartModule {
  /// <summary>
  /// Sizes the particle system and every per-slot array. Slots are the emission id modulo this
  /// value, so a slot is reused every 1000 emissions.
  /// </summary>
  const int ParticleBudget = 1000;
  ModuleWheelBase wheelBase;
  KDAEngine engine;
  [KSPField(guiActive = true, guiName = "Smoke tire temp", guiUnits = " C", guiFormat = "F0")]
  public float smokeTireTemperature = 25f;
  ParticleSystem smoke;
  Material material;
  Texture2D texture;
  /// <summary>
  /// Reused by LateUpdate and OriginShift for GetParticles/SetParticles, so reading particles back
  /// needs no new array each frame.
  /// </summary>
  readonly ParticleSystem.Particle[] cloud = new ParticleSystem.Particle[ParticleBudget];
  readonly Vector3[] floors = new Vector3[ParticleBudget], normals = new Vector3[ParticleBudget];
  readonly bool[] burnoutPuff = new bool[ParticleBudget], nearWheelPuff = new bool[ParticleBudget];
  readonly Vector3[] puffBack = new Vector3[ParticleBudget];
  readonly float[] rearwardSpeed = new float[ParticleBudget], puffHeat = new float[ParticleBudget];
  readonly TireHeatCore heat = new TireHeatCore();
  readonly TireSmokeEnvelope envelope = new TireSmokeEnvelope();
  Vector3 contact, normal = Vector3.up;
  /// <summary>
  /// emissionCredit carries fractional puffs between frames. freshContact starts at -100 so
  /// GroundedEmitter stays false until FixedUpdate records a real contact.
  /// </summary>
  float emissionCredit, freshContact = -100f;
  uint serial; int emitted;
  bool contactValid, previousContactValid, shifting;
  Vector3 wind, previousContact;
  float nextWind, environmentLight = 1f;
  Color environmentTint = Color.white;

  public int ParticleCount { get { return smoke == null ? 0 : smoke.particleCount; } }
  public float Strength { get { return (float)envelope.Strength; } }
  public int EmittedCount { get { return emitted; } }
  /// <summary>True only for a truthful grounded, unpaused surface contact.</summary>
  public bool GroundedEmitter {
    // The contact recorded in FixedUpdate must be under 0.15 s old, so a contact that stopped
    // updating stops emission.
    get { return contactValid && wheelBase != null && wheelBase.Wheel != null
        && wheelBase.Wheel.IsGrounded && !part.packed && !FlightDriver.Pause
        && Time.time - freshContact < 0.15f; }
  }

  public override void OnStart(StartState state) {
    base.OnStart(state);
    // Outside flight, smoke stays null and every update method returns at once.
    if (!HighLogic.LoadedSceneIsFlight) return;
    wheelBase = part.FindModuleImplementing<ModuleWheelBase>();
    var shader = Shader.Find("Particles/Alpha Blended")
        ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
    // Without a shader no particle system is built; the null smoke field then disables all
    // updates.
    if (shader == null) { Debug.LogError("[KDA] Smoke shader unavailable"); return; }
    texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) {
      wrapMode = TextureWrapMode.Clamp };
    var pixels = new Color[128 * 128];
    // Builds the puff sprite. r is distance from centre, reaching 1 at the edge midpoints;
    // (1-r)*2.2 clamped and smoothstepped keeps alpha full up to about r=0.545 and zero from r=1,
    // so corners are transparent. The noise weights sum to 1, giving grey 0.88–1 and alpha scaled
    // by 0.28–1.
    for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
      float xn = (x - 63.5f) / 63.5f, yn = (y - 63.5f) / 63.5f;
      float r = Mathf.Sqrt(xn * xn + yn * yn);
      float noise = 0.55f * Mathf.PerlinNoise(x * 0.045f, y * 0.045f)
          + 0.30f * Mathf.PerlinNoise(x * 0.11f + 5f, y * 0.11f)
          + 0.15f * Mathf.PerlinNoise(x * 0.23f, y * 0.23f + 9f);
      float alphaMask = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - r) * 2.2f));
      float ink = 0.88f + 0.12f * noise;
      pixels[y * 128 + x] = new Color(ink, ink, ink,
          alphaMask * (0.28f + 0.72f * noise));
    }
    texture.SetPixels(pixels);
    // The second argument makes the texture non-readable, so its pixels cannot be read or
    // rewritten later.
    texture.Apply(false, true);
    material = new Material(shader);
    material.mainTexture = texture;
    var emitter = new GameObject("KDA grounded tire smoke");
    emitter.transform.SetParent(part.transform, false);
    smoke = emitter.AddComponent<ParticleSystem>();
    smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    var main = smoke.main;
    main.loop = true;
    main.playOnAwake = false;
    // World space leaves puffs behind as the part moves, which is why OriginShift must move them
    // by hand.
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.maxParticles = ParticleBudget;
    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
    main.startSpeed = 0f;
    main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
    // Built-in emission and shape are off; particles appear only through Emit in Update.
    var emission = smoke.emission; emission.enabled = false;
    var shape = smoke.shape; shape.enabled = false;
    var sizeLife = smoke.sizeOverLifetime;
    sizeLife.enabled = true;
    // With multiplier 1, each puff grows from 0.65 to 3.1 times its start size over its life.
    sizeLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
      new Keyframe(0f, 0.65f), new Keyframe(0.20f, 1.30f),
      new Keyframe(0.6f, 2.20f), new Keyframe(1f, 3.10f)));
    var colorLife = smoke.colorOverLifetime;
    colorLife.enabled = true;
    var gradient = new Gradient();
    // Alpha rises from 0 to full by 8% of life, is 0.7 at 65%, and reaches 0 at death.
    gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
        new GradientColorKey(Color.white, 1f) },
      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
        new GradientAlphaKey(0.70f, 0.65f), new GradientAlphaKey(0f, 1f) });
    colorLife.color = new ParticleSystem.MinMaxGradient(gradient);
    var renderer = emitter.GetComponent<ParticleSystemRenderer>();
    renderer.sharedMaterial = material;
    renderer.renderMode = ParticleSystemRenderMode.Billboard;
    renderer.sortMode = ParticleSystemSortMode.Distance;
    renderer.maxParticleSize = 0.35f;
    // Removed again in OnDestroy.
    GameEvents.onFloatingOriginShift.Add(OriginShift);
    GroundFXSmokeBridge.Discover();
    // Once, after all particle settings exist.
    smoke.Play();
  }

  void FixedUpdate() {
    if (smoke == null || wheelBase == null || wheelBase.Wheel == null || vessel == null) return;
    var wc = wheelBase.Wheel;
    var state = wc.currentState;
    // Raycast validity, normal.
    bool valid = !part.packed && !FlightDriver.Pause && wc.IsGrounded
        && state.hit.collider != null && state.hit.normal.sqrMagnitude > 0.5f;
    if (valid) {
      // The hit must lie within radius plus suspension travel plus 0.5 m of the wheel centre,
      // compared squared. For radius 0.4 and travel 0.3 the limit is 1.2 m, so the squared
      // distance must stay below 1.44.
      float maxDistance = wc.WheelRadius + wc.wheelCollider.suspensionDistance + 0.5f;
      valid = (state.hit.point - wc.WheelCenter).sqrMagnitude < maxDistance * maxDistance;
    }
    contactValid = valid;
    if (valid) { contact = state.hit.point; normal = state.hit.normal.normalized;
      freshContact = Time.time; }
    // The envelope gets the contact flag, rim speed (angular velocity times radius) and the y and
    // x parts of local wheel velocity. Heat receives strength from the same inputs only while
    // contact is valid, and zero otherwise.
    envelope.Step(Time.fixedDeltaTime, valid, state.angularVelocity * wc.WheelRadius,
        state.localWheelVelocity.y, state.localWheelVelocity.x);
    heat.Step(Time.fixedDeltaTime, valid ? TireSmokeCore.Strength(true,
        Math.Abs(state.angularVelocity * wc.WheelRadius), Math.Abs(state.localWheelVelocity.y),
        state.localWheelVelocity.x) : 0);
    smokeTireTemperature = (float)heat.Temperature;
  }

  void Update() {
    if (smoke == null || vessel == null) return;
    if (part.packed) { ClearCloud(); return; }
    if (FlightDriver.Pause) return;  // No catch-up burst while paused.
    // The engine is cached and searched for again only when missing or on another vessel; the
    // first part carrying one wins.
    if (engine == null || engine.vessel != vessel) {
      engine = null;
      foreach (var vesselPart in vessel.parts) { engine = vesselPart.FindModuleImplementing<KDAEngine>();
        if (engine != null) break; }
    }
    var effects = engine == null ? null : engine.DrivingEffects;
    // Clearing previousContactValid keeps the next burst from interpolating across the gap since
    // the last emission.
    if (!GroundedEmitter || effects == null || !effects.smokeEnabled) {
      emissionCredit = 0f;
      previousContactValid = false;
      return;
    }
    smoke.transform.position = contact;
    // Wind and lighting refresh at most every 0.25 s of unscaled time.
    if (Time.unscaledTime >= nextWind) {
      nextWind = Time.unscaledTime + 0.25f;
      wind = GroundFXSmokeBridge.Wind(vessel.mainBody, contact);
      if (FlightGlobals.Bodies.Count > 0) {
        // Bodies[0] is used as the light source. Its elevation, as a dot with local up, maps
        // -0.08..0.22 onto light 0.16..1; a dot of 0.07 gives InverseLerp 0.5, SmoothStep 0.5 and
        // light 0.58.
        Vector3 starDirection = (FlightGlobals.Bodies[0].position
            - (Vector3d)contact).normalized;
        Vector3 zenith = ((Vector3d)contact - vessel.mainBody.position).normalized;
        environmentLight = Mathf.Lerp(0.16f,1f,Mathf.SmoothStep(0f,1f,
            Mathf.InverseLerp(-0.08f,0.22f,Vector3.Dot(starDirection,zenith))));
        Color starLight = Sun.Instance != null && Sun.Instance.sunLight != null
            ? Sun.Instance.sunLight.color : Color.white;
        // Dividing by the brightest channel and clamping to 0.45..1 keeps only the hue; (1, 0.5,
        // 0.2) becomes (1, 0.5, 0.45). The 0.001 floor prevents division by zero.
        float peak = Mathf.Max(0.001f,Mathf.Max(starLight.r,Mathf.Max(starLight.g,starLight.b)));
        starLight = new Color(Mathf.Clamp(starLight.r/peak,0.45f,1f),
            Mathf.Clamp(starLight.g/peak,0.45f,1f),Mathf.Clamp(starLight.b/peak,0.45f,1f));
        // Low light tints puffs bluish; full light uses the star colour.
        environmentTint = Color.Lerp(new Color(0.78f,0.84f,1f),starLight,
            Mathf.InverseLerp(0.16f,1f,environmentLight));
      }
    }
    float strength = Strength * Mathf.Clamp01(effects.smokeDensity);
    // The rate is 40–110 puffs per second scaled by strength. With dt capped at 0.05, a hitch adds
    // little credit. Strength 0.5 with TrailBuild 0 gives 20/s; at 60 fps credit grows 0.333 per
    // frame, so one puff leaves every third frame.
    float rate = strength * Mathf.Lerp(40f, 110f, (float)envelope.TrailBuild);
    emissionCredit += rate * Mathf.Min(0.05f, Time.deltaTime);
    int count = Mathf.Min(12, Mathf.FloorToInt(emissionCredit));
    emissionCredit -= count;
    // Forward is the negated engine-part up projected on the ground, flipped for a negative drive
    // selector, with a cross product fallback when nearly parallel to the normal.
    Vector3 forward = engine == null
        ? Vector3.ProjectOnPlane(wheelBase.Wheel.wheelCollider.cachedTransform.forward, normal)
        : -Vector3.ProjectOnPlane(engine.part.transform.up, normal);
    if (engine != null && engine.driveSelector < 0) forward = -forward;
    if (forward.sqrMagnitude < 0.1f)
      forward = Vector3.Cross(normal, Vector3.right);
    forward.Normalize();
    Vector3 lateral = Vector3.Cross(normal, forward).normalized;
    bool burnout = envelope.Burnout || envelope.RollingBurnout;
    Vector3 driftVelocity = Vector3.ProjectOnPlane(vessel.srf_velocity, normal);
    for (int i = 0; i < count; i++) {
      // The id doubles as randomSeed so LateUpdate can find the same slot.
      uint id = ++serial;
      int slot = (int)(id % (uint)ParticleBudget);
      // Puffs are spread along the path from the last contact when it moved less than 12 m; with
      // count 3 they sit at 1/3, 2/3 and 1. Larger jumps put every puff at the contact.
      Vector3 floor = previousContactValid
          && (contact - previousContact).sqrMagnitude < 12f * 12f
          ? Vector3.Lerp(previousContact, contact, (i + 1f) / count) : contact;
      floors[slot] = floor;
      normals[slot] = normal;
      burnoutPuff[slot] = burnout;
      // During burnout, ids with remainder 0 or 1 modulo 5 mark two of every five puffs as
      // near-wheel.
      bool nearWheel = burnout && id % 5u < 2u;
      nearWheelPuff[slot] = nearWheel;
      puffBack[slot] = forward;
      float heatLift = burnout ? (float)GroundSmokeMotion.HeatLift(heat.Temperature) : 0f;
      puffHeat[slot] = heatLift;
      rearwardSpeed[slot] = burnout ? (float)GroundSmokeMotion.RearwardSpeed(
          driftVelocity.magnitude, nearWheel) * UnityEngine.Random.Range(0.75f, 1.25f) : 0f;
      // Puffs start 0.08 m above the floor with up to 0.09 m of sideways jitter.
      var p = new ParticleSystem.EmitParams { randomSeed = id,
        position = floor + normal * 0.08f + lateral * UnityEngine.Random.Range(-0.09f, 0.09f),
        velocity = burnout
          ? forward * rearwardSpeed[slot] + (nearWheel && driftVelocity.sqrMagnitude > 0.01f
                ? driftVelocity.normalized * (float)GroundSmokeMotion.WakeCarry(driftVelocity.magnitude)
                : Vector3.zero)
              + lateral * UnityEngine.Random.Range(-0.65f, 0.65f)
              + normal * (nearWheel ? 0.045f : 0.10f)
          : forward * UnityEngine.Random.Range(0.2f, 0.7f)
              + lateral * UnityEngine.Random.Range(-0.35f, 0.35f) + normal * 0.015f,
        startLifetime = burnout
            ? (nearWheel ? UnityEngine.Random.Range(4.2f, 5.8f)
                : UnityEngine.Random.Range(4.5f + 2f * heatLift, 6f + 2f * heatLift))
            : UnityEngine.Random.Range(3.2f, 4.5f),
        startSize = UnityEngine.Random.Range(0.45f, 0.80f),
        rotation = UnityEngine.Random.Range(0, 360),
        startColor = (Color32)new Color(0.82f * GroundFXSmokeBridge.Brightness * environmentLight * environmentTint.r, 0.84f * GroundFXSmokeBridge.Brightness * environmentLight * environmentTint.g, 0.86f * GroundFXSmokeBridge.Brightness * environmentLight * environmentTint.b,
            Mathf.Lerp(0.20f, 0.57f, strength) * Mathf.Min(1.35f, (float)heat.SmokeMultiplier)) };
      smoke.Emit(p, 1);
      emitted++;
    }
    previousContact = contact;
    previousContactValid = true;
  }

  void LateUpdate() {
    if (smoke == null || part.packed || FlightDriver.Pause) return;
    int count = smoke.GetParticles(cloud);
    float dt = Mathf.Min(0.05f, Time.deltaTime);
    for (int i = 0; i < count; i++) {
      var p = cloud[i];
      int slot = (int)(p.randomSeed % (uint)ParticleBudget);
      Vector3 n = normals[slot];
      // Slots never written keep a zero normal and are left alone.
      if (n.sqrMagnitude < 0.5f) continue;
      // Height is measured along the recorded normal from the floor stored at emission.
      float height = Vector3.Dot(p.position - floors[slot], n);
      float vertical = Vector3.Dot(p.velocity, n);
      Vector3 longitudinal = Vector3.ProjectOnPlane(p.velocity, n);
      Vector3 ground = Vector3.ProjectOnPlane(wind, n);
      float windSpeed = ground.magnitude;
      // Ground-plane wind keeps its direction but takes TireWindSpeed's magnitude.
      ground = windSpeed > 0.001f ? ground * (float)GroundSmokeMotion.TireWindSpeed(windSpeed) / windSpeed : Vector3.zero;
      float age = p.startLifetime - p.remainingLifetime;
      if (age < 1.5f) {
        // Swirl that fades out over the first 1.5 seconds.
        Vector3 tangent = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        // seed % 251 offsets each puff's phase so swirls are out of step; the push scales with
        // dt*0.32 and falls linearly to zero at 1.5 s.
        float phase = (p.randomSeed % 251u) * 0.173f + age * 2.2f;
        longitudinal += (tangent * Mathf.Sin(phase) + Vector3.Cross(n, tangent) * Mathf.Cos(phase))
            * (dt * 0.32f * (1f - age / 1.5f));
      }
      Vector3 rearward = burnoutPuff[slot] ? puffBack[slot] * (float)GroundSmokeMotion.RearwardTarget(rearwardSpeed[slot], age,nearWheelPuff[slot]) : Vector3.zero;
      // Ground motion eases exponentially toward wind plus rearward drift, at rate 0.8 for
      // near-wheel puffs and 0.4 otherwise; at dt 0.02 and rate 0.4 the blend factor is about
      // 0.008.
      longitudinal = Vector3.Lerp(longitudinal, ground + rearward,
          1f - Mathf.Exp(-dt * (nearWheelPuff[slot] ? 0.8f : 0.4f)));
      vertical = (float)GroundSmokeMotion.Vertical(height, vertical, age, burnoutPuff[slot],
          dt, puffHeat[slot], nearWheelPuff[slot]);
      // Puffs below 0.065 m are lifted back to that height.
      if (height < 0.065f) p.position += n * (0.065f - height);
      p.velocity = longitudinal + n * vertical;
      cloud[i] = p;
    }
    smoke.SetParticles(cloud, count);
  }

  /// <summary>
  /// Used when the part is packed; also feeds the envelope an invalid, zero-time step.
  /// </summary>
  void ClearCloud() { smoke.Clear(); contactValid = false; previousContactValid = false;
    freshContact = -100f; emissionCredit = 0f; envelope.Step(0, false, 0, 0, 0); }

  void OriginShift(Vector3d offset, Vector3d terrainOffset) {
    // The shifting flag keeps a nested shift from applying the offset twice.
    if (smoke == null || shifting) return;
    shifting = true;
    try {
      // Shift by the terrain offset; simulation space stays World.
      var t = (Vector3)terrainOffset;
      int count = smoke.GetParticles(cloud);
      for (int i = 0; i < count; i++) { var p = cloud[i]; p.position -= t; cloud[i] = p; }
      smoke.SetParticles(cloud, count);
      // All floors move, including unused slots, whose zero normals keep them ignored.
      for (int i = 0; i < ParticleBudget; i++) floors[i] -= t;
      contact -= t; previousContact -= t;
    } finally { shifting = false; }
  }

  void OnDestroy() {
    GameEvents.onFloatingOriginShift.Remove(OriginShift);
    if (smoke != null) Destroy(smoke.gameObject);
    if (material != null) Destroy(material);
    if (texture != null) Destroy(texture);
  }
}
/// <summary>
/// Optional link to another assembly's wind and brightness; every public member still returns a
/// usable value when it is absent.
/// </summary>
public static class GroundFXSmokeBridge {
  static bool tried, failed;
  static Func<CelestialBody, Vector3, Vector3> sampleWind;
  static object settings;
  static System.Reflection.FieldInfo brightnessField;
  static float nextSettings, light = 1f;
  public static bool Available { get { return sampleWind != null && !failed; } }
  public static void Discover() {
    // Runs once per process, even when nothing was found.
    if (tried) return; tried = true;
    try {
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
        var windFieldType = assembly.GetType("GroundBlastFx.Core.WindField", false);
        if (windFieldType == null) continue;
        var method = windFieldType.GetMethod("At", System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Static, null, new[] { typeof(CelestialBody), typeof(Vector3) }, null);
        // Needs a public static At(CelestialBody, Vector3) returning Vector3; the first matching
        // assembly is used.
        if (method == null || method.ReturnType != typeof(Vector3)) continue;
        sampleWind = (Func<CelestialBody, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<CelestialBody, Vector3, Vector3>), method);
        var settingsType=assembly.GetType("GroundBlastFx.Config.GeSettings",false);
        var rendererField=settingsType==null?null:settingsType.GetField("Renderer");
        // Any missing step leaves brightnessField null, so Brightness stays 1.
        settings=rendererField==null?null:rendererField.GetValue(null);
        brightnessField=settings==null?null:settings.GetType().GetField("EffectBrightness");
        Debug.Log("[KDA] GroundFX tire-smoke compatibility: shared wind and brightness; independent grounded tire particles");
        break;
      }
    } catch (Exception e) { Disable(e); }
  }
  /// <summary>
  /// Disabling is permanent: wind becomes zero and brightness 1 for the rest of the session.
  /// </summary>
  static void Disable(Exception e) { failed = true; sampleWind = null; light=1f;
    Debug.LogWarning("[KDA] GroundFX smoke integration unavailable; keeping KDA smoke: " + e.Message); }
  public static float Brightness{get{
    // Re-read at most every 0.5 s; NaN or infinite values keep the last light, and others are
    // clamped to 0.5..1.5.
    if(!failed && brightnessField!=null&&Time.unscaledTime>=nextSettings){
      nextSettings=Time.unscaledTime+.5f;
      // The float unboxing throws for a field of another type, which disables the bridge.
      try{float value=(float)brightnessField.GetValue(settings);
        if(!(float.IsNaN(value)||float.IsInfinity(value)))light=Mathf.Clamp(value,.5f,1.5f);
      }catch(Exception e){Disable(e);}
    }
    return light;
  }}
  public static Vector3 Wind(CelestialBody body, Vector3 point) {
    if (!Available) return Vector3.zero;
    try {
      var value = sampleWind(body, point);
      if (float.IsNaN(value.sqrMagnitude) || float.IsInfinity(value.sqrMagnitude)) return Vector3.zero;
      // Wind magnitude is clamped to 12.
      return Vector3.ClampMagnitude(value, 12f);
    } catch (Exception e) { Disable(e); return Vector3.zero; }
  }
}
}
