// Stand-in for the TUFX post-processing mod (its bundled post-processing stack): profiles hold
// effect settings, a volume applies a profile with a weight, a camera's layer names the volume
// layers it blends. The colour grading parameters are held; nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T> { public T value; public bool overrideState; }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }
    public enum Tonemapper { None, Neutral, ACES, Custom }
    public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter();
        public TonemapperParameter tonemapper = new TonemapperParameter();
        public FloatParameter temperature = new FloatParameter(), contrast = new FloatParameter(), saturation = new FloatParameter(), postExposure = new FloatParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (settings.Exists(s => s.GetType() == type)) throw new InvalidOperationException("Effect already exists in the stack");
            var effect = (PostProcessEffectSettings)CreateInstance(type);
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float priority, weight = 1f;
    }

    // The camera's post-processing layer: it blends the volumes on its volume layers.
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
    }
}

namespace TUFX
{
    // TUFX sets up the post-processing layer on the editor camera.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class TUFXEditorCamera : MonoBehaviour
    {
        void Start()
        {
            Camera camera = EditorLogic.fetch != null ? EditorLogic.fetch.editorCamera : null;
            if (camera == null || camera.GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>() != null) return;
            camera.gameObject.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>().volumeLayer = 1 << 3;
        }
    }
}
