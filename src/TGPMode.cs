/*
 * An MFD page that views and operates the vessel's BDArmory targeting camera pods. It calls the
 * pod's non-public members through cached reflection handles. GetTGP picks which pod the page acts
 * on, and every action other than power is gated on IsLive. Arrow keys only store a held
 * direction, which ApplySlew applies at most once per frame from both Update and Render. The mouse
 * path drags the view and zooms with the wheel, using settings read once from a config node. Text
 * writes the status rows, and Render copies the camera's render texture to the screen and draws
 * the reticle and attitude overlays on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BDArmory;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    public class TGPMode : BDAMode
    {
        /// <summary>
        /// Used by every lookup below so that both private and public instance members resolve.
        /// </summary>
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        static readonly System.Type tgpType = typeof(ModuleTargetingCamera);
        /// <summary>
        /// Each lookup runs once, when the class is first used. A member that is not found leaves
        /// its field null, and Call then does nothing for it.
        /// </summary>
        static readonly MethodInfo mSlew = tgpType.GetMethod("SlewCamera", Inst, null, new System.Type[] { typeof(Vector3) }, null);
        static readonly MethodInfo mZoomIn = tgpType.GetMethod("ZoomIn", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mZoomOut = tgpType.GetMethod("ZoomOut", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mNV = tgpType.GetMethod("ToggleNV", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mReset = tgpType.GetMethod("ResetCameraButton", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mClear = tgpType.GetMethod("ClearTarget", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mSendGPS = tgpType.GetMethod("SendGPS", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mSlave = tgpType.GetMethod("SlaveTurrets", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mUnslave = tgpType.GetMethod("UnslaveTurrets", Inst, null, System.Type.EmptyTypes, null);
        static readonly MethodInfo mToGPS = tgpType.GetMethod("PointToGPSTarget", Inst, null, System.Type.EmptyTypes, null);
        /// <summary>
        /// Read by ZoomLabel as a float array indexed by currentFovIndex.
        /// </summary>
        static readonly FieldInfo fZoomTimes = tgpType.GetField("zoomTimes", Inst);
        /// <summary>
        /// UpdateMouse casts the result of this method to IEnumerator and starts it as a coroutine;
        /// when the lookup fails, the mouse falls back to mSlew.
        /// </summary>
        static readonly MethodInfo mSlewMouse = tgpType.GetMethod("SlewMouseCamRoutine", Inst, null, new System.Type[] { typeof(Vector3) }, null);

        // Mouse-control settings (overridable from the display config node)
        static bool mouseControl = true;
        static float mouseSensitivity = 1f;
        static string mouseKeyName = "Alt";
        /// <summary>
        /// Stays None unless ReadSettings parses a key name other than Alt or None; MouseKeyHeld
        /// then falls back to the Alt keys.
        /// </summary>
        static KeyCode mouseKey = KeyCode.None;  // None = any Alt key
        static bool invertWheel = false;

        /// <summary>
        /// Static, so the config node is read at most once and the settings are shared by every
        /// TGPMode instance.
        /// </summary>
        static bool settingsRead = false;
        /// <summary>
        /// True from a left press over the screen until the button or the action key is released;
        /// lastMouse holds the previous frame's pointer position for the drag delta.
        /// </summary>
        bool dragging = false;
        Vector2 lastMouse;

        /// <summary>
        /// For example, on a 1024x768 screen the reticle base size is 768 * 0.12 = 92.16 px.
        /// </summary>
        public float reticleSize = 0.12f;    // fraction of the smaller screen dimension
        public bool showAttitude = true;

        public TGPMode(MFDContext ctx) : base(ctx) { }
        public override string Label { get { return "TGP"; } }

        // ---------------- TGP reflection layer ----------------
        static void Call(MethodInfo m, ModuleTargetingCamera tgp, params object[] args)
        {
            // A null method or a null pod makes the call a no-op.
            if (m == null || tgp == null) return;
            // Passes null instead of an empty array when there are no arguments, for the
            // parameterless methods.
            m.Invoke(tgp, args.Length == 0 ? null : args);
        }

        /// <summary>
        /// The list order fixes both the NextCamera cycle and the n/m index shown by Text.
        /// </summary>
        List<ModuleTargetingCamera> GetTGPs() { return ctx.Modules<ModuleTargetingCamera>(); }

        /// <summary>
        /// Prefers the global activeCam if it belongs to this list, then the first enabled pod,
        /// then the first entry. Returns null only for an empty list.
        /// </summary>
        static ModuleTargetingCamera GetTGP(List<ModuleTargetingCamera> tgps)
        {
            if (tgps.Count == 0) return null;
            // activeCam is static and can belong to another vessel, hence the Contains check.
            var active = ModuleTargetingCamera.activeCam;
            if (active != null && tgps.Contains(active)) return active;
            for (int i = 0; i < tgps.Count; i++)
                if (tgps[i] != null && tgps[i].cameraEnabled) return tgps[i];
            return tgps[0];
        }

        ModuleTargetingCamera CurrentTGP() { return GetTGP(GetTGPs()); }

        static bool IsLive(ModuleTargetingCamera tgp)
        {
            // Live means this pod is enabled, the shared TargetingCamera exists and is ready with
            // a render texture, and this pod is the one feeding it.
            return tgp != null && tgp.cameraEnabled
                && TargetingCamera.Instance != null
                && TargetingCamera.ReadyForUse
                && TargetingCamera.Instance.targetCamRenderTexture != null
                && ModuleTargetingCamera.activeCam == tgp;
        }

        /// <summary>
        /// For example, zoomTimes {1, 2, 4} with index 1 gives "2.0X". A failed read or an
        /// out-of-range index falls through to the index label, here "Z2".
        /// </summary>
        static string ZoomLabel(ModuleTargetingCamera tgp)
        {
            try
            {
                float[] zooms = fZoomTimes != null ? (fZoomTimes.GetValue(tgp) as float[]) : null;
                if (zooms != null && tgp.currentFovIndex >= 0 && tgp.currentFovIndex < zooms.Length)
                    return zooms[tgp.currentFovIndex].ToString("0.0") + "X";
            }
            catch (Exception) { }
            return "Z" + (tgp.currentFovIndex + 1);
        }

        void NextCamera()
        {
            List<ModuleTargetingCamera> tgps = GetTGPs();
            ModuleTargetingCamera cur = GetTGP(tgps);
            if (cur == null || tgps.Count < 2) return;
            // Wraps around: with three pods and the current one at index 2, (2 + 1) % 3 = 0.
            int idx = (tgps.IndexOf(cur) + 1) % tgps.Count;
            tgps[idx].EnableCamera();   // switch the feed to the next TGP
        }

        /// <summary>
        /// Holds one unit axis vector set by Key. It is cleared by KeyRelease, OnDeactivate or a
        /// failed slew.
        /// </summary>
        Vector2 heldSlew = Vector2.zero;
        int lastSlewFrame = -1;

        // apply the held slew direction once per frame (key events can outpace rendering)
        void ApplySlew()
        {
            // ApplySlew runs from both Update and Render; the frame check keeps it to one slew per
            // frame.
            if (heldSlew == Vector2.zero) return;
            if (Time.frameCount == lastSlewFrame) return;
            lastSlewFrame = Time.frameCount;
            ModuleTargetingCamera tgp = CurrentTGP();
            if (!IsLive(tgp)) return;
            // A throw clears heldSlew, so the failing call is not retried every frame.
            try
            {
                Call(mSlew, tgp, new Vector3(heldSlew.x, heldSlew.y, 0f));
                // The servo sound plays only while the gimbal can still move.
                if (!tgp.gimbalLimitReached) BDACockpitAudio.ServoActive();
            }
            catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] TGP slew: " + e.Message); heldSlew = Vector2.zero; }
        }

        /// <summary>
        /// Keyboard slew is applied before mouse input each frame.
        /// </summary>
        public override void Update() { ApplySlew(); UpdateMouse(); }
        public override void KeyRelease() { heldSlew = Vector2.zero; }

        public override void OnDeactivate()
        {
            heldSlew = Vector2.zero;
            dragging = false;
            // Releases the camera lock so the flight camera gets its wheel input back once the
            // page is left.
            ctx.SetCameraLock(false);
        }

        // Mouse control: hold the configured hotkey (default Alt) over the MFD to drag the
        // TGP view or use the wheel to zoom
        static void ReadSettings()
        {
            if (settingsRead) return;
            // Set before reading, so a missing node or a bad key name is not retried.
            settingsRead = true;
            ConfigNode[] disp = GameDatabase.Instance.GetConfigNodes("BDARMORYCOMMANDRPM_DISPLAY");
            if (disp == null || disp.Length == 0) return;
            // TryGetValue leaves the default value in place when a key is absent.
            disp[0].TryGetValue("tgpMouseControl", ref mouseControl);
            disp[0].TryGetValue("tgpMouseSensitivity", ref mouseSensitivity);
            disp[0].TryGetValue("tgpInvertWheel", ref invertWheel);
            disp[0].TryGetValue("tgpMouseKey", ref mouseKeyName);
            if (string.IsNullOrEmpty(mouseKeyName)) mouseKeyName = "Alt";
            mouseKeyName = mouseKeyName.Trim();
            // Alt and None are handled by name in MouseKeyHeld; any other name is parsed
            // case-insensitively as a KeyCode, for example "LeftShift".
            if (!mouseKeyName.Equals("Alt", StringComparison.OrdinalIgnoreCase)
                && !mouseKeyName.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                // On a parse failure the name resets to Alt and mouseKey stays None, so any Alt
                // key is used.
                try { mouseKey = (KeyCode)Enum.Parse(typeof(KeyCode), mouseKeyName, true); }
                catch (Exception) { Debug.LogWarning("[BDArmoryCommandRPM] Invalid tgpMouseKey: " + mouseKeyName + " (using Alt)"); mouseKeyName = "Alt"; }
            }
        }

        // the configured mouse-control hotkey (any Alt key by default, "None" = no key needed)
        static bool MouseKeyHeld()
        {
            // With "None" the key counts as always held.
            if (mouseKeyName.Equals("None", StringComparison.OrdinalIgnoreCase)) return true;
            if (mouseKey != KeyCode.None) return Input.GetKey(mouseKey);
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
        }

        void UpdateMouse()
        {
            ReadSettings();
            if (!mouseControl) return;
            ModuleTargetingCamera tgp = CurrentTGP();
            // Mouse control requires a live pod as well as the key; over additionally requires the
            // pointer on the MFD.
            bool actionHeld = IsLive(tgp) && MouseKeyHeld();
            bool over = actionHeld && ctx.MouseOverScreen();
            // Ending the drag here, before the lock call, lets the lock release in the same frame
            // the key is let go.
            if (!actionHeld) dragging = false;
            // don't let the wheel zoom/drag the flight camera while using ours: steal the game's wheel input only
            // while the TGP is doing something with it, i.e. over the MFD holding the action key (or mid-drag)
            ctx.SetCameraLock(over || dragging);
            if (!actionHeld) { dragging = false; return; }       // the action key must stay held for the whole drag

            Vector2 m = Input.mousePosition;   // screen pixels, bottom-left origin (same space as MouseOverScreen)
            // A drag can only start with a press over the screen. Once started, it continues even
            // if the pointer leaves the MFD.
            if (Input.GetMouseButtonDown(0) && over) { dragging = true; lastMouse = m; }
            if (dragging)
            {
                if (!Input.GetMouseButton(0)) { dragging = false; }
                else
                {
                    // Pixel movement since the last frame. For example, moving 10 px right and 4
                    // px up gives (10, 4), which is sent as (10, -4, 0) * mouseSensitivity.
                    Vector2 delta = m - lastMouse;
                    lastMouse = m;
                    // Ignores movement under 0.1 px, since the squared threshold is 0.01.
                    if (delta.sqrMagnitude > 0.01f)
                    {
                        // The fallback path sends only the normalized direction, without the y
                        // negation, so slew speed does not depend on drag distance.
                        Vector3 d = new Vector3(delta.x, -delta.y, 0f) * mouseSensitivity;
                        try
                        {
                            // BDA's own mouse-drag coroutine, driven with the raw pixel delta times the sensitivity
                            if (mSlewMouse != null) tgp.StartCoroutine((IEnumerator)mSlewMouse.Invoke(tgp, new object[] { d }));
                            else Call(mSlew, tgp, new Vector3(delta.x, delta.y, 0f).normalized);   // fallback: slew by direction
                            if (!tgp.gimbalLimitReached) BDACockpitAudio.ServoActive();
                        }
                        catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] TGP mouse: " + e.Message); dragging = false; }
                    }
                }
            }

            if (over)
            {
                // Zooms one step for any wheel movement past 0.01 in a frame, whatever its size;
                // invertWheel swaps the direction.
                float scroll = Input.mouseScrollDelta.y;
                if (invertWheel) scroll = -scroll;
                if (scroll > 0.01f) { Call(mZoomIn, tgp); BDACockpitAudio.ZoomClick(); }
                else if (scroll < -0.01f) { Call(mZoomOut, tgp); BDACockpitAudio.ZoomClick(); }
            }
        }

        /// <summary>
        /// Slot map: 0 power, 1 ground lock, 2 NV, 3 send GPS, 4 to GPS, 5 CoM track, 6 turrets.
        /// Active flags are set only while live, and slots 3 and 4 leave their active entries
        /// untouched.
        /// </summary>
        public override void GetSoftkeys(string[] labels, bool[] active)
        {
            ModuleTargetingCamera tgp = GetTGP(GetTGPs());
            bool live = IsLive(tgp);
            // Shows three states: no pod, powered (live) or off.
            labels[0] = (tgp == null) ? "NO TGP" : (live ? "PWR ON" : "PWR OFF");
            active[0] = live;
            labels[1] = (live && tgp.groundStabilized) ? "UNLOCK" : "LOCK";
            active[1] = (live && tgp.groundStabilized);
            labels[2] = "NV"; active[2] = (live && tgp.nvMode);
            labels[3] = "SEND GPS";
            labels[4] = "TO GPS";
            labels[5] = "COM TRK"; active[5] = (live && tgp.CoMLock);
            labels[6] = "TURRETS"; active[6] = (live && tgp.slaveTurrets);
        }

        static void TogglePower(ModuleTargetingCamera tgp)
        {
            if (tgp == null) return;
            // A pod that is enabled but is not the active feed counts as not live, so it gets
            // EnableCamera and takes over the feed.
            if (IsLive(tgp)) tgp.DisableCamera(); else tgp.EnableCamera();
        }

        public override void Softkey(int slot)
        {
            ModuleTargetingCamera tgp = CurrentTGP();
            if (tgp == null) return;
            // Power works whether or not the camera is live.
            if (slot == 0) { TogglePower(tgp); return; }
            if (!IsLive(tgp)) return;                // the other modes only work with the camera enabled
            switch (slot)
            {
                case 1:
                    // Toggles between clearing the ground lock and ground-stabilizing on the
                    // current aim.
                    if (tgp.groundStabilized) Call(mClear, tgp); else tgp.GroundStabilize();
                    break;
                case 2: Call(mNV, tgp); break;
                case 3: Call(mSendGPS, tgp); break;
                case 4: Call(mToGPS, tgp); break;
                case 5:
                    tgp.CoMLock = !tgp.CoMLock;      // CoMLock property setter does the proper (un)lock
                    // Releasing CoM track also drops the tracked vessel and ordnance guidance.
                    if (!tgp.CoMLock) { tgp.lockedVessel = null; tgp.guidingOrdnance = false; }
                    break;
                // Calls unslave or slave depending on the current flag.
                case 6: Call(tgp.slaveTurrets ? mUnslave : mSlave, tgp); break;
            }
        }

        public override void ModeKeyAgain() { NextCamera(); }   // swap TGP cameras when multiple are on this vehicle

        /// <summary>
        /// Home repeats the power softkey. Arrow keys persist until KeyRelease, X1 flips radarLock
        /// directly, and X3 and X4 zoom out and in.
        /// </summary>
        public override void Key(MFDKey key)
        {
            ModuleTargetingCamera tgp = CurrentTGP();
            if (tgp == null) return;
            if (key == MFDKey.Home) { TogglePower(tgp); return; }
            if (!IsLive(tgp)) return;                // the other keys act on the enabled TGP only
            switch (key)
            {
                // Only stores the direction; ApplySlew moves the camera every frame until release.
                case MFDKey.Up: heldSlew = Vector2.up; break;
                case MFDKey.Down: heldSlew = Vector2.down; break;
                case MFDKey.Left: heldSlew = Vector2.left; break;
                case MFDKey.Right: heldSlew = Vector2.right; break;
                case MFDKey.X1: tgp.radarLock = !tgp.radarLock; break;
                case MFDKey.X2: Call(mReset, tgp); break;
                case MFDKey.X3: Call(mZoomOut, tgp); BDACockpitAudio.ZoomClick(); break;
                case MFDKey.X4: Call(mZoomIn, tgp); BDACockpitAudio.ZoomClick(); break;
            }
        }

        /// <summary>
        /// Writes rows between top and bottom in place; single messages go on the middle row, (top
        /// + bottom) / 2.
        /// </summary>
        public override void Text(string[] lines, int w, int top, int bottom)
        {
            List<ModuleTargetingCamera> tgps = GetTGPs();
            ModuleTargetingCamera tgp = GetTGP(tgps);
            if (tgp == null)
            {
                lines[(top + bottom) / 2] = ctx.tWarning + MFDContext.Center("NO TARGETING CAMERA", w);
                return;
            }
            // Gives a one-based position for the "TGP 2/3" label.
            int idx = tgps.IndexOf(tgp) + 1;
            if (!IsLive(tgp))
            {
                lines[top] = ctx.tText + MFDContext.FitEsc("TGP " + idx + "/" + tgps.Count + "  OFF", w);
                lines[(top + bottom) / 2] = ctx.tWarning + MFDContext.Center("CAMERA OFF", w);
                lines[(top + bottom) / 2 + 1] = ctx.tText + MFDContext.Center("PRESS PWR (1st KEY) OR HOME", w);
                return;
            }
            // [zoom level] [RDR] [COM] ... LOCK/SLEW
            string mode = (tgp.radarLock ? " RDR" : "") + (tgp.CoMLock ? " COM" : "");
            string left = "TGP " + idx + "/" + tgps.Count + "  " + ZoomLabel(tgp) + mode;
            string right = tgp.groundStabilized ? "LOCK" : "SLEW";
            // The left text is fitted to w minus the right label's length so LOCK or SLEW ends the
            // row. For example, with w = 40 and "LOCK", the left text gets 36 columns.
            lines[top] = ctx.tHighlight + MFDContext.FitEsc(left, w - right.Length) + (tgp.groundStabilized ? ctx.tLocked : ctx.tText) + right;
            if (tgp.gimbalLimitReached)
                lines[top + 1] = ctx.tWarning + MFDContext.Center("GIMBAL LIMIT", w);

            // The bottom block uses rows bottom-2 to bottom: laser-range status, then range and
            // position or the tracked vessel.
            int r = bottom - 2;
            lines[r] = ctx.tText + MFDContext.Center(tgp.surfaceDetected ? "LR" : "NO LR", w);
            // When not ground-stabilized but tracking a vessel, the else branch shows its name
            // instead.
            if (tgp.groundStabilized)
            {
                // Straight-line distance in metres from the pod to the ground target, rounded to
                // whole metres.
                float range = Vector3.Distance(tgp.groundTargetPosition, tgp.transform.position);
                lines[r + 1] = ctx.tHighlight + MFDContext.Center("RANGE " + range.ToString("0") + "m", w);
                string geo;
                // A failure in formatting leaves the position row blank.
                try { geo = BDArmory.Utils.BodyUtils.FormattedGeoPos(tgp.bodyRelativeGTP, false); }
                catch (Exception) { geo = string.Empty; }
                lines[r + 2] = ctx.tText + MFDContext.Center(MFDContext.Esc(geo), w);
            }
            else if (tgp.lockedVessel != null)
                lines[r + 1] = ctx.tLocked + MFDContext.Center(MFDContext.Esc("TRK " + tgp.lockedVessel.vesselName), w);
        }

        public override bool Render(RenderTexture screen, int top, int bottom)
        {
            // Slews here as well; the frame guard in ApplySlew prevents a double step.
            ApplySlew();
            ModuleTargetingCamera tgp = CurrentTGP();
            // Returns true only after the camera image has been copied to the screen.
            if (!IsLive(tgp)) return false;
            // The camera image fills the whole screen before the overlays are drawn on top.
            Graphics.Blit(TargetingCamera.Instance.targetCamRenderTexture, screen);
            // EndLines in finally closes the line batch even if drawing throws.
            ctx.BeginLines(screen, false);
            try
            {
                float lp = ctx.LinePixels(screen);
                // Vertical centre of rows top to bottom inclusive. For example, top 2, bottom 17
                // and 20 px per line give (2 + 17 + 1) * 0.5 * 20 = 200 px.
                Vector2 c = new Vector2(screen.width * 0.5f, (top + bottom + 1) * 0.5f * lp);
                DrawReticle(screen, tgp, c);
                if (showAttitude) DrawAttitude(screen, tgp, bottom, lp);
            }
            catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] TGP render: " + e.Message); }
            finally { ctx.EndLines(); }
            return true;
        }

        void DrawReticle(RenderTexture screen, ModuleTargetingCamera tgp, Vector2 c)
        {
            // Arms run from gap to 0.9 * rSize, and the brackets sit at 1.3 * rSize. For example,
            // rSize 92.16 gives a gap of about 11.06 px.
            float rSize = Mathf.Min(screen.width, screen.height) * reticleSize;
            // Only the boxes change colour with the ground lock; the arms and brackets always use
            // the reticle colour.
            Color col = tgp.groundStabilized ? ctx.cLocked : ctx.cReticle;
            float gap = rSize * 0.12f;
            ctx.Line(c + new Vector2(-rSize * 0.9f, 0f), c + new Vector2(-gap, 0f), ctx.cReticle);
            ctx.Line(c + new Vector2(gap, 0f), c + new Vector2(rSize * 0.9f, 0f), ctx.cReticle);
            ctx.Line(c + new Vector2(0f, -rSize * 0.9f), c + new Vector2(0f, -gap), ctx.cReticle);
            ctx.Line(c + new Vector2(0f, gap), c + new Vector2(0f, rSize * 0.9f), ctx.cReticle);
            // inner box
            ctx.Box(c, gap, col);
            if (tgp.groundStabilized) ctx.Box(c, gap * 0.5f, col);   // nested smaller box when ground-stabilized
            // viewfinder corner brackets
            ctx.Brackets(c, rSize * 1.3f, ctx.cReticle);
        }

        void DrawAttitude(RenderTexture screen, ModuleTargetingCamera tgp, int bottom, float lp)
        {
            Vessel own = ctx.OwnVessel;
            if (own == null || own.ReferenceTransform == null) return;
            // The radius is 7.5% of the smaller screen dimension; the dial's centre is placed 6%
            // of the width plus r from the left, r * 0.4 below the line of row bottom-2.
            float r = Mathf.Min(screen.width, screen.height) * 0.075f;
            Vector2 c = new Vector2(screen.width * 0.06f + r, (bottom - 2) * lp - r * 0.4f);
            Vector3 up = own.upAxis.normalized;
            Transform refT = own.ReferenceTransform;
            for (int i = 0; i < 12; i++)     // upper half circle in 12 segments
            {
                // Angles run from 0 to 180 degrees in 15-degree steps, with the sine negated for
                // the y coordinate.
                float a0 = Mathf.Deg2Rad * (i * 15f);
                float a1 = Mathf.Deg2Rad * ((i + 1) * 15f);
                ctx.Line(c + new Vector2(Mathf.Cos(a0), -Mathf.Sin(a0)) * r, c + new Vector2(Mathf.Cos(a1), -Mathf.Sin(a1)) * r, ctx.cReticle);
            }
            // horizon bar rotated by the own-ship roll and offset by the pitch
            Vector3 local = refT.InverseTransformDirection(up);
            // Roll comes from the x and negated z components of world up seen in the reference
            // transform's frame.
            float roll = Mathf.Atan2(local.x, -local.z);
            // Clamped so that rounding just past ±1 cannot make Asin return NaN.
            float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(refT.up, up), -1f, 1f));
            Vector2 horizon = new Vector2(Mathf.Cos(roll), -Mathf.Sin(roll));
            // Pitch of ±90 degrees shifts the bar a full radius along its perpendicular. For
            // example, 45 degrees shifts it 0.5 * r.
            Vector2 offset = new Vector2(Mathf.Sin(roll), Mathf.Cos(roll)) * (pitch / (Mathf.PI * 0.5f)) * r;
            // The horizon bar spans 2.4 * r.
            ctx.Line(c + offset - horizon * r * 1.2f, c + offset + horizon * r * 1.2f, ctx.cReticle);
            // fixed own-ship symbol: a bar with a downward stem
            ctx.Line(c + new Vector2(-r * 0.35f, 0f), c + new Vector2(r * 0.35f, 0f), ctx.cOwnship);
            ctx.Line(c, c + new Vector2(0f, r * 0.2f), ctx.cOwnship);
            // pointer toward the TGP aim point
            Vector2 rel = MFDContext.RelativeHorizontal(own, tgp.targetPointPosition);
            // The pointer is skipped when the horizontal offset to the aim point has length 1 or
            // less, where it has no clear direction.
            if (rel.sqrMagnitude > 1f)
            {
                float a = Mathf.Atan2(rel.x, rel.y);
                // Places the pointer at 1.15 * r from the centre, in the direction of the aim
                // point.
                ctx.Triangle(c + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * r * 1.15f, r * 0.18f, ctx.cHighlight);
            }
        }
    }

    /// <summary>
    /// Keys consumed by TGPMode.Key: the arrows slew, Home toggles power, X1 toggles radar lock, X2
    /// resets the camera, and X3 and X4 zoom out and in.
    /// </summary>
    public enum MFDKey { Up, Down, Left, Right, Home, X1, X2, X3, X4 }
}
