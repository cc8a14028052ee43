/*
 * Builds a fresh game setup for each test and gives the tests a way to drive it and read back what
 * it shows. Run copies the example GameData into a new temporary root, optionally rewriting every
 * cfg and adding an extra cfg, an empty file and a scenario. It then resets process-wide statics
 * and captures the console, and only then starts the Host. Tests send command strings through Do
 * and read the plain screen text, the captured log or a vessel's module. Screens looks at the line
 * segments the monitor drew into its texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's setup on a copy of example/KSP (with an optional extra cfg, prop, scenario
    /// text and an empty file); the console (log lines and audio plays) is captured.
    /// </summary>
    public sealed class Run
    {
        public readonly Host Host;
        public readonly string Root;
        private readonly StringWriter console = new StringWriter();

        /// <summary>
        /// Walks up from the test binary's folder, one parent at a time, until it finds a folder
        /// that holds example/KSP.
        /// </summary>
        public static string Repo
        {
            get
            {
                string d = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "example", "KSP"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public Run(string extraCfg = null, string scenario = null, Func<string, string> prop = null, string file = null)
        {
            // A GUID in the folder name gives every Run its own root, so files written by one test
            // never show up in another.
            Root = Path.Combine(Path.GetTempPath(), "bdarpm-" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(Path.Combine(Repo, "example", "KSP", "GameData"), "*", SearchOption.AllDirectories))
            {
                // Any path containing "Labels" is left out, such as the BDArmoryCommandRPM/Labels
                // tree the label patcher writes, so each run starts without it.
                if (f.Contains("Labels")) continue;
                string to = Path.Combine(Root, "GameData", Path.GetRelativePath(Path.Combine(Repo, "example", "KSP", "GameData"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                string text = File.ReadAllText(f);
                // The prop rewrite applies only to .cfg files; every other file is copied byte for
                // byte as text.
                File.WriteAllText(to, prop != null && f.EndsWith(".cfg") ? prop(text) : text);
            }
            if (extraCfg != null) File.WriteAllText(Path.Combine(Root, "GameData", "extra.cfg"), extraCfg);
            if (file != null) File.WriteAllText(Path.Combine(Root, "GameData", file), string.Empty);
            string scenarioPath = Path.Combine(Repo, "example", "scenario.cfg");
            // With no scenario text, the repository's own example/scenario.cfg is used in place;
            // otherwise the text is written into the root and the path is switched to it.
            if (scenario != null) File.WriteAllText(scenarioPath = Path.Combine(Root, "scenario.cfg"), scenario);
            // Statics are reset and output is redirected before Host.Start, so startup reads
            // settings afresh and its log lines are captured.
            ResetStatics();
            Console.SetOut(console);
            Host = Host.Start(Root, scenarioPath);
        }

        // What a new game process would start with.
        private static void ResetStatics()
        {
            // Reflection writes the private static fields of TGPMode and MFDContext back to their
            // start values, because they would otherwise carry over from the previous Run.
            Type tgp = typeof(BDArmoryCommandRPM.TGPMode), ctx = typeof(BDArmoryCommandRPM.MFDContext);
            const BindingFlags s = BindingFlags.Static | BindingFlags.NonPublic;
            tgp.GetField("settingsRead", s).SetValue(null, false);
            tgp.GetField("mouseControl", s).SetValue(null, true);
            tgp.GetField("mouseSensitivity", s).SetValue(null, 1f);
            tgp.GetField("mouseKeyName", s).SetValue(null, "Alt");
            tgp.GetField("mouseKey", s).SetValue(null, UnityEngine.KeyCode.None);
            tgp.GetField("invertWheel", s).SetValue(null, false);
            ((HashSet<string>)ctx.GetField("wheelHolders", s).GetValue(null)).Clear();
            ctx.GetField("wheelCam", s).SetValue(null, null);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            // Only the text added after this offset is returned; for example, if the log already
            // holds 120 characters and the commands print 30 more, just those 30 come back.
            int from = console.GetStringBuilder().Length;
            foreach (string c in commands) Host.Execute(c);
            return console.ToString().Substring(from);
        }

        public string Log { get { return console.ToString(); } }

        /// <summary>The screen's text without colour, width and font tags.</summary>
        public string[] Screen { get { return Plain(Host.ScreenText).Split('\n'); } }
        public string Text { get { return Plain(Host.ScreenText); } }

        public static string Plain(string s)
        {
            // Strips [#RRGGBBAA] colour tags, [hw] and [/hw], and [fontN], then turns the escaped
            // "[[]" back into "[" and drops carriage returns; for example "[#FFFFFFFF] NAV"
            // becomes " NAV".
            return Regex.Replace(s ?? string.Empty, @"\[(#[0-9A-F]{8}|/?hw|font\d)\]", string.Empty).Replace("[[]", "[").Replace("\r", string.Empty);
        }

        /// <summary>
        /// Looks the vessel up by name and returns its first part module implementing T.
        /// </summary>
        public T Module<T>(string vessel) where T : class { return Host.FindVessel(vessel).FindPartModuleImplementing<T>(); }
    }
}

namespace Tests
{
    public static class Screens
    {
        /// <summary>The monitor's screen texture, as the background handler drew it.</summary>
        public static UnityEngine.RenderTexture Texture(Run r)
        {
            // Reads the monitor's private screenTexture field, the texture whose segments the
            // checks below look at.
            return (UnityEngine.RenderTexture)typeof(JSI.RasterPropMonitor)
                .GetField("screenTexture", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(r.Host.Monitor);
        }

        /// <summary>Whether a segment of that colour has an end within <paramref name="within"/> px of (x, y).</summary>
        public static bool DrawnNear(Run r, float x, float y, string rgba, float within = 15f)
        {
            // Colours are compared as eight-digit RGBA hex, so the rgba argument must use the same
            // form, for example "FFDC00FF".
            foreach (UnityEngine.RenderTexture.Segment s in Texture(r).segments)
            {
                if (UnityEngine.ColorUtility.ToHtmlStringRGBA(s.color) != rgba) continue;
                // A segment counts if either of its two ends is close enough; a point along the
                // middle of a segment does not count.
                if (Near(s.a, x, y, within) || Near(s.b, x, y, within)) return true;
            }
            return false;
        }

        private static bool Near(UnityEngine.Vector2 p, float x, float y, float within)
        {
            return (p - new UnityEngine.Vector2(x, y)).magnitude <= within;
        }
    }
}
