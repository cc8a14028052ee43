// Stand-in for BDArmory's sensors (BDArmory.Radar), a small working replacement written from
// what the plug-in calls: radars sweep and detect the other loaded vessels within their range
// and azimuth limits, IRSTs likewise; the vessel's radar data lists the detections and keeps
// the locks; radar warning receivers hold the pings they get while they are on.
using System;
using System.Collections.Generic;
using BDArmory.Control;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Radar
{
    public struct TargetSignatureData
    {
        public bool exists;
        public Vessel vessel;
        public RadarWarningReceiver.RWRThreatTypes signalType;
        public Vector3 velocity;
        public BDTeam Team;
        public TargetInfo targetInfo;
        private Vector3 worldPos;
        public Vector3 position { get { return worldPos; } }

        /// <summary>The vessel as a sensor sees it now.</summary>
        public TargetSignatureData(Vessel v)
        {
            exists = true;
            vessel = v;
            signalType = RadarWarningReceiver.RWRThreatTypes.None;
            velocity = v.srf_velocity;
            worldPos = v.CoM;
            MissileFire wm = v.FindPartModuleImplementing<MissileFire>();
            Team = wm != null ? wm.Team : null;
            targetInfo = TargetInfo.For(v);
        }

        /// <summary>A ping from <paramref name="source"/>, emitted at <paramref name="from"/>.</summary>
        public TargetSignatureData(Vessel source, Vector3 from, RadarWarningReceiver.RWRThreatTypes type)
        {
            this = new TargetSignatureData(source);
            worldPos = from;
            signalType = type;
        }
    }

    public struct RadarDisplayData
    {
        public Vessel vessel;
        public bool locked;
        public TargetSignatureData targetData;
    }

    public struct IRSTDisplayData
    {
        public TargetSignatureData targetData;
    }

    public class ModuleRadar : PartModule
    {
        public enum SonarModes { None, Active, Passive }
        public SonarModes sonarMode = SonarModes.None;
        public bool radarEnabled;
        public bool omnidirectional = true;
        public string directionalFieldOfView = "120";
        public float radarRange = 20000f;
        public float scanRotationSpeed = 120f; // degrees a second
        public RadarWarningReceiver.RWRThreatTypes rwrThreatType = RadarWarningReceiver.RWRThreatTypes.Fighter;

        public float[] radarAzLimits;
        public float currentAngle;
        public Vector3 currForward, currUp;
        public bool canScan;
        private float sweepSign = 1f;

        public void EnableRadar() { radarEnabled = true; }
        public void DisableRadar() { radarEnabled = false; canScan = false; }

        void Start()
        {
            float fov = float.Parse(directionalFieldOfView, System.Globalization.CultureInfo.InvariantCulture);
            radarAzLimits = omnidirectional ? new[] { -180f, 180f } : new[] { -fov / 2f, fov / 2f };
        }

        void Update()
        {
            canScan = radarEnabled && vessel != null;
            if (!canScan) return;
            // nose ahead, sky up
            currForward = part.transform.up;
            currUp = -part.transform.forward;
            Sweep();
            VesselRadarData own = VesselRadarData.For(vessel);
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || v == vessel || !v.loaded) continue;
                Vector3 offset = v.CoM - vessel.CoM;
                // Detection here depends only on range and azimuth limits, so every loaded vessel
                // passing both is seen. BDArmory's own radars also weigh radar cross section,
                // detection curves, terrain and jamming.
                if (offset.magnitude > radarRange || !InAzimuth(offset)) continue;
                own.AddRadarContact(v);
                RadarWarningReceiver rwr = v.FindPartModuleImplementing<RadarWarningReceiver>();
                if (rwr != null)
                    rwr.ReceivePing(vessel, vessel.CoM, own.IsLocked(v) ? RadarWarningReceiver.RWRThreatTypes.MissileLock : rwrThreatType);
            }
        }

        private void Sweep()
        {
            float step = scanRotationSpeed * Time.deltaTime;
            if (omnidirectional) { currentAngle = (currentAngle + step) % 360f; return; }
            currentAngle += sweepSign * step;
            if (currentAngle > radarAzLimits[1]) { currentAngle = radarAzLimits[1]; sweepSign = -1f; }
            if (currentAngle < radarAzLimits[0]) { currentAngle = radarAzLimits[0]; sweepSign = 1f; }
        }

        private bool InAzimuth(Vector3 offset)
        {
            if (omnidirectional) return true;
            Vector3 flat = Vector3.ProjectOnPlane(offset, currUp);
            if (flat.sqrMagnitude < 1e-6f) return true;
            float az = Vector3.Angle(currForward, flat) * (Vector3.Dot(Vector3.Cross(currForward, flat), currUp) < 0f ? -1f : 1f);
            return az >= radarAzLimits[0] && az <= radarAzLimits[1];
        }
    }

    public class ModuleIRST : PartModule
    {
        public bool irstEnabled;
        public float irstRange = 15000f;

        public void EnableIRST() { irstEnabled = true; }
        public void DisableIRST() { irstEnabled = false; }

        void Update()
        {
            if (!irstEnabled || vessel == null) return;
            VesselRadarData own = VesselRadarData.For(vessel);
            foreach (Vessel v in FlightGlobals.Vessels)
                if (v != null && v != vessel && v.loaded && Vector3.Distance(v.CoM, vessel.CoM) <= irstRange)
                    own.AddIRContact(v);
        }
    }

    /// <summary>
    /// The vessel's sensor picture: the contacts detected this frame, and the locks, each kept for
    /// as long as its vessel stays displayed. The first lock made is the active one until another
    /// is made active.
    /// </summary>
    public class VesselRadarData : MonoBehaviour
    {
        private List<RadarDisplayData> displayedTargets = new List<RadarDisplayData>();
        private List<IRSTDisplayData> displayedIRTargets = new List<IRSTDisplayData>();
        private readonly Dictionary<Vessel, int> radarSeen = new Dictionary<Vessel, int>();
        private readonly Dictionary<Vessel, int> irSeen = new Dictionary<Vessel, int>();
        private readonly List<Vessel> locks = new List<Vessel>();
        private Vessel activeLock;
        public bool slaveTurrets;

        public bool locked { get { return locks.Count > 0; } }
        public int numLockedTargets { get { return locks.Count; } }
        public RadarDisplayData lockedTargetData
        {
            get
            {
                foreach (RadarDisplayData d in displayedTargets) if (d.vessel == activeLock) return d;
                throw new InvalidOperationException("No active lock");
            }
        }

        public static VesselRadarData For(Vessel v)
        {
            return v.gameObject.GetComponent<VesselRadarData>() ?? v.gameObject.AddComponent<VesselRadarData>();
        }

        internal void AddRadarContact(Vessel v) { radarSeen[v] = Time.frameCount; }
        internal void AddIRContact(Vessel v) { irSeen[v] = Time.frameCount; }
        internal bool IsLocked(Vessel v) { return locks.Contains(v); }

        // Rebuilt after the sensors have run this frame; what no sensor saw drops, with its lock.
        void LateUpdate()
        {
            displayedTargets.Clear();
            displayedIRTargets.Clear();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                int frame;
                if (radarSeen.TryGetValue(v, out frame) && frame == Time.frameCount)
                    displayedTargets.Add(new RadarDisplayData { vessel = v, targetData = new TargetSignatureData(v) });
                if (irSeen.TryGetValue(v, out frame) && frame == Time.frameCount)
                    displayedIRTargets.Add(new IRSTDisplayData { targetData = new TargetSignatureData(v) });
            }
            locks.RemoveAll(v => displayedTargets.FindIndex(d => d.vessel == v) < 0);
            RefreshLocks();
        }

        private void RefreshLocks()
        {
            if (!locks.Contains(activeLock)) activeLock = locks.Count > 0 ? locks[locks.Count - 1] : null;
            for (int i = 0; i < displayedTargets.Count; i++)
            {
                RadarDisplayData d = displayedTargets[i];
                d.locked = locks.Contains(d.vessel);
                displayedTargets[i] = d;
            }
        }

        public void TargetNext() { Step(1); }
        public void TargetPrev() { Step(-1); }

        // Locks the displayed contact after (or before) the active lock and makes it active.
        private void Step(int dir)
        {
            int n = displayedTargets.Count;
            if (n == 0) return;
            int at = displayedTargets.FindIndex(d => d.vessel == activeLock);
            int next = at < 0 ? (dir > 0 ? 0 : n - 1) : (at + dir + n) % n;
            Lock(displayedTargets[next].vessel);
        }

        private void Lock(Vessel v)
        {
            if (!locks.Contains(v)) locks.Add(v);
            activeLock = v;
            RefreshLocks();
        }

        public bool TryLockTarget(Vessel v, bool clearLocks)
        {
            if (displayedTargets.FindIndex(d => d.vessel == v) < 0) return false;
            if (clearLocks) locks.Clear();
            Lock(v);
            return true;
        }

        public void UnlockCurrentTarget()
        {
            locks.Remove(activeLock);
            RefreshLocks();
        }

        public void UnlockAllTargets(bool unlockDatalink)
        {
            locks.Clear();
            RefreshLocks();
        }

        public void SlaveTurrets() { slaveTurrets = true; }
        public void UnslaveTurrets() { slaveTurrets = false; }
    }

    /// <summary>
    /// Holds a ping per source and signal type while the pings are renewed, and lets one go
    /// persistTime seconds after its last renewal; beeps on its own source at each new one.
    /// </summary>
    public class RadarWarningReceiver : PartModule
    {
        public enum RWRThreatTypes
        {
            None = -1, SAM = 0, Fighter = 1, AWACS = 2, MissileLaunch = 3, MissileLock = 4, Detection = 5,
            Sonar = 6, Torpedo = 7, TorpedoLock = 8, Jamming = 9, MWS = 10
        }

        public bool rwrEnabled;
        public float persistTime = 2f;
        public TargetSignatureData[] pingsData = new TargetSignatureData[16];
        private readonly float[] pingTimes = new float[16];
        private AudioSource audioSource;
        private AudioClip pingClip;

        void Start()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            pingClip = Beeps.Make("BDArmory_rwrPing", 1300f, 0.08f);
        }

        public void EnableRWR() { rwrEnabled = true; }

        public void DisableRWR()
        {
            rwrEnabled = false;
            for (int i = 0; i < pingsData.Length; i++) pingsData[i].exists = false;
        }

        internal void ReceivePing(Vessel source, Vector3 from, RWRThreatTypes type)
        {
            if (!rwrEnabled) return;
            int free = -1;
            for (int i = 0; i < pingsData.Length; i++)
            {
                if (!pingsData[i].exists) { if (free < 0) free = i; continue; }
                if (pingsData[i].vessel != source || pingsData[i].signalType != type) continue;
                pingsData[i] = new TargetSignatureData(source, from, type);
                pingTimes[i] = Time.time;
                return;
            }
            if (free < 0) return;
            pingsData[free] = new TargetSignatureData(source, from, type);
            pingTimes[free] = Time.time;
            if (audioSource != null) audioSource.PlayOneShot(pingClip);
        }

        void Update()
        {
            for (int i = 0; i < pingsData.Length; i++)
                if (pingsData[i].exists && Time.time - pingTimes[i] > persistTime) pingsData[i].exists = false;
        }
    }
}
