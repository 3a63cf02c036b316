/*
 * Builds a looping hiss once at start and plays it only while the linked engine reports nitrous
 * active on the unpacked active vessel, with no pause, warp, map view or lost focus. Update
 * re-checks this each frame; OnDestroy frees the source and clip.
 */
using UnityEngine;
using System;

public sealed class KDANitrousSound : MonoBehaviour {
  public KDAEngine Engine;
  AudioSource spray;
  AudioClip clip;

  void Start() {
    var samples = new float[22050]; var rng = new System.Random(93614); double state = 0;
    // state is a one-pole low-pass of the noise, so n-state keeps only the high-frequency part;
    // the fixed seed makes every run produce the same clip.
    for(int i=0;i<samples.Length;i++){ double n=rng.NextDouble()*2-1; state+=0.08*(n-state); samples[i]=(float)((n-state)*0.38); }
    clip = AudioClip.Create("DORVOLIA nitrous spray", 22050, 1, 22050, false); clip.SetData(samples, 0);
    spray = gameObject.AddComponent<AudioSource>(); spray.clip=clip; spray.loop=true; spray.playOnAwake=false; KDAAudioMix.Configure(spray,false); spray.dopplerLevel=0.1f;
  }

  void Update() {
    if(spray==null)return;
    bool active=Engine!=null&&Engine.vessel!=null&&Engine.NitrousActive&&Engine.vessel==FlightGlobals.ActiveVessel&&!Engine.vessel.packed&&!FlightDriver.Pause&&Time.timeScale>0f&&TimeWarp.CurrentRate<=1f&&Application.isFocused&&!MapView.MapIsEnabled;
    // For example, a ship volume of 0.5 gives 0.3.
    spray.volume=Mathf.Clamp01(GameSettings.SHIP_VOLUME)*0.6f;
    if(active){ if(!spray.isPlaying)spray.Play(); } else if(spray.isPlaying)spray.Stop();
  }

  void OnDestroy() {
    if(spray!=null){spray.Stop();Destroy(spray);}
    if(clip!=null)Destroy(clip);
  }
}
