/*
 * Drives a scripted flight through Run and checks the text of the electronic-warfare page: the RWR
 * line and its threat list, the missile banner, the jammer and cloak toggles and the
 * countermeasure counters, plus how pings age out and what an empty dropper shows. Screen is read
 * by row index, so the assertions depend on fixed row positions.
 */
using System.Linq;
using BDArmory.CounterMeasure;
using Xunit;

namespace Tests
{
    public class EWTests
    {
        /// <summary>
        /// Checks after every single frame rather than once at the end, so a banner shown on any
        /// one of the frames counts; false means it never appeared.
        /// </summary>
        private static bool BannerWithin(Run r, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                r.Do("frames 1");
                if (r.Screen[3].Contains("!! MISSILE !!")) return true;
            }
            return false;
        }

        [Fact]
        public void ThreatsCountermeasuresJammersAndCloaks()
        {
            Run r = new Run();
            r.Do("frames 2", "click button_B", "frames 1");
            Assert.StartsWith("RWR OFF   THREATS 0", r.Screen[1]);
            r.Do("click buttonR1", "frames 3");
            Assert.StartsWith("RWR ON    THREATS 2", r.Screen[1]);
            Assert.Contains(r.Screen, l => l.StartsWith("FTR  034R 14.") && l.Contains("km Viper"));
            Assert.Contains(r.Screen, l => l.StartsWith("SAM  022L 16.") && l.Contains("km Grumble"));
            Assert.False(BannerWithin(r, 40));

            // the fighter launches: its launch ping is listed first and brings the banner
            r.Do("set Viper ModuleRadar rwrThreatType MissileLaunch", "frames 2");
            Assert.StartsWith("RWR ON    THREATS 3", r.Screen[1]);
            // A launch ping is expected to head the threat list, on row 16, above the earlier
            // contacts.
            Assert.StartsWith("LNCH 034R", r.Screen[16]);
            Assert.True(BannerWithin(r, 40));

            ModuleECMJammer[] jammers = r.Host.FindVessel("Falcon").parts.SelectMany(p => p.Modules.OfType<ModuleECMJammer>()).ToArray();
            r.Do("click buttonR2", "frames 1");
            // After one R2 click, only the first of the Falcon's two jammers is expected to be on.
            Assert.Equal(new[] { true, false }, jammers.Select(j => j.jammerEnabled));
            Assert.StartsWith("ECM ON  CLK OFF", r.Screen[2]);
            r.Do("click buttonR3", "frames 1");
            Assert.StartsWith("ECM ON  CLK ON", r.Screen[2]);
            // Clicking R2 and R3 a second time turns both back off.
            r.Do("click buttonR2", "click buttonR3", "frames 1");
            Assert.Equal(new[] { false, false }, jammers.Select(j => j.jammerEnabled));
            Assert.StartsWith("ECM OFF  CLK OFF", r.Screen[2]);

            r.Do("click buttonR4", "click buttonR5", "click buttonR6", "frames 1");
            Assert.Contains("FLR 39  | CHF 29  |  SMK 9", r.Screen[19]);

            r.Do("click buttonR1", "frames 1");
            Assert.StartsWith("RWR OFF   THREATS 0", r.Screen[1]);
            Assert.DoesNotContain(r.Screen, l => l.Contains("Grumble"));
        }

        [Fact]
        public void PingsExpireAnIncomingMissileWarnsAndAnEmptyDropperDropsNothing()
        {
            Run r = new Run();
            r.Do("frames 2", "click button_B", "click buttonR1", "frames 3");
            // With the Viper's radar off, its ping still counts 50 frames later but is gone after
            // 110 frames, so pings expire within that span.
            r.Do("set Viper ModuleRadar radarEnabled false", "frames 50");
            Assert.StartsWith("RWR ON    THREATS 2", r.Screen[1]);
            r.Do("frames 60");
            Assert.StartsWith("RWR ON    THREATS 1", r.Screen[1]);

            r.Do("set Falcon MissileFire missileIsIncoming true");
            Assert.True(BannerWithin(r, 40));

            r.Do("set Viper ModuleRadar radarEnabled true", "set Falcon MissileFire missileIsIncoming false");
            // Every resource on the Falcon is emptied, not just flares, so the R4 press has
            // nothing to drop and the flare counter reads 0.
            foreach (PartResource res in r.Host.FindVessel("Falcon").parts.SelectMany(p => p.Resources)) res.amount = 0;
            r.Do("click buttonR4", "frames 1");
            Assert.Contains("FLR 0 ", r.Screen[19]);
        }
    }
}
