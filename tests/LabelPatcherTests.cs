/*
 * Checks that the label patcher copies ASET and JSI MFD page text into BDArmoryCommandRPM/Labels
 * with a WEAPONS label in place of CREW. Each test points KSPUtil.ApplicationRootPath at a new
 * temporary root and lays out a source page there. Adding the patcher component runs it, and the
 * test then reads the copy at once. The first test also checks the count the patcher logs and that
 * a second run leaves the copy untouched.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LabelPatcherTests
    {
        [Fact]
        public void CopiesThePageWithWeaponsInTheCrewFieldAndRewritesNothingTheSecondTime()
        {
            string root = Path.Combine(Path.GetTempPath(), "bdarpm-labels-" + Path.GetRandomFileName());
            string src = Path.Combine(root, "GameData/ASET/ASET_Props/MFDs/ALCORMFD40x20");
            Directory.CreateDirectory(src);
            // Only the middle line has an [hw] tag; the CREW field there is ten characters wide
            // between the bars, and the lines end in CRLF.
            string page = "[font0]TOP LINE\r\n[hw][#FFFFFFFF] NAV |   CREW   | CAM[#FFFFFFFF]\r\nLAST";
            File.WriteAllText(Path.Combine(src, "page.txt"), page);
            // The patcher searches under this root, so each test sees only the files it wrote
            // itself.
            KSPUtil.ApplicationRootPath = root + "/";
            StringWriter log = new StringWriter();
            System.Console.SetOut(log);

            new GameObject("patcher").AddComponent<BDArmoryCommandRPM.BDALabelPatcher>();

            string copy = Path.Combine(root, "GameData/BDArmoryCommandRPM/Labels/ASET/ASET_Props/MFDs/ALCORMFD40x20/page.txt");
            string[] lines = File.ReadAllText(copy, Encoding.UTF8).Split('\n');
            Assert.Equal("[font0]TOP LINE\r", lines[0]);
            // The ten-character field "   CREW   " becomes " WEAPONS  ", kept at the same width,
            // preceded by font0 and a colour tag; font0 is then put back before the following "|".
            Assert.Equal("[hw][#FFFFFFFF] NAV |[font0][#CEE3F6FF] WEAPONS  [font0]| CAM[#FFFFFFFF]\r", lines[1]);
            Assert.Equal("LAST", lines[2]);
            // The first run writes one copy and says so in its log.
            Assert.Contains("(1 files updated)", log.ToString());

            DateTime written = File.GetLastWriteTimeUtc(copy);
            // On a second run the copy already matches, so the log reports zero files and the
            // file's write time stays the same.
            new GameObject("patcher").AddComponent<BDArmoryCommandRPM.BDALabelPatcher>();
            Assert.Contains("(0 files updated)", log.ToString());
            Assert.Equal(written, File.GetLastWriteTimeUtc(copy));
        }

        [Fact]
        public void AWiderLabelIsCutAndTrailingTagsAreKept()
        {
            string root = Path.Combine(Path.GetTempPath(), "bdarpm-labels-" + Path.GetRandomFileName());
            string src = Path.Combine(root, "GameData/JSI/RPMPodPatches/BasicMFD");
            Directory.CreateDirectory(src);
            // The first line's field is just "CREW", four characters followed straight away by a
            // colour tag; the second line has CREW but no [hw] tag.
            File.WriteAllText(Path.Combine(src, "m.txt"), "[hw]CREW[#00FF00FF]|X\nCREW | no hw tag");
            KSPUtil.ApplicationRootPath = root + "/";
            System.Console.SetOut(new StringWriter());

            new GameObject("patcher").AddComponent<BDArmoryCommandRPM.BDALabelPatcher>();

            string[] lines = File.ReadAllText(Path.Combine(root, "GameData/BDArmoryCommandRPM/Labels/JSI/RPMPodPatches/BasicMFD/m.txt")).Split('\n');
            // WEAPONS is cut to the field's four characters as WEAP, and the colour tag that
            // followed CREW is kept after a fresh font0.
            Assert.Equal("[hw][font0][#CEE3F6FF]WEAP[font0][#00FF00FF]|X", lines[0]);
            // A line without [hw] is copied exactly as it was.
            Assert.Equal("CREW | no hw tag", lines[1]);
        }
    }
}
