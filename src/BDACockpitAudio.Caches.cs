/*
 * Collections kept as fields so each poll reuses them instead of allocating new ones.
 */
using System.Collections.Generic;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    public partial class BDACockpitAudio : MonoBehaviour
    {
        readonly List<MFDContext.RwrPing> pings = new List<MFDContext.RwrPing>();
        /// <summary>
        /// Emitter key to the Time.time it was last heard, which UpdateRWR uses to decide whether a
        /// ping is new.
        /// </summary>
        readonly Dictionary<long, float> emitters = new Dictionary<long, float>();
        readonly List<long> staleEmitters = new List<long>();
        readonly Dictionary<ModuleRadar, float> sweepPeriods = new Dictionary<ModuleRadar, float>();
        readonly HashSet<string> alarmClips = new HashSet<string>();
    }
}
