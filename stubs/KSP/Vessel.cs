// Stand-in for KSP's vessels, parts, modules and resources (Assembly-CSharp), in a flat world:
// the ground is y = 0, up is +y, north is +z, east is +x, and the body's axis is +z.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : zero; } }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public override bool Equals(object o) { return o is Vector3d && this == (Vector3d)o; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
    public override string ToString() { return ((Vector3)this).ToString(); }
}

/// <summary>The flat world's body: latitude along +z, longitude along +x, altitude along +y.</summary>
public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000.0;
    private double MetresPerDegree { get { return Radius * Math.PI / 180.0; } }

    void Awake() { transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward); }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return new Vector3d(lon * MetresPerDegree, alt, lat * MetresPerDegree);
    }
    public double GetLatitude(Vector3d pos) { return pos.z / MetresPerDegree; }
    public double GetLongitude(Vector3d pos) { return pos.x / MetresPerDegree; }
    public double GetAltitude(Vector3d pos) { return pos.y; }
}

/// <summary>
/// A vessel flies straight at its srf_velocity; its transform's up is the nose and its forward
/// the belly, as KSP's are for a plane.
/// </summary>
public class Vessel : MonoBehaviour
{
    private static uint nextId = 1;
    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public readonly List<Part> parts = new List<Part>();
    public bool loaded = true;
    public uint persistentId = nextId++;
    public CelestialBody mainBody;
    public Vector3d srf_velocity;

    public Transform ReferenceTransform { get { return transform; } }
    public Vector3 CoM { get { return transform.position; } }
    public Vector3d upAxis { get { return new Vector3d(0, 1, 0); } }
    public double altitude { get { return CoM.y; } }
    public double srfSpeed { get { return srf_velocity.magnitude; } }

    /// <summary>The first module of type T on any of the vessel's parts, or null.</summary>
    public T FindPartModuleImplementing<T>() where T : class
    {
        foreach (Part p in parts)
        {
            T m = p.FindModuleImplementing<T>();
            if (m != null) return m;
        }
        return null;
    }

    /// <summary>Stand-in only: levels the vessel on a heading (degrees clockwise from north).</summary>
    public void SetHeading(float heading)
    {
        Vector3 nose = Quaternion.AngleAxis(heading, Vector3.up) * Vector3.forward;
        transform.rotation = Quaternion.LookRotation(Vector3.down, nose);
    }

    void Update() { transform.position = transform.position + (Vector3)srf_velocity * Time.deltaTime; }
}

public class PartModuleList : List<PartModule> { }

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public class PartResourceList : List<PartResource> { }

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public readonly PartModuleList Modules = new PartModuleList();
    public readonly PartResourceList Resources = new PartResourceList();
    public InternalModel internalModel;

    public T FindModuleImplementing<T>() where T : class
    {
        for (int i = 0; i < Modules.Count; i++)
            if (Modules[i] is T) return Modules[i] as T;
        return null;
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    private BaseFieldList fields;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }
}
