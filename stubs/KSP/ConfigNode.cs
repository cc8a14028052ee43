// Stand-in for KSP's ConfigNode (Assembly-CSharp): cfg text parsed into nodes and
// `key = value` pairs, `//` comments dropped; values read with the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Parses cfg text line by line after cutting off // comments. A piece with = becomes a value on
/// the innermost open node, and a bare piece names the node that the next { opens. A } closes that
/// node but never the root, so extra closing braces are ignored. Lookups return the first match or
/// null, and the typed TryGetValue overloads leave the ref untouched when parsing fails.
/// </summary>
public class ConfigNode
{
    public class Value
    {
        public string name, value;
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    /// <summary>The file's top-level nodes and values, as children of an unnamed root.</summary>
    public static ConfigNode Load(string path) { return Parse(File.ReadAllText(path)); }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            int i = 0;
            while (i <= line.Length)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' }, i);
                string piece = (brace < 0 ? line.Substring(i) : line.Substring(i, brace - i)).Trim();
                if (piece.Length > 0)
                {
                    int eq = piece.IndexOf('=');
                    if (eq >= 0) open.Peek().AddValue(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim());
                    else pendingName = piece;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    ConfigNode child = open.Peek().AddNode(pendingName ?? string.Empty);
                    open.Push(child);
                }
                else if (open.Count > 1) open.Pop();
                pendingName = null;
                i = brace + 1;
            }
        }
        return root;
    }

    public void AddValue(string key, string value) { values.Add(new Value { name = key, value = value }); }

    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }

    public bool HasValue(string key) { return GetValue(key) != null; }

    public string GetValue(string key)
    {
        for (int i = 0; i < values.Count; i++)
            if (values[i].name == key) return values[i].value;
        return null;
    }

    public ConfigNode GetNode(string nodeName)
    {
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].name == nodeName) return nodes[i];
        return null;
    }

    public ConfigNode[] GetNodes(string nodeName) { return nodes.FindAll(n => n.name == nodeName).ToArray(); }

    public bool TryGetValue(string key, ref string value)
    {
        string s = GetValue(key);
        if (s == null) return false;
        value = s;
        return true;
    }

    public bool TryGetValue(string key, ref bool value)
    {
        bool b;
        if (!bool.TryParse(GetValue(key), out b)) return false;
        value = b;
        return true;
    }

    public bool TryGetValue(string key, ref int value)
    {
        int v;
        if (!int.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref float value)
    {
        float v;
        if (!float.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
        value = v;
        return true;
    }

    /// <summary>"r,g,b" or "r,g,b,a" in 0-255; throws on anything else.</summary>
    public static Color32 ParseColor32(string s)
    {
        string[] p = s.Split(',');
        if (p.Length < 3 || p.Length > 4) throw new FormatException("Not a colour: " + s);
        byte[] c = new byte[4] { 0, 0, 0, 255 };
        for (int i = 0; i < p.Length; i++) c[i] = byte.Parse(p[i].Trim(), CultureInfo.InvariantCulture);
        return new Color32(c[0], c[1], c[2], c[3]);
    }
}
