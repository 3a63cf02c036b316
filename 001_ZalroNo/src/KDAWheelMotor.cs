/*
 * Provides part modules for a wheeled vehicle: recovery steering, center-of-mass calibration,
 * suspension bar refresh, a cockpit steering wheel animation, engine-driven wheel torque, editor
 * wheel alignment, tire grip scaling and engine audio. KDAWheelMotor finds the first KDAEngine on
 * its vessel and asks it for torque each physics step. It scales that torque by a traction step
 * and, in road-sport modes, by a power cap, then writes the result into the wheel controller's
 * maxDriveTorque. KDAGrip rescales the wheel's parametric friction from the part's stored
 * coefficients. Both audio modules add a KDAHybridAudio component in flight and push their mix
 * settings to it every frame. KDAAudioMix can rescale two clips by one shared gain.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using VehiclePhysics;
using System.Linq;
using ModuleWheels;
using ZalroNo;
using Random = System.Random;

/// <summary>Soft vehicle recovery steering, applied through the wheel controller while recovery is active.</summary>
[DefaultExecutionOrder(1000)]
public sealed class KDARecoverySteering : MonoBehaviour
{
	public KDAController Controller;
	public ModuleWheels.ModuleWheelSteering Steering;
	public KSPWheelController Wheel;
	/// <summary>
	/// Sign that maps a recovery command onto this wheel's steer input; it stays 0 until a steering
	/// sample has been seen.
	/// </summary>
	float orientation;
	/// <summary>
	/// Set only while this component has overridden keyboardSteering, so the saved value in
	/// originalKeyboard is restored exactly once.
	/// </summary>
	bool ownedKeyboard;
	bool originalKeyboard;
	void FixedUpdate()
	{
		if (Steering == null || Wheel == null || Controller == null) return;
		// The sign of steerAngle/steeringInput gives this wheel's steering direction, flipped
		// again when steeringInvert is set. For example, angle -10 and input -0.5 give +1, or -1
		// when inverted. Near-zero samples are skipped, so the last known sign is kept.
		if (Mathf.Abs(Steering.steeringInput) > .0001f && Mathf.Abs(Steering.steerAngle) > .001f)
			orientation = Mathf.Sign(Steering.steerAngle / Steering.steeringInput) * (Steering.steeringInvert ? -1f : 1f);
		bool active = HighLogic.LoadedSceneIsFlight && !Steering.part.packed && Steering.steeringEnabled && Controller.RecoveryActive;
		if (!active)
		{
			// When recovery stops, hand keyboard steering back to its captured state.
			if (ownedKeyboard) { Wheel.keyboardSteering = originalKeyboard; ownedKeyboard = false; }
			return;
		}
		// Without a known orientation the command's direction can't be mapped, so the wheel is
		// left alone.
		if (orientation == 0f) return;
		// Capture the keyboard setting only on the first active step; later steps must not
		// overwrite it with the forced false.
		if (!ownedKeyboard) { originalKeyboard = Wheel.keyboardSteering; ownedKeyboard = true; }
		Wheel.keyboardSteering = false;
		// The command is clamped before the sign is applied. A command of 1.4 with orientation -1
		// becomes a steer input of -1.
		Wheel.steerInput = Mathf.Clamp(Controller.RecoveryCommand, -1f, 1f) * orientation;
		Wheel.steeringResponse = 40f;
	}
}

/// <summary>Applies a source-calibrated center of mass when the authored calibration is valid; otherwise the generic fallback stays.</summary>
public sealed class KDAImportedMass : PartModule
{
	[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Mass balance")]
	public string status = "Generic CG fallback";
	[KSPField] public bool sourceValid;
	[KSPField] public float referenceMassKg;
	[KSPField] public float referenceFrontFraction;
	[KSPField] public Vector3 referenceCenter;
	[KSPField] public Vector3 bodyCenter;
	[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Source front weight", guiFormat = "P1")]
	public float sourceFrontWeight;

	public override void OnStart(StartState s)
	{
		base.OnStart(s);
		Apply();
	}

	void Apply()
	{
		// The calibration is used only when it is flagged valid, the mass is 150–10000 kg and the
		// front fraction is 0.1–0.9. The body center must be finite and within 10 m (sqrMagnitude
		// 100) of the part, and the part must be unscaled. For example, a center of (0, 0.3, -0.4)
		// has sqrMagnitude 0.25 and passes.
		if (!sourceValid || referenceMassKg < 150f || referenceMassKg > 10000f ||
			referenceFrontFraction < .1f || referenceFrontFraction > .9f ||
			float.IsNaN(bodyCenter.sqrMagnitude) || bodyCenter.sqrMagnitude > 100f ||
			Mathf.Abs(part.rescaleFactor - 1f) > .001f)
		{
			status = "Generic CG fallback / no valid source calibration";
			return;
		}
		// Only bodyCenter moves the center of mass. The reference mass and front fraction serve as
		// checks, and the fraction is copied for display.
		part.CoMOffset = bodyCenter;
		sourceFrontWeight = referenceFrontFraction;
		status = "Source node mass distribution";
	}

	public override void OnFixedUpdate()
	{
		// Runs again every unpacked flight physics step, so a later rescale or a data change drops
		// back to the fallback status.
		if (HighLogic.LoadedSceneIsFlight && !part.packed) Apply();
	}

	public override string GetInfo() => "Source-weighted chassis CG and front/rear balance. Reference is the complete car with full fuel. KDA seats and seated crew are massless; ordinary payload and fuel still count.";
}

/// <summary>Re-applies the owning suspension's bar settings late in each physics step.</summary>
[DefaultExecutionOrder(1100)]
public sealed class KDASuspensionBar : MonoBehaviour
{
	public KDASuspension Owner;
	/// <summary>
	/// Delegates to the owner each physics step; the execution order places this after components
	/// with lower order values.
	/// </summary>
	void FixedUpdate() { if (Owner != null) Owner.ApplyBar(); }
}

/// <summary>Passive steering-column presentation. Controls and physics stay owned by the selected KDA model; no controls or physics change.</summary>
public class KDASteeringWheel : InternalModule
{
	[KSPField] public string steeringTransform = "SteeringTurn";
	[KSPField] public float fullLockDegrees = 540f;
	[KSPField] public float turnRate = 1080f;
	Transform pivot;
	Quaternion neutral;
	float angle;

	void Update()
	{
		if (!HighLogic.LoadedSceneIsFlight || internalProp == null || vessel == null || vessel.packed) return;
		// The pivot and its neutral rotation are looked up once. If the transform is missing, the
		// lookup is retried on the next frame.
		if (pivot == null)
		{
			pivot = internalProp.FindModelTransform(steeringTransform);
			if (pivot == null) return;
			neutral = pivot.localRotation;
			angle = 0f;
		}
		// Steering and trim are summed, then clamped so the wheel never turns past full lock.
		float target = Mathf.Clamp(vessel.ctrlState.wheelSteer + vessel.ctrlState.wheelSteerTrim, -1f, 1f);
		// The rate is floored at 1 degree per second. With the defaults, center to full lock (540
		// degrees) at 1080 degrees per second takes 0.5 s.
		angle = Mathf.MoveTowards(angle, target * fullLockDegrees, Mathf.Max(1f, turnRate) * Time.deltaTime);
		// Rotation is applied on top of the captured neutral pose about the local up axis.
		pivot.localRotation = neutral * Quaternion.AngleAxis(angle, Vector3.up);
	}
}

/// <summary>KDA wheel drive. Torque comes from the vessel's KDA engine, scaled by traction control and drive-mode assists.</summary>
public class KDAWheelMotor : ModuleWheels.ModuleWheelMotor
{
	[KSPField(isPersistant = true)] public float driveWeight = 1f;
	[KSPField(isPersistant = true)] public float driveRatio = 1f;
	/// <summary>
	/// Negative weights read as 0; the ratio reads clamped to 0.1–8 no matter what was saved.
	/// </summary>
	public double DriveWeight => Mathf.Max(0f, driveWeight);
	public double DriveRatio => Mathf.Clamp(driveRatio, .1f, 8f);
	readonly TractionCore traction = new TractionCore();
	readonly RoadSportTraction roadTraction = new RoadSportTraction();
	/// <summary>
	/// Mode 2 is also the value used when no KDAController is found.
	/// </summary>
	int tractionMode = 2;
	[KSPField]
	public float roadSportPowerCap = 1f;
	/// <summary>
	/// Reports whichever traction scale the last drive update selected, based on the mode it
	/// stored.
	/// </summary>
	public float TcsTorqueScale => (float)(RoadSportCore.Applies(tractionMode) ? roadTraction.Scale : traction.Scale);

	public override void OnSave(ConfigNode node)
	{
		base.OnSave(node);
		if (vessel == null) return;
		// While any part's burnout is active and reports this motor's pre-burnout settings, those
		// settings overwrite the base-saved values. This keeps the burnout-time state out of the
		// save. Numbers use the invariant culture so the decimal separator is fixed.
		foreach (Part p in vessel.parts)
		{
			KDABurnout burnout = p.FindModuleImplementing<KDABurnout>();
			if (burnout == null || !burnout.Active) continue;
			bool originalEnabled; bool originalAuto; float originalScale; float originalLimiter;
			if (!burnout.OriginalMotor(this, out originalEnabled, out originalAuto, out originalScale, out originalLimiter)) continue;
			node.SetValue("motorEnabled", originalEnabled.ToString(), true);
			node.SetValue("autoTorque", originalAuto.ToString(), true);
			node.SetValue("tractionControlScale", originalScale.ToString(CultureInfo.InvariantCulture), true);
			node.SetValue("driveLimiter", originalLimiter.ToString(CultureInfo.InvariantCulture), true);
		}
	}
	public bool CanDrive => baseSetup && wheelBase != null && wheelBase.Wheel != null && !wheelBase.InopSystems.HasType(WheelSubsystem.SystemTypes.WheelRotation);
	/// <summary>
	/// Converts rad/s to rpm: 10 rad/s gives about 95.5 rpm.
	/// </summary>
	public double WheelRpm => CanDrive ? Math.Abs(wheelBase.Wheel.currentState.angularVelocity) * 60 / (Math.PI * 2) : 0;
	public bool DriveGrounded => CanDrive && wheelBase.Wheel.currentState != null && wheelBase.Wheel.IsGrounded;
	public double DriveAngularSpeed => CanDrive && wheelBase.Wheel.currentState != null ? Math.Abs(wheelBase.Wheel.currentState.angularVelocity) : 0;
	/// <summary>
	/// Ground speed divided by the wheel radius; the radius is floored at 0.05 to avoid dividing by
	/// a zero radius.
	/// </summary>
	public double DriveRoadAngularSpeed => CanDrive && wheelBase.Wheel.currentState != null ? Math.Abs(wheelBase.Wheel.currentState.localWheelVelocity.y) / Math.Max(.05, wheelBase.Wheel.WheelRadius) : 0;
	public double DriveSteeringRange => CanDrive ? Math.Abs(wheelBase.Wheel.maxSteerAngle) : 0;
	public double LongitudinalSlip
	{
		get
		{
			if (!CanDrive) return 0;
			KSPWheelController w = wheelBase.Wheel;
			double wheelSpeed = Math.Abs(w.currentState.angularVelocity * w.WheelRadius);
			double ground = Math.Abs(w.currentState.localWheelVelocity.y);
			// Only wheelspin counts; a locked wheel gives 0. The ground speed is floored at 4 in
			// the divisor: wheel 12 and ground 8 give 0.5, and wheel 2 at standstill gives 2/4 =
			// 0.5.
			return Math.Max(0, wheelSpeed - ground) / Math.Max(4, ground);
		}
	}
	public double EstimatedLoad
	{
		get
		{
			// Airborne or undrivable wheels report a small fixed load of 0.03.
			if (!CanDrive || !wheelBase.Wheel.IsGrounded) return .03;
			KSPWheelController w = wheelBase.Wheel;
			double wheelSpeed = Math.Abs(w.currentState.angularVelocity * w.WheelRadius);
			double ground = Math.Abs(w.currentState.localWheelVelocity.y);
			// The load drops as wheel and ground speed diverge, clamped to 0.65–1. Wheel 10 and
			// ground 6 give 1 - 0.35·4/10 = 0.86.
			return EngineCore.Clamp(1 - .35 * Math.Abs(wheelSpeed - ground) / Math.Max(4, wheelSpeed), .65, 1);
		}
	}
	KDAEngine engine;
	protected override float OnDriveUpdate(float input)
	{
		// Searches again when there is no engine or the cached one now belongs to another vessel.
		// The first part carrying a KDAEngine is used.
		if (engine == null || engine.vessel != vessel)
		{
			engine = null;
			foreach (Part p in vessel.parts) { engine = p.FindModuleImplementing<KDAEngine>(); if (engine != null) break; }
		}
		// Without an engine the torque is 0, so the wheel cannot be driven.
		float torque = engine != null ? engine.TorqueForWheel(this) : 0;
		KDACarControls controls = engine == null ? null : engine.part.FindModuleImplementing<KDACarControls>();
		KDAController driveMode = engine == null ? null : engine.part.FindModuleImplementing<KDAController>();
		// Traction control is off during burnout and whenever this wheel can't drive.
		bool tcs = controls != null && controls.TcsActive && !engine.BurnoutActive && CanDrive;
		// The generic traction state is stepped every update, even in road-sport modes, so its
		// state keeps advancing.
		float instantaneous = (float)traction.Step(Time.fixedDeltaTime, tcs, LongitudinalSlip, CanDrive && wheelBase.Wheel.IsGrounded, driveMode == null ? 2 : driveMode.driveMode);
		tractionMode = driveMode == null ? 2 : driveMode.driveMode;
		if (RoadSportCore.Applies(tractionMode))
			instantaneous = (float)roadTraction.Step(Time.fixedDeltaTime, tcs, LongitudinalSlip, CanDrive && wheelBase.Wheel.IsGrounded, tractionMode);
		else roadTraction.Reset();
		// Reset every step so the field reads 1 whenever the road-sport power cap isn't in effect.
		roadSportPowerCap = 1f;
		// The cap and pedal shaping need a road-sport mode, stability enabled, assistance above 0,
		// an engine, and no burnout or burnout launch.
		bool roadSportControl = driveMode != null && RoadSportCore.Applies(driveMode.driveMode) && driveMode.stabilityEnabled && driveMode.assistance > 0f && engine != null && !engine.BurnoutActive && !engine.BurnoutLaunching;
		if (roadSportControl)
		{
			roadSportPowerCap = (float)RoadSportCore.PowerCap(driveMode.driveMode, true, controls != null && controls.TcsActive);
			torque *= roadSportPowerCap;
			input = (float)RoadSportCore.PedalInput(input, engine.RoadSportPedal, driveMode.driveMode, true);
		}
		// During a burnout launch, the traction cut is blended from 1 toward the traction value. A
		// traction value of 0.6 with blend 0.25 gives 1 + (0.6 - 1)·0.25 = 0.9.
		torque *= engine != null && engine.BurnoutLaunching ? Mathf.Lerp(1f, instantaneous, engine.DrivingEffects.LaunchTcsBlend) : instantaneous;
		// The computed torque becomes the wheel controller's drive torque limit for this step.
		if (wheelBase != null && wheelBase.Wheel != null) wheelBase.Wheel.maxDriveTorque = torque;
		// In burnout the pedal is ignored. While the engine produces power, the full drive is
		// returned in the motor's own direction, flipped when motorInverted is set.
		if (engine != null && engine.BurnoutActive)
			return engine.ProducingPower ? GetMotorOrientationSign() * (motorInverted ? -1 : 1) : 0;
		// Otherwise the input passes only while the engine produces power and allows drive input.
		return engine != null && engine.ProducingPower && engine.AllowsDriveInput ? input : 0;
	}
}

public class KDAMount : PartModule
{
	/// <summary>
	/// Alignment runs only in the editor, once per frame.
	/// </summary>
	void Update() { if (HighLogic.LoadedSceneIsEditor) AlignEditor(); }
	// Keep the wheel aligned to the body mount. Left/right choice uses the
	// wheel's position relative to the body; the right side is mirrored.
	void AlignEditor()
	{
		// Alignment applies only when the parent part carries a KDAEngine.
		if (part == null || part.parent == null || part.parent.partInfo == null || part.parent.FindModuleImplementing<KDAEngine>() == null) return;
		Transform host = part.parent.transform;
		// A negative x in the host's local space counts as the right side.
		bool right = host.InverseTransformPoint(part.transform.position).x < 0;
		// Apply the suspension's toe to both sides. The right side is mirrored
		// separately below, so toe-in remains toe-in.
		KDASuspension suspension = part.FindModuleImplementing<KDASuspension>();
		// Toe is clamped to ±0.5 degrees and is 0 without a suspension module.
		float toe = suspension != null ? Mathf.Clamp(suspension.toeIn, -.5f, .5f) : 0f;
		Quaternion desired = host.rotation * Quaternion.Euler(0, 0, right ? -toe : toe) * Quaternion.Euler(-90, 0, 0) *
			(right ? Quaternion.Euler(0, 180, 0) : Quaternion.identity);
		// Differences under 0.01 degrees are ignored, so a part already aligned is not rewritten
		// every frame.
		if (Quaternion.Angle(part.transform.rotation, desired) < .01f) return;
		part.transform.rotation = desired;
		// The attach rotations are stored relative to the host and kept equal, so the editor's
		// stored attachment matches the new pose.
		part.attRotation = Quaternion.Inverse(host.rotation) * desired;
		part.attRotation0 = part.attRotation;
	}
	public override string GetInfo() => "Automatically aligns the complete wheel when attached to the vehicle body. No manual tire rotation needed.";
}


/// <summary>Adjustable wheel grip. Scales this part's parametric tire friction; no global friction value is changed.</summary>
public class KDAGrip : PartModule
{
	[KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Tire grip multiplier", guiFormat = "F2"), UI_FloatRange(minValue = .4f, maxValue = 3f, stepIncrement = .1f)]
	public float gripMultiplier = 1f;
	/// <summary>
	/// Holds the unscaled coefficients, the last applied scale (-1 forces a push) and the
	/// controller that last received friction.
	/// </summary>
	ModuleWheelBase wheelBase; float adherent, peak, limit, lastGrip = -1f; KSPWheelController appliedController;
	/// <summary>
	/// An external scale on top of the grip multiplier; it is clamped to 0.2–1.5 when used.
	/// </summary>
	public float BurnoutScale = 1f;
	public override void OnStart(StartState state)
	{
		base.OnStart(state); wheelBase = part.FindModuleImplementing<ModuleWheelBase>(); if (wheelBase == null) return;
		// Auto friction is disabled, the multiplier is pinned to 1 and the related UI is hidden,
		// so grip is changed only through gripMultiplier.
		wheelBase.autoFriction = false; wheelBase.frictionMultiplier = 1f;
		var fields = new[] { "frictionMultiplier", "autoFriction" };
		foreach (string n in fields) { BaseField f = wheelBase.Fields[n]; if (f != null) { f.guiActiveEditor = false; f.guiActive = false; } }
		BaseEvent toggle = wheelBase.Events["EvtAutoFrictionToggle"]; if (toggle != null) { toggle.guiActiveEditor = false; toggle.guiActive = false; }
		// Keep each part's original coefficients, preferring the loaded part config values when available.
		adherent = wheelBase.frictionAdherent; peak = wheelBase.frictionPeak; limit = wheelBase.frictionLimit;
		// The part config's ModuleWheelBase values override the live ones, but only for keys that
		// parse correctly.
		if (part.partInfo != null && part.partInfo.partConfig != null)
			foreach (ConfigNode node in part.partInfo.partConfig.GetNodes("MODULE"))
				if (node.GetValue("name") == "ModuleWheelBase") { adherent = ReadCoefficient(node, "frictionAdherent", adherent); peak = ReadCoefficient(node, "frictionPeak", peak); limit = ReadCoefficient(node, "frictionLimit", limit); }
		// Clearing lastGrip makes the first Apply push values even when the scale is 1.
		lastGrip = -1f; Apply();
	}
	static float ReadCoefficient(ConfigNode node, string key, float fallback)
	{
		float value;
		// Missing, unparseable, NaN, infinite or negative values fall back to the current
		// coefficient.
		return float.TryParse(node.GetValue(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0? value : fallback;
	}
	public override void OnUpdate() { Apply(); }
	void Apply()
	{
		if (wheelBase == null) return;
		gripMultiplier = Mathf.Clamp(gripMultiplier, .4f, 3f);
		// The total scale is the grip multiplier times the clamped burnout scale; grip 2 with
		// burnout 0.5 gives 1.0.
		float scale = gripMultiplier * Mathf.Clamp(BurnoutScale, .2f, 1.5f);
		bool flight = HighLogic.LoadedSceneIsFlight && wheelBase.Wheel != null;
		// Skips the update only when the scale is unchanged and, in flight, the same controller is
		// still in parametric mode. A new controller or a model change forces another push.
		if (Mathf.Approximately(lastGrip, scale) && (!flight || (appliedController == wheelBase.Wheel && wheelBase.Wheel.tireFriction.model == VehiclePhysics.TireFriction.Model.Parametric))) return;
		// The coefficients are always derived from the stored originals, so repeated applies don't
		// compound.
		wheelBase.frictionAdherent = adherent * scale; wheelBase.frictionPeak = peak * scale; wheelBase.frictionLimit = limit * scale; lastGrip = scale;
		if (flight && wheelBase.Wheel != null)
		{
			appliedController = wheelBase.Wheel;
			VehiclePhysics.TireFriction friction = wheelBase.Wheel.tireFriction;
			friction.model = VehiclePhysics.TireFriction.Model.Parametric;
			// Each curve point keeps the wheel's start slip as x and takes the scaled coefficient
			// times frictionMultiplier (pinned to 1) as y.
			friction.settings.adherent = new Vector2(wheelBase.adherentStart, wheelBase.frictionAdherent * wheelBase.frictionMultiplier);
			friction.settings.peak = new Vector2(wheelBase.peakStart, wheelBase.frictionPeak * wheelBase.frictionMultiplier);
			friction.settings.limit = new Vector2(wheelBase.limitStart, wheelBase.frictionLimit * wheelBase.frictionMultiplier);
			// The curves are rebuilt after the points change, then the wheel base refreshes its
			// friction.
			friction.SetupFrictionCurves(); wheelBase.UpdateFriction();
		}
	}
	public override string GetInfo() => "Adjust tire grip in the editor (0.40–3.00). Default 1.00. Wheel setup is editor-only.";
}

/// <summary>Hybrid per-part sound controls. No protected audio or engine method is redefined.</summary>
public class KDAAudio : PartModule
{
	[KSPField(isPersistant = true, guiActive = true, guiName = "Engine volume", guiFormat = "P0"), UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = .05f)]
	public float engineVolume = .65f;
	[KSPField(isPersistant = true)] public float engineTone = .55f;
	[KSPField(isPersistant = true)] public float turboVolume = .55f;
	[KSPField(isPersistant = true)] public float bodyLevel = 1; [KSPField(isPersistant = true)] public float pulseLevel = 1;
	[KSPField(isPersistant = true)] public float textureLevel = 1; [KSPField(isPersistant = true)] public float intakeLevel = 1;
	[KSPField(isPersistant = true)] public float bovVolume = .55f; [KSPField(isPersistant = true)] public float shiftLevel = 1; [KSPField(isPersistant = true)] public float idleLevel = .7f;
	[KSPField(isPersistant = true)] public int exhaustSound;
	[KSPField(isPersistant = true)] public int engineVoice;
	KDAHybridAudio hybrid;
	public int PopEvents => hybrid == null ? 0 : hybrid.PopEvents;
	public int BovEvents => hybrid == null ? 0 : hybrid.BovEvents;
	public bool LoopsPlaying => hybrid != null && hybrid.Playing;
	public float EnginePitch => hybrid == null ? 0 : hybrid.Pitch;
	public override void OnStart(StartState state)
	{
		base.OnStart(state);
		// The audio component exists only in flight; in the editor Update has nothing to drive.
		if (!HighLogic.LoadedSceneIsFlight) return;
		hybrid = gameObject.AddComponent<KDAHybridAudio>();
		// The generic module passes no voice layout and zero displacement.
		hybrid.Initialize(part, "", 0f);
	}
	void Update()
	{
		if (hybrid != null)
		{
			hybrid.SetMix(bodyLevel, pulseLevel, textureLevel, intakeLevel, bovVolume, shiftLevel, idleLevel);
			// Mix levels are pushed before each tick, so changes to the persisted fields take
			// effect on the next frame.
			hybrid.Tick(engineVolume, turboVolume, exhaustSound, engineVoice, engineTone);
		}
	}
	/// <summary>
	/// Removes the added audio component along with this module.
	/// </summary>
	void OnDestroy() { if (hybrid != null) Destroy(hybrid); }
	public override string GetInfo() => "Original KDA hybrid engine audio with automatic voice, tone, load, shift and limiter response. Shared banks; no exported recordings.";
}

public static class KDAAudioMix
{
	public const float EngineGain = 0.9f;
	/// <summary>
	/// The exhaust gain for the selected mode scales the standard volume, clamped to 0–1.
	/// </summary>
	public static float ExhaustVolume(float standard, int mode) => Mathf.Clamp01(standard * (float)HybridAudioCore.ExhaustGain(mode));
	/// <summary>
	/// Sets up fully 3D logarithmic rolloff; engine sources start attenuating at 20 instead of 12,
	/// and all sources use a maximum distance of 160.
	/// </summary>
	public static void Configure(AudioSource source, bool engine) { source.spatialBlend = 1; source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = engine ? 20 : 12; source.maxDistance = 160; }
	// Put two recordings on the same loudness scale with one common gain.
	// Clipping protection stays conservative.
	public static bool NormalizePair(AudioClip off, AudioClip on, out AudioClip normalizedOff, out AudioClip normalizedOn)
	{
		// The outputs start as the input clips, so every false return leaves the caller with
		// unchanged audio.
		normalizedOff = off; normalizedOn = on;
		if (off == null || on == null) return false;
		// The buffers hold interleaved samples for all channels.
		float[] a = new float[off.samples * off.channels], b = new float[on.samples * on.channels];
		if (!off.GetData(a, 0) || !on.GetData(b, 0))
		{
			Debug.LogWarning("[KDA Audio] Clip cannot be read for level calibration; using original audio");
			return false;
		}
		float peakA, rmsA, peakB, rmsB;
		Measure(a, out peakA, out rmsA);
		Measure(b, out peakB, out rmsB);
		float peak = Mathf.Max(peakA, peakB), rms = Mathf.Max(rmsA, rmsB);
		// Near-silent clips are left unscaled so the gain can't blow up.
		if (peak < 1e-5f || rms < 1e-5f) return false;
		// Target an RMS of 0.24 under a 0.72 peak ceiling; the same gain applies to both clips.
		float gain = Mathf.Clamp(Mathf.Min(0.24f / rms, 0.72f / peak), 0.05f, 64f);
		// A gain within 1% of unity isn't worth new clips, so the originals are kept.
		if (Mathf.Abs(gain - 1f) < .01f) return false;
		for (int i = 0; i < a.Length; i++) a[i] *= gain;
		for (int i = 0; i < b.Length; i++) b[i] *= gain;
		// New non-streamed clips receive the scaled data; the source clips are left untouched.
		normalizedOff = AudioClip.Create(off.name + " KDA level", off.samples, off.channels, off.frequency, false);
		normalizedOff.SetData(a, 0);
		normalizedOn = AudioClip.Create(on.name + " KDA level", on.samples, on.channels, on.frequency, false);
		normalizedOn.SetData(b, 0);
		return true;
	}
	static void Measure(float[] samples, out float peak, out float rms)
	{
		peak = 0; double sum = 0;
		foreach (float value in samples)
		{
			peak = Mathf.Max(peak, Mathf.Abs(value));
			sum += (double)value * value;
		}
		// The RMS spans all interleaved channels; an empty buffer yields 0 instead of dividing by
		// zero.
		rms = (float)Math.Sqrt(sum / Math.Max(1, samples.Length));
	}
}

/// <summary>Per-part KDA hybrid engine audio controls with an optional voice layout and displacement.</summary>
public class KDASampleAudio : PartModule
{
	[KSPField(isPersistant = true, guiActive = true, guiName = "Engine volume", guiFormat = "P0"), UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = .05f)]
	public float volume = .7f;
	[KSPField(isPersistant = true)] public float engineTone = .55f;
	[KSPField(isPersistant = true)] public float turboVolume = .55f;
	[KSPField(isPersistant = true)] public float bodyLevel = 1; [KSPField(isPersistant = true)] public float pulseLevel = 1;
	[KSPField(isPersistant = true)] public float textureLevel = 1; [KSPField(isPersistant = true)] public float intakeLevel = 1;
	[KSPField(isPersistant = true)] public float bovVolume = .55f; [KSPField(isPersistant = true)] public float shiftLevel = 1; [KSPField(isPersistant = true)] public float idleLevel = .7f;
	[KSPField] public string audioRoot = "";
	[KSPField] public string sampleRpms = "";
	/// <summary>
	/// The voice layout and displacement are passed to the hybrid audio when it starts.
	/// </summary>
	[KSPField] public string voiceLayout = "";
	[KSPField] public float voiceDisplacement = 0f;
	[KSPField(isPersistant = true)] public int exhaustSound;
	[KSPField(isPersistant = true)] public int engineVoice;
	/// <summary>
	/// Always reports 0; this module never normalizes clip pairs itself.
	/// </summary>
	public int NormalizedClipPairs => 0;
	KDAHybridAudio hybrid;
	public override void OnStart(StartState state)
	{
		base.OnStart(state);
		if (!HighLogic.LoadedSceneIsFlight) return;
		hybrid = gameObject.AddComponent<KDAHybridAudio>();
		hybrid.Initialize(part, voiceLayout, voiceDisplacement);
	}
	void Update()
	{
		if (hybrid != null)
		{
			hybrid.SetMix(bodyLevel, pulseLevel, textureLevel, intakeLevel, bovVolume, shiftLevel, idleLevel);
			hybrid.Tick(volume, turboVolume, exhaustSound, engineVoice, engineTone);
		}
	}
	void OnDestroy() { if (hybrid != null) Destroy(hybrid); }
	public override string GetInfo() => "Original KDA hybrid audio: automatic engine voice, shared loops and live intake/boost details. Exported recordings are not played.";
}
