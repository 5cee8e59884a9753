// Stand-in for the game's small helpers (string hashes, Utils, grid vectors, Localization, global key names,
// file sources): only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Extension methods of the game on strings.</summary>
public static class StringExtensionMethods
{
    /// <summary>A hash of the string that stays the same between runs (32-bit FNV-1a over UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        if (str == null)
        {
            return 0;
        }
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= (byte)(c & 0xFF);
                hash *= 16777619u;
                hash ^= (byte)(c >> 8);
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>Small helpers of the game.</summary>
public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst
    }

    /// <summary>Name of the prefab an object was made from: the object's name without "(Clone)" and any " (n)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject == null ? string.Empty : GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name ?? string.Empty;
        }
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0)
        {
            name = name.Substring(0, cut);
        }
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        if (space >= 0)
        {
            name = name.Substring(0, space);
        }
        return name.Trim();
    }

    /// <summary>Distance on the ground plane.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Finds a child (at any depth, depth first) by name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null || aName == null)
        {
            return null;
        }
        var stack = new Stack<Transform>();
        for (int i = aParent.childCount - 1; i >= 0; i--)
        {
            stack.Push(aParent.GetChild(i));
        }
        while (stack.Count > 0)
        {
            Transform t = stack.Pop();
            if (t.name == aName)
            {
                return t;
            }
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                stack.Push(t.GetChild(i));
            }
        }
        return null;
    }

    /// <summary>The enabled components of type T on the object and its children.</summary>
    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : MonoBehaviour
    {
        var result = new List<T>();
        if (go == null)
        {
            return result;
        }
        foreach (T component in go.GetComponentsInChildren<T>(true))
        {
            if (component != null && component.enabled)
            {
                result.Add(component);
            }
        }
        return result;
    }

    /// <summary>Where the game keeps its saves.</summary>
    public static string SaveDataPath { get; private set; } = string.Empty;

    public static void SetSaveDataPath(string path)
    {
        SaveDataPath = path ?? string.Empty;
    }
}

/// <summary>A grid position in shorts (zones).</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public static readonly Vector2s zero = new Vector2s(0, 0);

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A grid position in ints (inventory slots).</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public static readonly Vector2i zero = new Vector2i(0, 0);

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>The game's text table: "$token" words replaced by the selected language's translation.</summary>
public class Localization
{
    private static Localization s_instance;

    /// <summary>The one table (made on first use).</summary>
    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    /// <summary>Words of the selected language, keyed without the "$".</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Words per language (filled by whoever adds translations, e.g. the modding library).</summary>
    public Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds a word (key without "$") to the selected language.</summary>
    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        key = key.TrimStart('$');
        m_translations[key] = value;
        if (!m_languages.TryGetValue(m_language, out var words))
        {
            words = new Dictionary<string, string>();
            m_languages[m_language] = words;
        }
        words[key] = value;
    }

    /// <summary>Adds a word to a language; it joins the live table when that language is selected.</summary>
    public void AddWord(string language, string key, string value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        key = key.TrimStart('$');
        if (!m_languages.TryGetValue(language, out var words))
        {
            words = new Dictionary<string, string>();
            m_languages[language] = words;
        }
        words[key] = value;
        if (string.Equals(language, m_language, StringComparison.OrdinalIgnoreCase))
        {
            m_translations[key] = value;
        }
    }

    /// <summary>Replaces every $token in the text by its translation; an unknown token becomes "[token]".
    /// A translation may hold tokens itself; they are replaced too (up to a fixed depth).</summary>
    public string Localize(string text)
    {
        return Localize(text, 0, null);
    }

    /// <summary>As <see cref="Localize(string)"/>, with words for the places $1, $2, … that the text or its
    /// translations hold: each place gets its word (itself localized) before unknown tokens are marked.</summary>
    public string Localize(string text, params string[] words)
    {
        string[] localized = null;
        if (words != null)
        {
            localized = new string[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                localized[i] = Localize(words[i], 0, null);
            }
        }
        return Localize(text, 0, localized);
    }

    private string Localize(string text, int depth, string[] words)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && IsTokenChar(text[i + 1]))
            {
                int start = i + 1;
                int end = start;
                while (end < text.Length && IsTokenChar(text[end]))
                {
                    end++;
                }
                string key = text.Substring(start, end - start);
                if (words != null && int.TryParse(key, out int place) && place >= 1 && place <= words.Length)
                {
                    sb.Append(words[place - 1]);
                }
                else if (m_translations.TryGetValue(key, out string word))
                {
                    sb.Append(depth < 8 ? Localize(word, depth + 1, words) : word);
                }
                else
                {
                    sb.Append('[').Append(key).Append(']');
                }
                i = end;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    private static bool IsTokenChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}

/// <summary>The game's named world keys.</summary>
public enum GlobalKeys
{
    NoWorkbench
}

/// <summary>Where a save file lives.</summary>
public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Legacy
    }
}

/// <summary>The online back end a game session uses.</summary>
public enum OnlineBackendType
{
    Steamworks
}
