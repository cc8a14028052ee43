/*
 * Every two seconds of game time, while enabled, this walks every part of the active vessel, finds
 * the RasterPropMonitor modules inside its internal props, and uses reflection to set the screen
 * RenderTexture's anisotropic level and switch each font texture to point filtering. Settings are
 * read once in Start. The two outer field handles are resolved when the type loads. The two inner
 * handles are resolved lazily from the first objects seen and then reused for every monitor. Any
 * exception during a sweep turns the feature off for the rest of this addon's life.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    // Patches the textures of every RasterPropMonitor on the active vessel in place:
    // the font textures are switched to point filtering and the screen RenderTexture
    // gets an anisotropic filtering level. Controllable through the
    // BDARMORYCOMMANDRPM_DISPLAY config node:
    //   sharpText = true          // master switch
    //   screenAniso = 4           // RenderTexture anisotropic level
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class BDATextSharpener : MonoBehaviour
    {
        /// <summary>
        /// Update also clears this on any exception, so once cleared it stays off until the addon
        /// is created again.
        /// </summary>
        private bool sharpText = true;
        private int screenAniso = 4; // <= 0 leaves the render texture alone
        /// <summary>
        /// Starts at 0, so the first Update after Start runs a sweep at once.
        /// </summary>
        private float nextCheck;

        /// <summary>
        /// Null when the member does not exist; Sharpen checks for null before each use.
        /// </summary>
        private static readonly FieldInfo fTextRenderer = typeof(JSI.RasterPropMonitor).GetField("textRenderer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo fScreenTexture = typeof(JSI.RasterPropMonitor).GetField("screenTexture", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Resolved from the runtime type of the first text renderer seen and then reused for every
        /// later monitor.
        /// </summary>
        private static FieldInfo fFontRenderers;
        private static FieldInfo fFontTexture;

        public void Start()
        {
            // Only the first matching node is read, and keys that are absent keep their field
            // defaults.
            ConfigNode[] cfg = GameDatabase.Instance.GetConfigNodes("BDARMORYCOMMANDRPM_DISPLAY");
            if (cfg != null && cfg.Length > 0)
            {
                cfg[0].TryGetValue("sharpText", ref sharpText);
                cfg[0].TryGetValue("screenAniso", ref screenAniso);
            }
        }

        public void Update()
        {
            if (!sharpText || Time.time < nextCheck) return;
            // For example, a sweep at t=10.0 sets the next one for t=12.0. Skipped frames cost
            // only one comparison.
            nextCheck = Time.time + 2f; // new RPM instances appear rarely; keep this light
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            try
            {
                for (int i = 0; i < v.parts.Count; i++)
                {
                    InternalModel im = v.parts[i].internalModel;
                    if (im == null || im.props == null) continue;
                    for (int p = 0; p < im.props.Count; p++)
                    {
                        InternalProp prop = im.props[p];
                        for (int m = 0; m < prop.internalModules.Count; m++)
                        {
                            if (!(prop.internalModules[m] is JSI.RasterPropMonitor rpm)) continue;
                            Sharpen(rpm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If a future JSI changes these members, just switch the feature off.
                Debug.LogWarning("[BDArmoryCommandRPM] Sharp text disabled: " + ex.Message);
                sharpText = false;
            }
        }

        private void Sharpen(JSI.RasterPropMonitor rpm)
        {
            if (fScreenTexture != null && screenAniso > 0)
            {
                RenderTexture rt = fScreenTexture.GetValue(rpm) as RenderTexture;
                // Writing only when the value differs avoids reassigning the same level on every
                // sweep.
                if (rt != null && rt.anisoLevel != screenAniso) rt.anisoLevel = screenAniso;
            }
            if (fTextRenderer == null) return;
            object tr = fTextRenderer.GetValue(rpm);
            if (tr == null) return;
            // The field is looked up on the object's runtime type, because the text renderer is
            // only reachable as an object.
            if (fFontRenderers == null) fFontRenderers = tr.GetType().GetField("fontRenderer", BindingFlags.NonPublic | BindingFlags.Instance);
            System.Collections.IEnumerable renderers = fFontRenderers != null ? fFontRenderers.GetValue(tr) as System.Collections.IEnumerable : null;
            if (renderers == null) return;
            foreach (object fr in renderers)
            {
                if (fr == null) continue;
                // Public members are also searched here, unlike the other lookups, so the field is
                // found whichever way it is declared.
                if (fFontTexture == null) fFontTexture = fr.GetType().GetField("fontTexture", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Texture2D tex = fFontTexture != null ? fFontTexture.GetValue(fr) as Texture2D : null;
                if (tex != null && tex.filterMode != FilterMode.Point) tex.filterMode = FilterMode.Point;
            }
        }
    }
}
