/*
 * Each test runs one short script through Host.Run and judges a rule by what it leaves behind:
 * counted log lines, the marker's position, or an enemy's health and velocity. Most scripts start
 * from Host.Level or the one-enemy Alpha prefix and press with Host.Press. Names after an enemy's
 * health are the parts that the log later reports as its point.
 */
using System.IO;
using System.Text;
using Il2CppDinoFracture;
using UnityEngine;
using Xunit;

namespace RatioMod.Tests
{
    /// <summary>
    /// The rules the jobs rest on: toggling, targeting, the weak point, hits, fractures and sounds.
    /// </summary>
    public class RuleTests
    {
        private const string Alpha = Host.Level + "enemy Alpha 0 2.5 500\nframes 5\nlook 0 1.35 2.5\n";

        [Fact]
        public void HoldingTheButtonTogglesOnce()
        {
            // One press held for 120 frames gives exactly one ON, so the toggle fires as the
            // button goes down, not on each frame it stays down.
            string log = Host.Run(Alpha + "button right secondary on\nframes 120\n");

            Assert.Equal(1, Host.Count(log, "Ratio ON"));
            Assert.DoesNotContain("Ratio OFF", log);
        }

        [Fact]
        public void ViveControllerTogglesOnTrackpadOrMenuNotSecondary()
        {
            // Host.Press, the trackpad and the menu events together give exactly one ON and one
            // OFF; the trackpad is released before the menu button goes down.
            string log = Host.Run("scene Level\nplayer 0 0 vive\nenemy Alpha 0 2.5 500\nframes 5\n" + Host.Press +
                                  "button left trackpad on\nframes 2\nbutton left trackpad off\nframes 2\n" +
                                  "button right menu on\nframes 2\n");

            Assert.Equal(1, Host.Count(log, "Ratio ON"));
            Assert.Equal(1, Host.Count(log, "Ratio OFF"));
        }

        [Fact]
        public void WithoutHvrInputsTheWarningComesAndRawXrToggles()
        {
            // There is no press at all: the raw XR button alone turns Ratio on, and two warnings
            // in the 465 frames pin how often the warning repeats.
            string log = Host.Run("scene Level\nplayer 0 0 noinputs\nenemy Alpha 0 2.5 500\nframes 5\nxr left on\nframes 460\n");

            Assert.Equal(2, Host.Count(log, "[WARNING] Ratio: HVR input not found yet"));
            Assert.Equal(1, Host.Count(log, "Ratio ON point="));
            Assert.DoesNotContain("inputs bound", log);
        }

        [Fact]
        public void BetterScoreWinsOverTheNearerEnemy()
        {
            // Near is closer at 1.2 2.5, and Far at 0 10 is where the view points; a marker past z
            // 9 shows Far won.
            string log = Host.Run(Host.Level + "enemy Near 1.2 2.5 500\nenemy Far 0 10 500\nframes 5\nlook 0 1.35 10\n" +
                                  Host.Press + "frames 5\n");

            Assert.Contains("target=True", log);
            Assert.True(Host.Marker().transform.position.z > 9f);
        }

        [Fact]
        public void NobodyInViewGivesNoTarget()
        {
            // Behind has z -5 and Aside stands 5 to the side at z 0.5, and target=False shows
            // neither counts.
            string log = Host.Run(Host.Level + "enemy Behind 0 -5 500\nenemy Aside 5 0.5 500\nframes 5\n" + Host.Press + "frames 5\n");

            Assert.Contains("target=False", log);
            Assert.Null(Host.Marker());
        }

        [Fact]
        public void KilledTargetHidesTheMarkerAndAnotherIsTaken()
        {
            // One frame after the kill the marker is hidden; 40 frames later it is shown past z
            // 3.5, on Bravo at 1 4.
            string log = Host.Run(Alpha + "enemy Bravo 1 4 500\n" + Host.Press + "kill Alpha\nframes 1\nstatus\nframes 40\nstatus\n");

            string[] statuses = log.Split("enemy Alpha");
            Assert.Contains("marker hidden", statuses[1]);
            Assert.Contains("marker shown", statuses[2]);
            Assert.True(Host.Marker().transform.position.z > 3.5f);
        }

        [Fact]
        public void TorsoAndHeadComeBeforeLimbs()
        {
            StringBuilder script = new StringBuilder(Host.Level + "enemy Alpha 0 2.5 500 LeftUpperArm Head RightThigh\nframes 5\n");
            for (int i = 0; i < 6; i++)
            {
                script.Append(Host.Press);
            }

            string log = Host.Run(script.ToString());

            // Six presses give three ONs, and each picks Head although LeftUpperArm is listed
            // first.
            Assert.Equal(3, Host.Count(log, "Ratio ON point=Head "));
            Assert.Equal(3, Host.Count(log, "Ratio ON"));
        }

        [Fact]
        public void WithNoBodyNameTheColliderIsUsed()
        {
            string log = Host.Run(Host.Level + "enemy Alpha 0 2.5 500 Bone1\nframes 5\n" + Host.Press);

            Assert.Contains("Ratio ON point=Bone1 target=True", log);
        }

        [Fact]
        public void HandsAndFeetAreNeverChosenAndTheChestStandsIn()
        {
            string log = Host.Run(Host.Level + "enemy Alpha 0 2.5 500 LeftHand RightFoot\nframes 5\n" + Host.Press);

            Assert.Contains("Ratio ON point=chest target=True", log);
        }

        [Fact]
        public void SlowHandDoesNotCrit()
        {
            StringBuilder script = new StringBuilder(Host.Level + "enemy Alpha 0 2.5 500 UpperChest\nframes 5\n" + Host.Press);
            for (int i = 0; i <= 40; i++)
            {
                // Steps of 0.015 move the hand from z 2.1 at i = 0 to 2.7 at i = 40, one step a
                // frame; invariant culture keeps a dot as the decimal sign.
                script.Append("hand right 0 1.35 " + (2.1f + i * 0.015f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\nframes 1\n");
            }

            string log = Host.Run(script.ToString());

            Assert.DoesNotContain("crit", log);
            Assert.Equal(500f, Host.Enemy("Alpha").health);
        }

        [Fact]
        public void NoSecondCritWhileTheMarkerFades()
        {
            string log = Host.Run(Alpha + Host.Press + "frames 10\nswing right\nframes 60\nswing right\n");

            Assert.Equal(1, Host.Count(log, "7:3 crit"));
            // The second swing comes 60 frames after the first, and health stays at 500 - 450 =
            // 50, as after one crit.
            Assert.Equal(50f, Host.Enemy("Alpha").health);
        }

        [Fact]
        public void NoCritBeyondReach()
        {
            // This is the crit test again, but the enemy and the view sit at z 5 instead of 2.5.
            string log = Host.Run(Host.Level + "enemy Alpha 0 5 500\nframes 5\nlook 0 1.35 5\n" + Host.Press + "frames 10\nswing right\n");

            Assert.DoesNotContain("crit", log);
            Assert.Equal(500f, Host.Enemy("Alpha").health);
        }

        [Fact]
        public void HeldEnemyPartIsNotAWeapon()
        {
            // Held/Spine is a part of the second enemy, grabbed in place of a weapon.
            string log = Host.Run(Alpha + "enemy Held -3 0 500\n" + Host.Press + "grab right Held/Spine\nframes 10\nswing right\n");

            Assert.DoesNotContain("7:3 crit", log);
            Assert.DoesNotContain("7:3 fracture", log);
            Assert.Equal(500f, Host.Enemy("Alpha").health);
        }

        [Fact]
        public void WithoutASlicerTheFallbackDamageIsDealt()
        {
            string log = Host.Run(Host.Level + "enemy Alpha 0 2.5 500 UpperChest noslicer\nweapon Stick 0 0 0\nframes 5\n" +
                                  Host.Press + "grab right Stick\nframes 10\nswing right\n");

            Assert.Contains("[WARNING] 7:3 fracture missing on 'UpperChest'", log);
            // The fallback gives the same 50 health and upward push as a bare-hand crit.
            Assert.Equal(50f, Host.Enemy("Alpha").health);
            Assert.True(Host.Enemy("Alpha").GetComponent<Rigidbody>().velocity.y > 25f);
        }

        [Fact]
        public void JointToleranceIsZeroedForALimbOnly()
        {
            const string Swing = "weapon Stick 0 0 0\nframes 5\n" + Host.Press + "grab right Stick\nframes 10\nswing right\n";

            // Each run starts afresh with a single part, and only the upper arm, a limb, ends with
            // tolerance 0.
            Host.Run(Host.Level + "enemy Alpha 0 2.5 500 LeftUpperArm\n" + Swing);
            float limb = Host.Enemy("Alpha").GetComponent<TransferJointsOnFractureCustom>().DistanceTolerance;
            Host.Run(Host.Level + "enemy Alpha 0 2.5 500 Head\n" + Swing);
            float head = Host.Enemy("Alpha").GetComponent<TransferJointsOnFractureCustom>().DistanceTolerance;
            Host.Run(Host.Level + "enemy Alpha 0 2.5 500 Pelvis\n" + Swing);
            float pelvis = Host.Enemy("Alpha").GetComponent<TransferJointsOnFractureCustom>().DistanceTolerance;

            Assert.Equal(0f, limb);
            Assert.Equal(0.1f, head);
            Assert.Equal(0.1f, pelvis);
        }

        [Fact]
        public void ExistingBlackFlashFileIsKept()
        {
            string path = Path.Combine(Host.SoundFolder, "BlackFlash.wav");
            Host.Run("");
            byte[] own = File.ReadAllBytes(path);
            // Flipping the last byte with 0x55 makes the file differ from what the first run
            // wrote, so an unchanged file afterwards shows it was not rewritten.
            own[own.Length - 1] ^= 0x55;
            File.WriteAllBytes(path, own);
            try
            {
                Host.Run("");

                Assert.Equal(own, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void OptionalSoundOpensUnderItsSecondName()
        {
            string path = Path.Combine(Host.SoundFolder, "Activate.wav");
            // Running once first makes BlackFlash.wav exist so it can be copied as Activate.wav,
            // and the load line then reports on=True.
            Host.Run("");
            File.Copy(Path.Combine(Host.SoundFolder, "BlackFlash.wav"), path, true);
            try
            {
                Assert.Contains("Sounds: blackflash=True on=True off=False fracture=False", Host.Run("quit\n"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
