// Stand-in for BDArmory's countermeasures (BDArmory.CounterMeasure), a small working replacement
// written from what the plug-in calls: droppers use their resource, jammers and cloaks switch.
using UnityEngine;

namespace BDArmory.CounterMeasure
{
    public class CMDropper : PartModule
    {
        public enum CountermeasureTypes { Flare, Chaff, Smoke }
        public CountermeasureTypes cmType = CountermeasureTypes.Flare;

        /// <summary>Uses one unit of CMFlare, CMChaff or CMSmoke from the vessel; false when none is left.</summary>
        public bool DropCM()
        {
            string resource = "CM" + cmType;
            foreach (Part p in vessel.parts)
                foreach (PartResource r in p.Resources)
                    if (r.resourceName == resource && r.amount >= 1d)
                    {
                        r.amount -= 1d;
                        return true;
                    }
            return false;
        }
    }

    public class ModuleECMJammer : PartModule
    {
        public bool jammerEnabled;
        public bool isMissileECM;
        public void EnableJammer() { jammerEnabled = true; }
        public void DisableJammer() { jammerEnabled = false; }
    }

    public class ModuleCloakingDevice : PartModule
    {
        public bool cloakEnabled;
        public void EnableCloak() { cloakEnabled = true; }
        public void DisableCloak() { cloakEnabled = false; }
    }
}
