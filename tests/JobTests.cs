/*
 * Each test joins command lines into one script, runs it with Host.Run and checks the returned
 * log. Some tests then inspect objects left in the scene through GameObject.Find, Host.Marker and
 * Host.Enemy. Level and enemy lines come first because later lines act on what they set up.
 */
using System.IO;
using Il2CppActiveRagdoll;
using UnityEngine;
using Xunit;

namespace RatioMod.Tests
{
    /// <summary>
    /// One test a job, each run from the start through the example host.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Alpha stands at 0 2.5 and Bravo at 3 1.5, each with 500 health, and the look line
        /// repeats Alpha's pair; the fracture test adds look 3 1.35 1.5, which is Bravo's pair.
        /// </summary>
        private const string TwoEnemies = Host.Level + "enemy Alpha 0 2.5 500\nenemy Bravo 3 1.5 500\nframes 5\nlook 0 1.35 2.5\n";

        [Fact]
        public void LoadLogsVersionAndExtractsTheBlackFlashSound()
        {
            string extracted = Path.Combine(Host.SoundFolder, "BlackFlash.wav");
            // File.Delete does nothing when the file is absent, and deleting first means the RIFF
            // header checked below can only come from this load.
            File.Delete(extracted);

            string log = Host.Run("");

            Assert.Contains("[Ratio 7:3] Ratio 7:3 0.6.3 loaded", log);
            Assert.Contains("Sounds: blackflash=True on=False off=False fracture=False", log);
            Assert.StartsWith("RIFF", File.ReadAllText(extracted));
        }

        [Fact]
        public void MenuSceneIsInertAndANewSceneStartsWithRatioOff()
        {
            string log = Host.Run(TwoEnemies + Host.Press +
                                  "scene MainMenuScene\nplayer 0 0\n" + Host.Press + "frames 100\n" +
                                  TwoEnemies + Host.Press);

            // There are three presses but two ONs and no OFF: the menu-scene press toggles
            // nothing, and the level loaded after it starts off, so its press gives ON again.
            Assert.Equal(2, Host.Count(log, "Ratio ON"));
            Assert.DoesNotContain("Ratio OFF", log);
            Assert.Equal(2, Host.Count(log, "inputs bound"));
        }

        [Fact]
        public void BindingFindsRigAndInputs()
        {
            string log = Host.Run(Host.Level + "frames 2\n");

            Assert.Contains("Ratio: inputs bound, rig=True", log);
            Assert.DoesNotContain("WARNING", log);
        }

        [Fact]
        public void TwoPressesToggleOnThenOff()
        {
            string log = Host.Run(TwoEnemies + Host.Press + "frames 5\n" + Host.Press);

            Assert.Contains("Ratio ON point=", log);
            Assert.True(log.IndexOf("Ratio ON") < log.IndexOf("Ratio OFF"));
            Assert.Null(Host.Marker());
        }

        [Fact]
        public void MarkerStandsAtTheWeakPointFacingTheCamera()
        {
            string log = Host.Run(TwoEnemies + Host.Press + "frames 10\n");

            string point = log.Substring(log.IndexOf("point=") + 6).Split(' ')[0];
            Vector3 weak = GameObject.Find("Alpha").transform.Find(point).position;
            Vector3 camera = GameObject.Find("Camera").transform.position;
            Transform marker = Host.Marker().transform;
            Vector3 toCamera = (camera - marker.position).normalized;
            // A dot above 0.99 allows about 8 degrees, as the arccosine of 0.99 is about 8.1
            // degrees.
            Assert.InRange(Vector3.Distance(marker.position, weak), 0.1f, 0.25f);
            Assert.True(Vector3.Dot((marker.position - weak).normalized, toCamera) > 0.99f);
            Assert.True(Vector3.Dot(marker.forward, toCamera) > 0.99f);
        }

        [Fact]
        public void BareHandSwingIsABlackFlash()
        {
            string log = Host.Run(TwoEnemies + Host.Press + "frames 10\nswing right\nstatus\nframes 160\nstatus\n");

            StickHealth alpha = Host.Enemy("Alpha");
            Assert.Contains("7:3 crit on 'Alpha' point=", log);
            Assert.Contains("dmg=300", log);
            // 500 minus 1.5 times 300 leaves 50, the same health the rule tests expect after one
            // crit.
            Assert.Equal(500f - 1.5f * 300f, alpha.health);
            Assert.True(alpha.GetComponent<Rigidbody>().velocity.z > 80f);
            Assert.True(alpha.GetComponent<Rigidbody>().velocity.y > 25f);
            // Dropping \r lets 'marker hidden\neffects 0' match whatever the line ending; piece 1
            // follows the first status report and piece 2 the second.
            string[] statuses = log.Replace("\r", "").Split("enemy Alpha");
            Assert.Contains("marker shown", statuses[1]);
            Assert.DoesNotContain("effects 0", statuses[1]);
            Assert.Contains("marker hidden\neffects 0", statuses[2]);
        }

        [Fact]
        public void HeldWeaponSwingFracturesThePart()
        {
            string log = Host.Run(TwoEnemies + "weapon Stick 0.6 1 0.6\nlook 3 1.35 1.5\n" + Host.Press +
                                  "grab left Stick\nframes 10\nswing left\n");

            Assert.Contains("7:3 fracture on 'Bravo' point=", log);
            // 26 is the length of "fracture on 'Bravo' point=", so the cut starts at the part
            // name.
            string point = log.Substring(log.IndexOf("fracture on 'Bravo' point=") + 26).Split('\n')[0].Trim();
            Assert.False(GameObject.Find("Bravo").transform.Find(point).gameObject.activeSelf);
            Assert.Equal(500f, Host.Enemy("Bravo").health);
        }

        [Fact]
        public void QuitClosesEverySound()
        {
            // Without this file the first test's load line reports fracture=False, so the copy
            // gives quit an open fracture sound to close.
            File.Copy(Path.Combine(Host.SoundFolder, "BlackFlash.wav"), Path.Combine(Host.SoundFolder, "Break.wav"), true);
            try
            {
                Host.Run("quit\n");
            }
            finally
            {
                File.Delete(Path.Combine(Host.SoundFolder, "Break.wav"));
            }

            Assert.False(RatioSound.IsOpen("blackflash"));
            Assert.False(RatioSound.IsOpen("fracture"));
        }
    }
}
