/*
 * Each frame this checks whether the camera is in IVA or Internal mode with the map view closed.
 * When that holds, it turns BDArmory's global GAME_UI_ENABLED flag off and saves the earlier
 * value. It writes that value back when the condition ends or the addon is destroyed. The
 * hiddenByUs flag pairs every hide with exactly one restore, so the flag is only restored after
 * this class changed it. Any exception turns the feature off.
 */
using System;
using UnityEngine;

namespace BDArmoryCommandRPM
{
    // Hides BDArmory's UI windows (via BDArmorySetup.GAME_UI_ENABLED) while KSP's
    // IVA or internal camera is active and restores the previous state afterwards.
    // Disable with hideBDAWindowsInIVA = false in the BDARMORYCOMMANDRPM_DISPLAY
    // config node.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class BDAWindowHider : MonoBehaviour
    {
        private bool hideInIVA = true;
        /// <summary>
        /// True only between a hide and the Restore that follows it.
        /// </summary>
        private bool hiddenByUs;
        /// <summary>
        /// Holds the flag's value from just before the hide, so a UI the user had already turned
        /// off stays off after restoring.
        /// </summary>
        private bool previousState = true;

        private static bool InIVA
        {
            get
            {
                CameraManager cm = CameraManager.Instance;
                return cm != null && (cm.currentCameraMode == CameraManager.CameraMode.IVA
                                      || cm.currentCameraMode == CameraManager.CameraMode.Internal);
            }
        }

        public void Start()
        {
            ConfigNode[] cfg = GameDatabase.Instance.GetConfigNodes("BDARMORYCOMMANDRPM_DISPLAY");
            if (cfg != null && cfg.Length > 0) cfg[0].TryGetValue("hideBDAWindowsInIVA", ref hideInIVA);
        }

        public void Update()
        {
            if (!hideInIVA) return;
            try {
                // leave the windows alone while the map view is open
                bool want = InIVA && !MapView.MapIsEnabled;
                // The value is saved only on the change into IVA, so later frames cannot overwrite
                // it with false.
                if (want && !hiddenByUs) {
                    previousState = BDArmory.UI.BDArmorySetup.GAME_UI_ENABLED;
                    BDArmory.UI.BDArmorySetup.GAME_UI_ENABLED = false;
                    hiddenByUs = true;
                } else if (!want && hiddenByUs) Restore();
            } catch (Exception ex) {
                Debug.LogWarning("[BDArmoryCommandRPM] Hiding BDArmory windows disabled: " + ex.Message);
                // After a failure the feature is off for good, and a window already hidden stays
                // hidden until OnDestroy restores it.
                hideInIVA = false;
            }
        }

        private void Restore()
        {
            BDArmory.UI.BDArmorySetup.GAME_UI_ENABLED = previousState;
            hiddenByUs = false;
        }

        public void OnDestroy()
        {
            // Restores only a change this class made, and swallows errors during teardown.
            if (!hiddenByUs) return;
            try { Restore(); } catch (Exception) { }
        }
    }
}
