/*
 * Reads and switches eight vessel systems by row index: rows 0 to 5 are sensor and emitter groups
 * that match the softkeys, row 6 is the AI pilot and row 7 is guard mode. Status counts how many
 * units a row has and how many are on. Set drives every unit toward a wanted state, calling enable
 * or disable only where the state differs. Toggle and AllSensors decide the wanted state from
 * Status and then call Set. Radars, IRSTs, jammers and cloaks come from the weapon manager's
 * lists, while targeting cameras and the RWR come through the context.
 */
using BDArmory.Control;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using BDArmory.Targeting;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// System power page: radar, TGP, RWR, IRST, jammers, cloak, AI pilot, guard.
    /// Works against the modules the weapon manager has registered; targeting
    /// cameras are taken from the own vessel.
    /// </summary>
    public class SYSMode : BDAMode
    {
        public SYSMode(MFDContext ctx) : base(ctx)
        {
        }

        /// <summary>
        /// Cursor row, 0 to 7 into rows; Up and Down wrap at both ends.
        /// </summary>
        private int cursor;

        /// <summary>
        /// Lines up with the first six entries of rows; its length sets how many softkeys show a
        /// system.
        /// </summary>
        private static readonly string[] shortNames = { "RADAR", "TGP", "RWR", "IRST", "ECM", "CLOAK" };
        private static readonly string[] rows = { "RADAR", "TGP CAMERA", "RWR", "IRST", "ECM JAMMER", "CLOAK", "AI PILOT", "GUARD MODE" };

        public override string Label { get { return "SYS"; } }

        /// <summary>(count, how many of them are on) for one row.</summary>
        private void Status(int row, MissileFire wm, out int total, out int on)
        {
            // Both counts start at zero, so a missing vessel, manager or list reads as total 0,
            // which callers show as N/A or skip.
            total = 0; on = 0;
            if (ctx.OwnVessel == null) return;
            switch (row)
            {
                case 0: // radar
                    if (wm != null && wm.radars != null)
                        foreach (var radar in wm.radars)
                            if (radar != null) { total++; if (radar.radarEnabled) on++; }
                    break;
                case 1: // TGP
                    // Cameras come from the context's module lookup, so they are counted even when
                    // the weapon manager is null.
                    var cams = ctx.Modules<ModuleTargetingCamera>();
                    for (int i = 0; i < cams.Count; i++)
                        if (cams[i] != null) { total++; if (cams[i].cameraEnabled) on++; }
                    break;
                case 2: // RWR
                    var rwr = ctx.GetRWR(wm);
                    // The RWR counts as a single unit; GetRWR is passed the weapon manager even
                    // when it is null.
                    if (rwr != null) { total = 1; on = rwr.rwrEnabled ? 1 : 0; }
                    break;
                case 3: // IRST
                    if (wm != null && wm.irsts != null)
                        foreach (var irst in wm.irsts)
                            if (irst != null) { total++; if (irst.irstEnabled) on++; }
                    break;
                case 4: // ECM, self protection only
                    if (wm != null && wm.jammers != null)
                        foreach (var jammer in wm.jammers)
                            if (jammer != null && !jammer.isMissileECM) { total++; if (jammer.jammerEnabled) on++; }
                    break;
                case 5: // cloak
                    if (wm != null && wm.cloaks != null)
                        foreach (var cloak in wm.cloaks)
                            if (cloak != null) { total++; if (cloak.cloakEnabled) on++; }
                    break;
                case 6:
                    var ai = wm != null ? wm.AI : null;
                    if (ai != null) { total = 1; on = ai.pilotEnabled ? 1 : 0; }
                    break;
                case 7:
                    if (wm != null) { total = 1; on = wm.guardMode ? 1 : 0; }
                    break;
            }
        }

        private void Set(int row, bool turnOn)
        {
            var wm = ctx.GetWM();
            if (ctx.OwnVessel == null) return;
            switch (row)
            {
                case 0:
                    if (wm != null && wm.radars != null)
                        foreach (var radar in wm.radars)
                        {
                            if (radar == null) continue;
                            // Enable and disable are called only when the state differs, so
                            // calling Set again leaves units already in the wanted state alone.
                            if (turnOn && !radar.radarEnabled) radar.EnableRadar();
                            else if (!turnOn && radar.radarEnabled) radar.DisableRadar();
                        }
                    break;
                case 1:
                    var cams = ctx.Modules<ModuleTargetingCamera>();
                    if (turnOn)
                    {
                        // Turning on enables a single camera: the active camera if it belongs to
                        // this vessel, otherwise the first one found. Turning off disables every
                        // camera on the vessel.
                        var cam = ModuleTargetingCamera.activeCam;
                        if (cam == null || !cams.Contains(cam)) cam = cams.Count > 0 ? cams[0] : null;
                        if (cam != null && !cam.cameraEnabled) cam.EnableCamera();
                    }
                    else
                        for (int i = 0; i < cams.Count; i++)
                            if (cams[i] != null && cams[i].cameraEnabled) cams[i].DisableCamera();
                    break;
                case 2:
                    var rwr = ctx.GetRWR(wm);
                    if (rwr != null)
                    {
                        if (turnOn && !rwr.rwrEnabled) rwr.EnableRWR();
                        else if (!turnOn && rwr.rwrEnabled) rwr.DisableRWR();
                    }
                    break;
                case 3:
                    if (wm != null && wm.irsts != null)
                        foreach (var irst in wm.irsts)
                        {
                            if (irst == null) continue;
                            if (turnOn && !irst.irstEnabled) irst.EnableIRST();
                            else if (!turnOn && irst.irstEnabled) irst.DisableIRST();
                        }
                    break;
                case 4:
                    if (wm != null && wm.jammers != null)
                        foreach (var jammer in wm.jammers)
                        {
                            if (jammer == null || jammer.isMissileECM) continue;
                            if (turnOn && !jammer.jammerEnabled) jammer.EnableJammer();
                            else if (!turnOn && jammer.jammerEnabled) jammer.DisableJammer();
                        }
                    break;
                case 5:
                    if (wm != null && wm.cloaks != null)
                        foreach (var cloak in wm.cloaks)
                        {
                            if (cloak == null) continue;
                            if (turnOn && !cloak.cloakEnabled) cloak.EnableCloak();
                            else if (!turnOn && cloak.cloakEnabled) cloak.DisableCloak();
                        }
                    break;
                case 6:
                    var ai = wm != null ? wm.AI : null;
                    // The AI pilot and guard mode are switched only through toggles, so each is
                    // toggled only when its state differs from the wanted one.
                    if (ai != null && ai.pilotEnabled != turnOn) ai.TogglePilot();
                    break;
                case 7:
                    if (wm != null && wm.guardMode != turnOn) wm.ToggleGuardMode();
                    break;
            }
        }

        /// <summary>
        /// Turns the row on only when every unit is off; if any unit is on, all are turned off.
        /// With 1 of 3 radars on, on is 1, so all radars go off. A row with no units is ignored.
        /// </summary>
        private void Toggle(int row)
        {
            int total, on;
            Status(row, ctx.GetWM(), out total, out on);
            if (total == 0) return;
            Set(row, on == 0);
        }

        /// <summary>
        /// Covers rows 0 to 3 only (radar, TGP, RWR, IRST); ECM, cloak, AI and guard are untouched.
        /// A row with at least one unit on counts as on, and a row with no units does not count. If
        /// radar is on and the TGP is fully off, allOn becomes false and all four rows are turned
        /// on.
        /// </summary>
        private void AllSensors()
        {
            var wm = ctx.GetWM();
            // If anything is off, turn everything on; otherwise everything off.
            bool allOn = true;
            for (int i = 0; i <= 3; i++)
            {
                int total, on;
                Status(i, wm, out total, out on);
                if (total > 0 && on == 0) allOn = false;
            }
            // Set is also called for rows with no units, where it finds nothing to switch.
            for (int row = 0; row <= 3; row++) Set(row, !allOn);
        }

        public override void GetSoftkeys(string[] labels, bool[] active)
        {
            var wm = ctx.GetWM();
            for (int i = 0; i < shortNames.Length; i++)
            {
                int total, on;
                Status(i, wm, out total, out on);
                // Absent systems are shown in dashes, such as "-CLOAK-", and a key is lit when at
                // least one unit is on.
                labels[i] = total > 0 ? shortNames[i] : "-" + shortNames[i] + "-";
                active[i] = on > 0;
            }
            labels[6] = "ALL ON";
        }

        public override void Softkey(int slot)
        {
            // Slots 0 to 5 map straight onto rows 0 to 5, so the AI and guard rows are reached
            // only with the cursor keys.
            if (slot >= 0 && slot < 6) Toggle(slot);
            else if (slot == 6) AllSensors();
        }

        public override void Key(MFDKey key)
        {
            switch (key)
            {
                // Adding rows.Length before subtracting keeps the value non-negative: from 0, (0 +
                // 8 - 1) % 8 = 7.
                case MFDKey.Up: cursor = (cursor + rows.Length - 1) % rows.Length; break;
                case MFDKey.Down: cursor = (cursor + 1) % rows.Length; break;
                case MFDKey.Right:
                // Right/X1 and Left/X2 set the cursor row to on or off rather than toggling it.
                case MFDKey.X1: Set(cursor, true); break;
                case MFDKey.Left:
                case MFDKey.X2: Set(cursor, false); break;
                case MFDKey.Home: AllSensors(); break;
            }
        }

        public override void Text(string[] lines, int w, int top, int bottom)
        {
            var wm = ctx.GetWM();
            if (ctx.OwnVessel == null || wm == null)
            {
                lines[(top + bottom) / 2] = ctx.tWarning + MFDContext.Center("NO WEAPON MANAGER", w);
                return;
            }

            lines[top] = ctx.tHighlight + MFDContext.FitEsc("SYSTEMS POWER", w);
            lines[top + 1] = ctx.tText + new string('-', w);

            int r = top + 2;
            // Rows stop three lines above bottom so the help line at bottom - 1 stays clear. For
            // top 0 and bottom 10, rows 2 to 7 show six of the eight systems.
            for (int i = 0; i < rows.Length && r <= bottom - 3; i++, r++)
            {
                int total, on;
                Status(i, wm, out total, out on);
                // Shows "ON 2/3" only when a row has several units and some are on; a single unit
                // shows plain "ON".
                string state = total == 0 ? "N/A" : on == 0 ? "OFF" : (total > 1 ? "ON " + on + "/" + total : "ON");
                string cur = i == cursor ? "> " : "  ";
                // Leaves 2 characters for the cursor marker and 8 for the state column.
                int nameW = System.Math.Max(1, w - 2 - 8);
                string line = cur + MFDContext.Fit(rows[i], nameW) + MFDContext.Fit(state, 8);
                // Highlight when on, warning when present but off, plain text when absent. The
                // cursor row on a present system uses the hostile colour instead.
                string style = total == 0 ? ctx.tText : on > 0 ? ctx.tHighlight : ctx.tWarning;
                if (i == cursor && total > 0) style = ctx.tHostile;
                lines[r] = style + MFDContext.FitEsc(line, w);
            }

            lines[bottom - 1] = ctx.tText + MFDContext.FitEsc("UP/DN SEL  > ON  < OFF  HOME ALL", w);
        }
    }
}
