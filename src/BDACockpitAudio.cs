/*
 * Builds the cockpit sounds and plays them from a 20 Hz poll of the active vessel's weapon
 * manager. Update resets the per-vessel state when the vessel changes. Poll then runs UpdateRWR
 * and compares radar, locks, guard, autopilot, EW, damage band and TGP state with the previous
 * poll, playing a one-shot clip for each change. The first poll after a reset only records the
 * baseline. The RWR tones and the servo whir each loop on their own source, and BDA's RWR and
 * warning sources are muted while these tones stand in for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    /// <summary>
    /// Cockpit audio for the MFDs: radar on/off and sweeps, contacts and locks,
    /// guard mode, EW, autopilot, damage caution/warning, countermeasures bingo,
    /// button and zoom clicks, a TGP servo whir, and the RWR threat tones and
    /// missile launch alarm. It polls the weapon manager's state, so changes made
    /// without the MFD buttons are heard too.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class BDACockpitAudio : MonoBehaviour
    {
        /// <summary>
        /// Reads the first BDARMORYCOMMANDRPM_AUDIO node, and keys missing from it leave the field
        /// defaults in place. With no node, settingsNode stays null and Add builds only synthesized
        /// sounds.
        /// </summary>
        void LoadSettings()
        {
            var nodes = GameDatabase.Instance.GetConfigNodes("BDARMORYCOMMANDRPM_AUDIO");
            if (nodes == null || nodes.Length == 0) return;
            settingsNode = nodes[0];
            var n = settingsNode;
            n.TryGetValue("enabled", ref enabledAudio);
            n.TryGetValue("onlyInIVA", ref onlyInIVA);
            n.TryGetValue("volume", ref masterVolume);
            n.TryGetValue("radarSweep", ref radarSweep);
            n.TryGetValue("sweepVolume", ref sweepVolume);
            n.TryGetValue("buttonClicks", ref buttonClicks);
            n.TryGetValue("bingoFraction", ref bingoFraction);
            n.TryGetValue("cautionHP", ref cautionHP);
            n.TryGetValue("warningHP", ref warningHP);
            n.TryGetValue("hornetRWR", ref hornetRWR);
            n.TryGetValue("muteBDAMissileWarning", ref muteBDAMissileWarning);
            n.TryGetValue("rwrVolume", ref rwrVolume);
            n.TryGetValue("alarmVolume", ref alarmVolume);
            n.TryGetValue("newEmitterMemory", ref newEmitterMemory);
        }

        // alarm clips play at the alarm volume
        void Alarm(string name, float[] data)
        {
            // Registering the name makes Play scale this clip by AlarmLevel instead of Volume.
            alarmClips.Add(name);
            Add(name, data, alarm: true);
        }

        // a clip_<name> value in BDARMORYCOMMANDRPM_AUDIO replaces a synthesized
        // sound with a clip from the game database
        void Add(string name, float[] data, bool speaker = true, bool alarm = false)
        {
            // If an override path isn't found in the game database, a warning is logged and the
            // synthesized clip is used instead.
            var path = settingsNode != null ? settingsNode.GetValue("clip_" + name) : null;
            if (!string.IsNullOrEmpty(path))
            {
                var clip = GameDatabase.Instance.GetAudioClip(path);
                if (clip != null)
                {
                    clips[name] = clip;
                    return;
                }
                Debug.LogWarning($"[BDArmoryCommandRPM] Sound '{path}' not found, using the synthesized one");
            }
            clips[name] = SoundLib.Make(name, data, speaker, alarm);
        }

        /// <summary>
        /// Registers every name that Play, SetRwrLoop and UpdateServo look up. Clips registered
        /// through Alarm play at the alarm volume and the rest at the master volume.
        /// </summary>
        void BuildClips()
        {
            Add("click", SoundLib.Mix(SoundLib.Noise(0.012f, 0.5f, 0.6f),
                SoundLib.Tone(2200f, 0.012f, 0.25f, SoundLib.Wave.Sine, 0.001f, 0.008f)));
            Add("radarOn", SoundLib.Concat(SoundLib.Noise(0.015f, 0.4f, 0.5f),
                SoundLib.Mix(SoundLib.Sweep(250f, 950f, 0.55f, 0.35f, SoundLib.Wave.Sine, 0.05f, 0.08f),
                    SoundLib.Sweep(500f, 1900f, 0.55f, 0.08f, SoundLib.Wave.Sine, 0.05f, 0.08f)),
                SoundLib.Tone(1200f, 0.06f, 0.4f, SoundLib.Wave.Soft, 0.004f, 0.02f)));
            Add("radarOff", SoundLib.Concat(SoundLib.Tone(1200f, 0.06f, 0.4f, SoundLib.Wave.Soft, 0.004f, 0.02f),
                SoundLib.Sweep(950f, 200f, 0.5f, 0.3f, SoundLib.Wave.Sine, 0.01f, 0.15f)));
            Add("sweep", SoundLib.Tone(2600f, 0.018f, 0.25f, SoundLib.Wave.Sine, 0.002f, 0.012f));
            Add("contact", SoundLib.Tone(1600f, 0.05f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f));
            Add("lock", SoundLib.Repeat(SoundLib.Concat(SoundLib.Tone(1000f, 0.055f, 0.55f, SoundLib.Wave.Soft, 0.004f, 0.02f),
                SoundLib.Tone(1400f, 0.055f, 0.55f, SoundLib.Wave.Soft, 0.004f, 0.02f)), 0.02f, 3));
            // lockLost is an alarm, while the user-initiated unlock below is a plain cue at the
            // master volume.
            Alarm("lockLost", SoundLib.Concat(SoundLib.Tone(1200f, 0.12f, 0.9f, SoundLib.Wave.Soft, 0.004f, 0.02f), SoundLib.Silence(0.03f),
                SoundLib.Tone(700f, 0.22f, 0.9f, SoundLib.Wave.Soft, 0.004f, 0.02f)));
            Add("unlock", SoundLib.Tone(900f, 0.06f, 0.4f, SoundLib.Wave.Soft, 0.004f, 0.02f));
            Add("guardOn", SoundLib.Concat(SoundLib.Tone(880f, 0.1f, 0.5f, SoundLib.Wave.Soft, 0.004f, 0.02f), SoundLib.Silence(0.04f),
                SoundLib.Tone(1320f, 0.15f, 0.5f, SoundLib.Wave.Soft, 0.004f, 0.02f)));
            Add("guardOff", SoundLib.Concat(SoundLib.Tone(1320f, 0.1f, 0.5f, SoundLib.Wave.Soft, 0.004f, 0.02f), SoundLib.Silence(0.04f),
                SoundLib.Tone(880f, 0.15f, 0.5f, SoundLib.Wave.Soft, 0.004f, 0.02f)));
            Add("ewOn", SoundLib.Repeat(SoundLib.Concat(SoundLib.Tone(1200f, 0.04f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f),
                SoundLib.Tone(1500f, 0.04f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f)), 0.03f, 2));
            Add("ewOff", SoundLib.Repeat(SoundLib.Concat(SoundLib.Tone(1500f, 0.04f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f),
                SoundLib.Tone(1200f, 0.04f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f)), 0.03f, 2));
            Add("apEngage", SoundLib.Chime(1046f, 0.6f, 0.6f));
            Alarm("apDisconnect", SoundLib.Warble(650f, 920f, 0.11f, 1.5f, 0.9f, SoundLib.Wave.Soft));
            Alarm("caution", SoundLib.Concat(SoundLib.Chime(1046f, 0.35f, 0.9f), SoundLib.Chime(784f, 0.6f, 0.9f)));
            Alarm("warning", SoundLib.Warble(1000f, 1250f, 0.08f, 1.2f, 0.9f, SoundLib.Wave.Square));
            Alarm("bingo", SoundLib.Repeat(SoundLib.Tone(800f, 0.15f, 0.9f, SoundLib.Wave.Soft, 0.004f, 0.02f), 0.1f, 3));
            Alarm("empty", SoundLib.Tone(500f, 0.6f, 0.9f, SoundLib.Wave.Soft, 0.004f, 0.02f));
            // RWR threat tones: new emitter, new airborne emitter, lock, launch
            Alarm("rwrNew", SoundLib.Tone(455f, 0.335f, 0.9f, SoundLib.Wave.Soft, 0.004f, 0.01f));
            Alarm("rwrNewAI", SoundLib.Concat(SoundLib.Tone(550f, 0.083f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.002f),
                SoundLib.Tone(520f, 0.084f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.002f), SoundLib.Tone(490f, 0.084f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.002f),
                SoundLib.Tone(470f, 0.084f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.01f)));
            // rwrSTT and rwrLaunch are the two clips that SetRwrLoop loops on rwrLoop; rwrNew and
            // rwrNewAI play as one-shots.
            Alarm("rwrSTT", SoundLib.Repeat(SoundLib.Concat(SoundLib.Tone(455f, 0.25f, 0.9f, SoundLib.Wave.Soft, 0.003f, 0.003f),
                SoundLib.Tone(555f, 0.25f, 0.9f, SoundLib.Wave.Soft, 0.003f, 0.003f)), 0f, 2));
            Alarm("rwrLaunch", SoundLib.Repeat(SoundLib.Concat(SoundLib.Tone(455f, 0.066f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.002f),
                SoundLib.Tone(555f, 0.1f, 0.9f, SoundLib.Wave.Soft, 0.002f, 0.002f)), 0f, 6));
            Add("tgpLock", SoundLib.Repeat(SoundLib.Tone(1800f, 0.04f, 0.45f, SoundLib.Wave.Soft, 0.004f, 0.02f), 0.03f, 2));
            Add("zoom", SoundLib.Mix(SoundLib.Noise(0.03f, 0.35f, 0.3f),
                SoundLib.Sweep(600f, 900f, 0.05f, 0.15f, SoundLib.Wave.Sine, 0.004f, 0.02f)));
            // The only clip built with speaker false; UpdateServo loops it on its own source.
            Add("servo", SoundLib.ServoLoop(), speaker: false);
        }

        // called by the active mode (click hooks) and other helpers
        public static void Click()
        {
            // The buttonClicks setting gates only this click; ZoomClick plays regardless of it.
            if (Instance != null && Instance.buttonClicks) Instance.Play("click", 0.6f);
        }

        public static void ZoomClick()
        {
            if (Instance != null) Instance.Play("zoom", 0.7f);
        }

        public static void NotifyUserUnlock()
        {
            // Poll plays the quiet unlock cue instead of the lockLost alarm when a drop in the
            // lock count comes within 1 s of this time.
            if (Instance != null) Instance.userUnlockTime = Time.time;
        }

        // TGP servo whir; keeps playing while this is called at least every 0.12 s
        public static void ServoActive()
        {
            if (Instance == null) return;
            Instance.servoWanted = true;
            Instance.servoUntil = Time.time + 0.12f;
        }

        /// <summary>
        /// False while audio is disabled or the game is paused. With onlyInIVA set, it is true only
        /// in the IVA or Internal camera modes. Every play checks it, so cues stop when the player
        /// leaves the cockpit view.
        /// </summary>
        bool CanPlay
        {
            get
            {
                if (!enabledAudio || FlightDriver.Pause) return false;
                if (!onlyInIVA) return true;
                var cam = CameraManager.Instance;
                return cam != null && (cam.currentCameraMode == CameraManager.CameraMode.IVA
                    || cam.currentCameraMode == CameraManager.CameraMode.Internal);
            }
        }

        /// <summary>
        /// Both levels scale the game's ship volume and clamp to 0..1; for example, SHIP_VOLUME 0.5
        /// with masterVolume 0.8 gives 0.4.
        /// </summary>
        float Volume => Mathf.Clamp01(GameSettings.SHIP_VOLUME * masterVolume);
        float AlarmLevel => Mathf.Clamp01(GameSettings.SHIP_VOLUME * alarmVolume);

        void Play(string name, float vol = 1f)
        {
            AudioClip clip;
            if (!CanPlay || !clips.TryGetValue(name, out clip) || clip == null) return;
            // The final level is vol times the clip's level, clamped again; for example, the sweep
            // at sweepVolume 0.35 with Volume 0.4 plays at 0.14. A missing clip or a false CanPlay
            // returns silently.
            fx.PlayOneShot(clip, Mathf.Clamp01(vol * (alarmClips.Contains(name) ? AlarmLevel : Volume)));
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            // The servo is serviced every frame, before the vessel check and the poll throttle, so
            // it stops promptly once it is no longer fed.
            UpdateServo();
            var v = FlightGlobals.ActiveVessel;
            // On a vessel switch, the baseline, the emitter memory and the sweep cache are dropped
            // and BDA's sources are unmuted. The new vessel's first poll then primes silently
            // instead of cueing differences from the old vessel.
            if (v != lastVessel)
            {
                lastVessel = v;
                primed = false;
                emitters.Clear();
                sweepPeriods.Clear();
                SetBDAMute(null, null);
            }
            if (v == null || Time.time < nextPoll) return;
            nextPoll = Time.time + 0.05f; // 20 Hz state check

            var wm = ctx.GetWM();
            // Without a weapon manager, the RWR loop stops and BDA's sources are unmuted. Clearing
            // primed means that when a manager returns, its existing state is taken as the
            // baseline and isn't cued.
            if (wm == null)
            {
                primed = false;
                SetRwrLoop(null);
                SetBDAMute(null, null);
                return;
            }
            // A failing poll is logged by its message only, and the next poll tries again.
            try { Poll(v, wm); }
            catch (Exception e) { Debug.LogWarning("[BDArmoryCommandRPM] Audio: " + e.Message); }
        }

        // the servo whir plays while it is fed and stops once it isn't
        void UpdateServo()
        {
            // The whir stops once 0.12 s pass without a ServoActive call or once CanPlay turns
            // false. While it plays, its volume is refreshed every frame, so it follows the volume
            // settings.
            if (servoWanted && Time.time < servoUntil && CanPlay)
            {
                AudioClip clip;
                if (!loop.isPlaying && clips.TryGetValue("servo", out clip))
                {
                    loop.clip = clip;
                    loop.Play();
                }
                loop.volume = 0.35f * Volume;
            }
            else if (loop.isPlaying)
            {
                loop.Stop();
                servoWanted = false;
            }
        }

        void Poll(Vessel v, BDArmory.Control.MissileFire wm)
        {
            var vrd = ctx.GetVRD(wm);

            // RWR audio first, so the flags below see this frame's RWR state
            UpdateRWR(v, wm);

            // radar on / off, and (while firing radar) the sweep rate; each
            // radar's sweep period is cached
            var radarOn = false;
            float sweepPeriod = 0f;
            var radarList = wm.radars;
            if (radarList != null) for (int i = 0; i < radarList.Count; i++)
            {
                var r = radarList[i];
                if (r == null || !r.radarEnabled) continue;
                radarOn = true;
                if (radarSweep)
                {
                    // The period is computed once per radar: 360 degrees over the rotation speed
                    // for an omnidirectional radar, or twice the field of view over it for a
                    // directional one. For example, a 120-degree field at 60 deg/s gives 4 s. A
                    // field that doesn't parse falls back to the 360-degree figure, and the rate
                    // is floored at 1.
                    if (!sweepPeriods.TryGetValue(r, out float period))
                    {
                        float rate = Mathf.Max(1f, r.scanRotationSpeed);
                        period = r.omnidirectional
                            ? 360f / rate
                            : (float.TryParse(r.directionalFieldOfView, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out float fov)
                                ? 2f * fov / rate : 360f / rate);
                        sweepPeriods[r] = period;
                    }
                    // With several radars enabled, the shortest period wins.
                    if (sweepPeriod <= 0f || period < sweepPeriod) sweepPeriod = period;
                }
            }

            int contacts = MFDContext.RadarContactCount(vrd);
            int locks = vrd != null ? vrd.numLockedTargets : 0;
            bool guard = wm.guardMode;
            var ai = wm.AI;
            bool ap = ai != null && ai.pilotEnabled;
            bool jam = false, cloak = false;
            if (wm.jammers != null) foreach (var j in wm.jammers)
                if (j != null && !j.isMissileECM && j.jammerEnabled) jam = true;
            if (wm.cloaks != null) foreach (var c in wm.cloaks)
                if (c != null && c.cloakEnabled) cloak = true;
            int band = 0;
            // Band 0 is healthy, 1 is caution and 2 is warning; for example, with warningHP 0.25
            // and cautionHP 0.5, 40% HP gives band 1. A totalHP of zero leaves the band at 0.
            if (wm.totalHP > 0f)
            {
                float f = wm.currentHP / wm.totalHP;
                band = f <= warningHP ? 2 : f <= cautionHP ? 1 : 0;
            }

            // TGP lock: the active targeting camera is on this vessel, enabled
            // and ground-stabilized
            bool tgpLock = false;
            var act = BDArmory.Targeting.ModuleTargetingCamera.activeCam;
            if (act != null && act.vessel == v && act.cameraEnabled) tgpLock = act.groundStabilized;

            // Baseline pass: every last* value and the countermeasure flags take the current
            // state, and nothing plays until the next poll.
            if (!primed)
            {
                lastRadarOn = radarOn; lastContacts = contacts; lastLocks = locks;
                lastGuard = guard; lastAI = ap; lastJam = jam; lastCloak = cloak; lastHPBand = band;
                lastTgpLock = tgpLock;
                // take the countermeasure state silently, so a vessel that is
                // already bingo or empty doesn't cue on load
                CheckCountermeasures(v, silent: true);
                primed = true;
                return;
            }

            if (radarOn != lastRadarOn) Play(radarOn ? "radarOn" : "radarOff");
            if (radarOn && radarSweep && sweepPeriod > 0f && Time.time >= nextSweep)
            {
                // Sweep ticks repeat at the radar's period clamped to 0.5..10 s, and only while a
                // radar is on.
                nextSweep = Time.time + Mathf.Clamp(sweepPeriod, 0.5f, 10f);
                Play("sweep", sweepVolume);
            }
            // A lock change takes precedence over a contact blip in the same poll, and a rise in
            // contacts blips at most once per 0.3 s.
            if (locks > lastLocks) Play("lock");
            else if (locks < lastLocks)
                Play(Time.time - userUnlockTime < 1f ? "unlock" : "lockLost");
            else if (contacts > lastContacts && Time.time >= nextContactBlip)
            {
                nextContactBlip = Time.time + 0.3f;
                Play("contact");
            }
            if (guard != lastGuard) Play(guard ? "guardOn" : "guardOff");
            if (ap != lastAI) Play(ap ? "apEngage" : "apDisconnect");
            // One EW cue covers both jammers and cloaks: ewOn if either has just switched on,
            // otherwise ewOff. For example, a jammer turning off while a cloak turns on plays
            // ewOn.
            if (jam != lastJam || cloak != lastCloak)
                Play((jam && !lastJam) || (cloak && !lastCloak) ? "ewOn" : "ewOff");
            // Only a worsening band cues, and recovering to a better band is silent; a jump
            // straight from 0 to 2 plays only warning.
            if (band > lastHPBand) Play(band == 2 ? "warning" : "caution");
            if (tgpLock && !lastTgpLock) Play("tgpLock");

            // Countermeasure totals are summed once a second instead of at the 20 Hz poll rate.
            if (Time.time >= nextCMCheck)
            {
                nextCMCheck = Time.time + 1f;
                CheckCountermeasures(v, silent: false);
            }

            // The baseline updates after the cues, so the next poll compares against this one.
            lastRadarOn = radarOn; lastContacts = contacts; lastLocks = locks;
            lastGuard = guard; lastAI = ap; lastJam = jam; lastCloak = cloak; lastHPBand = band;
            lastTgpLock = tgpLock;
        }

        // RWR audio: a looping lock or launch tone while such a ping is up (or a
        // missile is incoming), and a one-shot tone for each new emitter, with a
        // separate one for airborne emitters
        static readonly FieldInfo fRwrAudio =
            typeof(RadarWarningReceiver).GetField("audioSource", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Classify the ping type strings; Jamming pings match none of these and are skipped for
        /// emitter tracking.
        /// </summary>
        static bool IsLaunch(string t) => t == "MissileLaunch" || t == "MWS" || t == "Torpedo";
        static bool IsLock(string t) => t == "MissileLock" || t == "TorpedoLock";
        static bool IsAirborne(string t) => t == "Fighter" || t == "AWACS";

        void UpdateRWR(Vessel v, BDArmory.Control.MissileFire wm)
        {
            var rwr = ctx.GetRWR(wm);
            bool canPlay = CanPlay;
            // BDA's RWR audio source is read by reflection from a non-public field; if that field
            // lookup found nothing, the result is null and there is no RWR source to mute.
            var rwrAudio = rwr != null && fRwrAudio != null
                ? fRwrAudio.GetValue(rwr) as AudioSource : null;
            // When set, this component stands in for BDA's missile warning: it mutes that source
            // and plays rwrLaunch itself for incoming missiles.
            bool cockpitWarn = canPlay && hornetRWR && muteBDAMissileWarning;
            // Both mutes are recomputed on every poll, and passing null unmutes a source muted
            // before; for example, when the camera leaves IVA, CanPlay turns false and BDA's
            // sounds return.
            SetBDAMute(canPlay && hornetRWR ? rwrAudio : null, cockpitWarn ? wm.warningAudioSource : null);

            // With the hornet RWR off or no enabled RWR, only the incoming-missile launch loop can
            // sound. Emitter memory is cleared, so the emitters count as new when the RWR comes
            // back.
            if (!hornetRWR || rwr == null || !rwr.rwrEnabled)
            {
                SetRwrLoop(cockpitWarn && wm.missileIsIncoming ? "rwrLaunch" : null);
                emitters.Clear();
                return;
            }

            MFDContext.ReadRwrPings(rwr, pings);
            bool launch = false, lockOn = false;
            string newPing = null;
            for (int i = 0; i < pings.Count; i++)
            {
                var p = pings[i];
                // Launch outranks lock when the loop is chosen below.
                if (IsLaunch(p.type)) launch = true;
                else if (IsLock(p.type)) lockOn = true;
                if (p.type == "Jamming") continue;

                // per-emitter key: the vessel's persistentId, falling back to a
                // 20-degree bearing bin for sources that have no vessel, times
                // two plus an airborne flag
                long key = (p.source != null ? p.source.persistentId
                    : 1099511627776L + Mathf.RoundToInt(MFDContext.RelativeBearing(
                        MFDContext.RelativeHorizontal(v, p.position)) / 20f)) * 2 + (IsAirborne(p.type) ? 1 : 0);
                // An emitter counts as known if it was heard within newEmitterMemory seconds. Each
                // sighting refreshes its time, so an emitter that keeps painting stays quiet.
                bool known = emitters.TryGetValue(key, out float seen)
                    && Time.time - seen < newEmitterMemory;
                emitters[key] = Time.time;
                // On the first poll after a reset, primed is still false, because UpdateRWR runs
                // before Poll sets it, so emitters already present are recorded silently. Launch
                // pings never cue as new. An airborne emitter overrides a ground one, so at most
                // one new-emitter tone plays per poll.
                if (!known && primed && !IsLaunch(p.type))
                    newPing = IsAirborne(p.type) ? "rwrNewAI" : (newPing ?? "rwrNew");
            }
            // drop emitters long past the memory window
            staleEmitters.Clear();
            // Stale keys are collected first and removed in a second pass, because a dictionary
            // can't be changed while it is being enumerated. With a memory of 10 s, an emitter
            // unheard for more than 30 s is forgotten.
            foreach (var kv in emitters)
                if (Time.time - kv.Value > newEmitterMemory * 3f) staleEmitters.Add(kv.Key);
            for (int i = 0; i < staleEmitters.Count; i++) emitters.Remove(staleEmitters[i]);

            if (wm.missileIsIncoming && cockpitWarn) launch = true;

            // The launch loop wins over the lock loop, and with neither, the loop stops.
            SetRwrLoop(launch ? "rwrLaunch" : lockOn ? "rwrSTT" : null);
            // A new-emitter tone is held back while a lock or launch loop is playing.
            if (newPing != null && rwrLoopClip == null) Play(newPing, rwrVolume);
        }

        // mutes BDA's own RWR audio source and its warning source; a source that
        // is no longer passed in is unmuted
        void SetBDAMute(AudioSource rwrAudio, AudioSource warnAudio)
        {
            // Switching to another source first restores the old one's mute, and the current
            // source's mute is set again on every call.
            if (mutedRwrAudio != rwrAudio)
            {
                if (mutedRwrAudio != null) mutedRwrAudio.mute = false;
                mutedRwrAudio = rwrAudio;
            }
            if (mutedRwrAudio != null && !mutedRwrAudio.mute) mutedRwrAudio.mute = true;
            // BDA's warning alarm
            if (mutedWarnAudio != warnAudio)
            {
                if (mutedWarnAudio != null) mutedWarnAudio.mute = false;
                mutedWarnAudio = warnAudio;
            }
            if (mutedWarnAudio != null && !mutedWarnAudio.mute) mutedWarnAudio.mute = true;
        }

        void SetRwrLoop(string name)
        {
            // Loops stop when CanPlay turns false; asking for the same name only refreshes the
            // volume, so the loop isn't restarted on every poll.
            if (!CanPlay) name = null;
            if (name == rwrLoopClip)
            {
                if (name != null) rwrLoop.volume = Mathf.Clamp01(rwrVolume * AlarmLevel);
                return;
            }
            rwrLoopClip = name;
            rwrLoop.Stop();
            AudioClip clip;
            if (name != null && clips.TryGetValue(name, out clip))
            {
                rwrLoop.clip = clip;
                rwrLoop.volume = Mathf.Clamp01(rwrVolume * AlarmLevel);
                rwrLoop.Play();
            }
        }

        // checked once a second: bingo once the flare or chaff total falls to the
        // bingo fraction, empty once less than one unit is left
        void CheckCountermeasures(Vessel v, bool silent)
        {
            CheckCM(v, "CMFlare", ref flareBingo, ref flareEmpty, silent);
            CheckCM(v, "CMChaff", ref chaffBingo, ref chaffEmpty, silent);
        }

        void CheckCM(Vessel v, string res, ref bool bingo, ref bool empty, bool silent)
        {
            // A vessel with no capacity for the resource clears both flags, so its cues are
            // rearmed and nothing plays.
            MFDContext.ResourceTotals(v, res, out double amount, out double max);
            if (max <= 0)
            {
                bingo = false;
                empty = false;
                return;
            }
            // Empty means less than one unit, and bingo means at or below bingoFraction of
            // capacity; for example, 12 of 60 flares with a fraction of 0.25 is bingo. Empty
            // outranks bingo, and each cues only on entering it, so a refill rearms the cue.
            bool isEmpty = amount < 1;
            bool isBingo = amount / max <= bingoFraction;
            if (!silent)
            {
                if (isEmpty && !empty) Play("empty");
                else if (isBingo && !bingo) Play("bingo");
            }
            bingo = isBingo;
            empty = isEmpty;
        }
    }
}
