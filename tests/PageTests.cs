using System.Linq;
using BDArmoryCommandRPM;
using Xunit;

namespace Tests
{
    public class PageTests
    {
        private const string Current = "[#FFFF00FF]", Label = "[#CEE3F6FF]";

        [Fact]
        public void ModeRowButtonsKeysAndExit()
        {
            Run r = new Run();
            r.Do("camera IVA", "frames 2");
            string modeRow = r.Host.ScreenText.Split('\n')[0];
            Assert.StartsWith("[hw]" + Current + "   RADAR   ", modeRow);
            foreach (string l in new[] { "EW/RWR", "SMS", "TGP", "EXIT" }) Assert.Contains(Label + "   " + l, modeRow);
            Assert.StartsWith("RDR OFF 1", r.Screen[1]);

            r.Do("click button_B", "frames 1");
            Assert.StartsWith("RWR OFF", r.Screen[1]);
            Assert.Contains(Current + "   EW/RWR", r.Host.ScreenText.Split('\n')[0]);
            // the SMS/TGP pair: from EW it selects SMS, then toggles
            r.Do("click button_F", "frames 1");
            Assert.StartsWith("SAFE", r.Screen[1]);
            r.Do("click button_F", "frames 1");
            Assert.StartsWith("TGP 1/1  OFF", r.Screen[1]);
            r.Do("click button_F", "frames 1");
            Assert.StartsWith("SAFE", r.Screen[1]);

            // global button 4 is MFDKey Home, which is RADAR power; 1 is Down, a range step
            r.Do("click button_A", "key 4", "key 1", "frames 2");
            Assert.StartsWith("RDR ON 1/1  RNG 10.0km", r.Screen[1]);

            r.Do("click button_G", "frames 1");
            Assert.Equal("pALCORSTBY40x20", r.Host.Monitor.ActivePage.name);
            Assert.Contains("|[font0][#CEE3F6FF] WEAPONS [font0]|", r.Host.ScreenText);
            Assert.DoesNotContain("CREW", r.Host.ScreenText);

            // back on the page with WEAPONS (button_C, SMS's button) in the mode it left, not SMS;
            // a click in the frame it came up is ignored
            r.Do("click button_C", "click button_B");
            r.Do("frames 1");
            Assert.StartsWith("RDR ON", r.Screen[1]);
            r.Do("click button_B", "frames 1");
            Assert.StartsWith("RWR OFF", r.Screen[1]);
        }

        [Fact]
        public void AMissingButtonIsLoggedAndAnExitSlotExits()
        {
            Run r = new Run(prop: cfg => cfg.Replace("modeSlots = RADAR,EW,SMS,TGP,SYS,SMS/TGP,EXIT",
                "modeButtons = button_A,button_X,button_C\nmodeSlots = RADAR,EW,SMS\nexitFunctionSlot = 6\nlogLayout = true"));
            r.Do("frames 2");
            Assert.Contains("[BDArmoryCommandRPM] Could not hook button button_X", r.Log);
            Assert.Contains("[BDArmoryCommandRPM] LAYOUT prop=ExampleMFD40x20 id=0 screenMin=(-0.0800, -0.0800, 0.0000) screenMax=(0.0800, 0.0800, 0.0000)", r.Log);
            Assert.Contains("LAYOUT button=button_X (missing)", r.Log);
            Assert.Contains("LAYOUT button=buttonR1 local=(-0.0720, -0.0950, 0.0000)", r.Log);

            r.Do("click button_C", "frames 1");
            Assert.StartsWith("SAFE", r.Screen[1]);
            Assert.EndsWith("|   EXIT    ", r.Screen[19]);
            r.Do("click buttonR7", "frames 1");
            Assert.Equal("pALCORSTBY40x20", r.Host.Monitor.ActivePage.name);

            // an exit page that no page matches: the page stays up and its mode keeps running,
            // here the TGP's slew while Right is held
            r = new Run(prop: cfg => cfg.Replace("modeSlots = RADAR,EW,SMS,TGP,SYS,SMS/TGP,EXIT",
                "modeSlots = RADAR,EW,SMS,TGP\nexitFunctionSlot = 6\nexitPage = NOWHERE"));
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "keydown 5", "frames 10", "press buttonR7");
            Assert.Contains("[BDArmoryCommandRPM] Exit page 'NOWHERE' not found", r.Log);
            float x = TGPTests.Pod(r).targetPointPosition.x;
            r.Do("frames 10");
            Assert.Equal("pALCORBDA40x20", r.Host.Monitor.ActivePage.name);
            Assert.True(TGPTests.Pod(r).targetPointPosition.x > x + 100f);
        }
    }
}
