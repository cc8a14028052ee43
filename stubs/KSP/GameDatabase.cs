// Stand-in for KSP's GameDatabase and KSPUtil (Assembly-CSharp): the cfg files and audio files
// under <root>/GameData, loaded by the host with Load.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GameDatabase
{
    public static GameDatabase Instance { get; private set; }

    private readonly string gameData;
    private readonly List<ConfigNode> topNodes = new List<ConfigNode>();
    private readonly Dictionary<string, AudioClip> audio = new Dictionary<string, AudioClip>();
    private static readonly string[] AudioExtensions = { ".wav", ".ogg", ".mp3" };

    private GameDatabase(string gameData) { this.gameData = gameData; }

    /// <summary>Stand-in only: loads every .cfg under the GameData folder, in path order.</summary>
    public static void Load(string gameDataDir)
    {
        GameDatabase db = new GameDatabase(Path.GetFullPath(gameDataDir));
        if (Directory.Exists(gameDataDir))
        {
            string[] files = Directory.GetFiles(gameDataDir, "*.cfg", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files) db.topNodes.AddRange(ConfigNode.Load(f).nodes);
        }
        Instance = db;
    }

    public ConfigNode[] GetConfigNodes(string typeName) { return topNodes.FindAll(n => n.name == typeName).ToArray(); }

    /// <summary>An audio file under GameData by its path without extension, or null.</summary>
    public AudioClip GetAudioClip(string url)
    {
        AudioClip clip;
        if (audio.TryGetValue(url, out clip)) return clip;
        foreach (string ext in AudioExtensions)
        {
            string file = Path.Combine(gameData, url + ext);
            if (!File.Exists(file)) continue;
            // The file is not decoded; the clip carries its name, which is what plays report.
            clip = AudioClip.Create(url, 0, 1, 44100, false);
            audio[url] = clip;
            return clip;
        }
        return null;
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = string.Empty;
}
