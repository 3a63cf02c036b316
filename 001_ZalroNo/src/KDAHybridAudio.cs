/*
 * Drives one car's engine sound in flight. Initialize builds twelve looping combustion sources,
 * plus intake, turbo, blow-off and pop sources. Each Tick first runs the shared Budget pass, which
 * every quarter second marks at most four nearby running cars audible and stops the rest. Tick
 * then eases the SetMix levels, steps the rpm/load envelope and makes two Layer calls for the
 * adjacent rpm bands. Configure resolves and caches the clip bank for the chosen family, and Stop
 * resets the sources and band slots so the next Layer reloads clips. The client list, clip cache,
 * listener and budget timer are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZalroNo;

// Combustion voice per running engine: 12 synchronized loop voices blended
// across two adjacent rpm bands, two load offsets and three stems, with
// rpm-driven pitch plus intake, turbo, blow-off and shift-pop effects.
// Only a limited number of nearby cars are audible at once.
public sealed class KDAHybridAudio : MonoBehaviour
{
    /// <summary>
    /// Resource path prefix under which the intake loop and the per-family stem banks are looked
    /// up.
    /// </summary>
    private const string Root = "KDAVehicles/Sounds/Hybrid/";
    public const int MaximumAudibleCars = 4;
    /// <summary>
    /// Every initialized instance; Budget ranks them and OnDestroy removes them.
    /// </summary>
    private static readonly List<KDAHybridAudio> clients =
        new List<KDAHybridAudio>();
    // Shared clip banks per layout family: rpm_<band>_<offset> for each stem,
    // loaded once and reused by every car.
    private static readonly string[] StemNames = { "body", "pulses", "texture" };
    /// <summary>
    /// Keyed by family name; each entry holds 48 clips indexed (band * 2 + offset) * 3 + stem, so
    /// band 3, offset 1, stem 2 sits at 23.
    /// </summary>
    private static readonly Dictionary<string, AudioClip[]> cache =
        new Dictionary<string, AudioClip[]>();
    /// <summary>
    /// Real time before which Budget skips re-ranking; Initialize and OnDestroy set it to 0 so the
    /// next Tick re-ranks at once.
    /// </summary>
    private static float nextBudget;
    private static Transform listener;

    public void SetMix(float body, float pulses, float texture,
        float intakeGain, float bovGain, float shiftGain, float idleGain)
    {
        // These are only targets: Tick eases levels toward desired with a 50 ms time constant, so
        // changes fade in. Slots 0-2 scale the stems, 3 the intake, 4 the blow-off, 5 the shift
        // pop and 6 the idle floor. NaN or infinity falls back to the first number, and other
        // values are clamped to the last two.
        desired[0] = (float)HybridAudioCore.Clean(body, 1, 0, 2);
        desired[1] = (float)HybridAudioCore.Clean(pulses, 1, 0, 3);
        desired[2] = (float)HybridAudioCore.Clean(texture, 1, 0, 3);
        desired[3] = (float)HybridAudioCore.Clean(intakeGain, 1, 0, 3);
        desired[4] = (float)HybridAudioCore.Clean(bovGain, 0.55, 0, 1);
        desired[5] = (float)HybridAudioCore.Clean(shiftGain, 1, 0, 2);
        desired[6] = (float)HybridAudioCore.Clean(idleGain, 0.7, 0, 1);
    }

    public int PopEvents { get; private set; }
    public int BovEvents { get; private set; }
    public string Family { get { return family; } }
    public bool Playing { get { return playing; } }
    /// <summary>
    /// Reports the first combustion voice's pitch, or 0 before Initialize has created it.
    /// </summary>
    public float Pitch { get { return voices[0] == null ? 0 : voices[0].pitch; } }
    public static int AudibleCars { get; private set; }
    /// <summary>
    /// Two band slots × two load offsets × three stems; the index is (slot * 2 + offset) * 3 +
    /// stem.
    /// </summary>
    private readonly AudioSource[] voices = new AudioSource[12];
    /// <summary>
    /// Marks voices with a pending or running scheduled start, so Layer does not schedule them
    /// again.
    /// </summary>
    private readonly bool[] scheduled = new bool[12];
    /// <summary>
    /// Band loaded in each slot, or -1 when the slot is empty; Stop resets both so clips are
    /// reassigned.
    /// </summary>
    private readonly int[] loadedBand = { -1, -1 };
    private readonly HybridAudioEnvelope envelope = new HybridAudioEnvelope();
    private readonly BoostReleaseTrigger release = new BoostReleaseTrigger();
    private Part part;
    private KDAEngine engine;
    private GameObject voiceObject;
    private GameObject effectsObject;
    private AudioLowPassFilter filter;
    private AudioSource intake, turbo, bov, pop;
    private AudioClip popClip;
    private AudioClip[] clips;
    private string family = "";
    private string layout = "";
    private double liters = 2;
    private int selected = -1;
    private int shiftSerial;
    private bool audible, playing, failed, ready;
    private float lastTick;
    private double startDsp;
    private int budgetId;
    /// <summary>
    /// Current mix levels, in the same slot order as desired, eased toward it on each Tick.
    /// </summary>
    private readonly float[] levels =
        { 1f, 1f, 1f, 1f, 0.55f, 1f, 0.7f };
    private readonly float[] desired =
        { 1f, 1f, 1f, 1f, 0.55f, 1f, 0.7f };

    public void Initialize(Part owner, string sourceLayout, float displacement)
    {
        part = owner; engine = part.FindModuleImplementing<KDAEngine>();
        layout = sourceLayout ?? "";
        liters = HybridAudioCore.Displacement(engine == null ? "" :
            engine.importedEngineName, displacement);
        // ready stays false while sources are built, so Tick does nothing meanwhile; the instance
        // ID is the stable tie-breaker in Budget.
        ready = false; budgetId = GetInstanceID();
        lastTick = Time.realtimeSinceStartup;
        voiceObject = new GameObject("KDA hybrid combustion");
        voiceObject.transform.SetParent(part.transform, false);
        // All twelve combustion voices sit on the object that also carries the low-pass filter.
        for (int i = 0; i < voices.Length; i++)
            voices[i] = Source(voiceObject, true, true);
        filter = voiceObject.AddComponent<AudioLowPassFilter>();
        filter.lowpassResonanceQ = 0.85f;
        filter.cutoffFrequency = 5000;
        effectsObject = new GameObject("KDA hybrid detail");
        effectsObject.transform.SetParent(part.transform, false);
        intake = Effect(Root + "intake", true);
        turbo = Effect("KDAVehicles/Sounds/kda_turbo", true);
        bov = Effect("KDAVehicles/Sounds/kda_bov", false);
        popClip = KDAAfterfire.MakeClip(true);
        pop = Source(effectsObject, false, false);
        pop.clip = popClip;
        // Starts from the engine's current serial, so a shift counted before this call does not
        // fire an event on the first Tick.
        shiftSerial = engine == null ? 0 : engine.ShiftSerial;
        // Zeroing nextBudget makes the next Tick re-rank with this car included.
        ready = true; clients.Add(this); nextBudget = 0;
    }

    private static AudioSource Source(GameObject obj, bool loop,
        bool combustion = false)
    {
        AudioSource s = obj.AddComponent<AudioSource>();
        s.loop = loop; s.playOnAwake = false; s.volume = 0;
        KDAAudioMix.Configure(s, combustion); s.dopplerLevel = 0.15f;
        // Unity treats lower priority numbers as more important, so combustion voices outrank the
        // effect sources.
        s.priority = combustion ? 96 : 128;
        return s;
    }
    private AudioSource Effect(string path, bool loop)
    {
        AudioSource s = Source(effectsObject, loop);
        s.clip = GameDatabase.Instance.GetAudioClip(path);
        return s;
    }
    private bool Configure(int choice)
    {
        // The same choice returns the earlier outcome without reloading.
        if (choice == selected) return !failed;
        // Stops first so voices holding the old family's clips are silenced and both band slots
        // are marked empty.
        selected = choice; Stop(); failed = false;
        family = HybridAudioCore.Resolve(layout, engine == null ? "" :
            engine.importedEngineName, choice);
        // A cached bank is reused unless it is absent, the wrong size or its first clip is null.
        if (!cache.TryGetValue(family, out clips) || clips == null ||
            clips.Length != 48 || clips[0] == null)
        {
            clips = new AudioClip[48];
            for (int series = 0; series < 8; series++)
                for (int offset = 0; offset < 2; offset++)
                    for (int stem = 0; stem < 3; stem++)
                        clips[(series * 2 + offset) * 3 + stem] =
                            GameDatabase.Instance.GetAudioClip(
                                Root + "stems/" + family + "/" +
                                StemNames[stem] + "/rpm_" + series +
                                "_" + offset);
            cache[family] = clips;
        }
        // One missing clip marks the whole bank failed, and Tick then stays silent for this choice
        // until a different choice loads.
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] == null) { failed = true; break; }
        if (failed) Debug.LogError("[KDA Hybrid Audio] Missing shared " + family +
            " bank. Install this branch's complete base GameData; exported " +
            "recordings are not used as fallback.");
        else Debug.Log("[KDA Hybrid Audio] " + part.name + " voice=" + family +
            "; shared clips; max 12 synchronized tuning loops/car and 4 audible cars. " +
            "Auto V8 uses cross-plane; boxer4 uses unequal-header preset.");
        return !failed;
    }

    private bool Eligible()
    {
        // A car only counts while its engine runs, in flight, on an unpacked vessel.
        return engine != null && part != null && part.vessel != null &&
            !part.vessel.packed && engine.engineRunning && HighLogic.LoadedSceneIsFlight;
    }
    private static void Budget()
    {
        float now = Time.realtimeSinceStartup;
        // Runs at most once every 0.25 s of real time, however many instances call it.
        if (now < nextBudget) return;
        nextBudget = now + 0.25f;
        // Distances are measured from the flight camera, else the main camera; when neither
        // exists, the previous listener is kept.
        if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
            listener = FlightCamera.fetch.mainCamera.transform;
        else if (Camera.main != null) listener = Camera.main.transform;
        AudibleCars = 0;
        foreach (KDAHybridAudio client in clients) client.audible = false;
        // Each pass picks the best car not yet chosen, so the slots fill in rank order.
        for (int slot = 0; slot < MaximumAudibleCars; slot++)
        {
            KDAHybridAudio winner = null;
            double best = double.MaxValue;
            foreach (KDAHybridAudio client in clients)
            {
                if (client == null || client.audible || !client.Eligible()) continue;
                bool active = client.part.vessel == FlightGlobals.ActiveVessel;
                // Without a listener only the active vessel gets a finite distance, and every
                // other car is then skipped.
                double distance = listener != null ?
                    (client.part.transform.position - listener.position).sqrMagnitude
                    : active ? 0 : double.MaxValue;
                // This is a squared distance, so cars farther than 160 m never qualify.
                if (distance > 25600) continue;
                // The -100000 bonus exceeds any qualifying squared distance, so the active vessel
                // outranks every other car; ties go to the lower instance ID.
                double key = distance + (active ? -100000 : 0);
                if (key < best || (key == best && winner != null &&
                    client.budgetId < winner.budgetId))
                { best = key; winner = client; }
            }
            if (winner == null) break;
            winner.audible = true; AudibleCars++;
        }
        // Cars that lost their slot are silenced here instead of waiting for their own Tick.
        foreach (KDAHybridAudio client in clients)
            if (client != null && !client.audible) client.Stop();
    }
    public void Tick(float volume, float fxVolume, int pipe, int voice, float tone)
    {
        if (!ready || engine == null) return;
        volume = (float)HybridAudioCore.Clean(volume, 0.7, 0, 1);
        fxVolume = (float)HybridAudioCore.Clean(fxVolume, 0.55, 0, 1);
        tone = (float)HybridAudioCore.Clean(tone, 0.55, 0, 1);
        Budget(); float now = Time.realtimeSinceStartup;
        // dt is capped at 0.1 s, so a stall cannot jump the envelope or levels in one step.
        float dt = Mathf.Clamp(now - lastTick, 0, 0.1f); lastTick = now;
        for (int slot = 0; slot < levels.Length; slot++)
            levels[slot] = Mathf.Lerp(levels[slot], desired[slot],
                1 - (float)Math.Exp(-dt / 0.05));
        // The serial and the boost-release trigger advance even on silent frames, so a shift while
        // muted is used up and does not sound later.
        bool shifted = engine.ShiftSerial != shiftSerial;
        shiftSerial = engine.ShiftSerial;
        bool boostRelease = release.Step(engine.RequestedThrottle, false,
            engine.HasTurbo, engine.boostBar);
        // Silent when Budget left the car out, when paused, when time warp is above 1x or in map
        // view.
        bool run = Eligible() && audible && Time.timeScale > 0 &&
            TimeWarp.CurrentRate <= 1 && !PauseMenu.isOpen && !MapView.MapIsEnabled;
        float master = Mathf.Clamp01(GameSettings.SHIP_VOLUME);
        if (!run || master <= 0 || volume <= 0) { Stop(); return; }
        // 0 selects automatic resolution; 1 to Families.Length pick a family directly.
        if (!Configure(Mathf.Clamp(voice, 0, HybridAudioCore.Families.Length))) return;
        // On a fresh start the envelope jumps to the current rpm and throttle instead of sweeping
        // from stale values; Gain is still 0 after Stop, so the sound fades in.
        if (!playing)
        {
            envelope.Rpm = HybridAudioCore.Clean(engine.engineRpm, 900, 300, 24000);
            envelope.Load = HybridAudioCore.Clean(engine.AudioThrottle, 0, 0, 1);
        }
        // The rev limiter or a shift lowers the envelope's gain target to 0.52.
        envelope.Step(dt, engine.engineRpm, engine.AudioThrottle,
            engine.AtRevLimiter || engine.IsShifting, true);
        float load = (float)envelope.Load;
        // The idle level applies at idle and blends to full as rpm or throttle rises: with idle
        // level 0.7, IdleBlend 0 gives 0.7 and IdleBlend 1 gives 1.
        float gain = master * Mathf.Clamp01(volume) * (float)envelope.Gain *
            (levels[6] + (1 - levels[6]) * (float)HybridAudioCore.IdleBlend(
                envelope.Rpm, engine.idleRpm, envelope.Load));
        // Crossfades the two recorded bands around the rpm: at 2600 rpm the band is 2 (2000 rpm)
        // and blend is 0.5, so bands 2 and 3 each play at half weight.
        int band = HybridAudioCore.Band(envelope.Rpm);
        float blend = (float)HybridAudioCore.Blend(envelope.Rpm, band);
        Layer(band, 1 - blend, load, gain, pipe);
        Layer(band + 1, blend, load, gain, pipe);
        playing = true;
        float cutoff = (float)HybridAudioCore.ToneCutoff(
            tone, load, pipe, liters,
            HybridAudioCore.IdleBlend(envelope.Rpm, engine.idleRpm, envelope.Load));
        // The cutoff glides with a 70 ms time constant instead of stepping.
        filter.cutoffFrequency = Mathf.Lerp(filter.cutoffFrequency, cutoff,
            1 - (float)Math.Exp(-dt / 0.07));
        filter.lowpassResonanceQ = (float)HybridAudioCore.ExhaustQ(pipe);
        if (intake.clip != null)
        { intake.pitch = .75f + Mathf.Clamp01(engine.engineRpm / 16000f) * .65f;
          intake.volume = gain * levels[3] * load *
              (.07f + .08f * Mathf.Clamp01(tone));
          Loop(intake); }
        if (turbo.clip != null)
        { float fill = Mathf.Clamp01(engine.boostBar / Mathf.Max(.1f, engine.HudMaximumBoost));
          // inductionSetup 4 takes the rpm-driven roots branch; otherwise the whine follows
          // TurboRotor and is only heard with a turbo, scaled by boost fill.
          bool roots = engine.inductionSetup == 4;
          turbo.pitch = roots ? .65f + Mathf.Clamp(engine.engineRpm / 6500f, .1f, 1.7f)
              : .65f + Mathf.Clamp01(engine.TurboRotor) * .95f;
          turbo.volume = master * Mathf.Clamp01(fxVolume) * (roots
              ? (.05f + .15f * load) * Mathf.Clamp01(engine.engineRpm / 6500f)
              : engine.HasTurbo ? fill * .35f : 0);
          Loop(turbo); }
        // Blow-off fires on a detected boost release, or on a shift with a turbo above 0.08 bar;
        // the one-shot scale is boost fill clamped to 0.1-0.8.
        if (bov.clip != null && (boostRelease || (shifted && engine.HasTurbo &&
            engine.boostBar > .08f)))
        { bov.volume = master * Mathf.Clamp01(fxVolume) * levels[4];
          bov.Stop(); bov.PlayOneShot(bov.clip, Mathf.Clamp(engine.boostBar /
              Mathf.Max(.1f, engine.HudMaximumBoost), .1f, .8f)); BovEvents++; }
        // Shift pops only play for transmissionSetup 2 and are skipped when the computed volume is
        // near zero.
        if (shifted && engine.transmissionSetup == 2 && pop.clip != null)
        { pop.volume = KDAAudioMix.ExhaustVolume(master * Mathf.Clamp01(volume) *
                Mathf.Clamp01(engine.afterfireVolume) *
                Mathf.Clamp01(engine.afterfireAmount), pipe)
              * (float)AfterfireSoundCore.TuneGain(engine.afterfireTune)
              * levels[5];
          if (pop.volume > .001f) { pop.Stop(); pop.PlayOneShot(pop.clip, .45f); PopEvents++; } }
    }
    private void Layer(int index, float weight, float load, float gain, int pipe)
    {
        // Adjacent bands always land in different slots, so moving up one band reloads only the
        // slot that held the band now two away, while the other slot keeps playing.
        int slot = index % 2;
        bool changed = loadedBand[slot] != index;
        if (changed)
        { loadedBand[slot] = index; startDsp = AudioSettings.dspTime + .012; }
        for (int offset = 0; offset < 2; offset++)
            for (int stem = 0; stem < 3; stem++)
            {
                // vi addresses the voice in this slot; the clip index addresses the same offset
                // and stem within this band of the bank.
                int vi = (slot * 2 + offset) * 3 + stem;
                AudioSource source = voices[vi];
                AudioClip clip = clips[(index * 2 + offset) * 3 + stem];
                if (changed) { source.Stop(); scheduled[vi] = false; source.clip = clip; }
                source.pitch = (float)HybridAudioCore.Pitch(
                    envelope.Rpm, index, clip.samples, clip.frequency);
                // Offset 1 is weighted by load and offset 0 by 1 - load, so the two recordings
                // crossfade with throttle.
                source.volume = KDAAudioMix.ExhaustVolume(gain * weight *
                    (offset == 1 ? load : 1 - load) * levels[stem], pipe);
                // Inaudible voices are stopped; restarts are scheduled on DSP
                // time at the matching crank phase.
                if (source.volume < .0005f)
                { if (scheduled[vi] || source.isPlaying) source.Stop(); scheduled[vi] = false; }
                else if (!scheduled[vi] && !source.isPlaying)
                { double start = changed ? startDsp : AudioSettings.dspTime + .012;
                  // Crank position predicted for the 12 ms lead: rpm / 120 cycles per second times
                  // 0.012 s, so at 6000 rpm 0.6 cycle is added.
                  double crank = envelope.CrankCycles + envelope.Rpm * .012 / 120.0;
                  // Clamped to the last sample in case the phase product rounds up to a full loop.
                  source.timeSamples = Math.Min(clip.samples - 1,
                      (int)(HybridAudioCore.Phase(crank, index) * clip.samples));
                  source.PlayScheduled(start); scheduled[vi] = true; }
            }
    }
    private static void Loop(AudioSource source)
    {
        // Uses the same 0.0005 threshold as the combustion voices.
        if (source.volume > .0005f) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying) source.Stop();
    }
    private void Stop()
    {
        // An already-stopped instance returns early, so Budget can call Stop on every inaudible
        // car each pass.
        if (!playing && loadedBand[0] < 0 && loadedBand[1] < 0) return;
        for (int i = 0; i < voices.Length; i++)
            if (voices[i] != null)
            { voices[i].Stop(); voices[i].volume = 0; scheduled[i] = false; }
        foreach (AudioSource source in new[] { intake, turbo, bov, pop })
            if (source != null) { source.Stop(); source.volume = 0; }
        // Clearing the slots forces Layer to reassign clips and reschedule; a zero Gain makes the
        // next start fade in.
        loadedBand[0] = loadedBand[1] = -1; playing = false; envelope.Gain = 0;
    }
    void OnDestroy()
    {
        // Removing the client and zeroing nextBudget lets another car take the freed slot on the
        // next Tick.
        Stop(); clients.Remove(this); nextBudget = 0;
        if (voiceObject != null) Destroy(voiceObject);
        if (effectsObject != null) Destroy(effectsObject);
        if (popClip != null) Destroy(popClip);
    }
}
