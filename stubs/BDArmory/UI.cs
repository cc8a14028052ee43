// Stand-in for BDArmory's setup, target manager and helpers (BDArmory.UI, BDArmory.Utils), a small
// working replacement written from what the plug-in calls: the windows' switch, the GPS point
// lists per team, and the geo-coordinate helpers over the flat world's body.
using System;
using System.Collections.Generic;
using System.Globalization;
using BDArmory.Control;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.UI
{
    /// <summary>
    /// Keeps a GPS point list per team in a static dictionary. GPSTargetList fills it on first ask,
    /// and SaveGPSTargets writes it out as GPS nodes kept in savedGPS. The geo helpers go through
    /// the body's latitude, longitude and altitude. FormattedGeoPos carries a rounded 60 seconds
    /// into the minutes. Beeps makes mono 44100 Hz sine clips at half amplitude.
    /// </summary>
    public static class BDArmorySetup
    {
        /// <summary>Whether BDArmory's windows are shown.</summary>
        public static bool GAME_UI_ENABLED = true;
    }

    public class BDATargetManager
    {
        public static readonly BDATargetManager Instance = new BDATargetManager();
        private static readonly Dictionary<BDTeam, List<GPSTargetInfo>> gps = new Dictionary<BDTeam, List<GPSTargetInfo>>();
        /// <summary>What SaveGPSTargets last wrote.</summary>
        public ConfigNode savedGPS = new ConfigNode("BDARMORY");

        public static List<GPSTargetInfo> GPSTargetList(BDTeam team)
        {
            List<GPSTargetInfo> list;
            if (!gps.TryGetValue(team, out list)) gps[team] = list = new List<GPSTargetInfo>();
            return list;
        }

        public static void ClearGPSTargets() { gps.Clear(); }

        public void SaveGPSTargets(ConfigNode saveNode)
        {
            ConfigNode node = saveNode ?? new ConfigNode("BDARMORY");
            foreach (KeyValuePair<BDTeam, List<GPSTargetInfo>> kv in gps)
                foreach (GPSTargetInfo t in kv.Value)
                {
                    ConfigNode n = node.AddNode("GPS");
                    n.AddValue("team", kv.Key.Name);
                    n.AddValue("name", t.name);
                    Vector3d c = t.gpsCoordinates;
                    n.AddValue("coords", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", c.x, c.y, c.z));
                }
            savedGPS = node;
        }
    }
}

namespace BDArmory.Utils
{
    public static class VectorUtils
    {
        public static Vector3d WorldPositionToGeoCoords(Vector3d worldPosition, CelestialBody body)
        {
            return new Vector3d(body.GetLatitude(worldPosition), body.GetLongitude(worldPosition), body.GetAltitude(worldPosition));
        }

        public static Vector3d GetWorldSurfacePostion(this Vector3d geoPosition, CelestialBody body)
        {
            return body.GetWorldSurfacePosition(geoPosition.x, geoPosition.y, geoPosition.z);
        }
    }

    public static class BodyUtils
    {
        /// <summary>"N0°12'34" E1°02'03"", with " 1234m" when <paramref name="includeAlt"/>.</summary>
        public static string FormattedGeoPos(Vector3d geoPos, bool includeAlt)
        {
            string s = Dms(geoPos.x, "N", "S") + " " + Dms(geoPos.y, "E", "W");
            return includeAlt ? s + " " + geoPos.z.ToString("0", CultureInfo.InvariantCulture) + "m" : s;
        }

        private static string Dms(double deg, string pos, string neg)
        {
            double a = Math.Abs(deg);
            int d = (int)a, m = (int)((a - d) * 60), sec = (int)Math.Round(((a - d) * 60 - m) * 60);
            if (sec == 60) { sec = 0; m++; }
            if (m == 60) { m = 0; d++; }
            return (deg < 0 ? neg : pos) + d + "°" + m.ToString("00") + "'" + sec.ToString("00") + "\"";
        }
    }
}

namespace BDArmory
{
    /// <summary>Short synthesized tones for BDArmory's own sounds.</summary>
    internal static class Beeps
    {
        internal static AudioClip Make(string name, float freq, float seconds)
        {
            int n = (int)(seconds * 44100);
            float[] d = new float[n];
            for (int i = 0; i < n; i++) d[i] = (float)Math.Sin(2 * Math.PI * freq * i / 44100) * 0.5f;
            AudioClip clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
