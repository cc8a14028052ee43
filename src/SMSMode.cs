/*
 * Draws the stores-management screen and maps softkeys and keys onto the weapon manager, which is
 * fetched from the context on every call and may be null. While the dataPage flag is set, every
 * softkey, key and text call is passed to the SMSDataPage sub-page instead. When the sub-page
 * returns true from Softkey or Key, control comes back to the main page. The engagement mode is
 * kept here as an index and pushed to the weapon manager by toggling only the flags that differ.
 * Text fills a status header, a weapon list that scrolls with the selection, and a four-row threat
 * and countermeasure footer.
 */
using BDArmory.Control;
using BDArmory.CounterMeasure;
using BDArmory.Weapons;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// Stores-management page: guard/arm, munitions list, fire and countermeasure
    /// release, plus a data sub-page.
    /// </summary>
    public class SMSMode : BDAMode
    {
        public SMSMode(MFDContext ctx)
            : base(ctx)
        {
            data = new SMSDataPage(ctx);
        }

        /// <summary>
        /// Each call flips between the main page and the data sub-page.
        /// </summary>
        public override void ModeKeyAgain()
        {
            dataPage = !dataPage;
        }

        private readonly SMSDataPage data;
        /// <summary>
        /// Index into engageNames, 0 to 3. It is never read back from the weapon manager, so the
        /// label shows the last mode chosen here, starting at "ENG ALL".
        /// </summary>
        private int engageMode;
        private bool dataPage;

        private static readonly string[] engageNames = { "ENG ALL", "ENG AIR", "ENG SRF", "ENG MSL" };

        public override string Label { get { return "SMS"; } }

        public override void GetSoftkeys(string[] labels, bool[] active)
        {
            if (dataPage)
            {
                data.GetSoftkeys(labels, active);
                return;
            }
            // Labels are filled even with no weapon manager, so the softkey row is still drawn,
            // with every indicator off.
            var wm = ctx.GetWM();

            labels[0] = "ARM";
            active[0] = wm != null && wm.isArmed;
            labels[1] = "GUARD";
            active[1] = wm != null && wm.guardMode;
            labels[2] = "FIRE";
            labels[3] = "DATA";

            var ai = wm != null ? wm.AI : null;
            labels[4] = ai != null ? "AI PILOT" : "NO AI";
            active[4] = ai != null && ai.pilotEnabled;

            labels[5] = engageNames[engageMode];
            labels[6] = "WPN >";
        }

        public override void Softkey(int slot)
        {
            if (dataPage)
            {
                // A true return means the sub-page wants to close, so the next call goes to the
                // main page.
                if (data.Softkey(slot)) dataPage = false;
                return;
            }
            var wm = ctx.GetWM();
            // Every action below needs a weapon manager, so without one all slots do nothing,
            // including DATA.
            if (wm == null) return;
            switch (slot)
            {
                case 0: wm.ToggleArm(); break;
                case 1: wm.ToggleGuardMode(); break;
                // Fires through the weapon manager's action-group handler, passing an Activate
                // parameter with no group.
                case 2: wm.AGFire(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate)); break;
                case 3: dataPage = true; break;
                case 4:
                    var ai = wm.AI;
                    if (ai != null) ai.TogglePilot();
                    break;
                case 5: CycleEngageMode(wm); break;
                case 6: wm.CycleWeapon(true); break;
            }
        }

        public override void Key(MFDKey key)
        {
            if (dataPage)
            {
                if (data.Key(key)) dataPage = false;
                return;
            }
            var wm = ctx.GetWM();
            if (wm == null) return;
            switch (key)
            {
                case MFDKey.Up: wm.CycleWeapon(false); break;
                case MFDKey.Down: wm.CycleWeapon(true); break;
                case MFDKey.Home: wm.ToggleGuardMode(); break;
                case MFDKey.X1: wm.ToggleArm(); break;
                case MFDKey.X2: CycleEngageMode(wm); break;
                case MFDKey.X3: dataPage = true; break;
                // Left and Right drop chaff and smoke through the context; no key on this page
                // drops flares.
                case MFDKey.Left: ctx.DropCountermeasure(CMDropper.CountermeasureTypes.Chaff); break;
                case MFDKey.Right: ctx.DropCountermeasure(CMDropper.CountermeasureTypes.Smoke); break;
            }
        }

        /// <summary>
        /// Advances ALL, AIR, SRF, MSL and back to ALL, then calls a weapon-manager toggle only
        /// where the current flag differs from the wanted one. Worked example: from 1 (AIR) to 2
        /// (SRF) gives air off, surface on, missile off, and SLW on.
        /// </summary>
        private void CycleEngageMode(MissileFire wm)
        {
            engageMode = (engageMode + 1) % engageNames.Length;
            bool a = engageMode == 0 || engageMode == 1;
            bool s = engageMode == 0 || engageMode == 2;
            bool m = engageMode == 0 || engageMode == 3;
            // The SLW flag follows the surface flag: it is on for ALL and SRF only.
            bool g = engageMode == 0 || engageMode == 2;
            if (wm.engageAir != a) wm.ToggleEngageAir();
            if (wm.engageSrf != s) wm.ToggleEngageSrf();
            if (wm.engageMissile != m) wm.ToggleEngageMissile();
            if (wm.engageSLW != g) wm.ToggleEngageSLW();
        }

        public override void Text(string[] lines, int w, int top, int bottom)
        {
            if (dataPage)
            {
                data.Text(lines, w, top, bottom);
                return;
            }
            var vessel = ctx.OwnVessel;
            var wm = ctx.GetWM();
            if (vessel == null || wm == null)
            {
                // With no vessel or weapon manager, only a centred warning on the middle row is
                // drawn; for top 2 and bottom 20 that is row 11.
                lines[(top + bottom) / 2] = ctx.tWarning + MFDContext.Center("NO WEAPON MANAGER", w);
                return;
            }

            // Status row.
            string state = (wm.isArmed ? "ARMED" : "SAFE ") + "  "
                + (wm.guardMode ? "GUARD ON " : "GUARD OFF")
                + "  TEAM " + wm.teamString;
            lines[top] = (wm.isArmed ? ctx.tWarning : ctx.tText) + MFDContext.FitEsc(state, w);

            string engage = "ENG " + (wm.engageAir ? "AIR " : "--- ")
                + (wm.engageSrf ? "SRF " : "--- ")
                + (wm.engageMissile ? "MSL " : "--- ")
                + (wm.engageSLW ? "SLW" : "---");
            // HP is left out when totalHP is zero, so there is no division by zero; 450 of 600
            // gives "HP 75%". The engage text is fitted to the width left over, so the HP figure
            // sits at the right edge.
            string hp = wm.totalHP > 0 ? "HP " + Mathf.RoundToInt(100f * wm.currentHP / wm.totalHP) + "%" : string.Empty;
            lines[top + 1] = ctx.tText + MFDContext.FitEsc(engage, w - hp.Length) + MFDContext.Esc(hp);
            lines[top + 2] = ctx.tText + new string('-', w);

            // Weapon list, scrolled around the selection.
            int footerRows = 4;
            int listTop = top + 3;
            // Rows between the three header rows and the four footer rows, and never fewer than
            // one. For top 0 and bottom 19: listTop is 3, so rows = 19 - 4 - 3 + 1 = 13.
            int rows = Mathf.Max(1, bottom - footerRows - listTop + 1);
            var weapons = wm.weaponArray;
            int count = weapons != null ? weapons.Length : 0;
            // With an empty list, selected is 0, but the loop below stops at once because index
            // reaches count.
            int selected = Mathf.Clamp(wm.weaponIndex, 0, Mathf.Max(0, count - 1));
            // Centres the selection but keeps the window inside the list. For count 20, rows 13
            // and selected 15: 15 - 6 = 9, clamped to 20 - 13 = 7, so indices 7 to 19 are shown.
            int start = Mathf.Clamp(selected - rows / 2, 0, Mathf.Max(0, count - rows));
            for (int r = 0; r < rows; r++)
            {
                int index = start + r;
                if (index >= count) break;
                var wpn = weapons[index];
                string name = wpn != null ? wpn.GetShortName() : "NONE";
                string info = MFDContext.WeaponInfo(wpn);
                string cls = wpn != null ? MFDContext.ClassTag(wpn.GetWeaponClass()) : "   ";
                int infoW = Mathf.Min(info.Length, w / 3);
                // Subtracts 2 for the marker, 4 for the class tag and its space, the info width,
                // and one separator. Info is capped at a third of the width, so w 40 with
                // 10-character info gives nameW 23.
                int nameW = Mathf.Max(1, w - 2 - 4 - infoW - 1);
                string row = (index == selected ? "> " : "  ") + cls + " " + MFDContext.Fit(name, nameW) + " " + MFDContext.Fit(info, infoW);
                lines[listTop + r] = (index == selected ? ctx.tHighlight : ctx.tText) + MFDContext.FitEsc(row, w);
            }

            // Threat / countermeasure footer.
            int f = bottom - footerRows + 1;
            lines[f++] = ctx.tText + new string('-', w);

            string tgt = "TGT ---";
            if (wm.currentTarget != null && wm.currentTarget.Vessel != null)
            {
                var tv = wm.currentTarget.Vessel;
                // Distance is measured between the two vessels' centres of mass.
                tgt = "TGT " + tv.vesselName + " " + MFDContext.Dist(Vector3.Distance(tv.CoM, vessel.CoM));
            }
            lines[f++] = ctx.tHostile + MFDContext.FitEsc(tgt, w);

            string cms = "FLR " + MFDContext.ResourceAmount(vessel, "CMFlare")
                + "  CHF " + MFDContext.ResourceAmount(vessel, "CMChaff")
                + "  SMK " + MFDContext.ResourceAmount(vessel, "CMSmoke");
            lines[f++] = ctx.tText + MFDContext.FitEsc(cms, w);

            if (wm.missileIsIncoming)
            {
                string warn = "MISSILE " + MFDContext.Dist(wm.incomingMissileDistance);
                // Time to impact is shown only when it is under 1000 seconds.
                if (wm.incomingMissileTime < 1000f) warn += "  T-" + wm.incomingMissileTime.ToString("0.0") + "s";
                // Blinks between the warning and highlight colours. An incoming missile takes the
                // alert row before the under-fire message.
                lines[f] = (MFDContext.Blink(0.8f) ? ctx.tWarning : ctx.tHighlight) + MFDContext.Center("!! " + warn + " !!", w);
            }
            else if (wm.underFire)
            {
                lines[f] = ctx.tWarning + MFDContext.Center("UNDER FIRE", w);
            }
        }
    }
}
