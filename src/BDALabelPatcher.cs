using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// Runs once at startup and writes copies of the MFD page files with the CREW
    /// label replaced by WEAPONS under GameData/BDArmoryCommandRPM/Labels; a file
    /// is only rewritten when its content changed.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class BDALabelPatcher : MonoBehaviour
    {
        // the replacement label, fitted to the width of the label it replaces
        const string NewLabel = "WEAPONS";
        const string LabelTag = "[font0][#CEE3F6FF]";
        static readonly string[] SourceDirs = {
            "ASET/ASET_Props/MFDs/ALCORMFD40x20", "ASET/ASET_Props/MFDs/ALCORMFD60x30",
            "ASET/ASET_Props/MFDs/ALCORPFD", "JSI/RPMPodPatches/BasicMFD",
        };
        static readonly Regex TagRegex = new Regex(@"\[[^\]]*\]");
        static readonly Regex TrailingTags = new Regex(@"(\[[^\]]*\]\s*)+$");

        public void Awake()
        {
            try
            {
                string gameData = KSPUtil.ApplicationRootPath + "GameData/";
                int n = 0;
                foreach (var rel in SourceDirs)
                {
                    var dir = Path.Combine(gameData, rel);
                    if (!Directory.Exists(dir)) continue;
                    var outDir = Path.Combine(gameData, "BDArmoryCommandRPM/Labels/" + rel);
                    Directory.CreateDirectory(outDir);
                    foreach (var f in Directory.GetFiles(dir, "*.txt"))
                    {
                        var text = Relabel(File.ReadAllText(f, Encoding.UTF8));
                        var outPath = Path.Combine(outDir, Path.GetFileName(f));
                        // A file is written only when it is missing or its content differs, which
                        // avoids needless writes on every start.
                        if (!File.Exists(outPath) || File.ReadAllText(outPath, Encoding.UTF8) != text)
                        {
                            // Output is written as UTF-8 without a byte order mark.
                            File.WriteAllText(outPath, text, new UTF8Encoding(false));
                            n++;
                        }
                    }
                }
                Debug.Log($"[BDArmoryCommandRPM] WEAPONS labels generated ({n} files updated)");
            }
            catch (Exception e)
            {
                Debug.LogError("[BDArmoryCommandRPM] Could not generate the labels: " + e);
            }
        }

        // on [hw] lines with a |, replaces the CREW label between its neighbouring
        // | separators with WEAPONS, keeping the trailing tags
        static string Relabel(string text)
        {
            // Splitting on '\n' leaves any '\r' on each line. The line end is trimmed of it below
            // and kept in the output.
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.IndexOf("[hw]", StringComparison.Ordinal) < 0 || line.IndexOf('|') < 0) continue;
                int c = line.IndexOf("CREW", StringComparison.Ordinal);
                if (c < 0) continue;
                // This searches backward from CREW for the separator before it.
                int sep = line.LastIndexOf('|', c);
                // With no separator before CREW, the field starts right after the 4-character [hw]
                // tag.
                int start = sep >= 0 ? sep + 1 : line.IndexOf("[hw]", StringComparison.Ordinal) + 4;
                int end = line.IndexOf('|', c);
                if (end < 0) end = line.TrimEnd('\r').Length;
                string region = line.Substring(start, end - start);
                // The field width counts only visible characters; tags are stripped.
                int labelLen = TagRegex.Replace(region, string.Empty).Length;
                string trailing = TrailingTags.Match(region) is Match m && m.Success ? m.Value.Trim() : "";
                // a label wider than the field is cut, a narrower one centered
                string word = NewLabel.Length >= labelLen ? NewLabel.Substring(0, labelLen)
                    : new string(' ', (labelLen - NewLabel.Length) / 2) + NewLabel;
                word = word.PadRight(labelLen);
                // The label colour tag is added, and the font is reset before the kept trailing
                // tags.
                lines[i] = line.Substring(0, start) + LabelTag + word + "[font0]" + trailing + line.Substring(end);
            }
            return string.Join("\n", lines);
        }
    }
}
