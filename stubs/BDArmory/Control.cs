// Stand-in for BDArmory's weapon manager, AI pilot and teams (BDArmory.Control), a small working
// replacement written from what the plug-in calls: the weapon manager finds its vessel's
// sensors and weapons, lists the weapon kinds, cycles, arms, fires and keeps the GPS selection;
// HP, incoming missiles, being under fire and targets are world state that the host sets.
using System;
using System.Collections.Generic;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using BDArmory.Targeting;
using BDArmory.UI;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using UnityEngine;

namespace BDArmory.Control
{
    public class BDTeam
    {
        private static readonly Dictionary<string, BDTeam> teams = new Dictionary<string, BDTeam>();
        public readonly string Name;
        private BDTeam(string name) { Name = name; }

        public static BDTeam Get(string name)
        {
            BDTeam t;
            if (!teams.TryGetValue(name, out t)) teams[name] = t = new BDTeam(name);
            return t;
        }

        public bool IsFriendly(BDTeam other) { return other != null && other.Name == Name; }
    }

    public class BDModulePilotAI : PartModule
    {
        public bool pilotEnabled;
        public void TogglePilot() { pilotEnabled = !pilotEnabled; }
    }

    public class MissileFire : PartModule
    {
        public string team = "Neutral";
        public BDTeam Team { get { return BDTeam.Get(team); } }
        public string teamString { get { return team; } }

        public bool isArmed, guardMode, rippleFire;
        public bool engageAir = true, engageSrf = true, engageMissile = true, engageSLW = true;

        // world state
        public float totalHP, currentHP;
        public bool missileIsIncoming, underFire;
        public float incomingMissileDistance = float.MaxValue;
        public float incomingMissileTime = float.MaxValue;
        public TargetInfo currentTarget;
        public TargetSignatureData heatTarget;

        [KSPField(guiActive = true, guiName = "Max Missiles On Target"),
         UI_FloatRange(minValue = 1f, maxValue = 6f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float maxMissilesOnTarget = 1f;

        public readonly List<ModuleRadar> radars = new List<ModuleRadar>();
        public readonly List<ModuleIRST> irsts = new List<ModuleIRST>();
        public readonly List<ModuleECMJammer> jammers = new List<ModuleECMJammer>();
        public readonly List<ModuleCloakingDevice> cloaks = new List<ModuleCloakingDevice>();
        public RadarWarningReceiver rwr;
        public VesselRadarData vesselRadarData;
        public BDModulePilotAI AI;

        public IBDWeapon[] weaponArray = new IBDWeapon[] { null };
        public int weaponIndex;

        public GPSTargetInfo designatedGPSInfo;
        public int designatedGPSCoordsIndex = -1;
        public Vector3d designatedGPSCoords { get { return designatedGPSInfo.gpsCoordinates; } }

        public AudioSource warningAudioSource;
        private AudioClip warningClip;

        public IBDWeapon selectedWeapon
        {
            get { return weaponIndex > 0 && weaponIndex < weaponArray.Length ? weaponArray[weaponIndex] : null; }
        }

        /// <summary>An unfired missile of the selected kind, or null.</summary>
        public MissileBase CurrentMissile
        {
            get
            {
                IBDWeapon w = selectedWeapon;
                if (w == null || vessel == null) return null;
                foreach (MissileBase mb in MissileBase.Unfired(vessel, w.GetShortName())) return mb;
                return null;
            }
        }

        void Start()
        {
            foreach (Part p in vessel.parts)
                foreach (PartModule m in p.Modules)
                {
                    if (m is ModuleRadar) radars.Add((ModuleRadar)m);
                    else if (m is ModuleIRST) irsts.Add((ModuleIRST)m);
                    else if (m is ModuleECMJammer) jammers.Add((ModuleECMJammer)m);
                    else if (m is ModuleCloakingDevice) cloaks.Add((ModuleCloakingDevice)m);
                    else if (m is RadarWarningReceiver && rwr == null) rwr = (RadarWarningReceiver)m;
                    else if (m is BDModulePilotAI && AI == null) AI = (BDModulePilotAI)m;
                }
            vesselRadarData = VesselRadarData.For(vessel);
            warningAudioSource = gameObject.AddComponent<AudioSource>();
            warningAudioSource.loop = true;
            warningClip = Beeps.Make("BDArmory_missileWarning", 900f, 0.4f);
            RefreshWeapons();
        }

        // The warning sounds for as long as a missile is incoming.
        void Update()
        {
            if (warningAudioSource == null) return;
            if (missileIsIncoming && !warningAudioSource.isPlaying)
            {
                warningAudioSource.clip = warningClip;
                warningAudioSource.Play();
            }
            else if (!missileIsIncoming && warningAudioSource.isPlaying) warningAudioSource.Stop();
        }

        // A null "none" entry, then one entry per weapon kind (short name) in part order; a
        // missile kind with no unfired missile left is not listed. The selection keeps its kind.
        private void RefreshWeapons()
        {
            IBDWeapon old = selectedWeapon;
            List<IBDWeapon> list = new List<IBDWeapon> { null };
            List<string> names = new List<string>();
            foreach (Part p in vessel.parts)
                foreach (PartModule m in p.Modules)
                {
                    IBDWeapon w = m as IBDWeapon;
                    if (w == null || (w is MissileBase && ((MissileBase)w).HasFired)) continue;
                    if (names.Contains(w.GetShortName())) continue;
                    names.Add(w.GetShortName());
                    list.Add(w);
                }
            weaponArray = list.ToArray();
            int same = old != null ? names.IndexOf(old.GetShortName()) + 1 : 0;
            weaponIndex = same > 0 ? same : Mathf.Clamp(weaponIndex, 0, weaponArray.Length - 1);
        }

        public void CycleWeapon(bool forward)
        {
            RefreshWeapons();
            int n = weaponArray.Length;
            weaponIndex = (weaponIndex + (forward ? 1 : n - 1)) % n;
        }

        public void ToggleArm() { isArmed = !isArmed; }
        public void ToggleGuardMode() { guardMode = !guardMode; }
        public void ToggleEngageAir() { engageAir = !engageAir; }
        public void ToggleEngageSrf() { engageSrf = !engageSrf; }
        public void ToggleEngageMissile() { engageMissile = !engageMissile; }
        public void ToggleEngageSLW() { engageSLW = !engageSLW; }
        public void ToggleRippleFire() { rippleFire = !rippleFire; }

        /// <summary>Fires the selected weapon when armed: one missile of the kind, or a gun burst.</summary>
        public void AGFire(KSPActionParam param)
        {
            if (!isArmed) return;
            IBDWeapon w = selectedWeapon;
            if (w is MissileBase)
            {
                MissileBase m = CurrentMissile;
                if (m == null) return;
                // Firing here only marks the missile HasFired and logs it; nothing is launched. In
                // BDArmory, by contrast, firing releases the missile to fly as its own vessel.
                m.HasFired = true;
                Debug.Log("[BDArmory] " + vessel.vesselName + " fired " + m.GetShortName());
                RefreshWeapons();
            }
            else if (w is ModuleWeapon) ((ModuleWeapon)w).FireBurst();
        }

        public void SelectNextGPSTarget()
        {
            List<GPSTargetInfo> list = BDATargetManager.GPSTargetList(Team);
            if (list.Count == 0) return;
            designatedGPSCoordsIndex = (designatedGPSCoordsIndex + 1) % list.Count;
            designatedGPSInfo = list[designatedGPSCoordsIndex];
        }
    }
}
