// Stand-in for BDArmory's targeting (BDArmory.Targeting), a small working replacement written
// from what the plug-in calls: the targeting pod turns its view within its gimbal limit, zooms,
// locks the ground where its view meets the flat world's ground (y = 0), tracks a vessel, and
// makes and points at GPS points. Its feed is a plain render texture: nothing is rendered.
using System.Collections;
using System.Collections.Generic;
using BDArmory.Control;
using BDArmory.UI;
using BDArmory.Utils;
using BDArmory.Weapons.Missiles;
using UnityEngine;

namespace BDArmory.Targeting
{
    public struct GPSTargetInfo
    {
        public Vector3d gpsCoordinates; // latitude, longitude, altitude
        public string name;

        public GPSTargetInfo(Vector3d coords, string name, Vessel vessel)
        {
            gpsCoordinates = coords;
            this.name = name;
        }
    }

    /// <summary>What is known of a vessel as a target; it sits on the vessel.</summary>
    public class TargetInfo : MonoBehaviour
    {
        public Vessel Vessel { get { return GetComponent<Vessel>(); } }

        /// <summary>A missile in flight: a vessel that carries a missile module and no weapon manager.</summary>
        public bool isMissile { get { return Vessel.FindPartModuleImplementing<MissileBase>() != null && Vessel.FindPartModuleImplementing<MissileFire>() == null; } }

        public static TargetInfo For(Vessel v)
        {
            return v.gameObject.GetComponent<TargetInfo>() ?? v.gameObject.AddComponent<TargetInfo>();
        }
    }

    /// <summary>The camera that feeds the active pod's picture.</summary>
    public class TargetingCamera : MonoBehaviour
    {
        public static TargetingCamera Instance { get; private set; }
        public static bool ReadyForUse { get { return Instance != null && Instance.targetCamRenderTexture != null; } }
        public RenderTexture targetCamRenderTexture;

        void Awake()
        {
            Instance = this;
            targetCamRenderTexture = new RenderTexture(512, 512, 24) { name = "TargetingCamera" };
        }
    }

    /// <summary>
    /// The view is kept as yaw and pitch from the pod's forward (the part's forward, the belly:
    /// straight down in level flight), yaw towards the part's right, pitch towards its nose.
    /// </summary>
    public class ModuleTargetingCamera : PartModule
    {
        public static ModuleTargetingCamera activeCam;

        public bool cameraEnabled;
        public float[] zoomTimes = { 1f, 4f, 8f, 16f };
        public int currentFovIndex;
        public bool nvMode, radarLock, guidingOrdnance, slaveTurrets;
        public bool groundStabilized, surfaceDetected, gimbalLimitReached;
        public Vector3 groundTargetPosition;
        public Vector3d bodyRelativeGTP;
        public Vessel lockedVessel;
        public float gimbalLimit = 80f;      // degrees from the pod's forward, each axis
        public float maxRayDistance = 15000f;
        public float slewRate = 45f;         // degrees a second at 1x
        public float mouseDegreesPerPixel = 0.1f;
        private float yaw, pitch;
        private bool coMLock;

        private float Zoom { get { return zoomTimes[Mathf.Clamp(currentFovIndex, 0, zoomTimes.Length - 1)]; } }
        private Vector3 ViewDirection { get { return part.transform.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward); } }

        public Vector3 targetPointPosition
        {
            get
            {
                if (groundStabilized) return groundTargetPosition;
                Vector3 hit;
                return GroundHit(out hit) ? hit : transform.position + ViewDirection * maxRayDistance;
            }
        }

        public bool CoMLock
        {
            get { return coMLock; }
            set
            {
                coMLock = value;
                lockedVessel = value ? NearestVessel(targetPointPosition) : null;
            }
        }

        public void EnableCamera()
        {
            if (TargetingCamera.Instance == null) new GameObject("TargetingCamera").AddComponent<TargetingCamera>();
            cameraEnabled = true;
            activeCam = this;
        }

        public void DisableCamera()
        {
            cameraEnabled = false;
            if (activeCam == this) activeCam = null;
        }

        void Update()
        {
            if (!cameraEnabled) return;
            Vector3 hit;
            surfaceDetected = GroundHit(out hit);
            // a CoM lock keeps the locked point on the vessel
            if (groundStabilized && coMLock && lockedVessel != null) SetGroundPoint(lockedVessel.CoM);
        }

        public void SlewCamera(Vector3 direction)
        {
            float step = slewRate * Time.deltaTime / Zoom;
            Turn(direction.x * step, direction.y * step);
        }

        public IEnumerator SlewMouseCamRoutine(Vector3 mouseDelta)
        {
            float k = mouseDegreesPerPixel / Zoom;
            Turn(mouseDelta.x * k, -mouseDelta.y * k);
            yield break;
        }

        private void Turn(float dYaw, float dPitch)
        {
            if (groundStabilized) AimAt(groundTargetPosition);
            float y = yaw + dYaw, p = pitch + dPitch;
            yaw = Mathf.Clamp(y, -gimbalLimit, gimbalLimit);
            pitch = Mathf.Clamp(p, -gimbalLimit, gimbalLimit);
            gimbalLimitReached = yaw != y || pitch != p;
            if (groundStabilized) GroundStabilize();
        }

        private void AimAt(Vector3 worldPoint)
        {
            Vector3 local = Quaternion.Inverse(part.transform.rotation) * (worldPoint - transform.position).normalized;
            pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
            yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        }

        private bool GroundHit(out Vector3 hit)
        {
            Vector3 pos = transform.position, dir = ViewDirection;
            hit = pos;
            if (dir.y > -1e-4f) return false;
            float t = -pos.y / dir.y;
            if (t > maxRayDistance) return false;
            hit = pos + dir * t;
            return true;
        }

        private void SetGroundPoint(Vector3 p)
        {
            groundTargetPosition = p;
            bodyRelativeGTP = VectorUtils.WorldPositionToGeoCoords(p, vessel.mainBody);
        }

        /// <summary>Locks the ground where the view meets it; no lock when the view misses the ground.</summary>
        public void GroundStabilize()
        {
            Vector3 hit;
            groundStabilized = GroundHit(out hit);
            if (groundStabilized) SetGroundPoint(hit);
        }

        public void ClearTarget()
        {
            groundStabilized = false;
            CoMLock = false;
        }

        public void ZoomIn() { currentFovIndex = Mathf.Min(currentFovIndex + 1, zoomTimes.Length - 1); }
        public void ZoomOut() { currentFovIndex = Mathf.Max(currentFovIndex - 1, 0); }
        public void ToggleNV() { nvMode = !nvMode; }

        public void ResetCameraButton()
        {
            ClearTarget();
            yaw = pitch = 0f;
            gimbalLimitReached = false;
        }

        public void SlaveTurrets() { slaveTurrets = true; }
        public void UnslaveTurrets() { slaveTurrets = false; }

        /// <summary>A GPS point at the locked ground point, added to the team's list.</summary>
        public void SendGPS()
        {
            MissileFire wm = vessel.FindPartModuleImplementing<MissileFire>();
            if (!groundStabilized || wm == null) return;
            string pointName = lockedVessel != null ? lockedVessel.vesselName : "Target";
            BDATargetManager.GPSTargetList(wm.Team).Add(new GPSTargetInfo(bodyRelativeGTP, pointName, lockedVessel));
            BDATargetManager.Instance.SaveGPSTargets(null);
        }

        /// <summary>Turns the view onto the weapon manager's designated GPS point and locks it.</summary>
        public void PointToGPSTarget()
        {
            MissileFire wm = vessel.FindPartModuleImplementing<MissileFire>();
            if (wm == null || wm.designatedGPSCoords == Vector3d.zero) return;
            groundStabilized = false;
            AimAt(wm.designatedGPSCoords.GetWorldSurfacePostion(vessel.mainBody));
            Turn(0f, 0f);
            GroundStabilize();
        }

        private Vessel NearestVessel(Vector3 point)
        {
            Vessel best = null;
            float bestDist = float.MaxValue;
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || v == vessel || !v.loaded) continue;
                float d = (v.CoM - point).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = v; }
            }
            return best;
        }
    }
}
