// Stand-in for the Unity engine's rendering types (textures, materials, meshes, renderers, cameras,
// lights, particles): plain holders of state. Textures keep their pixels; nothing is drawn, a camera's
// render only lists the renderers it would draw.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering state is held only for code that sets and reads it. Textures keep pixel arrays
    /// that ReadPixels and Blit copy between. Materials keep property values in a dictionary keyed
    /// by name, and renderers keep materials and property blocks. Particle systems keep a list of
    /// particles stepped by the engine's fixed update.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextAlignment { Left, Center, Right }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); this.format = format; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        void Resize(int w, int h) { this.width = Math.Max(1, w); this.height = Math.Max(1, h); pixels = new Color32[this.width * this.height]; }
        /// <summary>
        /// Each read builds a new 4x4 texture, where Unity hands back one built-in texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.Fill(Color.white); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.Fill(Color.black); return t; } }
        void Fill(Color c) { Color32 v = c; for (int i = 0; i < pixels.Length; i++) pixels[i] = v; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int x, int y)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) return;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(x + i, y + j, from.pixels[Mathf.Clamp((int)source.y + j, 0, from.height - 1) * from.width + Mathf.Clamp((int)source.x + i, 0, from.width - 1)]);
        }
        // A PNG of the placeholder art keeps its size; the pixels stay blank.
        public bool LoadImage(byte[] data)
        {
            // Only PNG headers are read, so JPEG data gives false here, while Unity decodes both
            // PNG and JPEG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            Resize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] pixels;
        public int depth;
        public RenderTextureFormat format;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; pixels = new Color32[width * height]; }
        public static RenderTexture active;
        /// <summary>
        /// Each call makes a new texture and the release does nothing, unlike Unity, which pools
        /// temporary textures for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a shader, where Unity returns null for one it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var p in source.values) values[p.Key] = p.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => values.TryGetValue("_MainTex_ST_offset", out object v) ? (Vector2)v : Vector2.zero; set => values["_MainTex_ST_offset"] = value; }
        public void SetTextureScale(string name, Vector2 scale) => values[name + "_ST_scale"] = scale;
        public Vector2 GetTextureScale(string name) => values.TryGetValue(name + "_ST_scale", out object v) ? (Vector2)v : Vector2.one;
        // The stand-in's shaders have a ShadowCaster pass unless their name says they are unlit or transparent.
        public int FindPass(string pass) => pass == "ShadowCaster" && shader != null && (shader.name.Contains("Unlit") || shader.name.Contains("Alpha") || shader.name.Contains("Particles")) ? -1 : 0;
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string pass, bool enabled) { if (enabled) disabledPasses.Remove(pass); else disabledPasses.Add(pass); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// _Color and _MainTex count as present on every material whatever the shader, while Unity
        /// answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        internal override Object CloneShallow() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void Clear() => values.Clear();
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Color[] colors = new Color[0];
        int[] tris = new int[0];
        public int[] triangles { get => tris; set => tris = value ?? new int[0]; }
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Every normal is set to up instead of being computed from the triangles as Unity does.
        /// </summary>
        public void RecalculateNormals() { normals = vertices.Select(_ => Vector3.up).ToArray(); }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; tris = new int[0]; }
        /// <summary>
        /// The submesh index is ignored, so all submeshes share one triangle list.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) { tris = t; }
        public int[] GetTriangles(int submesh) => tris;
        public int subMeshCount = 1;
        public IndexFormat indexFormat;
        internal override Object CloneShallow()
        {
            var m = (Mesh)base.CloneShallow();
            m.vertices = (Vector3[])vertices.Clone(); m.normals = (Vector3[])normals.Clone(); m.uv = (Vector2[])uv.Clone(); m.tris = (int[])tris.Clone(); m.tangents = (Vector4[])tangents.Clone(); m.colors = (Color[])colors.Clone();
            return m;
        }
        // A unit quad facing -Z, and a unit box for every other primitive (the collider gives the
        // shape its physics).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad)
            {
                m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                m.normals = m.vertices.Select(_ => Vector3.back).ToArray(); m.RecalculateBounds();
                return m;
            }
            float h = 0.5f, y = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 1f : 0.5f;
            m.vertices = new[] { new Vector3(-h, -y, -h), new Vector3(h, -y, -h), new Vector3(h, y, -h), new Vector3(-h, y, -h), new Vector3(-h, -y, h), new Vector3(h, -y, h), new Vector3(h, y, h), new Vector3(-h, y, h) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            m.uv = m.vertices.Select(v => new Vector2(v.x + h, v.y / (2 * y) + 0.5f)).ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Gives the shared mesh itself, unlike Unity, which copies the mesh on first access so
        /// that edits stay with this object.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        Material[] mats = new Material[0];
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material material { get { if (mats.Length > 0 && mats[0] != null && !owned) { mats[0] = new Material(mats[0]); owned = true; } return sharedMaterial; } set { sharedMaterial = value; owned = true; } }
        bool owned;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>
        /// Returns the shared materials, whereas Unity gives this renderer its own copies, as
        /// material does here for the first slot only.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null || m.vertices.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(m.vertices[0]), Vector3.zero);
                foreach (Vector3 v in m.vertices) b.Encapsulate(transform.TransformPoint(v));
                return b;
            }
        }
        readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void GetPropertyBlock(MaterialPropertyBlock b) => GetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) { var copy = new MaterialPropertyBlock(); foreach (var p in b.values) copy.values[p.Key] = p.Value; slotBlocks[materialIndex] = copy; }
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex) { b.values.Clear(); if (slotBlocks.TryGetValue(materialIndex, out var block)) foreach (var p in block.values) b.values[p.Key] = p.Value; }
        public bool forceRenderingOff;
    }

    public class MeshRenderer : Renderer { }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }
    public class SpriteRenderer : Renderer { }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public class Camera : Behaviour
    {
        /// <summary>
        /// With no camera tagged MainCamera this falls back to the first enabled camera, where
        /// Unity returns null.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera") ?? allCameras.FirstOrDefault();
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public Rect rect = new Rect(0, 0, 1, 1);
        Matrix4x4? projection; float? aspectOverride;
        /// <summary>
        /// Always perspective, even when orthographic is set, and ScreenPointToRay and
        /// WorldToScreenPoint likewise ignore orthographic and rect.
        /// </summary>
        public Matrix4x4 projectionMatrix { get => projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => projection = value; }
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic;
        public int cullingMask = -1;
        public Color backgroundColor = Color.black;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public RenderTexture targetTexture;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public CameraType cameraType = CameraType.Game;
        public float aspect { get => aspectOverride ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); set => aspectOverride = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int RenderCount { get; private set; }
        // The enabled renderers on the layers this camera sees, as it last drew them.
        public List<Renderer> Drawn { get; } = new List<Renderer>();
        // The scripts on the camera's object get OnPreCull, OnPreRender and OnPostRender around the draw.
        public void Render()
        {
            RenderCount++;
            Behaviour[] scripts = GetComponents<Behaviour>().Where(b => b != this && b.isActiveAndEnabled).ToArray();
            foreach (Behaviour b in scripts) Engine.Send(b, "OnPreCull");
            foreach (Behaviour b in scripts) Engine.Send(b, "OnPreRender");
            Drawn.Clear();
            Drawn.AddRange(Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && ((1 << r.gameObject.layer) & cullingMask) != 0));
            foreach (Behaviour b in scripts) Engine.Send(b, "OnPostRender");
        }
        public Ray ScreenPointToRay(Vector3 screen)
        {
            float t = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            var local = new Vector3((screen.x / pixelWidth * 2f - 1f) * t * aspect, (screen.y / pixelHeight * 2f - 1f) * t, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 l = transform.InverseTransformPoint(world); float t = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (l.z == 0f) l.z = 1e-5f;
            return new Vector3((l.x / (l.z * t * aspect) + 1f) * 0.5f * pixelWidth, (l.y / (l.z * t) + 1f) * 0.5f * pixelHeight, l.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f;
        public LightShadows shadows;
        public Texture cookie;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public sealed class Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        /// <summary>
        /// Keys are joined by straight lines, while Unity interpolates with each key's tangents.
        /// For keys (0,0) and (2,10), t = 0.5 gives 2.5.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++) if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSortMode { None, Distance }

    // Particles are held in a list: emitted with the start values, aged each fixed step, removed
    // when their lifetime runs out.
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float value) { constantMin = constantMax = value; curveMultiplier = value; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
            /// <summary>
            /// Picks between the two constants and ignores curve, so a value built from a curve
            /// gives just its multiplier, unlike Unity, which scales the curve by it.
            /// </summary>
            internal float Pick() => Random.Range(constantMin, constantMax);
        }
        public struct MinMaxGradient
        {
            public Gradient gradient; public Color color;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = Color.white; }
            public MinMaxGradient(Color color) { gradient = null; this.color = color; }
        }
        public struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public uint randomSeed;
            public Color32 startColor;
        }
        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasColor;
            Vector3 p, v; float life, size; Color32 c;
            public uint randomSeed;
            public float rotation;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public Color32 startColor { get => c; set { c = value; hasColor = true; } }
        }
        public sealed class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemCullingMode cullingMode;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
        }
        public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        public sealed class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25f, radius = 1f; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }

        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        readonly List<Particle> particles = new List<Particle>();
        bool playing;
        public bool isPlaying => playing;
        public int particleCount => particles.Count;
        public int TotalEmitted { get; private set; }

        /// <summary>
        /// Play only starts ageing particles. rateOverTime and the lifetime modules are never read,
        /// so nothing is emitted unless Emit is called, while Unity emits continuously.
        /// </summary>
        public void Play() { playing = true; Engine.BeforeFixedUpdate -= Simulate; Engine.BeforeFixedUpdate += Simulate; }
        public void Play(bool withChildren) => Play();
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear(); }
        public void Clear() => particles.Clear();
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                float life = main.startLifetime.Pick();
                Vector3 dir = shape.shapeType == ParticleSystemShapeType.Cone ? Quaternion.Euler(Random.Range(-shape.angle, shape.angle), Random.Range(-shape.angle, shape.angle), 0) * Vector3.forward : Random.onUnitSphere;
                Vector3 origin = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
                Add(new Particle { position = origin, velocity = dir * main.startSpeed.Pick(), startLifetime = life, remainingLifetime = life, startSize = main.startSize.Pick(), startColor = main.startColor.color });
            }
        }
        public void Emit(EmitParams e, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float life = e.hasLifetime ? e.startLifetime : main.startLifetime.Pick();
                Add(new Particle { position = e.position, velocity = e.velocity, startLifetime = life, remainingLifetime = life, startSize = e.hasSize ? e.startSize : main.startSize.Pick(), rotation = e.rotation, randomSeed = e.randomSeed, startColor = e.hasColor ? e.startColor : (Color32)main.startColor.color });
            }
        }
        /// <summary>
        /// At maxParticles the oldest particle is dropped to make room, where Unity emits no new
        /// particle.
        /// </summary>
        void Add(Particle p) { if (particles.Count >= main.maxParticles) particles.RemoveAt(0); particles.Add(p); TotalEmitted++; if (!playing) Play(); }
        public int GetParticles(Particle[] into) { int n = Math.Min(into.Length, particles.Count); for (int i = 0; i < n; i++) into[i] = particles[i]; return n; }
        public void SetParticles(Particle[] from, int count) { particles.Clear(); for (int i = 0; i < count; i++) if (from[i].remainingLifetime > 0f) particles.Add(from[i]); }
        void Simulate()
        {
            if (destroyed) { Engine.BeforeFixedUpdate -= Simulate; return; }
            float dt = Time.deltaTime;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i]; p.remainingLifetime -= dt; p.position += p.velocity * dt;
                if (p.remainingLifetime <= 0f) particles.RemoveAt(i); else particles[i] = p;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemSortMode sortMode;
        public float maxParticleSize = 0.5f;
    }

    public sealed class Font : Object
    {
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public Material material = new Material(Shader.Find("Font"));
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public int fontSize;
        public FontStyle fontStyle;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
        public Font font;
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            if (source is Texture2D t) { Color32[] px = t.GetPixels32(); for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++) dest.pixels[y * dest.width + x] = px[(y * t.height / dest.height) * t.width + x * t.width / dest.width]; }
            else if (source is RenderTexture r) for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++) dest.pixels[y * dest.width + x] = r.pixels[(y * r.height / dest.height) * r.width + x * r.width / dest.width];
        }
        /// <summary>
        /// The material is ignored, so the pixels are only scaled across, unlike Unity, which draws
        /// them through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material material) => Blit(source, dest);
    }
}

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.LoadImage(data);
    }
}
