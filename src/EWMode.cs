/*
 * Shows radar-warning threats and electronic-warfare state on a display page, and gives controls
 * to switch the receiver, jammers and cloaks and to drop flares, chaff and smoke. Text reads the
 * receiver's pings into a shared list sorted by threat priority, then writes the header, ECM
 * status and threat rows. Render draws the same list on a bearing-only scope above those rows.
 * Render reads whatever the last Text call stored, so the scope is only as fresh as the text pass.
 * Keys and softkeys both go through Softkey.
 */
using System;
using System.Collections.Generic;
using BDArmory.CounterMeasure;
using BDArmory.Control;
using BDArmory.Radar;
using UnityEngine;

// EWMode - RWR threat scope + countermeasure control;
// drives BDArmory's RWR, jammers, cloaks, and smoke/flare/chaff launchers.
namespace BDArmoryCommandRPM
{
    public class EWMode : BDAMode
    {
        public float symbolSize = 12f;
        /// <summary>
        /// Most threat rows listed at the bottom of the page, and the number of rows Render keeps
        /// clear of the scope; negative values list nothing.
        /// </summary>
        public int maxListed = 4;

        /// <summary>
        /// Filled by Text and read by Render, so both show the same sorted pings.
        /// </summary>
        private readonly List<MFDContext.RwrPing> pings = new List<MFDContext.RwrPing>();

        public EWMode(MFDContext ctx) : base(ctx) { }

        public override string Label { get { return "EW/RWR"; } }

        // what counts as a missile threat for the warning banner / highlight
        private static bool IsMissileThreat(string t)
        {
            return t == "MissileLaunch" || t == "MissileLock" || t == "MWS"
                || t == "Torpedo" || t == "TorpedoLock";
        }

        /// <summary>
        /// Unknown types pass through unchanged and null becomes "?", so a row always has a label.
        /// </summary>
        private static string Short(string t)
        {
            switch (t)
            {
                case "SAM":           return "SAM";
                case "Fighter":       return "FTR";
                case "AWACS":         return "AEW";
                case "MissileLaunch": return "LNCH";
                case "MissileLock":   return "MLCK";
                case "Detection":     return "DET";
                case "Sonar":         return "SNR";
                case "Torpedo":       return "TRP";
                case "TorpedoLock":   return "TLCK";
                case "Jamming":       return "JAM";
                case "MWS":           return "MWS";
                default:              return t != null ? t : "?";
            }
        }

        /// <summary>
        /// Lower numbers sort first: launches, MWS and torpedoes are 0, locks 1, SAM and fighters
        /// 2, everything else 3. List.Sort is not stable, so pings with equal priority may change
        /// order between frames.
        /// </summary>
        private static int Priority(string t)
        {
            if (t == "MissileLaunch" || t == "MWS" || t == "Torpedo") return 0;
            if (t == "MissileLock" || t == "TorpedoLock") return 1;
            if (t == "SAM" || t == "Fighter") return 2;
            return 3;
        }

        private RadarWarningReceiver GetRWR(MissileFire wm)
        {
            return ctx.GetRWR(wm);
        }

        private void ReadPings(RadarWarningReceiver rwr)
        {
            MFDContext.ReadRwrPings(rwr, pings);
            // Sorting puts the most urgent threats in the rows that survive the maxListed cut in
            // Text.
            pings.Sort((a, b) => Priority(a.type).CompareTo(Priority(b.type)));
        }

        /// <summary>
        /// Counts non-missile jammers (jt) and how many are on (jo), then cloaks (ct) and how many
        /// are on (co); all four stay 0 for a null manager.
        /// </summary>
        private static void CountEW(MissileFire wm, out int jt, out int jo, out int ct, out int co)
        {
            jt = jo = ct = co = 0;
            if (wm == null) return;
            List<ModuleECMJammer> jl = wm.jammers;
            if (jl != null)
                for (int i = 0; i < jl.Count; i++)
                    if (jl[i] != null && !jl[i].isMissileECM)
                    {
                        jt++;
                        if (jl[i].jammerEnabled) jo++;
                    }
            List<ModuleCloakingDevice> cl = wm.cloaks;
            if (cl != null)
                for (int i = 0; i < cl.Count; i++)
                    if (cl[i] != null)
                    {
                        ct++;
                        if (cl[i].cloakEnabled) co++;
                    }
        }

        /// <summary>
        /// Acts as one group switch: if any non-missile jammer is on, all are turned off, otherwise
        /// all are turned on. With three jammers and one on, a press turns that one off, and the
        /// next press turns all three on.
        /// </summary>
        private static void ToggleJammers(MissileFire wm)
        {
            List<ModuleECMJammer> jl = wm.jammers;
            if (jl == null || jl.Count == 0) return;
            bool anyOn = false;
            for (int i = 0; i < jl.Count; i++)
                if (jl[i] != null && !jl[i].isMissileECM && jl[i].jammerEnabled) { anyOn = true; break; }
            for (int i = 0; i < jl.Count; i++)
            {
                if (jl[i] == null || jl[i].isMissileECM) continue;
                if (anyOn && jl[i].jammerEnabled) jl[i].DisableJammer();
                else if (!anyOn && !jl[i].jammerEnabled) jl[i].EnableJammer();
            }
        }

        /// <summary>
        /// Same group rule as ToggleJammers, applied to every non-null cloak.
        /// </summary>
        private static void ToggleCloaks(MissileFire wm)
        {
            List<ModuleCloakingDevice> cl = wm.cloaks;
            if (cl == null || cl.Count == 0) return;
            bool anyOn = false;
            for (int i = 0; i < cl.Count; i++)
                if (cl[i] != null && cl[i].cloakEnabled) { anyOn = true; break; }
            for (int i = 0; i < cl.Count; i++)
            {
                if (cl[i] == null) continue;
                if (anyOn && cl[i].cloakEnabled) cl[i].DisableCloak();
                else if (!anyOn && !cl[i].cloakEnabled) cl[i].EnableCloak();
            }
        }

        /// <summary>
        /// Slot order matches Softkey: 0 RWR, 1 ECM, 2 cloak, 3 to 5 flare, chaff and smoke with
        /// remaining amounts; slot 6 is blank.
        /// </summary>
        public override void GetSoftkeys(string[] labels, bool[] active)
        {
            MissileFire wm = ctx.GetWM();
            RadarWarningReceiver rwr = GetRWR(wm);
            int jt, jo, ct, co; CountEW(wm, out jt, out jo, out ct, out co);
            Vessel own = ctx.OwnVessel;

            labels[0] = "RWR";
            active[0] = rwr != null && rwr.rwrEnabled;
            labels[1] = jt > 0 ? "ECM" : "NO ECM";
            active[1] = jo > 0;
            labels[2] = ct > 0 ? "CLOAK" : "NO CLK";
            active[2] = co > 0;
            labels[3] = "FLR " + MFDContext.ResourceAmount(own, "CMFlare");
            labels[4] = "CHF " + MFDContext.ResourceAmount(own, "CMChaff");
            labels[5] = "SMK " + MFDContext.ResourceAmount(own, "CMSmoke");
            labels[6] = String.Empty;
        }

        public override void Softkey(int slot)
        {
            MissileFire wm = ctx.GetWM();
            Vessel own = ctx.OwnVessel;
            switch (slot)
            {
                // Braces scope rwr to this case; a missing receiver makes the press do nothing.
                case 0: { RadarWarningReceiver rwr = GetRWR(wm); if (rwr != null) { if (rwr.rwrEnabled) rwr.DisableRWR(); else rwr.EnableRWR(); } break; }
                case 1: if (wm != null) ToggleJammers(wm); break;
                case 2: if (wm != null) ToggleCloaks(wm); break;
                case 3: ctx.DropCountermeasure(CMDropper.CountermeasureTypes.Flare); break;
                case 4: ctx.DropCountermeasure(CMDropper.CountermeasureTypes.Chaff); break;
                case 5: ctx.DropCountermeasure(CMDropper.CountermeasureTypes.Smoke); break;
            }
        }

        /// <summary>
        /// Maps the directional keys onto softkey slots 0 to 5, so both inputs share one code path.
        /// </summary>
        public override void Key(MFDKey key)
        {
            switch (key)
            {
                case MFDKey.Home: Softkey(0); break;
                case MFDKey.Up: Softkey(1); break;
                case MFDKey.Down: Softkey(2); break;
                case MFDKey.Left: Softkey(3); break;
                case MFDKey.Right: Softkey(4); break;
                case MFDKey.X1: Softkey(5); break;
            }
        }

        public override void Text(string[] lines, int w, int top, int bottom)
        {
            Vessel own = ctx.OwnVessel;
            MissileFire wm = ctx.GetWM();
            RadarWarningReceiver rwr = GetRWR(wm);

            // Clearing the list here also stops Render and the banner check below from using pings
            // from an earlier frame.
            if (own == null || rwr == null)
            {
                pings.Clear();
                lines[top] = ctx.tWarning + MFDContext.FitEsc("NO RWR", w);
            }
            else
            {
                // If reading fails, the list is emptied so the header count and rows show zero
                // rather than stale data.
                try { ReadPings(rwr); } catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] RWR read: " + e.Message); pings.Clear(); }
                lines[top] = (rwr.rwrEnabled ? ctx.tText : ctx.tWarning) + MFDContext.FitEsc("RWR " + (rwr.rwrEnabled ? "ON " : "OFF") + "   THREATS " + pings.Count, w);
            }

            int jt, jo, ct, co; CountEW(wm, out jt, out jo, out ct, out co);
            string ecm = "ECM " + (jt == 0 ? "--" : (jo > 0 ? "ON" : "OFF")) + "  CLK " + (ct == 0 ? "--" : (co > 0 ? "ON" : "OFF"));
            lines[top + 1] = ctx.tText + MFDContext.FitEsc(ecm, w);

            // The banner shows either when the manager flags an incoming missile or when any ping
            // is a missile type; the loop stops at the first hit.
            bool missile = wm != null && wm.missileIsIncoming;
            for (int i = 0; i < pings.Count && !missile; i++) if (IsMissileThreat(pings[i].type)) missile = true;
            if (missile && MFDContext.Blink(0.8f))
                lines[top + 2] = ctx.tWarning + MFDContext.Center("!! MISSILE !!", w);

            // Without a vessel no bearing can be computed, so the threat list is skipped.
            if (own == null) return;

            // shown is clamped between 0 and maxListed; first makes the list end on the bottom
            // row, so bottom 19 with 3 pings uses rows 17, 18 and 19.
            int shown = Mathf.Min(pings.Count, Mathf.Max(0, maxListed));
            int first = bottom - shown + 1;
            for (int i = 0; i < shown; i++)
            {
                MFDContext.RwrPing p = pings[i];
                Vector2 rel = MFDContext.RelativeHorizontal(own, p.position);
                string row = MFDContext.Fit(Short(p.type), 5)
                    + MFDContext.Bearing(MFDContext.RelativeBearing(rel)) + " "
                    + MFDContext.Fit(MFDContext.Dist(rel.magnitude), 7)
                    + (p.source != null ? p.source.vesselName : String.Empty);
                lines[first + i] = (IsMissileThreat(p.type) ? ctx.tWarning : ctx.tHostile) + MFDContext.FitEsc(row, w);
            }
        }

        /// <summary>
        /// Returns false with no vessel, and true otherwise, even if drawing threw part way.
        /// </summary>
        public override bool Render(RenderTexture screen, int top, int bottom)
        {
            Vessel own = ctx.OwnVessel;
            if (own == null) return false;
            float lh = ctx.LinePixels(screen);
            // Starting three rows down leaves the header, ECM line and missile banner uncovered.
            float regionTop = (top + 3) * lh;
            float regionBottom = (bottom - maxListed + 1) * lh; // reserve bottom rows for the list
            Vector2 c = new Vector2(screen.width * 0.5f, (regionTop + regionBottom) * 0.5f);
            // Radius is the smaller of half the width minus 10 and half the region height minus 6,
            // but never below 20. With width 512, line height 16, top 0, bottom 19 and maxListed
            // 4, the region runs from 48 to 256, giving centre y 152 and radius 98.
            float scopeR = Mathf.Max(20f, Mathf.Min(screen.width * 0.5f - 10f, (regionBottom - regionTop) * 0.5f - 6f));
            bool blink = MFDContext.Blink(0.6f);

            // EndLines sits in finally, so every BeginLines is closed even if a draw call throws.
            ctx.BeginLines(screen, true);
            try
            {
                ctx.ScopeGrid(own, c, scopeR, 2, false);
                ctx.Ownship(c, symbolSize, ctx.cOwnship);

                for (int i = 0; i < pings.Count; i++)
                {
                    MFDContext.RwrPing p = pings[i];
                    Vector2 rel = MFDContext.RelativeHorizontal(own, p.position);
                    // Pings within 1 m have no usable direction to normalize, so they are skipped.
                    if (rel.sqrMagnitude < 1f) continue;
                    Vector2 d = rel.normalized;
                    bool threat = IsMissileThreat(p.type);
                    // Only bearing is shown, not range: missile threats sit at half the radius and
                    // others at 0.85 of it. The y component is negated when it is turned into a
                    // scope position.
                    Vector2 pos = c + new Vector2(d.x, -d.y) * (threat ? scopeR * 0.5f : scopeR * 0.85f);
                    // Missile threats alternate between warning and highlight colours on a 0.6
                    // blink, so they flash against the fixed hostile colour.
                    Color col = threat ? (blink ? ctx.cWarning : ctx.cHighlight) : ctx.cHostile;
                    DrawSymbol(p.type, pos, col);
                }
            }
            catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] RWR render: " + e.Message); }
            finally { ctx.EndLines(); }
            return true;
        }

        /// <summary>
        /// Picks a shape by ping type, scaled from symbolSize; launch-type pings get a cross inside
        /// a circle, and locks get nested diamonds. Jamming gets a three-segment zigzag, and
        /// unknown types get a small circle.
        /// </summary>
        private void DrawSymbol(string type, Vector2 p, Color col)
        {
            float r = symbolSize;
            switch (type)
            {
                case "SAM": ctx.Box(p, r * 0.8f, col); break;
                case "Fighter": ctx.Triangle(p, r, col); break;
                case "AWACS": ctx.Diamond(p, r, col); ctx.Line(p + new Vector2(-r, 0), p + new Vector2(r, 0), col); break;
                case "MWS": case "Torpedo": case "MissileLaunch": ctx.Cross(p, r, col); ctx.Circle(p, r * 1.2f, col, 12); break;
                case "MissileLock": case "TorpedoLock": ctx.Diamond(p, r, col); ctx.Diamond(p, r * 0.5f, col); break;
                case "Jamming": ctx.Line(p + new Vector2(-r, 0), p + new Vector2(-r * 0.3f, -r * 0.6f), col);
                    ctx.Line(p + new Vector2(-r * 0.3f, -r * 0.6f), p + new Vector2(r * 0.3f, r * 0.6f), col);
                    ctx.Line(p + new Vector2(r * 0.3f, r * 0.6f), p + new Vector2(r, 0), col); break;
                default: ctx.Circle(p, r * 0.6f, col, 10); break;
            }
        }
    }
}
