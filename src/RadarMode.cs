/*
 * Radar page for a multifunction display that reads BDArmory's weapon manager and vessel radar
 * data through ctx, turns softkeys and keys into radar actions, and shows the result as either a
 * text summary or a drawn scope. Input handlers and both display paths fetch the weapon manager
 * and radar data again on each call, so nothing about the target picture is cached between frames.
 * The only state kept is rangeIndex and sweepHistory, a per-radar list of recent sweep angles that
 * DrawSweep fills frame by frame and OnDeactivate discards. Render draws the grid and ownship,
 * then field-of-view edges, sweep trails, radar contacts and IR contacts, all inside one
 * BeginLines/EndLines batch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BDArmory.Radar;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    public class RadarMode : BDAMode
    {
        /// <summary>
        /// Selectable scope ranges, read only through CurrentRange; the default index 3 selects
        /// 20000.
        /// </summary>
        public float[] ranges = {2500, 5000, 10000, 20000, 40000, 80000, 160000};
        public int rangeIndex = 3;

        /// <summary>
        /// Base symbol size in pixels; each symbol scales it, e.g. hostile boxes use 0.7 and the
        /// ownship marker 1.2.
        /// </summary>
        public float contactSize = 9f;
        /// <summary>
        /// Length of each contact's velocity line, expressed as how far the contact travels in this
        /// many seconds at scope scale.
        /// </summary>
        public float velocityVectorSeconds = 8f;
        /// <summary>
        /// Passed to ScopeGrid with a floor of 1, so zero or negative still draws one ring.
        /// </summary>
        public int scopeRings = 4;
        /// <summary>
        /// Number of past sweep angles kept per radar; DrawSweep treats values below 1 as 1.
        /// </summary>
        public int sweepTrail = 14;

        /// <summary>
        /// Screen angles of each radar's recent sweep positions, oldest first, keyed by the radar
        /// module.
        /// </summary>
        private readonly Dictionary<ModuleRadar, List<float>>
            sweepHistory = new Dictionary<ModuleRadar, List<float>>();

        // BDArmory displays targets through private VesselRadarData lists. Read
        // them here instead of modifying the upstream radar display path.
        private static readonly FieldInfo fDisplayedTargets =
            typeof(VesselRadarData).GetField("displayedTargets",
                BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Same lookup for the IR list; either FieldInfo can be null when the field is not found,
        /// and the readers check for that.
        /// </summary>
        private static readonly FieldInfo fDisplayedIRTargets =
            typeof(VesselRadarData).GetField("displayedIRTargets",
                BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Shared empty results so callers can read Count without null checks; callers only read
        /// them and must never add to them.
        /// </summary>
        private static readonly List<RadarDisplayData> emptyRadar =
            new List<RadarDisplayData>();

        private static readonly List<IRSTDisplayData> emptyIR =
            new List<IRSTDisplayData>();

        public RadarMode(MFDContext ctx) : base(ctx)
        {
        }

        public override string Label => "RADAR";

        public override void OnDeactivate()
        {
            // Without this, reactivating the page would join the new sweep to angles recorded
            // before it was hidden.
            sweepHistory.Clear();
        }

        /// <summary>
        /// Clamped on read, so an out-of-range index shows the nearest end, e.g. rangeIndex 9 gives
        /// 160000.
        /// </summary>
        private float CurrentRange =>
            ranges[Mathf.Clamp(rangeIndex, 0, ranges.Length - 1)];

        /// <summary>
        /// Returns the list object held in the private field itself; a missing field, null data, a
        /// wrong type or any exception gives the empty list.
        /// </summary>
        private static List<RadarDisplayData> RadarContacts(VesselRadarData vrd)
        {
            if (vrd == null || fDisplayedTargets == null)
                return emptyRadar;

            try
            {
                var contacts = fDisplayedTargets.GetValue(vrd)
                    as List<RadarDisplayData>;
                return contacts ?? emptyRadar;
            }
            catch (Exception)
            {
                return emptyRadar;
            }
        }

        /// <summary>
        /// IR counterpart of RadarContacts with the same fallbacks.
        /// </summary>
        private static List<IRSTDisplayData> IRContacts(VesselRadarData vrd)
        {
            if (vrd == null || fDisplayedIRTargets == null)
                return emptyIR;

            try
            {
                var contacts = fDisplayedIRTargets.GetValue(vrd)
                    as List<IRSTDisplayData>;
                return contacts ?? emptyIR;
            }
            catch (Exception)
            {
                return emptyIR;
            }
        }

        /// <summary>
        /// Succeeds only when the data reports a lock with at least one locked target; the property
        /// read is guarded, and on failure data stays default.
        /// </summary>
        private static bool TryGetActiveLock(
            VesselRadarData vrd, out RadarDisplayData data)
        {
            data = default;
            if (vrd == null || !vrd.locked || vrd.numLockedTargets == 0)
                return false;
            try
            {
                data = vrd.lockedTargetData;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts non-null radars in total and enabled ones in enabled; sonar is set if any enabled
        /// radar has a sonar mode other than None, e.g. radars {null, off, on-sonar} give total 2,
        /// enabled 1, sonar true.
        /// </summary>
        private static void RadarStatus(BDArmory.Control.MissileFire wm,
            out int total, out int enabled, out bool sonar)
        {
            total = 0;
            enabled = 0;
            sonar = false;
            if (wm == null) return;
            var radars = wm.radars;
            if (radars == null) return;
            for (int i = 0; i < radars.Count; i++)
            {
                if (radars[i] == null) continue;
                total++;
                if (radars[i].radarEnabled)
                {
                    enabled++;
                    if (radars[i].sonarMode !=
                        ModuleRadar.SonarModes.None)
                        sonar = true;
                }
            }
        }

        // ----- Softkeys -----

        public override void GetSoftkeys(string[] labels, bool[] active)
        {
            // Fills seven slots, so both arrays need at least seven entries; slot 0 is lit
            // whenever any radar is on.
            var wm = ctx.GetWM();
            var vrd = ctx.GetVRD(wm);
            RadarStatus(wm, out _, out int en, out bool sonar);
            labels[0] = sonar ? "SONAR" : "RDR PWR";
            active[0] = en > 0;

            labels[1] = "TGT <";
            labels[2] = "TGT >";
            labels[3] = "UNLOCK";
            labels[4] = "UNLK ALL";

            labels[5] = "SLAVE";
            active[5] = vrd != null && vrd.slaveTurrets;
            labels[6] = "RNG " + MFDContext.Dist(CurrentRange);
        }

        public override void Softkey(int slot)
        {
            var wm = ctx.GetWM();
            // With no weapon manager every slot does nothing, including the range slot 6.
            if (wm == null) return;
            var vrd = ctx.GetVRD(wm);
            switch (slot)
            {
                case 0:
                    ToggleRadars(wm);
                    break;
                case 1:
                    if (vrd != null) vrd.TargetPrev();
                    break;
                case 2:
                    if (vrd != null) vrd.TargetNext();
                    break;
                case 3:
                    // Unlock plays the cockpit cue before unlocking, and only when a lock exists.
                    if (vrd != null && vrd.locked)
                    {
                        BDACockpitAudio.NotifyUserUnlock();
                        vrd.UnlockCurrentTarget();
                    }
                    break;
                case 4:
                    // Unlock-all plays the cue whenever radar data exists, even with nothing
                    // locked.
                    if (vrd != null)
                    {
                        BDACockpitAudio.NotifyUserUnlock();
                        vrd.UnlockAllTargets(true);
                    }
                    break;
                case 5:
                    if (vrd != null)
                    {
                        if (vrd.slaveTurrets) vrd.UnslaveTurrets();
                        else vrd.SlaveTurrets();
                    }
                    break;
                case 6:
                    // Wraps around, so from index 6 the next press returns to 2500, unlike the Up
                    // key which stops at the last range.
                    rangeIndex = (rangeIndex + 1) % ranges.Length;
                    break;
            }
        }

        public override void Key(MFDKey key)
        {
            switch (key)
            {
                case MFDKey.Up:
                    // Up and Down change range without needing a weapon manager and stop at either
                    // end.
                    rangeIndex = Mathf.Min(rangeIndex + 1,
                        ranges.Length - 1);
                    break;
                case MFDKey.Down:
                    rangeIndex = Mathf.Max(rangeIndex - 1, 0);
                    break;
                default:
                {
                    // The remaining keys act on the weapon manager, so they are ignored without
                    // one.
                    var wm = ctx.GetWM();
                    if (wm == null) return;
                    switch (key)
                    {
                        case MFDKey.Left: Softkey(1); break;
                        case MFDKey.Right: Softkey(2); break;
                        case MFDKey.Home: Softkey(0); break;
                        case MFDKey.X1: Softkey(5); break;
                        case MFDKey.X2: Softkey(3); break;
                        // X3 and X4 cycle weapons, calling CycleWeapon with false and true
                        // respectively.
                        case MFDKey.X3: wm.CycleWeapon(false); break;
                        case MFDKey.X4: wm.CycleWeapon(true); break;
                    }
                    break;
                }
            }
        }

        private static void ToggleRadars(BDArmory.Control.MissileFire wm)
        {
            var radars = wm.radars;
            // Toggles as a group, e.g. with one of three radars on all are switched off, and with
            // none on all three are switched on.
            if (radars == null || radars.Count == 0) return;
            // If any radar is on turn them all off, otherwise turn them all on.
            bool anyOn = false;
            for (int i = 0; i < radars.Count; i++)
                if (radars[i] != null && radars[i].radarEnabled)
                {
                    anyOn = true;
                    break;
                }
            for (int i = 0; i < radars.Count; i++)
            {
                var r = radars[i];
                if (r == null) continue;
                if (anyOn && r.radarEnabled) r.DisableRadar();
                else if (!anyOn && !r.radarEnabled) r.EnableRadar();
            }
        }

        // ----- Text fallback -----

        public override void Text(string[] lines, int w, int top, int bottom)
        {
            var own = ctx.OwnVessel;
            var wm = ctx.GetWM();
            if (own == null || wm == null)
            {
                // Only the middle row is written when there is no vessel or weapon manager.
                lines[(top + bottom) / 2] =
                    ctx.tWarning + MFDContext.Center("NO WEAPON MANAGER", w);
                return;
            }
            var vrd = ctx.GetVRD(wm);
            RadarStatus(wm, out int total, out int enabled, out bool sonar);
            int activeLocks = vrd != null ? vrd.numLockedTargets : 0;

            // Examples: 2 of 3 radars on gives "ON 2/3", none on gives "OFF 3", no radars gives
            // "NO RDR".
            string status = total == 0
                ? "NO RDR"
                : enabled > 0 ? "ON " + enabled + "/" + total
                    : "OFF " + total;
            string header = (sonar ? "SNR " : "RDR ") + status + "  " +
                "RNG " + MFDContext.Dist(CurrentRange) + "  " +
                "LCK " + activeLocks;
            // Header uses the warning colour whenever no radar is on.
            lines[top] = (enabled > 0 ? ctx.tText : ctx.tWarning) +
                MFDContext.FitEsc(header, w);

            string arm = (wm.guardMode ? "GRD " : "    ") +
                         (wm.isArmed ? "ARM" : "SAFE");
            // Index 0, an index past the array, or a null slot all show "----".
            string weapon = wm.weaponIndex > 0 &&
                            wm.weaponArray != null &&
                            wm.weaponIndex < wm.weaponArray.Length &&
                            wm.weaponArray[wm.weaponIndex] != null
                ? wm.weaponArray[wm.weaponIndex].GetShortName()
                : "----";
            // Leaves room for the arm text and a space, e.g. w 24 with "GRD ARM" allows 17
            // characters of weapon name.
            int nameMax = Mathf.Max(0, w - arm.Length - 1);
            lines[top + 1] = ctx.tText + MFDContext.FitEsc(weapon, nameMax) +
                " " + (wm.isArmed ? ctx.tWarning : ctx.tText) +
                MFDContext.Esc(arm);
            // Missile warning on the third row, shown only during the Blink on-phase so it
            // flashes.
            if (wm.missileIsIncoming && MFDContext.Blink(0.8f))
                lines[top + 2] = ctx.tWarning + MFDContext.Center(
                    "!! MISSILE " +
                    MFDContext.Dist(wm.incomingMissileDistance) + " !!", w);

            // Lock details use rows bottom-2 through bottom, so lines must have an entry at index
            // bottom.
            int show = bottom - 2;
            if (TryGetActiveLock(vrd, out var data))
            {
                Vector3 wp = data.targetData.position;
                Vector2 rel = MFDContext.RelativeHorizontal(own, wp);
                float dist = Vector3.Distance(wp, own.CoM);
                Vessel v = data.vessel;
                string name = v != null ? v.vesselName : "UNKNOWN";
                lines[show] = ctx.tLocked +
                    MFDContext.FitEsc("TGT " + name, w);
                string tgt = "R " + MFDContext.Dist(dist) + "  BRG " +
                    MFDContext.Bearing(
                        MFDContext.RelativeBearing(rel));
                if (v != null) tgt += "  ALT " +
                    MFDContext.Dist(v.altitude);
                lines[show + 1] = ctx.tHighlight +
                    MFDContext.FitEsc(tgt, w);
                if (v != null)
                {
                    Vector3 los = (wp - own.CoM).normalized;
                    // Closing speed is the negated relative velocity along the line of sight, e.g.
                    // a target approaching at 100 m/s along it gives VC 100, and one moving away
                    // gives a negative value.
                    float closing = -Vector3.Dot(
                        v.srf_velocity - own.srf_velocity, los);
                    lines[show + 2] = ctx.tHighlight +
                        MFDContext.FitEsc("GS " +
                            v.srfSpeed.ToString("0") + "m/s  VC " +
                            closing.ToString("0") + "m/s", w);
                }
            }
            else
            {
                // Contact count.
                int cRadar = RadarContacts(vrd).Count;
                int cIR = IRContacts(vrd).Count;
                lines[show + 1] = ctx.tText +
                    MFDContext.FitEsc("CONTACTS " + (cRadar + cIR) +
                        "   NO LOCK", w);
            }
        }

        // ----- Graphics -----

        public override bool Render(RenderTexture screen, int top, int bottom)
        {
            var own = ctx.OwnVessel;
            if (own == null) return false;
            var wm = ctx.GetWM();
            var vrd = ctx.GetVRD(wm);
            float range = CurrentRange;

            float px = ctx.LinePixels(screen);
            // Scope area runs from three rows below top to two rows above bottom, leaving the text
            // rows above and below it.
            float sTop = (top + 3) * px;
            float sBottom = (bottom - 2) * px;
            var center = new Vector2(
                screen.width * 0.5f,
                (sTop + sBottom) * 0.5f);
            // Radius is the smaller of half width less 10 and half height less 22, never below 20,
            // e.g. width 512 and height 400 give 178.
            float radius = Mathf.Max(20f,
                Mathf.Min(screen.width * 0.5f - 10f,
                    (sBottom - sTop) * 0.5f - 22f));

            // EndLines is in finally so the batch always closes; draw errors are logged and the
            // method still reports true.
            ctx.BeginLines(screen, true);
            try
            {
                ctx.ScopeGrid(own, center, radius,
                    Mathf.Max(1, scopeRings), true);
                ctx.Ownship(center, contactSize * 1.2f, ctx.cOwnship);

                // Without a weapon manager only the grid and ownship are drawn.
                if (wm != null)
                {
                    DrawFov(own, wm, center, radius);
                    DrawSweep(own, wm, center, radius);
                    DrawRadarContacts(own, wm, vrd, center, radius, range);
                    DrawIRContacts(own, vrd, center, radius, range);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BDArmoryCommandRPM] Radar render: " +
                                 e.Message);
            }
            finally
            {
                ctx.EndLines();
            }
            return true;
        }

        // Screen-space angle (rad, clockwise from screen-up) of a world direction.
        private float ScreenAngle(Vessel own, Vector3 worldDir)
        {
            // A purely vertical direction has no horizontal heading, so NaN is returned and
            // callers skip that line.
            Vector2 d = MFDContext.RelativeHorizontalDir(own, worldDir);
            if (d.sqrMagnitude < 1e-8f) return float.NaN;
            return Mathf.Atan2(d.x, d.y);
        }

        private static Vector2 AngleDir(float a)
        {
            // Inverse of ScreenAngle's convention: angle 0 gives (0, -1), pointing up the screen,
            // and π/2 gives (1, 0), pointing right.
            return new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
        }

        private void DrawFov(Vessel own, BDArmory.Control.MissileFire wm,
            Vector2 center, float radius)
        {
            var radars = wm.radars;
            if (radars == null) return;
            Color c = ctx.cGrid;

            for (int i = 0; i < radars.Count; i++)
            {
                ModuleRadar rad = radars[i];
                // Only enabled, non-omnidirectional radars with two azimuth limits and usable
                // orientation vectors get edge lines.
                if (rad == null || !rad.radarEnabled || rad.omnidirectional)
                    continue;
                if (rad.radarAzLimits == null || rad.radarAzLimits.Length < 2)
                    continue;
                if (rad.currForward.sqrMagnitude < 1e-6f ||
                    rad.currUp.sqrMagnitude < 1e-6f)
                    continue;

                // Each edge is the radar's forward vector rotated about its up axis by one azimuth
                // limit.
                float a0 = ScreenAngle(own,
                    Quaternion.AngleAxis(rad.radarAzLimits[0], rad.currUp) *
                    rad.currForward);
                float a1 = ScreenAngle(own,
                    Quaternion.AngleAxis(rad.radarAzLimits[1], rad.currUp) *
                    rad.currForward);
                if (float.IsNaN(a0) || float.IsNaN(a1)) continue;

                ctx.Line(center, center + AngleDir(a0) * radius, c);
                ctx.Line(center, center + AngleDir(a1) * radius, c);
            }
        }

        private void DrawSweep(Vessel own, BDArmory.Control.MissileFire wm,
            Vector2 center, float radius)
        {
            var radars = wm.radars;
            if (radars == null) return;

            for (int i = 0; i < radars.Count; i++)
            {
                ModuleRadar rad = radars[i];
                if (rad == null) continue;
                // Histories are created on first sight of a radar and kept until OnDeactivate.
                if (!sweepHistory.TryGetValue(rad, out var hist))
                {
                    hist = new List<float>();
                    sweepHistory[rad] = hist;
                }

                // A radar that is off, cannot scan or lacks orientation has its history emptied,
                // so resuming starts a new trail.
                if (!rad.radarEnabled || !rad.canScan ||
                    rad.currForward.sqrMagnitude < 1e-6f ||
                    rad.currUp.sqrMagnitude < 1e-6f)
                {
                    hist.Clear();
                    continue;
                }

                float cur = ScreenAngle(own,
                    Quaternion.AngleAxis(rad.currentAngle, rad.currUp) *
                    rad.currForward);
                // A NaN angle leaves the history unchanged and draws nothing for this radar this
                // frame.
                if (float.IsNaN(cur)) continue;
                hist.Add(cur);
                // Trims from the front, keeping the newest entries, e.g. 15 entries with
                // sweepTrail 14 drop the oldest one.
                int trail = Mathf.Max(1, sweepTrail);
                if (hist.Count > trail)
                    hist.RemoveRange(0, hist.Count - trail);

                Color c = ctx.cOwnship;
                for (int h = 0; h < hist.Count - 1; h++)
                {
                    // Fades from old to new: with 14 entries the oldest line has 1/14 of 0.45 of
                    // the base alpha, and the newest entry is skipped here because the next line
                    // draws it at full colour.
                    float a = (h + 1) / (float)hist.Count;
                    Color sc = new Color(c.r, c.g, c.b, c.a * a * 0.45f);
                    ctx.Line(center, center + AngleDir(hist[h]) * radius, sc);
                }
                ctx.Line(center, center + AngleDir(cur) * radius, c);
            }
        }

        private void DrawRadarContacts(Vessel own, BDArmory.Control.MissileFire wm,
            VesselRadarData vrd, Vector2 center, float radius, float range)
        {
            var contacts = RadarContacts(vrd);
            bool haveLock = TryGetActiveLock(vrd, out var activeLock);
            for (int i = 0; i < contacts.Count; i++)
            {
                var c = contacts[i].targetData;
                // Contacts whose data reports they do not exist are skipped.
                if (!c.exists) continue;
                Vector2 p = MFDContext.ToScope(MFDContext.RelativeHorizontal(
                        own, c.position), center, radius, range, out bool behind);

                // Friendly requires both teams to be known, so a contact with no team is treated
                // as hostile.
                bool friendly = c.Team != null && wm.Team != null &&
                                wm.Team.IsFriendly(c.Team);
                bool isMissile = c.targetInfo != null && c.targetInfo.isMissile;
                // Locked colour overrides friendly and hostile colours.
                Color col = contacts[i].locked ? ctx.cLocked
                    : friendly ? ctx.cFriendly : ctx.cHostile;

                // Contacts that ToScope flags as behind get only a small box, with no shape or
                // velocity line.
                if (behind)
                {
                    ctx.Box(p, contactSize * 0.35f, col);
                    continue;
                }

                if (isMissile)
                    ctx.Diamond(p, contactSize * 0.8f, col);
                else if (friendly)
                    ctx.Circle(p, contactSize * 0.8f, col, 12);
                else
                    ctx.Box(p, contactSize * 0.7f, col);

                // Velocity vector ahead of the contact.
                Vector2 vel = MFDContext.RelativeHorizontalDir(
                                  own, c.velocity) *
                              velocityVectorSeconds / range * radius;
                // Lines of 2 px or less are skipped, longer ones are capped at 30% of the radius,
                // and y is flipped when drawing.
                if (vel.sqrMagnitude > 4f)
                {
                    if (vel.magnitude > radius * 0.3f)
                        vel = vel.normalized * radius * 0.3f;
                    ctx.Line(p, p + new Vector2(vel.x, -vel.y), col);
                }

                if (contacts[i].locked)
                {
                    // The contact matching the active lock's vessel gets larger brackets in the
                    // highlight colour; other locked contacts get smaller locked-colour brackets.
                    bool isHL = haveLock && activeLock.vessel != null &&
                                activeLock.vessel == contacts[i].vessel;
                    ctx.Brackets(p, contactSize * (isHL ? 2f : 1.5f),
                        isHL ? ctx.cHighlight : ctx.cLocked);
                }
            }
        }

        private void DrawIRContacts(Vessel own, VesselRadarData vrd,
            Vector2 center, float radius, float range)
        {
            var contacts = IRContacts(vrd);
            for (int i = 0; i < contacts.Count; i++)
            {
                var c = contacts[i].targetData;
                if (!c.exists) continue;
                Vector2 p = MFDContext.ToScope(MFDContext.RelativeHorizontal(
                        own, c.position), center, radius, range, out bool behind);
                // IR contacts flagged as behind are skipped entirely, unlike radar contacts.
                if (behind) continue;
                ctx.Circle(p, contactSize * 0.6f, ctx.cIR, 10);
                ctx.Line(p + new Vector2(-contactSize, 0f),
                    p + new Vector2(contactSize, 0f), ctx.cIR);
            }
        }
    }
}
