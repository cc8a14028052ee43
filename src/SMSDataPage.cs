using System;
using System.Collections.Generic;
using System.Reflection;
using BDArmory.Control;
using BDArmory.Radar;
using BDArmory.Targeting;
using BDArmory.UI;
using BDArmory.Utils;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using KSP.Localization;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// Guidance and seeker settings for the selected missile. The softkeys act on targets
    /// (TGP, GPS points, fire, ripple); the screen shows the selected weapon, its guidance,
    /// its target and the current GPS point, followed by a list of settings changed with
    /// the [&lt;] [&gt;] keys.
    ///
    /// Every setting is read off the live modules: PartModule.Fields is the gui-tweakable
    /// section of a part.
    /// </summary>
    public class SMSDataPage
    {
        private readonly MFDContext ctx;

        // Built on every redraw from the gui-tweakable fields of the selected missile and
        // the weapon manager.
        private readonly List<Setting> settings = new List<Setting>();

        private int cursor;
        private string message;
        private float messageUntil;
        private bool messageBad;

        private class Setting
        {
            /// <summary>The tweakable field.</summary>
            public BaseField field;

            /// <summary>
            /// The module that owns the field: the missile or the weapon manager. Reading and
            /// writing go through this instance.
            /// </summary>
            public PartModule host;

            /// <summary>
            /// True when the host is the missile: a change is then copied onto every other
            /// unfired missile of the same kind on the vessel, so the whole salvo flies the
            /// same profile.
            /// </summary>
            public bool allSameMissiles;

            public string label;
        }

        public SMSDataPage(MFDContext ctx)
        {
            this.ctx = ctx;
        }

        /// <summary>
        /// The missile behind the selected weapon, or null if the selected weapon is not a
        /// missile, bomb or SLW. Prefers the weapon manager's current missile when it matches
        /// the selected weapon, else the missile module on the selected weapon's part.
        /// </summary>
        public static MissileBase SelectedMissile(MissileFire wm)
        {
            if (wm == null) return null;
            IBDWeapon weapon = wm.selectedWeapon;
            if (weapon == null) return null;

            WeaponClasses wclass = weapon.GetWeaponClass();
            if (wclass != WeaponClasses.Missile && wclass != WeaponClasses.Bomb && wclass != WeaponClasses.SLW)
                return null;

            // The weapon manager groups missiles by short name rather than by part, so ask it.
            MissileBase current = wm.CurrentMissile;
            // Only used when it is on this vessel and has the same short name as the selected
            // weapon.
            if (current != null && current.vessel == wm.vessel
                && ((EngageableWeapon)current).GetShortName() == weapon.GetShortName())
                return current;

            Part part = weapon.GetPart();
            if (part == null) return null;
            // Falls back to the missile module on the weapon's own part.
            return part.FindModuleImplementing<MissileBase>();
        }

        /// <summary>The TGP to act on: the sight you are looking through, else the camera on the pod.</summary>
        private ModuleTargetingCamera ActiveTGP()
        {
            Vessel own = ctx.OwnVessel;
            ModuleTargetingCamera cam = ModuleTargetingCamera.activeCam;
            // The camera being looked through wins, but only when it is on this vessel and
            // switched on.
            if (cam != null && cam.vessel == own && cam.cameraEnabled)
                return cam;
            List<ModuleTargetingCamera> tgps = ctx.Modules<ModuleTargetingCamera>();
            for (int i = 0; i < tgps.Count; i++)
                if (tgps[i] != null && tgps[i].cameraEnabled) return tgps[i];
            return null;
        }

        private void Say(string text, bool bad)
        {
            message = text;
            messageBad = bad;
            // Messages last 3 seconds of game time.
            messageUntil = Time.time + 3f;
        }

        /// <summary>Target actions only; the guidance settings are the list below them.</summary>
        public void GetSoftkeys(string[] labels, bool[] active)
        {
            MissileFire wm = ctx.GetWM();
            labels[0] = "TGT<TGP";
            labels[1] = "GPS >";
            labels[2] = "FIRE";
            labels[3] = "BACK";

            // Spare buttons: ripple fire, and the GPS actions beside the one that picks a point.
            labels[4] = "RIPPLE";
            active[4] = wm != null && wm.rippleFire;
            labels[5] = "GPS DEL";
            labels[6] = "CAM>GPS";
        }

        public bool Softkey(int slot)
        {
            MissileFire wm = ctx.GetWM();
            // Without a weapon manager only BACK does anything; true leaves the page.
            if (wm == null) return slot == 3;
            switch (slot)
            {
                case 0: TargetFromTGP(wm); break;
                case 1: NextGPS(wm); break;
                case 2: wm.AGFire(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate)); break;
                case 3: return true;
                case 4: wm.ToggleRippleFire(); break;
                case 5: DeleteGPS(wm); break;
                case 6: CameraToGPS(wm); break;
            }
            return false;
        }

        public bool Key(MFDKey key)
        {
            MissileFire wm = ctx.GetWM();
            switch (key)
            {
                case MFDKey.Up: cursor--; break;
                case MFDKey.Down: cursor++; break;
                case MFDKey.Left: Change(-1); break;
                case MFDKey.Right: Change(1); break;

                case MFDKey.Home: return true;

                // The pod's extra buttons.
                case MFDKey.X1: if (wm != null) wm.ToggleArm(); break;
                case MFDKey.X2: if (wm != null) TargetFromTGP(wm); break;
                case MFDKey.X3: if (wm != null) NextGPS(wm); break;
                case MFDKey.X4: if (wm != null) CameraToGPS(wm); break;
            }
            // Keeps Up/Down inside the list. An empty list pins the cursor to 0.
            if (settings.Count > 0) cursor = Mathf.Clamp(cursor, 0, settings.Count - 1);
            else cursor = 0;
            return false;
        }

        /// <summary>
        /// The TGP's view becomes this missile's target. A laser missile uses the TGP's spot
        /// as it is; a GPS or unguided weapon gets a GPS point where the TGP looks; any other
        /// kind gets a radar lock on the vessel under the TGP, falling back to a GPS point.
        /// </summary>
        private void TargetFromTGP(MissileFire wm)
        {
            MissileBase m = SelectedMissile(wm);
            ModuleTargetingCamera tgp = ActiveTGP();
            if (tgp == null) { Say("NO TGP - TURN ON CAMERA", true); return; }
            // Stabilising can fail, for example with nothing to lock, so the state is checked
            // again after the attempt.
            if (!tgp.groundStabilized) tgp.GroundStabilize();
            if (!tgp.groundStabilized) { Say("TGP: NO POINT TO LOCK", true); return; }

            // With no missile selected, the TGP makes a GPS point.
            MissileBase.TargetingModes guidance = m != null ? m.TargetingMode : MissileBase.TargetingModes.None;
            switch (guidance)
            {
                case MissileBase.TargetingModes.Laser:
                    // Nothing is changed; the missile follows the TGP's spot as it is.
                    Say("LASER SPOT FROM TGP", false);
                    return;

                case MissileBase.TargetingModes.Gps:
                case MissileBase.TargetingModes.None:
                    MakeGPSFromTGP(wm, tgp);
                    return;
            }

            Vessel tracked = VesselAtTGP(tgp);
            if (tracked == null) { Say("TGP: NO VESSEL TRACKED", true); return; }

            VesselRadarData vrd = ctx.GetVRD(wm);
            if (vrd != null && vrd.TryLockTarget(tracked, false))
            {
                Say("RDR LOCK " + tracked.vesselName, false);
                return;
            }
            // No radar lock possible; a GPS point at the TGP's view is the fallback.
            MakeGPSFromTGP(wm, tgp);
            // Flagged as a warning because a GPS point was made instead of a radar lock.
            Say("NO RDR LOCK - GPS SET", true);
        }

        /// <summary>
        /// A GPS point where the TGP's view is, and select it. It is named after the vessel
        /// the view tracks, else "TGP n".
        /// </summary>
        private void MakeGPSFromTGP(MissileFire wm, ModuleTargetingCamera tgp)
        {
            Vessel own = ctx.OwnVessel;
            if (own == null) return;

            Vessel tracked = VesselAtTGP(tgp);
            Vector3d coords = VectorUtils.WorldPositionToGeoCoords(tgp.groundTargetPosition, own.mainBody);
            List<GPSTargetInfo> list = BDATargetManager.GPSTargetList(wm.Team);
            // Counted before the add, so the name matches the position the point will have. With 3
            // points it becomes "TGP 4" and shows as 4/4.
            string name = tracked != null ? tracked.vesselName : "TGP " + (list.Count + 1);
            // Names are cut to 12 characters.
            if (name.Length > 12) name = name.Substring(0, 12);

            GPSTargetInfo designated = new GPSTargetInfo(coords, name, null);
            list.Add(designated);
            BDATargetManager.Instance.SaveGPSTargets(null);
            // Points at the entry just appended.
            wm.designatedGPSCoordsIndex = list.Count - 1;
            wm.designatedGPSInfo = designated;
            Say("GPS SET: " + name, false);
        }

        private Vessel VesselAtTGP(ModuleTargetingCamera tgp)
        {
            // A centre-of-mass lock names its vessel directly, so no search is needed.
            if (tgp.CoMLock && tgp.lockedVessel != null) return tgp.lockedVessel;
            Vessel own = ctx.OwnVessel, best = null;
            // Squared distance, so 3600 is a 60 m radius around the TGP's ground point. A vessel
            // whose centre of mass is farther than that is not taken as the one under the camera.
            float bestDist = 3600f;
            List<Vessel> vessels = FlightGlobals.Vessels;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                // Only loaded vessels other than this one are considered.
                if (v == null || !v.loaded || v == own) continue;
                if (v.vesselType == VesselType.Debris || v.vesselType == VesselType.SpaceObject
                    || v.vesselType == VesselType.Flag) continue; // debris, asteroids, flags
                float d = (v.CoM - tgp.groundTargetPosition).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = v; }
            }
            return best;
        }

        private void NextGPS(MissileFire wm)
        {
            // Checked first so the next-target call and the name read never run on an empty list.
            if (BDATargetManager.GPSTargetList(wm.Team).Count == 0)
            {
                Say("NO GPS POINTS", true);
                return;
            }
            wm.SelectNextGPSTarget();
            Say("GPS: " + wm.designatedGPSInfo.name, false);
        }

        /// <summary>
        /// Deletes the selected GPS point and saves the list. The selection moves to the
        /// entry now at the same index, or is cleared when the list is empty.
        /// </summary>
        private void DeleteGPS(MissileFire wm)
        {
            List<GPSTargetInfo> list = BDATargetManager.GPSTargetList(wm.Team);
            int i = wm.designatedGPSCoordsIndex;
            // An index of -1 means nothing is selected.
            if (i < 0 || i >= list.Count) { Say("NO GPS SELECTED", true); return; }

            string old = list[i].name;
            list.RemoveAt(i);
            BDATargetManager.Instance.SaveGPSTargets(null);
            if (list.Count == 0)
            {
                wm.designatedGPSCoordsIndex = -1;
                // Zero coordinates with an empty name are what the page reads as "no point
                // selected" in CameraToGPS, TargetStatus and the GPS line.
                wm.designatedGPSInfo = new GPSTargetInfo(Vector3d.zero, string.Empty, null);
            }
            else
            {
                // Deleting the last entry moves the selection to the new last one. With 3 points,
                // deleting index 2 selects index 1.
                wm.designatedGPSCoordsIndex = Mathf.Clamp(i, 0, list.Count - 1);
                wm.designatedGPSInfo = list[wm.designatedGPSCoordsIndex];
            }
            Say("GPS DELETED: " + old, false);
        }

        // The targeting camera's own method for slewing onto the designated GPS point.
        private static readonly MethodInfo mToGPS = typeof(ModuleTargetingCamera).GetMethod("PointToGPSTarget",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        /// <summary>Points the TGP at the selected GPS point.</summary>
        private void CameraToGPS(MissileFire wm)
        {
            // Zero coordinates mean no point is selected.
            if (wm.designatedGPSCoords == Vector3d.zero) { Say("NO GPS SELECTED", true); return; }
            ModuleTargetingCamera tgp = ActiveTGP();
            // The method is looked up by name. If the lookup found nothing, this reports the same
            // way as a missing camera.
            if (tgp == null || mToGPS == null) { Say("NO TGP - TURN ON CAMERA", true); return; }
            // Called with no arguments; the lookup asked for the overload without parameters.
            mToGPS.Invoke(tgp, null);
            Say("TGP -> " + wm.designatedGPSInfo.name, false);
        }

        // The salvo size belongs to the weapon manager: how many missiles may be on one target.
        private static readonly string[] wmFields = { "maxMissilesOnTarget" };

        /// <summary>
        /// Pulls the page's settings off the missile and the weapon manager. Fields hidden
        /// in flight, without an enabled flight control, or with a control other than a
        /// slider or toggle are skipped.
        /// </summary>
        private void BuildSettings(MissileFire wm, MissileBase m)
        {
            // Rebuilt on every call, so the same cursor index can land on a different setting if
            // the list changes.
            settings.Clear();
            if (m != null) AddFields(m, true, null);
            // Weapon manager fields are listed only while a missile is selected, and only those
            // named in wmFields.
            if (wm != null && m != null) AddFields(wm, false, wmFields);
        }

        private void AddFields(PartModule module, bool allSame, string[] only)
        {
            for (int i = 0; i < module.Fields.Count; i++)
            {
                BaseField field = module.Fields[i];
                if (field == null || !field.guiActive) continue;
                if (only != null && Array.IndexOf(only, field.name) < 0) continue;
                UI_Control ui = field.uiControlFlight;
                if (ui == null || !ui.controlEnabled) continue;
                // The control must be flagged for the flight scene.
                if ((ui.scene & UI_Scene.Flight) == 0) continue;
                // Only the two kinds that have a change handler here.
                if (!(ui is UI_FloatRange) && !(ui is UI_Toggle)) continue;

                // Falls back to the raw field name when there is no gui name.
                string label = string.IsNullOrEmpty(field.guiName) ? field.name : Localizer.Format(field.guiName);
                // Colons are removed and the text upper-cased so labels match the display's style.
                label = label.Replace(":", string.Empty).Trim().ToUpperInvariant();
                settings.Add(new Setting { field = field, host = module, allSameMissiles = allSame, label = label });
            }
        }

        /// <summary>
        /// [&lt;] / [&gt;]. Sliders move by their step increment (or a twentieth of the range
        /// when they have none) and snap to the step; toggles flip.
        /// </summary>
        private void Change(int dir)
        {
            if (cursor < 0 || cursor >= settings.Count) return;
            Setting s = settings[cursor];
            try
            {
                object next = NextValue(s, dir);
                if (next == null) return;
                // The host is changed first. The copies below reuse the same computed value, not a
                // step from each missile's own value.
                Apply(s.host, s.field.name, next);

                // A change to a missile setting applies to every unfired missile of that kind.
                if (s.allSameMissiles)
                {
                    MissileBase source = s.host as MissileBase;
                    List<MissileBase> missiles = ctx.Modules<MissileBase>();
                    for (int i = 0; i < missiles.Count; i++)
                    {
                        MissileBase other = missiles[i];
                        // The source is skipped because it was already set above. Fired missiles
                        // are left alone.
                        if (other == null || other == source || other.HasFired) continue;
                        if (((EngageableWeapon)other).GetShortName() != ((EngageableWeapon)source).GetShortName()) continue;
                        Apply(other, s.field.name, next);
                    }
                }
            }
            catch (Exception e)
            {
                // One try covers the whole loop, so a throw partway leaves the missiles before it
                // changed and the rest as they were.
                Debug.LogWarning($"[BDArmoryCommandRPM] DATA: could not change {s.field.name}: {e.Message}");
            }
        }

        private static object NextValue(Setting s, int dir)
        {
            object cur = s.field.GetValue(s.host);

            if (s.field.uiControlFlight is UI_Toggle)
                return !(cur is bool && (bool)cur);

            UI_FloatRange range = s.field.uiControlFlight as UI_FloatRange;
            if (range == null || cur == null) return null;

            float value = Convert.ToSingle(cur);
            // With no step increment, the range is walked in 20 steps. A 0 to 100 slider moves by
            // 5.
            float step = range.stepIncrement > 0f ? range.stepIncrement : (range.maxValue - range.minValue) / 20f;
            float next = Mathf.Clamp(value + dir * step, range.minValue, range.maxValue);
            if (range.stepIncrement > 0f)
                next = Mathf.Clamp(range.minValue + Mathf.Round((next - range.minValue) / range.stepIncrement) * range.stepIncrement,
                                   range.minValue, range.maxValue);

            Type t = s.field.FieldInfo != null ? s.field.FieldInfo.FieldType : typeof(float);
            // The boxed value has to match the field's declared type for the reflection set, so
            // int and double fields get their own type back rather than a float.
            if (t == typeof(int)) return Mathf.RoundToInt(next);
            if (t == typeof(double)) return (double)next;
            return next;
        }

        /// <summary>
        /// Sets the field and runs its UI change handler, so anything the part hooked up to
        /// the field runs as it would from the part's menu.
        /// </summary>
        private static void Apply(PartModule module, string fieldName, object value)
        {
            BaseField field = module.Fields[fieldName];
            if (field == null) return;
            // Read before the set, because the change handler is passed the previous value.
            object old = field.GetValue(module);
            field.SetValue(value, module);
            UI_Control ui = field.uiControlFlight;
            if (ui != null && ui.onFieldChanged != null) ui.onFieldChanged(field, old);
        }

        private static string ValueText(Setting s)
        {
            object cur = s.field.GetValue(s.host);

            UI_Toggle toggle = s.field.uiControlFlight as UI_Toggle;
            if (toggle != null)
            {
                // A value that is not a bool shows as off.
                bool on = cur is bool && (bool)cur;
                string text = on ? toggle.displayEnabledText : toggle.displayDisabledText;
                // Uses ON/OFF when the toggle has no text of its own.
                if (string.IsNullOrEmpty(text)) text = on ? "ON" : "OFF";
                return text.ToUpperInvariant();
            }

            if (cur is float || cur is double || cur is int)
            {
                float v = Convert.ToSingle(cur);
                // A format the number cannot take throws FormatException, and the default below is
                // used instead.
                if (!string.IsNullOrEmpty(s.field.guiFormat))
                    try { return v.ToString(s.field.guiFormat); } catch (FormatException) { }
                // Whole numbers from 100 up, otherwise up to two decimals: 123.4 shows "123",
                // 3.456 shows "3.46".
                return Mathf.Abs(v) >= 100f ? v.ToString("0") : v.ToString("0.##");
            }
            return cur == null ? "-" : cur.ToString();
        }

        public void Text(string[] lines, int w, int top, int bottom)
        {
            Vessel own = ctx.OwnVessel;
            MissileFire wm = ctx.GetWM();
            if (own == null || wm == null)
            {
                // Written on the middle row of the usable area.
                lines[(top + bottom) / 2] = ctx.tWarning + MFDContext.Center("NO WEAPON MANAGER", w);
                return;
            }

            IBDWeapon weapon = wm.selectedWeapon;
            MissileBase m = SelectedMissile(wm);
            BuildSettings(wm, m);
            // Brings the cursor back into range when the list has shrunk since the last key press.
            if (settings.Count > 0) cursor = Mathf.Clamp(cursor, 0, settings.Count - 1);

            int y = top;
            string title = "DATA  " + (weapon != null ? weapon.GetShortName() : "NO WEAPON");
            string qty = m != null ? "x" + m.missilecount : string.Empty;
            // The title is fitted to the width minus the count, so the count stays at the right
            // edge.
            lines[y++] = ctx.tHighlight + MFDContext.FitEsc(title, w - qty.Length) + qty;

            // Guidance and target: what the settings below act on.
            bool targetOk;
            if (m == null)
            {
                lines[y++] = ctx.tText + MFDContext.FitEsc(weapon != null ? "NOT A MISSILE OR BOMB" : "SELECT A MISSILE OR BOMB", w);
            }
            else
            {
                string mode = "GUID " + GuidanceName(m.TargetingMode);
                // The terminal mode is shown only when it is set and differs from the main mode.
                if (m.TargetingModeTerminal != MissileBase.TargetingModes.None && m.TargetingModeTerminal != m.TargetingMode)
                    mode += " > " + GuidanceName(m.TargetingModeTerminal);
                lines[y++] = ctx.tText + MFDContext.FitEsc(mode + "  " + m.GuidanceMode.ToString().ToUpperInvariant(), w);

                string t = TargetStatus(wm, m, own, out targetOk);
                lines[y++] = (targetOk ? ctx.tFriendly : ctx.tWarning) + MFDContext.FitEsc(t, w);
            }

            List<GPSTargetInfo> gps = BDATargetManager.GPSTargetList(wm.Team);
            string gpsLine = "GPS ";
            if (wm.designatedGPSCoords != Vector3d.zero)
            {
                // The point's geographic coordinates are turned into a world position to measure
                // distance from this vessel.
                Vector3 w0 = wm.designatedGPSCoords.GetWorldSurfacePostion(own.mainBody);
                int gpsIndex = wm.designatedGPSCoordsIndex;
                // With index -1 the "n/m" part is left out.
                gpsLine += (gpsIndex >= 0 ? (gpsIndex + 1) + "/" + gps.Count + " " : string.Empty)
                         + wm.designatedGPSInfo.name + "  " + MFDContext.Dist(Vector3.Distance(w0, own.CoM));
            }
            else
            {
                gpsLine += gps.Count > 0 ? "--- (" + gps.Count + " SAVED)" : "--- (NONE)";
            }
            lines[y++] = ctx.tText + MFDContext.FitEsc(gpsLine, w);

            // Ripple fire state. Not a settings row, one button does it.
            string rippleLine = "RIPPLE " + (wm.rippleFire ? "ON" : "OFF");
            lines[y++] = ctx.tText + MFDContext.FitEsc(rippleLine, w);

            lines[y++] = ctx.tText + new string('-', w);

            // Settings, scrolled within what is left so the bottom prompt line always shows.
            int footer = bottom - 1;
            // At least one row, even when the header has eaten the space.
            int visible = Mathf.Max(1, footer - y + 1);
            // Keeps the cursor near the middle of the window without running past the end. With 5
            // rows visible, cursor 7 and 10 settings: first = clamp(7 - 2, 0, 5) = 5, so rows 5 to
            // 9 show.
            int first = Mathf.Clamp(cursor - visible / 2, 0, Mathf.Max(0, settings.Count - visible));
            // Written to the first settings row.
            if (settings.Count == 0) lines[y] = ctx.tText + MFDContext.FitEsc("NO SETTINGS", w);
            for (int i = 0; i < visible && first + i < settings.Count; i++)
            {
                int idx = first + i;
                Setting s = settings[idx];
                bool sel = idx == cursor;
                string val = ValueText(s);
                if (sel) val = "<" + val + ">";
                string left = (sel ? "> " : "  ") + s.label;
                // The label gets whatever width the value leaves, minus one space, but never less
                // than 1.
                int leftW = Mathf.Max(1, w - val.Length - 1);
                lines[y + i] = (sel ? ctx.tHighlight : ctx.tText) + MFDContext.FitEsc(MFDContext.Fit(left, leftW) + " " + val, w);
            }

            // Prompt at the bottom. Transient messages replace it for a few seconds.
            if (!string.IsNullOrEmpty(message) && Time.time < messageUntil)
                lines[bottom] = (messageBad ? ctx.tWarning : ctx.tFriendly) + MFDContext.Center(message, w);
            else
                lines[bottom] = ctx.tText + MFDContext.Center("UP/DN SELECT  L/R CHANGE  HOME BACK", w);
        }

        private static string GuidanceName(MissileBase.TargetingModes mode)
        {
            switch (mode)
            {
                case MissileBase.TargetingModes.Radar: return "RADAR";
                case MissileBase.TargetingModes.Heat: return "IR";
                case MissileBase.TargetingModes.Laser: return "LASER";
                case MissileBase.TargetingModes.Gps: return "GPS";
                case MissileBase.TargetingModes.AntiRad: return "ANTI-RAD";
                case MissileBase.TargetingModes.Inertial: return "INERTIAL";
                default: return "NONE";
            }
        }

        /// <summary>What the selected missile is about to be guided on, in its own terms.</summary>
        private string TargetStatus(MissileFire wm, MissileBase m, Vessel own, out bool ok)
        {
            ok = false;
            switch (m.TargetingMode)
            {
                case MissileBase.TargetingModes.Laser:
                    ModuleTargetingCamera tgp = ActiveTGP();
                    if (tgp == null) return "TGT NO TGP";
                    // A camera that is on but not stabilised has no spot to guide on.
                    if (!tgp.groundStabilized) return "TGT TGP NOT LOCKED";
                    ok = true;
                    return "TGT TGP SPOT  " + MFDContext.Dist(Vector3.Distance(tgp.groundTargetPosition, own.CoM));

                case MissileBase.TargetingModes.Gps:
                    if (wm.designatedGPSCoords == Vector3d.zero) return "TGT NO GPS POINT";
                    ok = true;
                    return "TGT GPS " + wm.designatedGPSInfo.name;

                case MissileBase.TargetingModes.Heat:
                    if (wm.heatTarget.exists)
                    {
                        ok = true;
                        Vessel hv = wm.heatTarget.vessel;
                        return "TGT IR LOCK " + (hv != null ? hv.vesselName + " " + MFDContext.Dist(Vector3.Distance(hv.CoM, own.CoM)) : string.Empty);
                    }
                    return "TGT IR SEEKING";

                case MissileBase.TargetingModes.Radar:
                case MissileBase.TargetingModes.AntiRad:
                case MissileBase.TargetingModes.Inertial:
                    VesselRadarData vrd = ctx.GetVRD(wm);
                    if (vrd != null && vrd.locked && vrd.lockedTargetData.vessel != null)
                    {
                        ok = true;
                        Vessel rv = vrd.lockedTargetData.vessel;
                        return "TGT RDR " + rv.vesselName + " " + MFDContext.Dist(Vector3.Distance(rv.CoM, own.CoM));
                    }
                    // An anti-radiation missile without a lock gets its own message.
                    if (m.TargetingMode == MissileBase.TargetingModes.AntiRad)
                        return "TGT ARM: WAITING EMITTER";
                    return "TGT NO RADAR LOCK";

                default:
                    ok = true;
                    // Modes not listed here, None among them, count as ready.
                    return m.GetWeaponClass() == WeaponClasses.Bomb ? "TGT UNGUIDED BOMB (CCIP)" : "TGT UNGUIDED";
            }
        }
    }
}
