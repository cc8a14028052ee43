using System.Linq;
using System.Text.RegularExpressions;
using BDArmory.CounterMeasure;
using BDArmory.Radar;
using Xunit;

namespace Tests
{
    public class SYSTests
    {
        // two radars, no IRST, a jammer beside a missile ECM
        private const string Scenario = @"
VESSEL
{
	name = Own
	position = 0,3000,0
	PART
	{
		name = p
		MODULE
		{
			name = MissileFire
		}
		MODULE
		{
			name = ModuleRadar
		}
		MODULE
		{
			name = ModuleRadar
		}
		MODULE
		{
			name = ModuleTargetingCamera
		}
		MODULE
		{
			name = RadarWarningReceiver
		}
		MODULE
		{
			name = ModuleECMJammer
		}
		MODULE
		{
			name = ModuleECMJammer
			isMissileECM = true
		}
		MODULE
		{
			name = ModuleCloakingDevice
		}
		MODULE
		{
			name = BDModulePilotAI
		}
	}
}
";

        private static string[] Rows(Run r)
        {
            return r.Screen.Skip(3).Take(8).Select(l => Regex.Replace(l, " +", " ").Trim()).ToArray();
        }

        [Fact]
        public void RowsSoftkeysCursorAndAllSensors()
        {
            Run r = new Run(scenario: Scenario);
            r.Do("frames 2", "click button_E", "frames 1");
            // With no IRST on board its row reads N/A, and its softkey label is shown between
            // dashes.
            Assert.Equal(new[] { "> RADAR OFF", "TGP CAMERA OFF", "RWR OFF", "IRST N/A", "ECM JAMMER OFF", "CLOAK OFF", "AI PILOT OFF", "GUARD MODE OFF" }, Rows(r));
            Assert.Contains("-IRST-", r.Screen[19]);

            r.Do("click buttonR1", "click buttonR4", "click buttonR5", "frames 1");
            Assert.Equal("> RADAR ON 2/2", Rows(r)[0]);
            // buttonR4 changes nothing, as there is no IRST.
            Assert.Equal("IRST N/A", Rows(r)[3]);
            Assert.Equal("ECM JAMMER ON", Rows(r)[4]);
            // The ECM softkey turns on only the ordinary jammer and leaves the missile ECM off.
            Assert.Equal(new[] { true, false }, r.Host.FindVessel("Own").parts[0].Modules.OfType<ModuleECMJammer>().Select(j => j.jammerEnabled));
            r.Do("set Own ModuleRadar radarEnabled false", "frames 1");
            // The row counts powered radars, so turning one off outside the page shows 1/2.
            Assert.Equal("> RADAR ON 1/2", Rows(r)[0]);
            r.Do("click buttonR1", "frames 1");
            Assert.Equal("> RADAR OFF", Rows(r)[0]);

            // Up from the first row wraps to guard; Right and Left switch the cursor's row
            r.Do("key 0", "key 5", "key 1", "key 1", "key 1", "key 1", "key 1", "key 1", "key 1", "key 5", "frames 1");
            Assert.Equal("GUARD MODE ON", Rows(r)[7]);
            Assert.Equal("> AI PILOT ON", Rows(r)[6]);
            r.Do("key 6", "frames 1");
            Assert.Equal("> AI PILOT OFF", Rows(r)[6]);

            // ALL ON: the sensor rows on while any is off, then all off
            r.Do("click buttonR7", "frames 1");
            Assert.Equal(new[] { "RADAR ON 2/2", "TGP CAMERA ON", "RWR ON", "IRST N/A", "ECM JAMMER ON" }, Rows(r).Take(5));
            r.Do("key 4", "frames 1");
            // Turning everything off skips the ECM row, which stays on, and no radar module is
            // left enabled.
            Assert.Equal(new[] { "RADAR OFF", "TGP CAMERA OFF", "RWR OFF", "IRST N/A", "ECM JAMMER ON" }, Rows(r).Take(5));
            Assert.DoesNotContain(r.Host.FindVessel("Own").parts[0].Modules.OfType<ModuleRadar>(), x => x.radarEnabled);
        }
    }
}
