/*
 * Drives the targeting pod page through Do while the view is in IVA. The tests cover power,
 * slewing by held keys or a mouse drag, lock and feature toggles, zoom, and switching between
 * pods. They also cover the mouse hotkey settings read from a BDARMORYCOMMANDRPM_DISPLAY node.
 * Results are read from the pod's targetPointPosition, the screen rows, the texture's segments and
 * the host's status line. In these tests wheelZoom=0 appears whenever the page has taken the mouse
 * wheel.
 */
using System.IO;
using BDArmory.Targeting;
using Xunit;

namespace Tests
{
    public class TGPTests
    {
        /// <summary>
        /// Softkey labels that are switched on start with this colour tag, so the raw screen text
        /// is checked and not the plain text.
        /// </summary>
        private const string Lit = "[#77FF77FF]";

        /// <summary>
        /// Returns the first targeting camera module on the example's Falcon.
        /// </summary>
        internal static ModuleTargetingCamera Pod(Run r) { return r.Module<ModuleTargetingCamera>("Falcon"); }

        [Fact]
        public void PowerSlewLockTogglesZoomAndFeed()
        {
            Run r = new Run();
            r.Do("camera IVA", "frames 2", "click button_D", "frames 1");
            Assert.StartsWith("TGP 1/1  OFF", r.Screen[1]);
            r.Do("click buttonR1", "frames 1");
            // Once powered, the header shows pod 1 of 1, 1.0X zoom and SLEW mode.
            Assert.Equal("TGP 1/1  1.0X                       SLEW", r.Screen[1]);
            // the attitude dial, centre (86, 493) and radius 48 on the 640 px screen: the arc's top
            // above it, the own-ship bar's stem pointing down
            Assert.True(Screens.DrawnNear(r, 86f, 445f, "FFFFFFFF", 3f));
            Assert.True(Screens.DrawnNear(r, 86f, 502f, "00FF00FF", 3f));

            // held Left: the view swings west until the key is let go
            float x0 = Pod(r).targetPointPosition.x;
            r.Do("keydown 6", "frames 10");
            float x1 = Pod(r).targetPointPosition.x;
            Assert.True(x1 < x0 - 100f);
            r.Do("keyup 6", "frames 10");
            // After the key is let go the aim point stays where it stopped, compared to whole
            // units.
            Assert.Equal(x1, Pod(r).targetPointPosition.x, 0);

            r.Do("key 2", "click buttonR2", "frames 1"); // X1 is RDR, then LOCK
            Assert.Equal("TGP 1/1  1.0X RDR                   LOCK", r.Screen[1]);
            Assert.Equal("LR", r.Screen[16].Trim());
            Assert.StartsWith("RANGE 30", r.Screen[17].Trim());
            // Coordinates show as degrees, minutes and seconds with hemisphere letters.
            Assert.Matches("^N0°0\\d'\\d\\d\" W0°0\\d'\\d\\d\"$", r.Screen[18].Trim());

            r.Do("click buttonR3", "click buttonR6", "click buttonR7", "frames 1");
            string softkeys = r.Host.ScreenText.Split('\n')[19];
            // buttonR3, buttonR6 and buttonR7 switch on NV, COM TRK and TURRETS.
            foreach (string label in new[] { "   NV    ", " COM TRK  ", "  TURRETS  " }) Assert.Contains(Lit + label, softkeys);

            r.Do("key 8", "key 8", "frames 1");
            Assert.StartsWith("TGP 1/1  8.0X", r.Screen[1]);
            r.Do("key 7", "frames 1");
            // Two key 8 presses give 8.0X and one key 7 press brings it back to 4.0X.
            Assert.StartsWith("TGP 1/1  4.0X", r.Screen[1]);

            UnityEngine.RenderTexture screen = Screens.Texture(r);
            // The screen copies the targeting camera's render texture, with a white mark drawn at
            // the centre.
            Assert.Same(TargetingCamera.Instance.targetCamRenderTexture, screen.blitSource);
            Assert.True(Screens.DrawnNear(r, 320f, 320f, "FFFFFFFF"));

            r.Do("click buttonR1", "frames 1");
            // buttonR1 again powers the pod off and the feed area reads CAMERA OFF.
            Assert.Equal("CAMERA OFF", r.Screen[9].Trim());
        }

        [Fact]
        public void MouseDragAndWheelWithTheHotkeyOverTheScreen()
        {
            Run r = new Run();
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "frames 1");
            float x0 = Pod(r).targetPointPosition.x;
            r.Do("mouse 960 540", "mousebutton down", "frames 1", "mouse 1010 540", "frames 1");
            // Without the hotkey a drag does not move the aim point, and the wheel stays with the
            // game.
            Assert.Equal(x0, Pod(r).targetPointPosition.x, 0);
            Assert.Contains("wheelZoom=1 ", r.Do("status"));

            // The button is pressed again after the hotkey goes down, because the drag that
            // follows starts from that press.
            r.Do("hotkey LeftAlt down", "mousebutton up", "frames 1", "mousebutton down", "frames 1");
            Assert.Contains("wheelZoom=0 ", r.Do("status"));
            r.Do("mouse 1060 540", "frames 1");
            // A 50 px move right swings the aim point east by more than 100 units.
            Assert.True(Pod(r).targetPointPosition.x > x0 + 100f);
            r.Do("wheel 1", "frames 2");
            Assert.StartsWith("TGP 1/1  4.0X", r.Screen[1]);

            r.Do("hotkey LeftAlt up", "frames 1");
            Assert.Contains("wheelZoom=1 ", r.Do("status"));
            // away from the screen the wheel is not taken
            r.Do("mousebutton up", "hotkey LeftAlt down", "mouse 10 10", "wheel 1", "frames 2");
            // With the cursor away from the screen the wheel does not zoom, even with the hotkey
            // held.
            Assert.StartsWith("TGP 1/1  4.0X", r.Screen[1]);
            Assert.Contains("wheelZoom=1 ", r.Do("status"));
            // leaving the page gives the wheel back
            r.Do("mouse 960 540", "frames 1");
            Assert.Contains("wheelZoom=0 ", r.Do("status"));
            // Leaving for page A gives the wheel back to the game.
            r.Do("click button_A", "frames 1");
            Assert.Contains("wheelZoom=1 ", r.Do("status"));
        }

        [Fact]
        public void TheModeKeyAgainSwitchesToTheSecondCamera()
        {
            // The string replacement adds a second ModuleTargetingCamera beside the first in the
            // same part.
            string scenario = File.ReadAllText(Path.Combine(Run.Repo, "example", "scenario.cfg")).Replace(
                "\t\t\tname = ModuleTargetingCamera", "\t\t\tname = ModuleTargetingCamera\n\t\t}\n\t\tMODULE\n\t\t{\n\t\t\tname = ModuleTargetingCamera");
            Run r = new Run(scenario: scenario);
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "frames 1");
            Assert.StartsWith("TGP 1/2  1.0X", r.Screen[1]);
            // Pressing the page's own button again moves to the next pod.
            r.Do("click button_D", "frames 1");
            Assert.StartsWith("TGP 2/2  1.0X", r.Screen[1]);
        }

        [Fact]
        public void HotkeyAndMouseSettingsFromTheDisplayNode()
        {
            Run r = new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n tgpMouseKey = leftshift\n tgpInvertWheel = true\n}\n");
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "mouse 960 540", "hotkey LeftAlt down", "frames 1");
            // With the hotkey set to leftshift, LeftAlt no longer takes the wheel.
            Assert.Contains("wheelZoom=1 ", r.Do("status"));
            r.Do("hotkey LeftShift down", "frames 1");
            Assert.Contains("wheelZoom=0 ", r.Do("status"));
            r.Do("key 8", "wheel 1", "frames 2");
            // With the wheel inverted, one wheel step undoes the key 8 zoom, leaving 1.0X.
            Assert.StartsWith("TGP 1/1  1.0X", r.Screen[1]);

            r = new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n tgpMouseKey = NoSuchKey\n}\n");
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "mouse 960 540", "hotkey RightAlt down", "frames 1");
            // An unknown key name is logged and Alt is used, and RightAlt works as Alt too.
            Assert.Contains("Invalid tgpMouseKey: NoSuchKey (using Alt)", r.Log);
            Assert.Contains("wheelZoom=0 ", r.Do("status"));

            r = new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n tgpMouseKey = None\n}\n");
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "mouse 960 540", "frames 1");
            // With the key set to None, hovering over the screen alone takes the wheel.
            Assert.Contains("wheelZoom=0 ", r.Do("status"));

            r = new Run("BDARMORYCOMMANDRPM_DISPLAY\n{\n tgpMouseControl = false\n}\n");
            r.Do("camera IVA", "frames 2", "click button_D", "click buttonR1", "mouse 960 540", "hotkey LeftAlt down", "frames 1");
            // With mouse control off, the wheel is never taken, even with the hotkey held.
            Assert.Contains("wheelZoom=1 ", r.Do("status"));
        }
    }
}
