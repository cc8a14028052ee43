/*
 * Drives the stores page, which lists weapons, arms and guards, and its data page of missile
 * settings and GPS points. Each test builds a Run, opens the page with button_C and presses
 * softkeys and keys through Do. It then checks screen rows and also reads back the BDArmory
 * modules, to show that the page changed the game's state. A generated scenario of fourteen guns
 * tests list scrolling, and DataScenario places a vessel on a saved GPS point to test targets
 * taken from the pod.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BDArmory.Control;
using BDArmory.Weapons.Missiles;
using Xunit;

namespace Tests
{
    public class SMSTests
    {
        [Fact]
        public void ArmGuardEngageSelectFireAndFooter()
        {
            Run r = new Run();
            r.Do("frames 2", "click button_C", "frames 1");
            // The page opens SAFE with guard off, and row 4 holds the NONE entry as the selection.
            Assert.StartsWith("SAFE   GUARD OFF  TEAM A", r.Screen[1]);
            Assert.StartsWith("ENG AIR SRF MSL SLW", r.Screen[2]);
            Assert.EndsWith("HP 100%", r.Screen[2]);
            Assert.StartsWith(">     NONE", r.Screen[4]);
            r.Do("click buttonR3", "click buttonR7", "frames 1");
            // Pressing fire while SAFE launches nothing, so no "fired" line reaches the log.
            Assert.DoesNotContain("fired", r.Log);
            Assert.StartsWith("> MSL AIM-120", r.Screen[5]);
            Assert.EndsWith("RDR x4", r.Screen[5]);
            r.Do("key 1", "frames 1");
            Assert.StartsWith("> BMB GBU-38", r.Screen[6]);
            // key 0 moves the selection back up; buttonR1 arms and buttonR2 turns guard on.
            r.Do("key 0", "click buttonR1", "click buttonR2", "frames 1");
            Assert.StartsWith("ARMED  GUARD ON   TEAM A", r.Screen[1]);
            r.Do("click buttonR3", "frames 1");
            Assert.Contains("[BDArmory] Falcon fired AIM-120", r.Log);
            // Once armed, one AIM-120 fires and the row's count goes from four to three.
            Assert.EndsWith("RDR x3", r.Screen[5]);

            string[] engage = { "ENG AIR --- --- ---", "ENG --- SRF --- SLW", "ENG --- --- MSL ---", "ENG AIR SRF MSL SLW" };
            string[] labels = { "ENG AIR", "ENG SRF", "ENG MSL", "ENG ALL" };
            MissileFire wm = r.Module<MissileFire>("Falcon");
            // buttonR6 cycles the engage set through air, surface with SLW, missiles only, then
            // all, and the softkey label on row 19 follows it.
            for (int i = 0; i < 4; i++)
            {
                r.Do("click buttonR6", "frames 1");
                Assert.StartsWith(engage[i], r.Screen[2]);
                Assert.Contains(labels[i], r.Screen[19]);
            }
            Assert.True(wm.engageAir && wm.engageSrf && wm.engageMissile && wm.engageSLW);

            r.Do("click buttonR5", "set Falcon MissileFire currentTarget Viper", "set Falcon MissileFire missileIsIncoming true",
                "set Falcon MissileFire incomingMissileDistance 5000", "set Falcon MissileFire incomingMissileTime 12.5",
                "key 6", "key 5", "frames 1");
            Assert.True(wm.AI.pilotEnabled);
            Assert.StartsWith("TGT Viper 14.", r.Screen[16]);
            Assert.StartsWith("FLR 40  CHF 29  SMK 9", r.Screen[17]);
            // While a missile is inbound, row 18 shows its 5000 m as 5.0 km and its 12.5 s time.
            Assert.Equal("!! MISSILE 5.0km  T-12.5s !!", r.Screen[18].Trim());
            r.Do("set Falcon MissileFire missileIsIncoming false", "set Falcon MissileFire underFire true", "frames 1");
            // With no missile inbound but under fire, the warning row changes to UNDER FIRE.
            Assert.Equal("UNDER FIRE", r.Screen[18].Trim());
        }

        [Fact]
        public void TheListScrollsAroundTheSelection()
        {
            StringBuilder s = new StringBuilder("VESSEL\n{\nname = Own\nPART\n{\nname = p\nMODULE\n{\nname = MissileFire\n}\n");
            // Fourteen guns plus the NONE entry make fifteen rows, more than the eleven screen
            // rows from 4 to 14 can show.
            for (int i = 1; i <= 14; i++) s.Append("MODULE\n{\nname = ModuleWeapon\nshortName = G" + i + "\n}\n");
            Run r = new Run(scenario: s.Append("}\n}\n").ToString());
            r.Do("frames 2", "click button_C", "key 0", "frames 1");
            // key 0 from NONE wraps to the last gun, so the window scrolls to show G4 to G14.
            Assert.StartsWith("  GUN G4 ", r.Screen[4]);
            Assert.StartsWith("> GUN G14 ", r.Screen[14]);
            for (int i = 0; i < 5; i++) r.Do("key 0");
            r.Do("frames 1");
            // Five steps up leave the selection on G9, still inside the window, so the window does
            // not move.
            Assert.StartsWith("  GUN G4 ", r.Screen[4]);
            Assert.StartsWith("> GUN G9 ", r.Screen[9]);
        }

        // Own holds two radar missiles and a GPS bomb, a radar that sees Tank and a pod; Tank sits
        // on the first saved GPS point.
        private const string DataScenario = @"
VESSEL
{
	name = Own
	position = 0,3000,0
	PART
	{
		name = a
		MODULE
		{
			name = MissileFire
			team = A
		}
		MODULE
		{
			name = ModuleRadar
			radarEnabled = true
		}
		MODULE
		{
			name = ModuleTargetingCamera
		}
	}
	PART
	{
		name = m1
		MODULE
		{
			name = MissileLauncher
			shortName = AIM-120
		}
	}
	PART
	{
		name = m2
		MODULE
		{
			name = MissileLauncher
			shortName = AIM-120
		}
	}
	PART
	{
		name = b1
		MODULE
		{
			name = MissileLauncher
			shortName = GBU-38
			weaponClass = Bomb
			TargetingMode = Gps
			GuidanceMode = AGMBallistic
		}
	}
}
VESSEL
{
	name = Tank
	type = Rover
	position = 0,0,2094.395
}
GPS
{
	team = A
	name = Tank
	coords = 0.2,0,0
}
GPS
{
	team = A
	name = Depot
	coords = 0.5,0.1,0
}
";

        [Fact]
        public void DataPageSettingsGpsPointsAndTargetsFromThePod()
        {
            Run r = new Run(scenario: DataScenario);
            // These buttons open the data page for the selected AIM-120, of which Own carries two.
            r.Do("frames 2", "click button_C", "click buttonR7", "click buttonR4", "frames 1");
            Assert.StartsWith("DATA  AIM-120", r.Screen[1]);
            Assert.EndsWith("x2", r.Screen[1]);
            Assert.StartsWith("GUID RADAR  AAMLEAD", r.Screen[2]);
            Assert.StartsWith("TGT NO RADAR LOCK", r.Screen[3]);
            Assert.StartsWith("GPS --- (2 SAVED)", r.Screen[4]);
            Assert.StartsWith("RIPPLE OFF", r.Screen[5]);
            // Rows 7 to 10 are compared with runs of spaces collapsed; the cursor starts on DROP
            // TIME.
            Assert.Equal(new[] { "> DROP TIME <0.5>", "MAX OFF BORESIGHT 45", "LOFT DIRECT", "MAX MISSILES ON TARGET 1" },
                r.Screen.Skip(7).Take(4).Select(l => Regex.Replace(l, " +", " ").Trim()));

            // the selected missile's value, stepped and snapped, goes to every unfired one of its kind
            r.Do("set Own MissileLauncher dropTime 0.7", "key 5", "key 1", "key 5", "key 1", "key 5", "key 1", "key 5", "key 1", "key 5");
            MissileLauncher[] m = r.Host.FindVessel("Own").parts.Select(p => p.FindModuleImplementing<MissileLauncher>()).Where(x => x != null).ToArray();
            // Only the two AIM-120s change; the GBU-38 keeps its own values because it is a
            // different kind.
            Assert.Equal(new[] { 1f, 1f, 0.5f }, m.Select(x => x.dropTime));
            Assert.Equal(new[] { 54f, 54f, 45f }, m.Select(x => x.maxOffBoresight));
            Assert.Equal(new[] { true, true, false }, m.Select(x => x.loftEnabled));
            Assert.Equal(3f, r.Module<MissileFire>("Own").maxMissilesOnTarget);
            r.Do("frames 1");
            Assert.EndsWith(" LOFT", r.Screen[9]);
            Assert.EndsWith("<3>", r.Screen[10]);

            r.Do("click buttonR2", "frames 1");
            // The distance is about sqrt(3000² + 2094²) ≈ 3659 m from Own's height down to Tank,
            // shown as 3.7 km.
            Assert.StartsWith("GPS 1/2 Tank  3.7km", r.Screen[4]);
            // The second buttonR2 selects Depot, and buttonR6 deletes the selected point.
            r.Do("click buttonR2", "click buttonR6", "frames 1");
            Assert.StartsWith("GPS 1/1 Tank", r.Screen[4]);
            Assert.Equal("GPS DELETED: Depot", r.Screen[18].Trim());

            // the pod on the GPS point: a radar lock on the vessel under it for the radar missile
            r.Do("click buttonR1", "frames 1");
            Assert.Equal("NO TGP - TURN ON CAMERA", r.Screen[18].Trim());
            // Taking a target from the pod needs the camera on, so the TGP page is opened and
            // powered first.
            r.Do("click button_D", "click buttonR1", "click button_C", "click buttonR7", "click buttonR1", "frames 2");
            Assert.Equal("RDR LOCK Tank", r.Screen[18].Trim());
            Assert.StartsWith("TGT RDR Tank 3.7km", r.Screen[3]);

            // and a GPS point there for the bomb
            r.Do("click buttonR4", "click buttonR7", "click buttonR4", "click buttonR1", "click buttonR5", "frames 1");
            Assert.StartsWith("DATA  GBU-38", r.Screen[1]);
            Assert.StartsWith("TGT GPS Tank", r.Screen[3]);
            Assert.StartsWith("GPS 2/2 Tank", r.Screen[4]);
            Assert.StartsWith("RIPPLE ON", r.Screen[5]);
            // One point was deleted and one added, so two are still saved.
            Assert.Equal(2, BDArmory.UI.BDATargetManager.Instance.savedGPS.GetNodes("GPS").Length);

            r.Do("key 4", "frames 1");
            Assert.StartsWith("SAFE", r.Screen[1]);
        }
    }
}
