// Stand-in for KSP's flight scene state (Assembly-CSharp): the add-on attribute, the scene,
// pause, camera modes, map view, ship volume and the internal (IVA) camera. The host sets them.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class FlightDriver
{
    public static bool Pause;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel { get; private set; }
    public static void SetActiveVessel(Vessel v) { ActiveVessel = v; }
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance { get; private set; }
    public CameraMode currentCameraMode = CameraMode.Flight;
    void Awake() { Instance = this; }
}

/// <summary>The IVA camera; its Camera component sits on the same object.</summary>
public class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance { get; private set; }
    public float mouseZoomSensitivity = 1f;
    void Awake() { Instance = this; }
}
