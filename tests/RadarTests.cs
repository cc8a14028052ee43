using BDArmoryCommandRPM;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RadarTests
    {
        // Own heads north (flying east) with a 200° radar of 20 km; Bandit is 10 km due east flying west,
        // Far is 30 km north, Behind is 5 km south (outside the radar's azimuth).
        public const string Scenario = @"
VESSEL
{
	name = Own
	position = 0,3000,0
	velocity = 50,0,0
	PART
	{
		name = p
		MODULE
		{
			name = MissileFire
			team = A
		}
		MODULE
		{
			name = ModuleRadar
			omnidirectional = false
			directionalFieldOfView = 200
			radarRange = 20000
		}
		MODULE
		{
			name = ModuleIRST
			irstRange = 12000
		}
	}
}
VESSEL
{
	name = Bandit
	position = 10000,3000,0
	velocity = -100,0,0
	heading = 270
	PART
	{
		name = p
		MODULE
		{
			name = MissileFire
			team = B
		}
		MODULE
		{
			name = RadarWarningReceiver
			rwrEnabled = true
		}
	}
}
VESSEL
{
	name = Far
	position = 0,3000,30000
}
VESSEL
{
	name = Behind
	position = 0,3000,-5000
}
";

        [Fact]
        public void PowerContactsLockUnlockAndScope()
        {
            Run r = new Run(scenario: Scenario);
            // Two frames let the page settle before buttonR1 powers the radar; three more let
            // contacts appear.
            r.Do("frames 2", "click buttonR1", "frames 3");
            // The header shows one of one radars powered, the radar's 20 km range and no locks.
            Assert.StartsWith("RDR ON 1/1  RNG 20.0km  LCK 0", r.Screen[1]);
            Assert.StartsWith("CONTACTS 1   NO LOCK", r.Screen[17]);
            // the contact, east at half the 20 km range of a 170 px scope centred at (320, 320)
            Assert.True(Screens.DrawnNear(r, 405f, 320f, "FFDC00FF"));

            // buttonR3 locks the contact.
            r.Do("click buttonR3", "frames 2");
            Assert.Equal("TGT Bandit", r.Screen[16].Trim());
            // Bandit is 10 km due east at Own's 3000 m height, shown as 3.0 km altitude.
            Assert.Equal("R 10.0km  BRG 090R  ALT 3.0km", r.Screen[17].Trim());
            // Ground speed is Bandit's 100 m/s; closure is 150 m/s, Own's 50 m/s east plus
            // Bandit's 100 m/s west.
            Assert.Equal("GS 100m/s  VC 150m/s", r.Screen[18].Trim());
            Assert.Contains("LCK 1", r.Screen[1]);
            // Once locked, the same contact point is drawn in red, not yellow.
            Assert.True(Screens.DrawnNear(r, 405f, 320f, "FF2828FF"));

            // buttonR4 drops the lock and the footer line goes back to the contact count.
            r.Do("click buttonR4", "frames 2");
            Assert.StartsWith("CONTACTS 1   NO LOCK", r.Screen[17]);

            // the IRST adds what it sees within its range, all round
            r.Do("set Own ModuleIRST irstEnabled true", "frames 2");
            Assert.StartsWith("CONTACTS 3   NO LOCK", r.Screen[17]);

            // switched off, the radar's contacts drop
            r.Do("set Own ModuleIRST irstEnabled false", "click buttonR1", "frames 2");
            // Turning the radar off clears its contacts, so the count drops all the way to zero.
            Assert.StartsWith("RDR OFF 1", r.Screen[1]);
            Assert.StartsWith("CONTACTS 0   NO LOCK", r.Screen[17]);
        }

        [Fact]
        public void RangeSoftkeyWrapsAndKeysStopAtTheEnds()
        {
            Run r = new Run(scenario: Scenario);
            r.Do("frames 2");
            // The 20 km start doubles on each buttonR7 press up to 160 km, then wraps to 2.5 km
            // and climbs again.
            string[] steps = { "40.0km", "80.0km", "160km", "2.5km", "5.0km" };
            foreach (string s in steps)
            {
                r.Do("click buttonR7", "frames 1");
                Assert.Contains("RNG " + s, r.Screen[1]);
            }
            // Nine presses are more than the steps from 5 km up to 160 km, so the range must stop
            // at 160 km and not wrap.
            for (int i = 0; i < 9; i++) r.Do("key 0");
            r.Do("frames 1");
            Assert.Contains("RNG 160km", r.Screen[1]);
            // Likewise nine presses of key 1 stop at 2.5 km.
            for (int i = 0; i < 9; i++) r.Do("key 1");
            r.Do("frames 1");
            Assert.Contains("RNG 2.5km", r.Screen[1]);
        }

        [Fact]
        public void LocksCycleAndAllDrop()
        {
            // The default example scenario supplies Falcon and its contacts Viper and Grumble.
            Run r = new Run();
            r.Do("frames 2", "click buttonR1", "frames 3", "click buttonR3", "frames 1");
            Assert.Equal("TGT Viper", r.Screen[16].Trim());
            // Each buttonR3 press adds the next lock, so the header then counts two; buttonR2
            // steps back to the first.
            r.Do("click buttonR3", "frames 1");
            Assert.Equal("TGT Grumble", r.Screen[16].Trim());
            Assert.Contains("LCK 2", r.Screen[1]);
            r.Do("click buttonR2", "frames 1");
            Assert.Equal("TGT Viper", r.Screen[16].Trim());
            r.Do("click buttonR5", "frames 1");
            // buttonR5 releases every lock at once.
            Assert.Contains("LCK 0", r.Screen[1]);
            r.Do("click buttonR6", "frames 1");
            // buttonR6 sets slaveTurrets on Falcon's radar data.
            Assert.True(r.Module<BDArmory.Control.MissileFire>("Falcon").vesselRadarData.slaveTurrets);
        }

        [Fact]
        public void FormattingRules()
        {
            // Below 1000 m the distance stays in metres even when rounding gives 1000; negatives
            // use the absolute value, 100 km and more drop the decimal, and NaN prints dashes.
            Assert.Equal("850m", MFDContext.Dist(850));
            Assert.Equal("1000m", MFDContext.Dist(999.6));
            Assert.Equal("12.4km", MFDContext.Dist(-12400));
            Assert.Equal("350km", MFDContext.Dist(350000));
            Assert.Equal("---", MFDContext.Dist(double.NaN));
            // Bearings round to whole degrees with three digits and L or R for the side; -44.6
            // rounds to 045L, while -0.4 rounds to 0 and 180 gets a space.
            Assert.Equal("045L", MFDContext.Bearing(-44.6f));
            Assert.Equal("000 ", MFDContext.Bearing(-0.4f));
            Assert.Equal("180 ", MFDContext.Bearing(180f));
            // Fit pads on the right or cuts to the width; CenterPad puts the odd extra space on
            // the right.
            Assert.Equal("AB   ", MFDContext.Fit("AB", 5));
            Assert.Equal("ABC", MFDContext.Fit("ABCDEF", 3));
            Assert.Equal(" AB  ", MFDContext.CenterPad("AB", 5));
            // FitEsc counts each "[" as one character while writing it as "[[]", so "[x] [y]" cut
            // to six characters keeps "[x] [y".
            Assert.Equal("[[]x] [[]y", MFDContext.FitEsc("[x] [y]", 6));
            Assert.Equal("[#FF0000FF]", MFDContext.Tag(Color.red));
        }

        [Fact]
        public void ParsingRules()
        {
            float[] fallback = { 1f };
            // Only positive numbers that parse are kept: 1.5 and 3 survive, while -2, 0 and x are
            // dropped.
            Assert.Equal(new[] { 1.5f, 3f }, MFDContext.ParseFloats("1.5, -2, 0, x, 3", fallback));
            // When nothing is left, the fallback array itself comes back, not a copy.
            Assert.Same(fallback, MFDContext.ParseFloats("0,-1", fallback));
            // The result is padded to three entries with the default 0, and x also becomes 0.
            Assert.Equal(new[] { 3, 0, 0 }, MFDContext.ParseInts("3,x", 3, 0));
            // Entries are trimmed and empty ones are kept; null gives an empty list.
            Assert.Equal(new[] { "a", "", "b" }, MFDContext.ParseList(" a ,, b"));
            Assert.Empty(MFDContext.ParseList(null));
            // Fewer than three numbers gives the fallback colour; channel values from 0 to 255 are
            // divided by 255.
            Assert.Equal(Color.cyan, MFDContext.ParseColor("1,2", Color.cyan));
            Assert.Equal(new Color(0f, 140f / 255f, 0f, 1f).g, MFDContext.ParseColor("0,140,0,255", Color.cyan).g);
        }

        [Fact]
        public void GeometryRules()
        {
            bool clipped;
            // 3000 m east and 4000 m north on a 100 px scope of 10 km gives a 30 and 40 px offset;
            // screen y grows downward, so the point is (100+30, 100-40).
            Vector2 p = MFDContext.ToScope(new Vector2(3000, 4000), new Vector2(100, 100), 100, 10000, out clipped);
            Assert.Equal(new Vector2(130, 60), p);
            Assert.False(clipped);
            // 10 km out on a 5 km scope goes past the edge, so the point is pulled back to the 100
            // px radius along (0.8, 0.6) and flagged as clipped.
            p = MFDContext.ToScope(new Vector2(8000, 6000), Vector2.zero, 100, 5000, out clipped);
            Assert.Equal(new Vector2(80, -60), p);
            Assert.True(clipped);
            Assert.Equal(-90f, MFDContext.RelativeBearing(new Vector2(-100, 0)), 3);

            // a vessel heading east: north is on its left, and its nose's horizon frame turns with it
            Run r = new Run(scenario: "VESSEL\n{\nname = East\nposition = 0,100,0\nheading = 90\n}\n");
            Vessel v = r.Host.FindVessel("East");
            r.Do("frames 1");
            // The point 1000 m north of a vessel heading east lies 1000 m to its left and not
            // ahead; the height difference plays no part.
            Vector2 north = MFDContext.RelativeHorizontal(v, new Vector3(0, 500, 1000));
            Assert.Equal(-1000f, north.x, 2);
            Assert.Equal(0f, north.y, 2);
            Assert.Equal(-90f, MFDContext.RelativeBearing(north), 2);
        }
    }
}
