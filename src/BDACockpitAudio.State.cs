/*
 * Holds the settings with their defaults, the clip table and the three audio sources, and Awake
 * sets them up in a fixed order: the context first, then the settings, the sources and finally the
 * clips. The remaining fields keep the previous poll's state, so Poll can cue only on changes.
 */
using System;
using System.Collections.Generic;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    public partial class BDACockpitAudio : MonoBehaviour
    {
        ConfigNode settingsNode;

        // settings — BDARMORYCOMMANDRPM_AUDIO node
        bool enabledAudio = true;
        bool onlyInIVA = true;
        float masterVolume = 0.8f;
        bool radarSweep = false;
        float sweepVolume = 0.35f;
        bool buttonClicks = true;
        float bingoFraction = 0.25f;
        float cautionHP = 0.5f;
        float warningHP = 0.25f;
        bool hornetRWR = true;
        bool muteBDAMissileWarning = true;
        float rwrVolume = 0.9f;
        float alarmVolume = 1f;
        float newEmitterMemory = 10f;

        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Starts in the past so that a lock drop soon after load isn't taken as a user unlock;
        /// Poll treats a drop within 1 s of this time as one.
        /// </summary>
        float userUnlockTime = -10f;

        public static BDACockpitAudio Instance { get; private set; }

        public void Awake()
        {
            Instance = this;
            ctx = new MFDContext(() => FlightGlobals.ActiveVessel);
            // Settings must load before BuildClips, because Add reads the clip_ overrides from
            // settingsNode.
            LoadSettings();
            // its own audio sources: one-shots for click/cues, a looping one for
            // the servo whir and a looping one for the RWR tones
            fx = gameObject.AddComponent<AudioSource>();
            SetupSource(fx, false);
            loop = gameObject.AddComponent<AudioSource>();
            SetupSource(loop, true);
            rwrLoop = gameObject.AddComponent<AudioSource>();
            SetupSource(rwrLoop, true);
            // If building the clips fails, all audio is disabled, since CanPlay then returns
            // false.
            try { BuildClips(); }
            catch (Exception e)
            {
                Debug.LogError("[BDArmoryCommandRPM] Sounds: " + e);
                enabledAudio = false;
            }
        }

        public void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Unmutes any BDA sources this component still has muted, so they aren't left silent
            // after it goes away.
            try { SetBDAMute(null, null); } catch (Exception) { }
        }

        static void SetupSource(AudioSource s, bool looping)
        {
            s.playOnAwake = false;
            s.loop = looping;
            s.spatialBlend = 0; // 2D, no doppler
            s.dopplerLevel = 0;
            // Keeps the listener's audio filters off these cockpit sounds.
            s.bypassListenerEffects = true;
        }

        // ---------- feedback ----------

        AudioSource fx, loop, rwrLoop;
        MFDContext ctx;
        Vessel lastVessel;
        /// <summary>
        /// False until the first poll after a reset has recorded the baseline state; no change cues
        /// play before then.
        /// </summary>
        bool primed;
        bool lastRadarOn, lastGuard, lastAI, lastJam, lastCloak, lastTgpLock;
        int lastContacts, lastLocks, lastHPBand;
        bool flareBingo, chaffBingo, flareEmpty, chaffEmpty;
        float nextSweep, nextContactBlip, nextPoll;
        /// <summary>
        /// Name of the clip playing on rwrLoop, or null when it is silent; SetRwrLoop compares
        /// against it so the loop isn't restarted.
        /// </summary>
        string rwrLoopClip;
        bool servoWanted;
        /// <summary>
        /// Time.time until which the servo whir keeps playing; each ServoActive call pushes it 0.12
        /// s ahead.
        /// </summary>
        float servoUntil;
        float nextCMCheck;
        AudioSource mutedRwrAudio, mutedWarnAudio;
    }
}
