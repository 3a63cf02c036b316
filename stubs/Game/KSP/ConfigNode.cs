// Stand-in for the game's ConfigNode: its text format (name = value lines, named { } blocks, //
// comments), loaded from and saved to files, with values and nodes kept in order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public sealed class Value { public string name, value; public Value(string name, string value) { this.name = name; this.value = value; } }
    public string name = "";
    public string id = "";
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public bool HasValue(string key) => values.Any(v => v.name == key);
    public string GetValue(string key) => values.FirstOrDefault(v => v.name == key)?.value;
    public string[] GetValues(string key) => values.Where(v => v.name == key).Select(v => v.value).ToArray();
    public ConfigNode GetNode(string key) => nodes.FirstOrDefault(n => n.name == key);
    public ConfigNode[] GetNodes(string key) => nodes.Where(n => n.name == key).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public void AddValue(string key, object value) => values.Add(new Value(key, Format(value)));
    public bool SetValue(string key, object value, bool createIfNotFound = false)
    {
        Value v = values.FirstOrDefault(x => x.name == key);
        if (v != null) { v.value = Format(value); return true; }
        if (createIfNotFound) { AddValue(key, value); return true; }
        return false;
    }
    public void RemoveValues(string key) => values.RemoveAll(v => v.name == key);
    public ConfigNode AddNode(string key) { var n = new ConfigNode(key); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode AddNode(string key, ConfigNode node) { node.name = key; nodes.Add(node); return node; }
    public void RemoveNodes(string key) => nodes.RemoveAll(n => n.name == key);
    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name) { id = id };
        foreach (Value v in values) c.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) c.nodes.Add(n.CreateCopy());
        return c;
    }

    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    public bool Save(string path)
    {
        try { File.WriteAllText(path, ToString()); return true; }
        catch (Exception e) { Debug.LogError("[ConfigNode] " + path + ": " + e.Message); return false; }
    }

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>(); stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw; int c = line.IndexOf("//", StringComparison.Ordinal); if (c >= 0) line = line.Substring(0, c);
            line = line.Trim();
            while (line.Length > 0)
            {
                if (line[0] == '{') { var n = new ConfigNode((pending ?? "").Trim()); stack.Peek().nodes.Add(n); stack.Push(n); pending = null; line = line.Substring(1).Trim(); continue; }
                if (line[0] == '}') { if (pending != null) pending = null; if (stack.Count > 1) stack.Pop(); line = line.Substring(1).Trim(); continue; }
                int brace = line.IndexOfAny(new[] { '{', '}' }), eq = line.IndexOf('=');
                if (eq >= 0 && (brace < 0 || eq < brace))
                {
                    string value = brace < 0 ? line.Substring(eq + 1) : line.Substring(eq + 1, brace - eq - 1);
                    stack.Peek().values.Add(new Value(line.Substring(0, eq).Trim(), value.Trim()));
                    line = brace < 0 ? "" : line.Substring(brace);
                    pending = null;
                    continue;
                }
                pending = brace < 0 ? line : line.Substring(0, brace);
                line = brace < 0 ? "" : line.Substring(brace);
            }
        }
        return root;
    }

    public override string ToString() { var sb = new StringBuilder(); Write(sb, 0); return sb.ToString(); }
    void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (Value v in values) sb.Append(pad).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) { sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n"); n.Write(sb, depth + 1); sb.Append(pad).Append("}\n"); }
    }

    // The game's value text: invariant numbers, "x,y,z" vectors, True/False.
    internal static string Format(object value)
    {
        switch (value)
        {
            case null: return "";
            case string s: return s;
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case IFormattable n when !(value is Enum): return n.ToString(null, CultureInfo.InvariantCulture);
            case Vector3 v: return KSPUtil.WriteVector(v);
            case Quaternion q: return KSPUtil.WriteQuaternion(q);
            default: return value.ToString();
        }
    }
    internal static object Convert(object value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        string s = value as string ?? Format(value);
        if (type == typeof(string)) return s;
        if (type.IsEnum) return Enum.Parse(type, s);
        if (type == typeof(bool)) return bool.Parse(s);
        if (type == typeof(Vector3)) { float[] p = Floats(s); return new Vector3(p[0], p[1], p[2]); }
        if (type == typeof(Quaternion)) { float[] p = Floats(s); return new Quaternion(p[0], p[1], p[2], p[3]); }
        if (type == typeof(int) && value is IConvertible && !(value is string)) return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
        return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
    }
    internal static float[] Floats(string s) => s.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
}
