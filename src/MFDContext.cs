using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using BDArmory.Control;
using UnityEngine;
using UnityEngine.Rendering;

namespace BDArmoryCommandRPM
{
    // Shared drawing + data helpers for the BDA command MFDs.
    public class MFDContext
    {
        public struct RwrPing
        {
            public string type;
            public Vector3 position;
            public Vessel source;
        }

        private readonly Func<Vessel> vesselGetter;
        private MissileFire cachedWM;
        private Vessel cachedWMVessel;
        private static Material lineMaterial;

        public MFDContext(Func<Vessel> vesselGetter)
        {
            // The static counter gives every context a distinct id, so each MFD's hold counts
            // separately in the shared wheelHolders set.
            lockId = "BDArmoryCommandRPM_MFD_" + (++lockCounter).ToString();
            this.vesselGetter = vesselGetter;
        }

        // ------------------------------------------------------------------ colours

        public Color cBackground, cGrid, cOwnship, cFriendly, cHostile, cLocked, cIR, cText, cHighlight, cWarning, cReticle;
        /// <summary>
        /// These are colour tag strings from Tag, refreshed only by SetColors.
        /// </summary>
        public string tText, tHighlight, tWarning, tFriendly, tHostile, tLocked;

        // Parallel strokes per line; thickens the GL line primitives (1 = thin hairline).
        public int lineThickness = 2;

        // Graticule lines that fit on a scope screen.
        public int screenLines = 20;

        public void SetColors(string background, string grid, string ownship, string friendly,
            string hostile, string locked, string ir, string text, string highlight, string warning,
            string reticle)
        {
            cBackground = ParseColor(background, Color.black);
            cGrid = ParseColor(grid, new Color(0f, 0.55f, 0f));
            cOwnship = ParseColor(ownship, Color.green);
            cFriendly = ParseColor(friendly, Color.cyan);
            cHostile = ParseColor(hostile, Color.yellow);
            cLocked = ParseColor(locked, Color.red);
            cIR = ParseColor(ir, new Color(1f, 0.55f, 0f));
            cText = ParseColor(text, Color.green);
            cHighlight = ParseColor(highlight, Color.white);
            cWarning = ParseColor(warning, Color.red);
            cReticle = ParseColor(reticle, Color.white);
            // Tags are rebuilt here because they are only derived from the parsed colours, so text
            // and line colours stay in step.
            tText = Tag(cText); tHighlight = Tag(cHighlight); tWarning = Tag(cWarning);
            tFriendly = Tag(cFriendly); tHostile = Tag(cHostile); tLocked = Tag(cLocked);
        }

        // ------------------------------------------------------------ scope mouse glance

        // The scope screen transform used for the mouse-over test (see SetScreen).
        public Transform screen;
        private Bounds screenBounds;
        private bool hasScreenBounds;

        // Cache the screen mesh's local-space bounds so the mouse-over test can be a
        // ray/AABB check rather than a full mesh raycast. Call once when the transform is found.
        public void SetScreen(Transform t)
        {
            screen = t;
            hasScreenBounds = false;
            if (t == null) return;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                screenBounds = mf.sharedMesh.bounds;
                // Give a flat quad a minimum thickness (2% of its largest extent) so the ray test can hit it.
                Vector3 size = screenBounds.size;
                // For example, a 2 x 1 x 0 quad gives min = 0.04, so the bounds become 2 x 1 x
                // 0.04.
                float min = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.02f;
                screenBounds.size = new Vector3(Mathf.Max(size.x, min), Mathf.Max(size.y, min), Mathf.Max(size.z, min));
                hasScreenBounds = true;
            }
        }

        // True only while the internal camera is active (IVA / internal view).
        public static bool InIVA
        {
            get
            {
                CameraManager cm = CameraManager.Instance;
                return cm != null
                    && (cm.currentCameraMode == CameraManager.CameraMode.Internal
                        || cm.currentCameraMode == CameraManager.CameraMode.IVA);
            }
        }

        // Whether the mouse ray hits the scope screen. Ray-test the screen's local AABB when
        // bounds were captured; fall back to a renderer-bound check otherwise.
        public bool MouseOverScreen()
        {
            if (screen == null || !InIVA || InternalCamera.Instance == null)
                return false;
            Camera cam = InternalCamera.Instance.GetComponent<Camera>();
            if (cam == null)
                return false;
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            if (hasScreenBounds)
            {
                // The ray is moved into the screen's local space because the mesh bounds are
                // local.
                Ray local = new Ray(screen.InverseTransformPoint(ray.origin),
                                    screen.InverseTransformDirection(ray.direction));
                return screenBounds.IntersectRay(local);
            }
            // A renderer's world bounds are axis-aligned, so for a rotated screen they cover more
            // than the screen itself.
            Renderer r = screen.GetComponent<Renderer>();
            return r != null && r.bounds.IntersectRay(ray);
        }

        // While any MFD holds the wheel, the active InternalCamera's mouse zoom sensitivity is
        // set to zero so the wheel doesn't change its FOV; it is restored once the last holder
        // releases or the active camera changes.
        private static readonly FieldInfo fZoomSens = typeof(InternalCamera).GetField("mouseZoomSensitivity",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Static and shared by every MFDContext instance.
        /// </summary>
        private static readonly HashSet<string> wheelHolders = new HashSet<string>();
        private static int lockCounter;
        private readonly string lockId;
        private bool cameraLocked;
        private static InternalCamera wheelCam;
        private static float savedZoomSens;

        public void SetCameraLock(bool on)
        {
            // Only a real change of state touches the shared set, so repeated calls with the same
            // value do nothing.
            if (on == cameraLocked) return;
            cameraLocked = on;
            try
            {
                // The block stays on while any holder remains in the set, and lifts only when the
                // last one is removed.
                if (on) wheelHolders.Add(lockId); else wheelHolders.Remove(lockId);
                ApplyWheelBlock();
            }
            catch (Exception e)
            {
                // A failure is logged instead of thrown; cameraLocked has already taken the new
                // value.
                Debug.LogWarning("[BDArmoryCommandRPM] Mouse wheel: " + e.Message);
            }
        }

        private static void ApplyWheelBlock()
        {
            if (fZoomSens == null) return;
            InternalCamera active = InternalCamera.Instance;
            // Blocking needs an active camera; with none, any captured camera is restored.
            bool block = wheelHolders.Count > 0 && active != null;
            // Restore the camera whose sensitivity was captured as soon as the hold drops
            // or the active camera changes.
            if (wheelCam != null && (!block || wheelCam != active))
            {
                fZoomSens.SetValue(wheelCam, savedZoomSens);
                wheelCam = null;
            }
            if (block && wheelCam == null)
            {
                // Capture happens only while wheelCam is null, so the saved value is never the
                // zero this code wrote into a camera it already blocks.
                savedZoomSens = (float)fZoomSens.GetValue(active);
                fZoomSens.SetValue(active, 0f);
                wheelCam = active;
            }
        }

        // ------------------------------------------------------------------ vessel

        public Vessel OwnVessel
        {
            get { return vesselGetter(); }
        }

        public MissileFire GetWM()
        {
            Vessel v = OwnVessel;
            if (v == null) return null;
            // The module's own vessel is checked too, so a weapon manager that now belongs to
            // another vessel is dropped.
            if (cachedWM == null || cachedWMVessel != v || cachedWM.vessel != v)
            {
                // The vessel is recorded even when no MissileFire is found, so a vessel without
                // one is rescanned on every call while cachedWM stays null.
                cachedWM = null;
                cachedWMVessel = v;
                // Scan the whole vessel for the first MissileFire.
                for (int i = 0; i < v.parts.Count; ++i)
                {
                    MissileFire wm = v.parts[i].FindModuleImplementing<MissileFire>();
                    if (wm != null) { cachedWM = wm; break; }
                }
            }
            return cachedWM;
        }

        // The own vessel's modules of type T, cached per type and re-scanned when the vessel or
        // its part count changes, or at most once a second otherwise.
        private class ModuleCache
        {
            public Vessel vessel;
            public IList list;
            public int partCount = -1;
            public float time = -100f;
        }
        private readonly Dictionary<Type, ModuleCache> moduleCache = new Dictionary<Type, ModuleCache>();
        public List<T> Modules<T>() where T : class
        {
            Vessel v = OwnVessel;
            ModuleCache mc;
            if (!moduleCache.TryGetValue(typeof(T), out mc))
            {
                mc = new ModuleCache { list = new List<T>() };
                moduleCache[typeof(T)] = mc;
            }
            // This cast always succeeds because a type key is only ever stored with a List<T> of
            // that same T.
            List<T> list = (List<T>)mc.list;
            // With no vessel, the same cached list is returned empty, never null.
            if (v == null) { list.Clear(); mc.vessel = null; return list; }
            // Rescans when the vessel or its part count changes, or after one second. A new entry
            // starts at partCount -1 and time -100, so its first call always scans.
            if (mc.vessel != v || mc.partCount != v.parts.Count || Time.time - mc.time > 1f)
            {
                mc.vessel = v;
                mc.partCount = v.parts.Count;
                mc.time = Time.time;
                // The same list instance is cleared and refilled, so callers must not keep it or
                // modify it across calls.
                list.Clear();
                for (int i = 0; i < v.parts.Count; ++i)
                {
                    PartModuleList ms = v.parts[i].Modules;
                    for (int j = 0; j < ms.Count; ++j)
                    {
                        T m = ms[j] as T;
                        if (m != null) list.Add(m);
                    }
                }
            }
            return list;
        }

        // MissileFire.vesselRadarData first, then the own vessel's VesselRadarData component.
        public VesselRadarData GetVRD(MissileFire wm)
        {
            if (wm != null && wm.vesselRadarData != null) return wm.vesselRadarData;
            Vessel v = OwnVessel;
            return v == null ? null : v.gameObject.GetComponent<VesselRadarData>();
        }

        // Number of entries in the radar data's displayed-target list, read via reflection.
        private static readonly FieldInfo fDisplayedTargets = typeof(VesselRadarData)
            .GetField("displayedTargets", BindingFlags.Instance | BindingFlags.NonPublic);
        public static int RadarContactCount(VesselRadarData vrd)
        {
            if (vrd == null || fDisplayedTargets == null) return 0;
            try
            {
                // A value that isn't an ICollection counts as 0.
                ICollection c = fDisplayedTargets.GetValue(vrd) as ICollection;
                return c != null ? c.Count : 0;
            }
            catch (Exception) { return 0; }
        }

        public RadarWarningReceiver GetRWR(MissileFire wm)
        {
            if (wm != null && wm.rwr != null) return wm.rwr;
            List<RadarWarningReceiver> rs = Modules<RadarWarningReceiver>();
            // With no receiver on the weapon manager, the first one found on the vessel is used.
            return rs.Count > 0 ? rs[0] : null;
        }

        // RadarWarningReceiver.pingsData, read via reflection against the element's actual type.
        private static readonly FieldInfo fPingsData = typeof(RadarWarningReceiver).GetField("pingsData",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static Type rwrPingType;
        private static FieldInfo fPingExists, fPingSignal, fPingVessel;
        private static PropertyInfo pPingPosition;

        // Reads the receiver's existing pings into <paramref name="pings"/> (caller-owned, cleared
        // and refilled in place). <c>type</c> is the ping's signalType as a string ("Detection"
        // when it can't be read); <c>position</c> is a world point.
        public static void ReadRwrPings(RadarWarningReceiver rwr, List<RwrPing> pings)
        {
            pings.Clear();
            if (rwr == null || fPingsData == null) return;
            IEnumerable arr = fPingsData.GetValue(rwr) as IEnumerable;
            if (arr == null) return;
            foreach (object o in arr)
            {
                if (o == null) continue;
                Type t = o.GetType();
                // Reflection handles are cached per element type and rebuilt only when the element
                // type differs from the last one seen.
                if (t != rwrPingType)
                {
                    rwrPingType = t;
                    fPingExists = t.GetField("exists", BindingFlags.Public | BindingFlags.Instance);
                    fPingSignal = t.GetField("signalType", BindingFlags.Public | BindingFlags.Instance);
                    fPingVessel = t.GetField("vessel", BindingFlags.Public | BindingFlags.Instance);
                    pPingPosition = t.GetProperty("position", BindingFlags.Public | BindingFlags.Instance);
                }
                if (fPingExists == null || pPingPosition == null) return; // shape changed: fail closed
                if (!(bool)fPingExists.GetValue(o)) continue;
                RwrPing ping;
                // signalType is turned into a string with ToString.
                ping.type = fPingSignal != null ? fPingSignal.GetValue(o).ToString() : "Detection";
                ping.position = (Vector3)pPingPosition.GetValue(o, null); // world point
                ping.source = fPingVessel != null ? fPingVessel.GetValue(o) as Vessel : null;
                pings.Add(ping);
            }
        }

        public static void ResourceTotals(Vessel v, string resource, out double amount, out double max)
        {
            // Both totals stay 0 when there is no vessel or no part carries the resource.
            amount = 0d; max = 0d;
            if (v == null) return;
            for (int i = 0; i < v.parts.Count; ++i)
            {
                PartResourceList res = v.parts[i].Resources;
                for (int j = 0; j < res.Count; ++j)
                {
                    PartResource r = res[j];
                    if (r.resourceName != resource) continue;
                    amount += r.amount;
                    max += r.maxAmount;
                }
            }
        }

        // Aggregate a resource over every part (so multiple tanks of the same type add up); "-"
        // when the vessel doesn't carry it at all.
        public static string ResourceAmount(Vessel v, string resource)
        {
            if (v == null) return "-";
            double sum = 0d;
            bool found = false;
            for (int i = 0; i < v.parts.Count; ++i)
            {
                PartResourceList res = v.parts[i].Resources;
                for (int j = 0; j < res.Count; ++j)
                {
                    PartResource r = res[j];
                    if (r.resourceName != resource) continue;
                    sum += r.amount;
                    found = true;
                }
            }
            // For example, 12.6 + 3.5 prints as "16".
            return found ? sum.ToString("0") : "-";
        }

        public void DropCountermeasure(CMDropper.CountermeasureTypes type)
        {
            List<CMDropper> cmds = Modules<CMDropper>();
            for (int i = 0; i < cmds.Count; ++i)
            {
                // A module in the cached list may have been destroyed since the last rescan, up to
                // a second ago.
                if (cmds[i] != null && cmds[i].cmType == type)
                    cmds[i].DropCM();
            }
        }

        // ----------------------------------------------------------- weapon data

        public static string GuidanceShort(MissileBase.TargetingModes mode)
        {
            switch (mode)
            {
                case MissileBase.TargetingModes.Radar: return "RDR";
                case MissileBase.TargetingModes.Heat: return "IR";
                case MissileBase.TargetingModes.Laser: return "LSR";
                case MissileBase.TargetingModes.Gps: return "GPS";
                case MissileBase.TargetingModes.AntiRad: return "ARM";
                case MissileBase.TargetingModes.Inertial: return "INS";
                default: return "---";
            }
        }

        // Missiles: guidance + count. Other weapons: "<count> RDS" from the sub-label's text after
        // its first ':' (cut at any ';'), or the whole sub-label when it has no ':'.
        public static string WeaponInfo(IBDWeapon w)
        {
            if (w == null) return string.Empty;
            MissileBase mb = w as MissileBase;
            // For example, a radar missile with a count of 4 gives "RDR x4".
            if (mb != null) return GuidanceShort(mb.TargetingMode) + " x" + mb.missilecount;
            string sub = w.GetSubLabel();
            if (string.IsNullOrEmpty(sub)) return string.Empty;
            int colon = sub.IndexOf(':');
            if (colon < 0) return sub;
            // For example, "A: 120;B" gives "120 RDS".
            string count = sub.Substring(colon + 1).Trim();
            int semi = count.IndexOf(';');
            if (semi >= 0) count = count.Substring(0, semi).Trim();
            return count + " RDS";
        }

        // Short 3-letter class tag for a weapon class.
        public static string ClassTag(WeaponClasses c)
        {
            switch (c)
            {
                case WeaponClasses.Missile: return "MSL";
                case WeaponClasses.Bomb:    return "BMB";
                case WeaponClasses.Gun:     return "GUN";
                case WeaponClasses.Rocket:  return "RKT";
                case WeaponClasses.DefenseLaser:  return "LSR";
                case WeaponClasses.SLW:     return "TRP";
                default:              return "???";
            }
        }

        // ------------------------------------------------------------------ geometry

        // Vessel-relative horizon frame: up = the vessel's up axis; fwd = the nose projected onto
        // the horizon, falling back to the tail for craft pointed straight up.
        public static void GetBasis(Vessel own, out Vector3 up, out Vector3 fwd, out Vector3 right)
        {
            up = ((Vector3)own.upAxis).normalized;
            Transform rt = own.ReferenceTransform != null ? own.ReferenceTransform : own.transform;
            fwd = Vector3.ProjectOnPlane(rt.up, up);
            // A squared length below 1e-4 means the projected nose is under 0.01 long, i.e. the
            // nose is within about 0.57° of straight up.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.ProjectOnPlane(-rt.forward, up);
            fwd.Normalize();
            // up x fwd gives the right-hand side in Unity's left-handed frame.
            right = Vector3.Cross(up, fwd);
        }

        // One recompute per (vessel, frame).
        private static Vessel basisVessel;
        private static int basisFrame = -1;
        private static Vector3 basisFwd, basisRight, basisCoM;
        private static void CachedBasis(Vessel own)
        {
            // The cache is static and shared by every context. A different vessel in the same
            // frame forces a recompute, and the CoM is sampled at most once per vessel per frame.
            if (own == basisVessel && Time.frameCount == basisFrame) return;
            GetBasis(own, out _, out basisFwd, out basisRight);
            basisCoM = own.CoM;
            basisVessel = own;
            basisFrame = Time.frameCount;
        }

        // World position -> horizon-plane offset from the own vessel (right = x, fwd = y, metres).
        public static Vector2 RelativeHorizontal(Vessel own, Vector3 worldPos)
        {
            CachedBasis(own);
            Vector3 v = worldPos - basisCoM;
            return new Vector2(Vector3.Dot(v, basisRight), Vector3.Dot(v, basisFwd));
        }

        // Same horizon projection but for a direction (no translation).
        public static Vector2 RelativeHorizontalDir(Vessel own, Vector3 worldDir)
        {
            CachedBasis(own);
            return new Vector2(Vector3.Dot(worldDir, basisRight), Vector3.Dot(worldDir, basisFwd));
        }

        public static float RelativeBearing(Vector2 rel)
        {
            // Atan2(x, y) makes 0° dead ahead. For example, rel (100, 100) gives 45°, and (-100,
            // 0) gives -90°.
            return Mathf.Atan2(rel.x, rel.y) * Mathf.Rad2Deg; // + = right
        }

        // Horizon-plane offset (metres) -> screen pixel inside a scope, scaled to <range> and clipped
        // to the scope's rim; <clipped> tells whether the contact is beyond <range>. Screen offsets
        // are y-down, hence the negated y.
        public static Vector2 ToScope(Vector2 rel, Vector2 center, float radius, float range, out bool clipped)
        {
            // With range 10000 and radius 100, rel (3000, 4000) maps to (30, 40). With range 5000,
            // rel (8000, 6000) gives (160, 120), length 200, which is pulled to (80, 60) and
            // marked clipped.
            Vector2 scope = rel / range * radius;
            clipped = false;
            if (scope.sqrMagnitude > radius * radius)
            {
                scope = scope.normalized * radius;
                clipped = true;
            }
            return center + new Vector2(scope.x, -scope.y);
        }

        // ------------------------------------------------------------------ drawing

        // Pixel height of one of screenLines evenly spaced lines on this screen.
        public float LinePixels(RenderTexture screen)
        {
            // Max(1, …) keeps a zero or negative screenLines from dividing by zero. For example,
            // 512 px / 20 lines = 25.6 px.
            return (float)screen.height / Mathf.Max(1, screenLines);
        }

        public static string Tag(Color c)
        {
            // For example, opaque red gives "[#FF0000FF]".
            return "[#" + ColorUtility.ToHtmlStringRGBA(c) + "]";
        }

        public static string Esc(string s)
        {
            // Each '[' becomes "[[]" so that literal text is never read as the start of a colour
            // tag like those from Tag.
            return string.IsNullOrEmpty(s) ? string.Empty : s.Replace("[", "[[]");
        }

        // Fixed-width cell: pad/clip to <width>.
        public static string Fit(string s, int width)
        {
            if (width <= 0) return string.Empty;
            if (s == null) s = string.Empty;
            if (s.Length > width) s = s.Substring(0, width);
            return s.PadRight(width);
        }

        public static string FitEsc(string s, int width)
        {
            // Clipping happens before escaping, so the width counts visible characters and a cut
            // can never split an escape sequence.
            return Esc(Fit(s, width));
        }

        // <s> centred in a <width>-wide cell (clipped if longer).
        public static string Center(string s, int width)
        {
            if (s == null) s = string.Empty;
            // For example, "AB" at width 5 gets pad 1 -> " AB", and CenterPad then gives " AB  ".
            if (s.Length >= width) return s.Substring(0, width);
            int pad = (width - s.Length) / 2;
            return new string(' ', pad) + s;
        }

        public static string CenterPad(string s, int width)
        {
            return Center(s, width).PadRight(width);
        }

        // Distance in metres -> compact "850m" / "12.4km" / "350km".
        public static string Dist(double meters)
        {
            if (double.IsNaN(meters) || double.IsInfinity(meters)) return "---";
            meters = Math.Abs(meters);
            // Results include 850 -> "850m", 12400 -> "12.4km" and 350000 -> "350km". Because of
            // rounding, 999.6 prints as "1000m" and 99960 as "100.0km".
            if (meters < 1000d) return meters.ToString("0") + "m";
            if (meters < 100000d) return (meters / 1000d).ToString("0.0") + "km";
            return (meters / 1000d).ToString("0") + "km";
        }

        // Relative bearing -> 3-digit degree string with an L/R sense marker ("045R", "000", "180").
        public static string Bearing(float relBearing)
        {
            int deg = Mathf.RoundToInt(Mathf.Abs(relBearing));
            // The trailing space keeps every result 4 characters wide. For example, -44.6 ->
            // "045L", and -0.4 rounds to "000 ".
            if (deg == 0 || deg == 180) return deg.ToString("000") + " ";
            return deg.ToString("000") + (relBearing > 0f ? "R" : "L");
        }

        // On/off blink for emphasis.
        public static bool Blink(float period = 0.8f)
        {
            // With a period of 0.8 s, the result is true for 0.48 s, then false for 0.32 s.
            return (Time.time % period) < (period * 0.6f);
        }

        public static string Join(string[] lines)
        {
            return string.Join(Environment.NewLine, lines);
        }

        public static Color ParseColor(string s, Color fallback)
        {
            try
            {
                if (!string.IsNullOrEmpty(s))
                    return ConfigNode.ParseColor32(s);
            }
            catch (Exception) { }
            return fallback;
        }

        public static float[] ParseFloats(string s, float[] fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            List<float> list = new List<float>();
            foreach (string part in s.Split(','))
            {
                float f;
                // Zero and negative values are dropped. The invariant culture makes "1.5" parse
                // the same in any locale.
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f > 0f)
                {
                    list.Add(f);
                }
            }
            // The fallback array itself is returned, not a copy.
            return list.Count > 0 ? list.ToArray() : fallback;
        }

        public static string[] ParseList(string s)
        {
            // Null gives an empty array, while an empty string gives one empty entry.
            if (s == null) return new string[0];
            string[] parts = s.Split(',');
            for (int i = 0; i < parts.Length; ++i)
                parts[i] = parts[i].Trim();
            return parts;
        }

        // Parse <s> as <count> ints, falling back per unparsable or missing entry.
        public static int[] ParseInts(string s, int count, int fallback)
        {
            string[] parts = ParseList(s);
            int[] result = new int[count];
            for (int i = 0; i < count; ++i)
            {
                int v;
                // For example, "3,x" with count 3 and fallback 0 gives [3, 0, 0].
                result[i] = i < parts.Length && int.TryParse(parts[i], out v) ? v : fallback;
            }
            return result;
        }

        public static Material LineMaterial
        {
            get
            {
                if (lineMaterial == null)
                {
                    Shader sh = Shader.Find("Hidden/Internal-Colored");
                    // The fallback shader may lack some of these properties, hence each
                    // HasProperty check.
                    if (sh == null) sh = Shader.Find("KSP/Particles/Alpha Blended");
                    lineMaterial = new Material(sh);
                    // The material is static and kept out of the scene, so it is created once and
                    // reused by every context.
                    lineMaterial.hideFlags = HideFlags.HideAndDontSave;
                    if (lineMaterial.HasProperty("_SrcBlend")) lineMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    if (lineMaterial.HasProperty("_DstBlend")) lineMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    if (lineMaterial.HasProperty("_Cull")) lineMaterial.SetInt("_Cull", (int)CullMode.Off);
                    if (lineMaterial.HasProperty("_ZWrite")) lineMaterial.SetInt("_ZWrite", 0);
                    // ZTest Always with no depth write draws the lines over anything already on
                    // the target.
                    if (lineMaterial.HasProperty("_ZTest")) lineMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
                }
                return lineMaterial;
            }
        }

        /// <summary>
        /// Must be paired with EndLines, with Line and the shape helpers called in between.
        /// </summary>
        public void BeginLines(RenderTexture screen, bool clear)
        {
            if (clear) GL.Clear(true, true, cBackground);
            GL.PushMatrix();
            // Top is 0, so pixel y grows downward, matching the negated y in ToScope and the
            // y-down offsets in the symbol helpers.
            GL.LoadPixelMatrix(0f, screen.width, screen.height, 0f);
            // SetPass must come before GL.Begin for the material to apply to the lines.
            LineMaterial.SetPass(0);
            GL.Begin(GL.LINES);
        }

        public void EndLines()
        {
            GL.End();
            GL.PopMatrix();
        }

        // GL.LINES has no width, so thickness comes from <lineThickness> copies of the segment,
        // offset one pixel apart along its perpendicular and centred on the true line.
        public void Line(Vector2 a, Vector2 b, Color c)
        {
            GL.Color(c);
            if (lineThickness <= 1)
            {
                GL.Vertex3(a.x, a.y, 0f);
                GL.Vertex3(b.x, b.y, 0f);
                return;
            }
            Vector2 d = b - a;
            // A zero-length segment has no direction, so an arbitrary one keeps the normal from
            // becoming NaN.
            if (d.sqrMagnitude < 1e-6f) d = Vector2.right;
            Vector2 n = new Vector2(-d.y, d.x).normalized;
            // Offsets are centred on the true line. With thickness 3 they are -1, 0 and 1 px; with
            // thickness 2 they are -0.5 and 0.5 px.
            float start = -(lineThickness - 1) * 0.5f;
            for (int i = 0; i < lineThickness; ++i)
            {
                Vector2 off = n * (start + i);
                GL.Vertex3(a.x + off.x, a.y + off.y, 0f);
                GL.Vertex3(b.x + off.x, b.y + off.y, 0f);
            }
        }

        // Unit circle points (cos/sin) cached per segment count.
        private static readonly Dictionary<int, Vector2[]> unitCircles = new Dictionary<int, Vector2[]>();
        private static Vector2[] UnitCircle(int segments)
        {
            Vector2[] pts;
            if (unitCircles.TryGetValue(segments, out pts)) return pts;
            // Holds segments+1 points, with the last equal to the first, so the drawn circle
            // closes.
            pts = new Vector2[segments + 1];
            for (int i = 0; i <= segments; ++i)
            {
                float a = i * Mathf.PI * 2f / segments;
                pts[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            unitCircles[segments] = pts;
            return pts;
        }
        public void Circle(Vector2 center, float radius, Color c, int segments = 64)
        {
            // Fewer than 3 segments are raised to 3.
            Vector2[] pts = UnitCircle(Mathf.Max(3, segments));
            Vector2 prev = center + pts[0] * radius;
            for (int i = 1; i < pts.Length; ++i)
            {
                Vector2 next = center + pts[i] * radius;
                Line(prev, next, c);
                prev = next;
            }
        }

        // Brackets / X / diamond / ownship marker for tracking symbols.
        public void Box(Vector2 c, float h, Color col)
        {
            Vector2 a = c + new Vector2(-h, -h), b = c + new Vector2(h, -h);
            Vector2 d = c + new Vector2(h, h), e = c + new Vector2(-h, h);
            Line(a, b, col); Line(b, d, col); Line(d, e, col); Line(e, a, col);
        }

        public void Diamond(Vector2 c, float h, Color col)
        {
            Vector2 a = c + new Vector2(0f, -h), b = c + new Vector2(h, 0f);
            Vector2 d = c + new Vector2(0f, h), e = c + new Vector2(-h, 0f);
            Line(a, b, col); Line(b, d, col); Line(d, e, col); Line(e, a, col);
        }

        // Triangle with its apex up.
        public void Triangle(Vector2 c, float h, Color col)
        {
            Vector2 t = c + new Vector2(0f, -h);
            Vector2 l = c + new Vector2(h, h * 0.8f);
            Vector2 r = c + new Vector2(-h, h * 0.8f);
            Line(t, l, col); Line(l, r, col); Line(r, t, col);
        }

        public void Cross(Vector2 c, float h, Color col)
        {
            Line(c + new Vector2(-h, -h), c + new Vector2(h, h), col);
            Line(c + new Vector2(-h, h), c + new Vector2(h, -h), col);
        }

        // Four corner brackets.
        public void Brackets(Vector2 c, float h, Color col)
        {
            float s = h * 0.45f;
            // top-left, top-right, bottom-left, bottom-right corners
            Line(c + new Vector2(-h, -h), c + new Vector2(-h + s, -h), col);
            Line(c + new Vector2(-h, -h), c + new Vector2(-h, -h + s), col);
            Line(c + new Vector2(h, -h), c + new Vector2(h - s, -h), col);
            Line(c + new Vector2(h, -h), c + new Vector2(h, -h + s), col);
            Line(c + new Vector2(-h, h), c + new Vector2(-h + s, h), col);
            Line(c + new Vector2(-h, h), c + new Vector2(-h, h - s), col);
            Line(c + new Vector2(h, h), c + new Vector2(h - s, h), col);
            Line(c + new Vector2(h, h), c + new Vector2(h, h - s), col);
        }

        public void Ownship(Vector2 c, float h, Color col)
        {
            Line(c + new Vector2(-h, h * 0.7f), c + new Vector2(0f, -h), col);
            Line(c + new Vector2(0f, -h), c + new Vector2(h, h * 0.7f), col);
            Line(c + new Vector2(-h * 0.5f, h * 0.3f), c + new Vector2(h * 0.5f, h * 0.3f), col);
        }

        // Concentric range rings + bearing ticks every 30° (longer every 90°), and optionally a
        // north arrow outside the rim: the body's rotation axis projected onto the horizon.
        public void ScopeGrid(Vessel own, Vector2 center, float radius, int rings, bool drawNorth)
        {
            for (int i = 1; i <= rings; ++i)
                Circle(center, radius * i / rings, cGrid, i == rings ? 96 : 64);
            for (int a = 0; a < 360; a += 30)
            {
                float rad = a * Mathf.Deg2Rad;
                // With y-down pixels, 0° points up the screen and angles grow clockwise, so 90°
                // points right.
                Vector2 dir = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
                // Tick start radius scales with the scope.
                float inner = a % 90 == 0 ? radius * 0.92f : radius * 0.96f;
                Line(center + dir * inner, center + dir * radius, cGrid);
            }
            if (!drawNorth || own == null || own.mainBody == null) return;
            Vector2 north = RelativeHorizontalDir(own, own.mainBody.transform.up);
            // When the vessel's up axis lies along the body axis, the projection vanishes and no
            // arrow is drawn.
            if (north.sqrMagnitude <= 1e-6f) return;
            north.Normalize();
            Vector2 screen = new Vector2(north.x, -north.y); // y-down pixels
            // The arrow's tip is 4 px outside the rim and its base 18 px out, 16 px wide.
            Vector2 tip = center + screen * (radius + 4f);
            Vector2 perp = new Vector2(-screen.y, screen.x) * 8f;
            Vector2 head = center + screen * (radius + 18f);
            Line(tip, head + perp, cHighlight);
            Line(head + perp, head - perp, cHighlight);
            Line(head - perp, tip, cHighlight);
        }
    }
}
