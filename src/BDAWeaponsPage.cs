/*
 * This is an InternalModule that drives one RasterPropMonitor page through the public handlers
 * PageActive, ShowPage, RenderPage, ButtonProcessor and ButtonRelease. Start turns the config
 * strings into five modes that share one MFDContext, a slot table per mode button, column widths
 * and a key map, and then hooks the prop's hardware buttons. Hardware clicks arrive as ids, 100+i
 * for mode buttons and 200+i for function buttons. They select modes, exit, or pass a softkey to
 * the current mode. The monitor's global buttons go through keyMap to MFDKey values. Only the mode
 * at index current gets Update, Text, Render and key calls. Every handler returns early while
 * modes is null, which covers a Start that failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    // RasterPropMonitor page module for the BDArmory MFD:
    //  - a row of mode buttons (RADAR, EW, SMS, TGP, SYS, EXIT, NEXT/MODE or a
    //    "MODE/ALT" pair that toggles between two modes);
    //  - a row of function buttons whose labels come from the current mode;
    //  - the monitor's own global buttons, mapped to MFD keys through keyMap.
    public class BDAWeaponsPage : InternalModule
    {
        /// <summary>
        /// These are comma lists matched by position: entry i here pairs with entry i of modeSlots
        /// and modeWidths.
        /// </summary>
        [KSPField] public string modeButtons = "button_A,button_B,button_C,button_D,button_E,button_F,button_G";
        /// <summary>
        /// An empty entry becomes SlotEmpty, which shows a blank label and does nothing when
        /// pressed.
        /// </summary>
        [KSPField] public string modeSlots = "RADAR,EW,SMS,TGP,,,EXIT";
        [KSPField] public string modeWidths = "11,12,9,10,10,10,11";
        [KSPField] public bool modeRowTop = true; // true = first screen line, false = last
        [KSPField] public int modeRowPad;
        [KSPField] public string functionButtons = "buttonR1,buttonR2,buttonR3,buttonR4,buttonR5,buttonR6,buttonR7";
        [KSPField] public string functionWidths = "13,10,9,10,9,10,11";
        [KSPField] public int functionRowPad;
        [KSPField] public bool functionRowTop;
        /// <summary>
        /// OnHardwareClick and ShowPage compare this with the function button index. A match
        /// overrides that softkey's label with EXIT and its action with ExitToMenu.
        /// </summary>
        [KSPField] public int exitFunctionSlot = -1; // -1 = none; >= 0 makes that function button an EXIT key
        /// <summary>
        /// Position is the MFDKey value and the number is the global button index. With the default
        /// list, global button 6 is found at position 2 and is sent as (MFDKey)2.
        /// </summary>
        [KSPField] public string keyMap = "0,1,6,5,4,2,3,7,8";
        /// <summary>
        /// Matched exactly against MonitorPage.name in ExitToMenu.
        /// </summary>
        [KSPField] public string exitPage = "pALCORSTBY40x20";
        [KSPField] public string defaultMode = "RADAR";
        [KSPField] public bool logLayout;
        [KSPField] public string backgroundColor = "0,0,0,255";
        [KSPField] public string gridColor = "0,140,0,255";
        [KSPField] public string ownshipColor = "0,255,0,255";
        [KSPField] public string friendlyColor = "0,200,255,255";
        [KSPField] public string hostileColor = "255,220,0,255";
        [KSPField] public string lockedColor = "255,40,40,255";
        [KSPField] public string irColor = "255,140,0,255";
        [KSPField] public string textColor = "0,255,0,255";
        [KSPField] public string highlightColor = "255,255,255,255";
        [KSPField] public string warningColor = "255,40,40,255";
        [KSPField] public string reticleColor = "255,255,255,255";
        [KSPField] public string labelColor = "206,227,246,255";
        [KSPField] public string labelActiveColor = "119,255,119,255";
        [KSPField] public string labelCurrentColor = "255,255,0,255";
        [KSPField] public string separatorColor = "255,255,255,255";
        [KSPField] public int lineThickness = 2;
        [KSPField] public string rangeSteps = "2500,5000,10000,20000,40000,80000,160000";
        [KSPField] public int defaultRangeIndex = 3;
        [KSPField] public float contactSize = 9f;
        [KSPField] public float velocityVectorSeconds = 8f;
        [KSPField] public int scopeRings = 4;
        [KSPField] public float rwrSymbolSize = 12f;
        [KSPField] public int rwrMaxListed = 4;
        [KSPField] public float reticleSize = 0.12f;
        [KSPField] public bool showAttitude = true;

        /// <summary>
        /// Mode ids and function ids sit in separate ranges, so OnHardwareClick can tell them apart
        /// with one comparison against FuncIdBase.
        /// </summary>
        private const int ModeIdBase = 100;
        private const int FuncIdBase = 200;
        /// <summary>
        /// These are negative so they can never clash with the mode indices 0-4 that share the same
        /// int slot.
        /// </summary>
        private const int SlotExit = -2;
        private const int SlotEmpty = -1;
        private const int SlotNext = -3;
        private const int SoftkeyCount = BDAMode.MaxSoftkeys;

        /// <summary>
        /// Resolved once. ExitToMenu returns immediately if it is null.
        /// </summary>
        private static readonly FieldInfo fPages = typeof(JSI.RasterPropMonitor).GetField("pages", BindingFlags.NonPublic | BindingFlags.Instance);

        private MFDContext ctx;
        private BDAMode[] modes;
        private int current;
        private int[] modeSlotIdx; // mode index 0-4, SlotExit (EXIT button), SlotNext or SlotEmpty
        private int[] modeSlotAlt; // -1 normally; or a mode index the button toggles between
        private string[] modeBtn;
        private string[] funcBtn;
        private int[] modeW;
        private int[] funcW;
        private int[] keys;
        private bool pageActive;
        private bool hooked;
        private string tLabel, tLabelActive, tLabelCurrent, tSep;
        private string[] lineBuffer;
        /// <summary>
        /// -1 so that no frame matches before the page has been activated for the first time.
        /// </summary>
        private int activationFrame = -1;
        /// <summary>
        /// Reused by every ShowPage call and cleared at the start of each one, so no labels are
        /// left over from the previous mode.
        /// </summary>
        private readonly string[] softLabels = new string[SoftkeyCount];
        private readonly bool[] softActive = new bool[SoftkeyCount];

        public void Start()
        {
            try
            {
                // The context gets the GetVessel method as a delegate, not a vessel object.
                ctx = new MFDContext(GetVessel);
                ctx.SetColors(backgroundColor, gridColor, ownshipColor, friendlyColor, hostileColor, lockedColor,
                              irColor, textColor, highlightColor, warningColor, reticleColor);
                // Out-of-range config values are clamped, e.g. 0 becomes 1 and 9 becomes 4.
                ctx.lineThickness = Mathf.Clamp(lineThickness, 1, 4);

                tLabel = MFDContext.Tag(MFDContext.ParseColor(labelColor, new Color(0.8f, 0.9f, 0.96f)));
                tLabelActive = MFDContext.Tag(MFDContext.ParseColor(labelActiveColor, Color.green));
                tLabelCurrent = MFDContext.Tag(MFDContext.ParseColor(labelCurrentColor, Color.yellow));
                tSep = MFDContext.Tag(MFDContext.ParseColor(separatorColor, Color.white));

                RadarMode radar = new RadarMode(ctx);
                radar.ranges = MFDContext.ParseFloats(rangeSteps, radar.ranges);
                // Clamped after the ranges are replaced, so the index fits the new list: with
                // seven steps, a configured index of 9 becomes 6.
                radar.rangeIndex = Mathf.Clamp(defaultRangeIndex, 0, radar.ranges.Length - 1);
                radar.contactSize = contactSize;
                radar.velocityVectorSeconds = velocityVectorSeconds;
                radar.scopeRings = scopeRings;
                EWMode ew = new EWMode(ctx);
                ew.symbolSize = rwrSymbolSize;
                ew.maxListed = rwrMaxListed;
                TGPMode tgp = new TGPMode(ctx);
                tgp.reticleSize = reticleSize;
                tgp.showAttitude = showAttitude;
                // The array order must match the indices SlotFromName returns (RADAR 0, EW 1, SMS
                // 2, TGP 3, SYS 4).
                modes = new BDAMode[] { radar, ew, new SMSMode(ctx), tgp, new SYSMode(ctx) };

                modeBtn = MFDContext.ParseList(modeButtons);
                string[] slotNames = MFDContext.ParseList(modeSlots);
                modeSlotIdx = new int[modeBtn.Length];
                modeSlotAlt = new int[modeBtn.Length];
                for (int i = 0; i < modeBtn.Length; i++) {
                    // "MODE/ALT" entries (e.g. RADAR/EW) switch between the two modes every time the button is pressed
                    string[] pair = (i < slotNames.Length ? slotNames[i] : string.Empty).Split('/');
                    modeSlotIdx[i] = SlotFromName(pair[0]);
                    modeSlotAlt[i] = pair.Length > 1 ? SlotFromName(pair[1]) : -1;
                    // EXIT, NEXT and unknown names have negative codes, and all of them become -1,
                    // so only a real mode index counts as a toggle partner.
                    if (modeSlotAlt[i] < 0) modeSlotAlt[i] = -1;
                }
                modeW = MFDContext.ParseInts(modeWidths, modeBtn.Length, 10);

                funcBtn = MFDContext.ParseList(functionButtons);
                funcW = MFDContext.ParseInts(functionWidths, funcBtn.Length, 10);
                // Nine entries are parsed, one for each MFDKey value the loop in ButtonProcessor
                // can produce.
                keys = MFDContext.ParseInts(keyMap, 9, -1);

                // Negative codes are raised to 0, so "EXIT" (-2) starts on RADAR.
                current = Mathf.Max(0, SlotFromName(defaultMode)); // EXIT/MODE/unknown names start on the first mode
                // Buttons are hooked after every table is built, because clicks read modeSlotIdx
                // and modes.
                HookButtons();
                if (logLayout) LogLayout();
            }
            catch (Exception ex) { Debug.LogError("[BDArmoryCommandRPM] Start: " + ex); }
        }

        private Vessel GetVessel()
        {
            // The module's own vessel is preferred, with the part's vessel as a fallback.
            return vessel != null ? vessel : (part != null ? part.vessel : null);
        }

        private static int SlotFromName(string s)
        {
            // Matching is null-safe, trimmed and case-insensitive, so " rdr" maps to 0.
            switch ((s ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "RADAR": case "RDR": return 0;
                case "RWR": case "EW": return 1;
                case "SMS": case "WPN": return 2;
                case "TGP": case "CAM": return 3;
                case "PWR": case "SYS": return 4;
                case "EXIT": return SlotExit;
                case "NEXT": case "MODE": return SlotNext;
                default: return SlotEmpty;
            }
        }

        // Writes screen bounds and the local positions of every mode/function/global
        // button transform to KSP.log so cfg positions can be copied from there.
        private void LogLayout()
        {
            try
            {
                JSI.RasterPropMonitor rpm = null;
                // Stops at the first RasterPropMonitor on the prop.
                for (int i = 0; i < internalProp.internalModules.Count && rpm == null; i++)
                    rpm = internalProp.internalModules[i] as JSI.RasterPropMonitor;
                if (rpm == null) return;
                Transform screenT = internalProp.FindModelTransform(rpm.screenTransform);
                if (screenT == null) return;
                StringBuilder sb = new StringBuilder();
                sb.Append("[BDArmoryCommandRPM] LAYOUT prop=").Append(internalProp.propName)
                  .Append(" id=").Append(internalProp.propID);
                MeshFilter mf = screenT.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) {
                    Bounds b = mf.sharedMesh.bounds;
                    sb.Append(" screenMin=").Append(b.min.ToString("F4")).Append(" screenMax=").Append(b.max.ToString("F4"));
                    // The inner try keeps a failure to read vertex data from stopping the button
                    // positions logged below. At most eight vertices are printed.
                    try {
                        Vector3[] vs = mf.sharedMesh.vertices;
                        Vector2[] uvs = mf.sharedMesh.uv;
                        for (int i = 0; i < vs.Length && i < uvs.Length && i < 8; i++)
                            sb.Append(" v").Append(i).Append('=').Append(vs[i].ToString("F4")).Append("uv").Append(uvs[i].ToString("F2"));
                    } catch (Exception) { }
                }
                Debug.Log(sb.ToString());
                List<string> names = new List<string>();
                names.AddRange(modeBtn);
                names.AddRange(funcBtn);
                names.AddRange(MFDContext.ParseList(rpm.globalButtons));
                for (int i = 0; i < names.Count; i++) {
                    string bn = names[i];
                    if (string.IsNullOrEmpty(bn)) continue;
                    Transform t = internalProp.FindModelTransform(bn);
                    if (t == null) { Debug.Log("[BDArmoryCommandRPM] LAYOUT button=" + bn + " (missing)"); continue; }
                    Collider bc = t.GetComponent<Collider>();
                    if (bc == null) bc = t.GetComponentInChildren<Collider>();
                    Renderer br = t.GetComponentInChildren<Renderer>();
                    // For the button centre, the collider is preferred, then any child renderer,
                    // then the bare transform position.
                    Vector3 wc = bc != null ? bc.bounds.center : (br != null ? br.bounds.center : t.position);
                    // The point is converted into the screen's local space, so it can be compared
                    // directly with the screen bounds logged above.
                    Vector3 local = screenT.InverseTransformPoint(wc);
                    Debug.Log("[BDArmoryCommandRPM] LAYOUT button=" + bn + " local=" + local.ToString("F4"));
                }
            }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] LAYOUT error: " + ex.Message); }
        }

        private void HookButtons()
        {
            // The hooked flag makes repeated calls do nothing, so no button gets a second handler.
            if (hooked || internalProp == null) return;
            hooked = true;
            // Mode button 3 gets id 103. Function button 3 gets id 203.
            for (int i = 0; i < modeBtn.Length; i++) Hook(modeBtn[i], ModeIdBase + i);
            for (int i = 0; i < funcBtn.Length; i++) Hook(funcBtn[i], FuncIdBase + i);
        }

        private void Hook(string transformName, int id)
        {
            if (string.IsNullOrEmpty(transformName)) return;
            try { JSI.SmarterButton.CreateButton(internalProp, transformName, id, OnHardwareClick, OnHardwareRelease, null); }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Could not hook button " + transformName + ": " + ex.Message); }
        }

        private void OnHardwareClick(int id)
        {
            // Clicks are ignored while another page is showing or when Start failed.
            if (!pageActive || modes == null) return;
            // Ignore clicks on the frame the page was activated.
            if (Time.frameCount == activationFrame) return;
            BDACockpitAudio.Click();
            try
            {
                if (id >= FuncIdBase)
                {
                    int slot = id - FuncIdBase;
                    // The EXIT check comes first, so that slot never reaches the mode. Slots at or
                    // beyond SoftkeyCount are dropped.
                    if (slot == exitFunctionSlot) ExitToMenu();
                    else if (slot < SoftkeyCount) modes[current].Softkey(slot);
                }
                else
                {
                    int slot = id - ModeIdBase;
                    // This guards against ids that have no slot entry.
                    if (slot < 0 || slot >= modeSlotIdx.Length) return;
                    int s = modeSlotIdx[slot];
                    int alt = modeSlotAlt[slot];
                    // For RADAR/EW: when current is 0 the press selects 1, when current is 1 it
                    // selects 0, and when current is 2 it selects 0.
                    if (alt >= 0 && s >= 0) {
                        // shared button, e.g. RADAR/EW: a press from elsewhere selects the mode,
                        // each further press toggles to the other one
                        SelectMode(current == s ? alt : s);
                    } else if (s == SlotExit) ExitToMenu();
                    else if (s == SlotNext) SelectMode((current + 1) % modes.Length);
                    else if (s >= 0) SelectMode(s);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Button " + id + ": " + ex.Message); }
        }

        private void OnHardwareRelease(int id)
        {
            // Only the current mode is told about the release, and only while the page is showing.
            if (pageActive && modes != null) modes[current].KeyRelease();
        }

        private void SelectMode(int index)
        {
            // Pressing the button of the mode already shown calls ModeKeyAgain and skips
            // deactivation and activation.
            if (index == current) { modes[current].ModeKeyAgain(); return; }
            // The old mode is deactivated before current changes, so OnDeactivate and OnActivate
            // each go to the right mode.
            modes[current].OnDeactivate();
            current = index;
            modes[current].OnActivate();
        }

        // Switches the monitor to the configured exit page.
        private void ExitToMenu()
        {
            if (fPages == null || internalProp == null) return;
            for (int i = 0; i < internalProp.internalModules.Count; i++)
            {
                JSI.RasterPropMonitor rpm = internalProp.internalModules[i] as JSI.RasterPropMonitor;
                if (rpm == null) continue;
                // The monitor's private page list is read through reflection.
                List<JSI.MonitorPage> pages = fPages.GetValue(rpm) as List<JSI.MonitorPage>;
                if (pages == null) continue;
                for (int p = 0; p < pages.Count; p++)
                {
                    if (pages[p].name != exitPage) continue;
                    // The mode is deactivated only when the exit page is found; else it keeps running.
                    modes[current].OnDeactivate();
                    rpm.PageButtonClick(pages[p]);
                    return;
                }
                // Only the first monitor whose page list can be read is searched. If the page is
                // missing, the method returns after this warning.
                Debug.LogWarning("[BDArmoryCommandRPM] Exit page '" + exitPage + "' not found");
                return;
            }
        }

        public void PageActive(bool active, int pageNumber)
        {
            // pageActive is set before the modes check, so the click handlers see the right state
            // even when Start failed.
            pageActive = active;
            if (modes == null) return;
            // The screen transform is looked up once, on the first activation.
            if (active && ctx.screen == null) FindScreen();
            // The activation frame is recorded, so a click on that same frame is ignored by
            // OnHardwareClick.
            if (active) { activationFrame = Time.frameCount; modes[current].OnActivate(); }
            else { modes[current].OnDeactivate(); ctx.SetCameraLock(false); }
        }

        private void FindScreen()
        {
            try
            {
                for (int i = 0; i < internalProp.internalModules.Count; i++)
                {
                    JSI.RasterPropMonitor rpm = internalProp.internalModules[i] as JSI.RasterPropMonitor;
                    if (rpm == null) continue;
                    ctx.SetScreen(internalProp.FindModelTransform(rpm.screenTransform));
                    return;
                }
            }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Screen not found: " + ex.Message); }
        }

        public void OnDestroy()
        {
            // The camera lock is released when the module is destroyed, so a lock is not left
            // behind.
            if (ctx != null) ctx.SetCameraLock(false);
        }

        public void ButtonProcessor(int button)
        {
            if (modes == null) return;
            // This is a linear search over the key map, and the first slot that matches wins.
            // Unmapped buttons are ignored.
            for (int slot = 0; slot < keys.Length; slot++)
            {
                if (keys[slot] != button) continue;
                BDACockpitAudio.Click();
                try { modes[current].Key((MFDKey)slot); }
                catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Key " + (MFDKey)slot + ": " + ex.Message); }
                return;
            }
        }

        public void ButtonRelease(int button)
        {
            // Unlike OnHardwareRelease, this does not check pageActive.
            if (modes != null) modes[current].KeyRelease();
        }

        // Ticks the current mode while the page is shown in flight;
        // otherwise releases the camera lock.
        public void Update()
        {
            // The mode is ticked only while its page is showing in the flight scene. Exceptions
            // are swallowed because this runs every frame.
            if (pageActive && modes != null && HighLogic.LoadedSceneIsFlight) {
                try { modes[current].Update(); }
                catch (Exception) { }
            } else if (ctx != null) ctx.SetCameraLock(false);
        }

        public string ShowPage(int screenWidth, int screenHeight)
        {
            if (modes == null) return "BDArmoryCommandRPM: startup error, check KSP.log";
            // Stored so RenderPage can use the same row count.
            ctx.screenLines = screenHeight;
            // The buffer is reallocated only when the screen height changes.
            if (lineBuffer == null || lineBuffer.Length != screenHeight) lineBuffer = new string[screenHeight];
            string[] lines = lineBuffer;
            for (int i = 0; i < lines.Length; i++) lines[i] = string.Empty;

            // Rows 1 to screenHeight-2 go to the mode's text, leaving the first and last rows free
            // for the button label rows.
            try { modes[current].Text(lines, screenWidth, 1, screenHeight - 2); }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Text " + modes[current].Label + ": " + ex.Message); }

            for (int i = 0; i < SoftkeyCount; i++) { softLabels[i] = string.Empty; softActive[i] = false; }
            try { modes[current].GetSoftkeys(softLabels, softActive); } catch (Exception) { }
            // The configured EXIT slot overrides whatever label and lit state the mode supplied.
            if (exitFunctionSlot >= 0 && exitFunctionSlot < SoftkeyCount) {
                softLabels[exitFunctionSlot] = "EXIT";
                softActive[exitFunctionSlot] = false;
            }

            string modeRow = BuildModeRow();
            string funcRow = BuildFunctionRow();
            // Each label row goes on the first or the last line of the screen;
            // the mode row is written last and wins if both share a line.
            int topLine = 0;
            int bottomLine = screenHeight - 1;
            // When the function row is empty, its line keeps the mode's text.
            if (funcRow.Length > 0) lines[functionRowTop ? topLine : bottomLine] = funcRow;
            lines[modeRowTop ? topLine : bottomLine] = modeRow;
            return MFDContext.Join(lines);
        }

        public bool RenderPage(RenderTexture screen, float aspect)
        {
            if (!HighLogic.LoadedSceneIsFlight || modes == null) return false;
            bool camRendered = false;
            // Render returns whether it drew the frame itself.
            try { camRendered = modes[current].Render(screen, 1, ctx.screenLines - 2); }
            catch (Exception ex) { Debug.LogWarning("[BDArmoryCommandRPM] Render " + modes[current].Label + ": " + ex.Message); }
            // When it did not, the screen is cleared to the background colour so no stale image
            // stays.
            if (!camRendered) GL.Clear(true, true, ctx.cBackground);
            // True is returned whenever the scene is flight and modes exist.
            return true;
        }

        // One label per mode button; a toggle button shows both mode labels.
        private string BuildModeRow()
        {
            // The row starts with the [hw] tag, then the optional padding.
            StringBuilder sb = new StringBuilder("[hw]");
            if (modeRowPad > 0) sb.Append(new string(' ', modeRowPad));
            for (int i = 0; i < modeBtn.Length; i++)
            {
                // The separator goes only between labels, so seven buttons produce six bars.
                if (i > 0) sb.Append(tSep).Append('|');
                int s = modeSlotIdx[i];
                int alt = modeSlotAlt[i];
                if (alt >= 0 && s >= 0) {
                    // toggle button: both labels, highlighted when either mode is current
                    bool isCurrent = current == s || current == alt;
                    sb.Append(isCurrent ? tLabelCurrent : tLabel)
                      .Append(MFDContext.Esc(MFDContext.CenterPad(modes[s].Label + "/" + modes[alt].Label, modeW[i])));
                    continue;
                }
                // EXIT shows its own text. NEXT shows the current mode's label. An empty slot
                // shows blank padding.
                string label = s == SlotExit ? "EXIT" : (s == SlotNext ? "MODE: " + modes[current].Label
                                                    : (s >= 0 ? modes[s].Label : string.Empty));
                // The NEXT button is always drawn in the current colour. Negative codes never
                // equal current, which is at least 0.
                string tag = s == current || s == SlotNext ? tLabelCurrent : tLabel;
                sb.Append(tag).Append(MFDContext.Esc(MFDContext.CenterPad(label, modeW[i])));
            }
            return sb.ToString();
        }

        // Soft-key labels for the function buttons; lit labels mark options
        // the current mode reports as active.
        private string BuildFunctionRow()
        {
            StringBuilder sb = new StringBuilder("[hw]");
            // The row is empty when no function buttons are configured, and ShowPage then leaves
            // that line alone.
            if (funcBtn.Length == 0 || (funcBtn.Length == 1 && string.IsNullOrEmpty(funcBtn[0]))) return string.Empty;
            if (functionRowPad > 0) sb.Append(new string(' ', functionRowPad));
            for (int i = 0; i < funcBtn.Length; i++)
            {
                if (i > 0) sb.Append(tSep).Append('|');
                // Buttons beyond SoftkeyCount get a blank, unlit label.
                string label = i < SoftkeyCount ? softLabels[i] : string.Empty;
                bool lit = i < SoftkeyCount && softActive[i];
                sb.Append(lit ? tLabelActive : tLabel).Append(MFDContext.Esc(MFDContext.CenterPad(label, funcW[i])));
            }
            return sb.ToString();
        }
    }
}
