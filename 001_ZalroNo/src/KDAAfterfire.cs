/*
 * Maps canvas raycasts into a fixed 1440×900 top-left screen space so the garage can decide which
 * points block stock input, and plays exhaust pops and bangs. Each unpaused frame, KDAAfterfire
 * steps a plume model and a trigger model from the engine's state. On a trigger it picks pop or
 * bang, builds its clips and AudioSource on first use, and sets volume from game, engine-body and
 * afterfire levels before playing one of three variations. Pausing pauses the source; a missing or
 * packed engine, warp above 1x, or the engine stopping all stop it.
 */
using System;
using UnityEngine;
using ZalroNo;

public sealed class KDAGarageInputShield : MonoBehaviour, ICanvasRaycastFilter
{
    public KDAGarage Garage;
    public bool IsRaycastLocationValid(Vector2 point, Camera camera)
    {
        // Unity passes a bottom-left-origin point, so it is scaled to 1440×900 and y is flipped.
        // On a 1920×1080 screen, (960, 810) becomes (720, 225). With no Garage set it returns
        // false, letting the raycast pass through.
        return Garage != null && Garage.StockPointerBlocked(new Vector2(point.x * 1440f / Screen.width, (Screen.height - point.y) * 900f / Screen.height));
    }
}

// Exhaust pops and bangs on throttle lift and shifts, drawn from a
// fixed-seed RNG of their own.
public sealed class KDAAfterfire : MonoBehaviour
{
    public KDAEngine Engine;
    public int Serial { get; private set; }
    public bool Bang { get; private set; }
    // Count of pop and bang sounds this instance actually played.
    public int SoundEvents { get; private set; }
    // 0..1 strength of the flame behind the exhaust, read by rendering.
    public float FlamePlume { get; private set; }
    public bool HasSoundClips { get { return popClips != null && bangClips != null; } }
    readonly ExhaustCore core = new ExhaustCore();
    readonly FlamePlumeCore plume = new FlamePlumeCore();
    /// <summary>
    /// One generator feeds the trigger roll, the bang choice, the pitch and the clip variation, so
    /// any change to the order of these calls changes the whole sequence.
    /// </summary>
    System.Random random = new System.Random(48217);
    AudioClip[] popClips, bangClips;
    AudioSource source;
    bool paused;
    /// <summary>
    /// Runs once, since a non-null source returns early. Clips are built in the same call, so they
    /// exist whenever the source does.
    /// </summary>
    void EnsureSound()
    {
        if (source != null) return;
        popClips = new AudioClip[3]; bangClips = new AudioClip[3];
        for (int i = 0; i < 3; i++) { popClips[i] = MakeClip(false, i); bangClips[i] = MakeClip(true, i); }
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false; source.loop = false; source.volume = 0f;
        KDAAudioMix.Configure(source, false);
        source.dopplerLevel = .1f;
    }
    /// <summary>
    /// Returns variation 0. The caller owns the new clip and must destroy it.
    /// </summary>
    public static AudioClip MakeClip(bool bang) { return MakeClip(bang, 0); }
    static AudioClip MakeClip(bool bang, int variation)
    {
        float[] data = AfterfireSoundCore.Samples(bang, variation);
        AudioClip clip = AudioClip.Create((bang ? "KDA exhaust bang " : "KDA exhaust pop ") + variation, data.Length, 1, AfterfireSoundCore.Rate, false);
        clip.SetData(data, 0); return clip;
    }
    void Update()
    {
        if (Engine == null || Engine.vessel == null || Engine.part.packed)
        {
            FlamePlume = 0f;
            if (source != null) source.Stop();
            return;
        }
        // The paused flag makes Pause and UnPause each run once per pause, not every frame.
        if (FlightDriver.Pause || Time.timeScale == 0f) { if (source != null && !paused) { source.Pause(); paused = true; } return; }
        if (paused) { if (source != null) source.UnPause(); paused = false; }
        // Plume colour is a graphical cue, so it shuts off once warp is engaged.
        if (TimeWarp.CurrentRate > 1f) { FlamePlume = 0f; if (source != null) source.Stop(); return; }
        // Both models are stepped before the engine-running check, so they see every unpaused,
        // unwarped frame, including frames with the engine off.
        FlamePlume = (float)plume.Step(Time.deltaTime, Engine.engineRunning, Engine.afterfireTune, Engine.RequestedThrottle,
            Engine.engineRpm, Engine.IsShifting, Engine.afterfireAmount, Engine.flameDuration);
        bool trigger = core.Step(Time.deltaTime, Engine.engineRunning, Engine.RequestedThrottle, Engine.engineRpm,
            Engine.ShiftSerial, Engine.selectedGear, Engine.inductionSetup == 3, Engine.boostBar,
            random.NextDouble(), Engine.afterfireAmount, Engine.afterfireTune);
        if (!Engine.engineRunning) { if (source != null) source.Stop(); return; }
        if (!trigger) return;
        Serial++;
        // Chance of a bang: tune 2 gives 3%, tune 1 gives 18%, any other tune 40%.
        Bang = random.NextDouble() < (Engine.afterfireTune == 2 ? .03 : (Engine.afterfireTune == 1 ? .18 : .4));
        EnsureSound();
        KDASampleAudio sample = Engine.part.FindModuleImplementing<KDASampleAudio>();
        KDAAudio synth = Engine.part.FindModuleImplementing<KDAAudio>();
        // The sample exhaust uses its own 0..1 level.
        float bodyVolume = sample != null ? sample.volume : (synth != null ? synth.engineVolume : 1f);
        int profile = sample != null ? sample.exhaustSound : (synth != null ? synth.exhaustSound : 0);
        source.volume = KDAAudioMix.ExhaustVolume(
            Mathf.Clamp01(GameSettings.SHIP_VOLUME) * Mathf.Clamp01(bodyVolume) * Mathf.Clamp01(Engine.afterfireVolume), profile)
            * (float)AfterfireSoundCore.TuneGain(Engine.afterfireTune);
        // Pitch varies between 0.96 and 1.04.
        source.pitch = .96f + (float)random.NextDouble() * .08f;
        // With zero volume nothing plays and SoundEvents stays put, though Serial and Bang have
        // already advanced.
        if (source.volume > 0f)
        {
            int variation = random.Next(3);
            source.PlayOneShot(Bang ? bangClips[variation] : popClips[variation], Bang ? .8f : .65f);
            SoundEvents++;
        }
    }
    void OnDestroy()
    {
        if (source != null) { source.Stop(); Destroy(source); }
        if (popClips != null) foreach (AudioClip clip in popClips) if (clip != null) Destroy(clip);
        if (bangClips != null) foreach (AudioClip clip in bangClips) if (clip != null) Destroy(clip);
    }
}
