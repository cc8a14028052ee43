// Stand-in for BDArmory's weapons (BDArmory.Weapons, BDArmory.Weapons.Missiles), a small working
// replacement written from what the plug-in calls: weapon kinds by short name, a gun that uses
// its ammunition, and missiles with their guidance, count of unfired ones and tweakable fields.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BDArmory.Weapons
{
    /// <summary>
    /// Weapons report a kind and a short name. Each missile module counts the vessel's unfired
    /// missiles that share its short name by walking every part's modules. FireBurst takes
    /// roundsPerBurst from the ammunition, never going below zero, and logs what is left.
    /// MissileLauncher exposes drop time, off-boresight limit and loft as tweakable fields.
    /// </summary>
    public enum WeaponClasses { Gun, Rocket, Missile, Bomb, DefenseLaser, SLW }

    public interface IBDWeapon
    {
        string GetShortName();
        WeaponClasses GetWeaponClass();
        string GetSubLabel();
        Part GetPart();
    }

    public abstract class EngageableWeapon : PartModule, IBDWeapon
    {
        public string shortName = "Weapon";
        public string GetShortName() { return shortName; }
        public abstract WeaponClasses GetWeaponClass();
        public abstract string GetSubLabel();
        public Part GetPart() { return part; }
    }

    public class ModuleWeapon : EngageableWeapon
    {
        public WeaponClasses weaponClass = WeaponClasses.Gun;
        public int ammoCount = 500;
        public int roundsPerBurst = 10;

        public override WeaponClasses GetWeaponClass() { return weaponClass; }
        public override string GetSubLabel() { return "Ammo: " + ammoCount; }

        public void FireBurst()
        {
            if (ammoCount <= 0) return;
            ammoCount = Mathf.Max(0, ammoCount - roundsPerBurst);
            Debug.Log("[BDArmory] " + vessel.vesselName + " fired " + shortName + ", " + ammoCount + " rounds left");
        }
    }
}

namespace BDArmory.Weapons.Missiles
{
    public abstract class MissileBase : EngageableWeapon
    {
        public enum TargetingModes { None, Radar, Heat, Laser, Gps, AntiRad, Inertial }
        public enum GuidanceModes { None, AAMLead, AAMPure, AGM, AGMBallistic, Cruise, STS, Bomb, SLW }

        public WeaponClasses weaponClass = WeaponClasses.Missile;
        public TargetingModes TargetingMode = TargetingModes.Radar;
        public TargetingModes TargetingModeTerminal = TargetingModes.None;
        public GuidanceModes GuidanceMode = GuidanceModes.AAMLead;
        public bool HasFired;

        public override WeaponClasses GetWeaponClass() { return weaponClass; }
        public override string GetSubLabel() { return string.Empty; }

        /// <summary>The unfired missiles of this kind on the vessel.</summary>
        public int missilecount { get { return vessel == null ? 0 : Unfired(vessel, GetShortName()).Count(); } }

        /// <summary>The vessel's unfired missiles of the kind <paramref name="shortName"/>, in part order.</summary>
        internal static IEnumerable<MissileBase> Unfired(Vessel v, string shortName)
        {
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    MissileBase mb = m as MissileBase;
                    if (mb != null && !mb.HasFired && mb.GetShortName() == shortName) yield return mb;
                }
        }
    }

    public class MissileLauncher : MissileBase
    {
        [KSPField(guiActive = true, guiName = "Drop Time", guiFormat = "0.0"),
         UI_FloatRange(minValue = 0f, maxValue = 5f, stepIncrement = 0.5f, scene = UI_Scene.All)]
        public float dropTime = 0.5f;

        [KSPField(guiActive = true, guiName = "Max Off Boresight:"),
         UI_FloatRange(minValue = 0f, maxValue = 180f, scene = UI_Scene.All)]
        public float maxOffBoresight = 45f;

        [KSPField(guiActive = true, guiName = "Loft"),
         UI_Toggle(enabledText = "Loft", disabledText = "Direct", scene = UI_Scene.All)]
        public bool loftEnabled;
    }
}
