/*
 * Checks the cockpit add-on through scripted runs: the synthesized audio cues and their levels in
 * IVA, muting of BDArmory's own warning sounds, silence outside IVA or when paused, the memory for
 * known emitters, clip overrides from config, text filtering and the hiding of BDArmory windows,
 * and finally the SoundLib generators called directly. Run.Do returns text that carries AUDIO
 * lines and status output, so most assertions search it for a clip name and level.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BDArmory.UI;
using BDArmoryCommandRPM;
using Xunit;

namespace Tests
{
    public class FlightAddonTests
    {
        /// <summary>
        /// Sets only the CMFlare resources on every Falcon part and leaves the other countermeasure
        /// stocks as they are.
        /// </summary>
        private static void Flares(Run r, double amount)
        {
            foreach (PartResource res in r.Host.FindVessel("Falcon").parts.SelectMany(p => p.Resources).Where(x => x.resourceName == "CMFlare"))
                res.amount = amount;
        }

        /// <summary>
        /// Regex.Escape makes the text match literally, so the result is a plain count of
        /// occurrences in the whole log so far.
        /// </summary>
        private static int Count(string log, string what) { return Regex.Matches(log, Regex.Escape(what)).Count; }

        [Fact]
        public void CockpitCues()
        {
            Run r = new Run();
            // The ground radar is switched off first, so only the airborne Viper can raise the
            // first RWR cue.
            r.Do("set Grumble ModuleRadar radarEnabled false");
            Assert.DoesNotContain("BDArmoryCommandRPM_", r.Do("camera IVA", "volume 0.8", "frames 5"));

            string o = r.Do("click buttonR1", "frames 5");
            Assert.Contains("AUDIO play BDArmoryCommandRPM_click 0.38", o);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_radarOn 0.64", o);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_lock 0.64", r.Do("click buttonR3", "frames 5"));
            o = r.Do("click buttonR4", "frames 5");
            Assert.Contains("AUDIO play BDArmoryCommandRPM_unlock 0.64", o);
            // Dropping a lock with R4 gives the unlock cue; lockLost is expected instead when the
            // radar is switched off while a lock is held.
            Assert.DoesNotContain("lockLost", o);
            o = r.Do("click buttonR3", "frames 60", "set Falcon ModuleRadar radarEnabled false", "frames 5");
            Assert.Contains("AUDIO play BDArmoryCommandRPM_lockLost 0.80", o);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_radarOff 0.64", o);

            Assert.Contains("BDArmoryCommandRPM_guardOn 0.64", r.Do("set Falcon MissileFire guardMode true", "frames 5"));
            Assert.Contains("BDArmoryCommandRPM_apEngage 0.64", r.Do("set Falcon BDModulePilotAI pilotEnabled true", "frames 5"));
            Assert.Contains("BDArmoryCommandRPM_apDisconnect 0.80", r.Do("set Falcon BDModulePilotAI pilotEnabled false", "frames 5"));
            Assert.Contains("BDArmoryCommandRPM_ewOn 0.64", r.Do("set Falcon ModuleCloakingDevice cloakEnabled true", "frames 5"));

            Assert.Contains("BDArmoryCommandRPM_caution 0.80", r.Do("set Falcon MissileFire currentHP 50", "frames 5"));
            // A rise in health plays nothing; only the drops to 50 and to 20 give cues.
            Assert.DoesNotContain("BDArmoryCommandRPM_", r.Do("set Falcon MissileFire currentHP 80", "frames 5"));
            Assert.Contains("BDArmoryCommandRPM_warning 0.80", r.Do("set Falcon MissileFire currentHP 20", "frames 5"));

            // Ten flares are expected to give bingo, and half a flare the empty cue, each within
            // 60 frames.
            Flares(r, 10);
            Assert.Contains("BDArmoryCommandRPM_bingo 0.80", r.Do("frames 60"));
            Flares(r, 0.5);
            Assert.Contains("BDArmoryCommandRPM_empty 0.80", r.Do("frames 60"));

            // RWR: an airborne emitter, then a ground one; BDArmory's own beep is muted
            o = r.Do("set Falcon RadarWarningReceiver rwrEnabled true", "frames 5");
            Assert.Contains("AUDIO play BDArmoryCommandRPM_rwrNewAI 0.72", o);
            Assert.Contains("AUDIO play BDArmory_rwrPing muted", o);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_rwrNew 0.72", r.Do("set Grumble ModuleRadar radarEnabled true", "frames 5"));
            // A Viper launch together with an incoming missile makes the launch cue loop, while
            // BDArmory's missile-warning loop is muted.
            o = r.Do("set Viper ModuleRadar rwrThreatType MissileLaunch", "set Falcon MissileFire missileIsIncoming true", "frames 5");
            Assert.Contains("AUDIO loop BDArmoryCommandRPM_rwrLaunch 0.72", o);
            Assert.Contains("AUDIO loop BDArmory_missileWarning muted", o);
            Assert.Contains("warningMuted=True", r.Do("status"));

            // outside IVA, or paused, nothing plays
            Assert.DoesNotContain("BDArmoryCommandRPM_", r.Do("camera Flight", "set Falcon MissileFire guardMode false", "frames 5", "click buttonR1", "frames 5"));
            Assert.DoesNotContain("BDArmoryCommandRPM_", r.Do("camera IVA", "pause on", "frames 1", "set Falcon MissileFire guardMode true", "frames 5"));
        }

        [Fact]
        public void ServoWhileSlewingAndNothingAlreadyTrueAtLoad()
        {
            // The scenario starts with RWR and jammers already on, every amount of 40 cut to 5 and
            // health cut to 10, all states that would otherwise raise cues.
            Run r = new Run(scenario: System.IO.File.ReadAllText(System.IO.Path.Combine(Run.Repo, "example", "scenario.cfg"))
                .Replace("name = RadarWarningReceiver", "name = RadarWarningReceiver\n\t\t\trwrEnabled = true")
                .Replace("name = ModuleECMJammer\n", "name = ModuleECMJammer\n\t\t\tjammerEnabled = true\n")
                .Replace("amount = 40", "amount = 5").Replace("currentHP = 100", "currentHP = 10"));
            r.Do("set Falcon MissileFire guardMode true");
            // Eighty frames in IVA must stay silent, because states that are already true at load
            // give no cue.
            Assert.DoesNotContain("BDArmoryCommandRPM_", r.Do("camera IVA", "frames 80"));
            string o = r.Do("click button_D", "click buttonR1", "frames 2", "keydown 6", "frames 10");
            // Holding key 6 after button_D and R1 is expected to give a servo level line;
            // releasing it and pressing key 8 gives the zoom cue.
            Assert.Contains("AUDIO level BDArmoryCommandRPM_servo 0.28", o);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_zoom 0.56", r.Do("keyup 6", "key 8", "frames 2"));
        }

        [Fact]
        public void EmittersAreNewAgainOnlyAfterTheMemoryWindow()
        {
            Run r = new Run();
            r.Do("set Grumble ModuleRadar radarEnabled false", "camera IVA", "frames 5", "set Falcon RadarWarningReceiver rwrEnabled true", "frames 5");
            Assert.Equal(1, Count(r.Log, "rwrNewAI"));
            // After 250 frames off, the Viper's return does not count as new, but after 750 frames
            // it does, so the memory window falls between the two.
            r.Do("set Viper ModuleRadar radarEnabled false", "frames 250", "set Viper ModuleRadar radarEnabled true", "frames 5");
            Assert.Equal(1, Count(r.Log, "rwrNewAI"));
            r.Do("set Viper ModuleRadar radarEnabled false", "frames 750", "set Viper ModuleRadar radarEnabled true", "frames 5");
            Assert.Equal(2, Count(r.Log, "rwrNewAI"));
        }

        [Fact]
        public void ClipOverridesFromGameData()
        {
            // When myclick.wav is present, clip_click replaces the synthesized click with that
            // clip.
            Run r = new Run("BDARMORYCOMMANDRPM_AUDIO\n{\n clip_click = myclick\n volume = 1\n}\n", file: "myclick.wav");
            Assert.Contains("AUDIO play myclick 0.60", r.Do("camera IVA", "frames 2", "click buttonR1"));

            // A clip name that finds no file logs a warning and falls back to the synthesized
            // click.
            r = new Run("BDARMORYCOMMANDRPM_AUDIO\n{\n clip_click = nothing/here\n}\n");
            Assert.Contains("[WRN] [BDArmoryCommandRPM] Sound 'nothing/here' not found, using the synthesized one", r.Log);
            Assert.Contains("AUDIO play BDArmoryCommandRPM_click 0.48", r.Do("camera IVA", "frames 2", "click buttonR1"));
        }

        [Fact]
        public void TextSharpener()
        {
            // The defaults give anisotropy 4 and Point filtering on both fonts; screenAniso
            // changes the level, and sharpText = false gives 1 and Bilinear.
            Assert.Contains("aniso=4 fonts=Point;Point; ", new Run().Do("frames 100", "status"));
            Assert.Contains("aniso=8 fonts=Point;Point; ", new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n screenAniso = 8\n}\n").Do("frames 100", "status"));
            Assert.Contains("aniso=1 fonts=Bilinear;Bilinear; ", new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n sharpText = false\n}\n").Do("frames 100", "status"));
        }

        [Fact]
        public void WindowHider()
        {
            Run r = new Run();
            Assert.Contains("bdaWindows=shown", r.Do("frames 1", "status"));
            Assert.Contains("bdaWindows=hidden", r.Do("camera IVA", "frames 1", "status"));
            Assert.Contains("bdaWindows=shown", r.Do("camera Flight", "frames 1", "status"));
            Assert.Contains("bdaWindows=shown", r.Do("map on", "camera Internal", "frames 1", "status"));
            // With the static game-UI flag false, the windows are expected to stay hidden even in
            // the Flight camera.
            BDArmorySetup.GAME_UI_ENABLED = false;
            Assert.Contains("bdaWindows=hidden", r.Do("map off", "frames 1", "camera Flight", "frames 1", "status"));

            r = new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n hideBDAWindowsInIVA = false\n}\n");
            Assert.Contains("bdaWindows=shown", r.Do("camera IVA", "frames 1", "status"));
        }

        [Fact]
        public void SoundShapes()
        {
            float[] tone = SoundLib.Tone(1000f, 0.1f, 0.5f, SoundLib.Wave.Sine);
            // 4410 samples for 0.1 s means 44100 samples a second, and a sine starting at phase
            // zero gives 0 as its first sample.
            Assert.Equal(4410, tone.Length);
            Assert.Equal(0f, tone[0]);
            Assert.InRange(tone.Max(), 0.45f, 0.51f);
            // A zero-length sweep still yields one sample, while a zero-length chime yields none.
            Assert.Single(SoundLib.Sweep(100f, 200f, 0f));
            Assert.Empty(SoundLib.Chime(440f, 0f));
            // Three copies of ten samples with two gaps between them, and 0.001 s at 44100 a
            // second makes each gap 44 samples.
            Assert.Equal(10 * 3 + 44 * 2, SoundLib.Repeat(new float[10], 0.001f, 3).Length);
            Assert.Empty(SoundLib.Repeat(new float[10], 0.1f, 0));
            // Mix adds element by element and keeps the longer length: 1+2, then 2 alone.
            Assert.Equal(new[] { 3f, 2f }, SoundLib.Mix(new[] { 1f, 2f }, new[] { 2f }));
            Assert.Equal(new[] { 1f, 2f, 3f }, SoundLib.Concat(new[] { 1f }, new[] { 2f, 3f }));
            // 0.3 s is 13230 samples, and the result is expected to be four times that.
            Assert.Equal(4 * 13230, SoundLib.Warble(500f, 600f, 0.3f, 1f).Length);
            // Even a tone of amplitude 5 must come out of Speaker within -0.9 to 0.9.
            Assert.All(SoundLib.Speaker(SoundLib.Tone(300f, 0.05f, 5f), 2f, 0.9f), s => Assert.InRange(s, -0.9f, 0.9f));
            Assert.Equal(SoundLib.Rate, SoundLib.ServoLoop().Length);
        }
    }
}
