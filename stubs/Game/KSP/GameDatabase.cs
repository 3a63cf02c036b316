// Stand-in for the game's GameDatabase: every .cfg under <root>/GameData (nodes by type and by
// url), audio clips and textures by url from the files there, and placeholder models read from
// their text form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class GameDatabase
{
    public sealed class UrlConfig { public string url, type; public ConfigNode config; }
    public static GameDatabase Instance { get; private set; } = new GameDatabase();
    readonly List<UrlConfig> configs = new List<UrlConfig>();
    readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    public string Root { get; private set; }

    internal static void Load(string gameData)
    {
        var db = new GameDatabase { Root = gameData };
        if (Directory.Exists(gameData))
            foreach (string path in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string rel = Path.GetRelativePath(gameData, path).Replace('\\', '/');
                string url = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                db.files[url + "|" + Path.GetExtension(rel).ToLowerInvariant()] = path;
                if (Path.GetExtension(path).Equals(".cfg", StringComparison.OrdinalIgnoreCase))
                    foreach (ConfigNode n in ConfigNode.Parse(File.ReadAllText(path)).nodes)
                        db.configs.Add(new UrlConfig { type = n.name, config = n, url = url + "/" + (n.GetValue("name") ?? n.name) });
            }
        Instance = db;
    }

    internal IEnumerable<UrlConfig> Configs(string type) => configs.Where(c => c.type == type);
    public ConfigNode[] GetConfigNodes(string type) => Configs(type).Select(c => c.config).ToArray();
    public ConfigNode GetConfigNode(string url) => configs.FirstOrDefault(c => c.url == url)?.config;

    string FileFor(string url, params string[] extensions) =>
        extensions.Select(e => files.TryGetValue(url + "|" + e, out string p) ? p : null).FirstOrDefault(p => p != null);

    public AudioClip GetAudioClip(string url)
    {
        if (url == null) return null;
        if (clips.TryGetValue(url, out AudioClip clip)) return clip;
        string path = FileFor(url, ".wav", ".ogg");
        // The clip is an empty one-second mono clip named by the url, and the file's sound is
        // never read, unlike the game, which loads the audio from the file.
        clip = path == null ? null : AudioClip.Create(url, 44100, 1, 44100, false);
        return clips[url] = clip;
    }

    /// <summary>
    /// asNormalMap is ignored here, so both values give the same texture, unlike the game, which
    /// gives a normal-map version when it is true.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        if (url == null) return null;
        if (textures.TryGetValue(url, out Texture2D tex)) return tex;
        string path = FileFor(url, ".png", ".dds", ".jpg");
        if (path != null) { tex = new Texture2D(2, 2) { name = url }; tex.LoadImage(File.ReadAllBytes(path)); }
        return textures[url] = tex;
    }

    // A placeholder model (.mu), its root named by its url as the game names a loaded model,
    // lists one transform per line, as a path under that root, then optional words: "mesh" (a unit
    // box mesh and renderer; "mesh=quad" a unit quad), "material=<name>", "shader=<name>" (of that
    // material), "collider", "trigger" (a trigger collider), "pos=x,y,z", "rot=x,y,z" (Euler degrees),
    // "scale=x,y,z".
    internal Transform BuildModel(string url)
    {
        string path = url == null ? null : FileFor(url, ".mu");
        if (path == null) { Debug.LogWarning("[GameDatabase] no model " + url); return null; }
        var root = new GameObject(url).transform;
        foreach (string raw in File.ReadAllLines(path))
        {
            string[] words = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("//")) continue;
            Transform t = root;
            foreach (string name in words[0].Split('/'))
            {
                Transform child = t.Find(name);
                if (child == null) { child = new GameObject(name).transform; child.SetParent(t, false); }
                t = child;
            }
            foreach (string w in words.Skip(1))
            {
                string value = w.Contains('=') ? w.Substring(w.IndexOf('=') + 1) : null;
                if (w == "mesh" || w == "mesh=quad") { t.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(w == "mesh" ? PrimitiveType.Cube : PrimitiveType.Quad); t.gameObject.GetComponent<MeshFilter>().sharedMesh.name = t.name; t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = t.name }; }
                else if (w.StartsWith("material=")) t.GetComponent<Renderer>().sharedMaterial.name = value;
                else if (w.StartsWith("shader=")) t.GetComponent<Renderer>().sharedMaterial.shader = Shader.Find(value);
                else if (w == "collider") t.gameObject.AddComponent<BoxCollider>();
                else if (w == "trigger") t.gameObject.AddComponent<BoxCollider>().isTrigger = true;
                else if (w.StartsWith("pos=")) t.localPosition = V(value);
                else if (w.StartsWith("rot=")) t.localRotation = Quaternion.Euler(V(value));
                else if (w.StartsWith("scale=")) t.localScale = V(value);
            }
        }
        return root;
    }
    static Vector3 V(string s) { float[] f = ConfigNode.Floats(s); return new Vector3(f[0], f[1], f[2]); }
}
