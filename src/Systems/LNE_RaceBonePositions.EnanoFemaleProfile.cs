/*
 * Builds a fresh RaceFitProfile of fixed per-bone fit and calibration numbers for one race and
 * body type, as a static method of the partial LNE_RaceBonePositions component. Two local helpers
 * write into the one profile's Fit and Calibration dictionaries, so they are only called between
 * creating the profile and returning it. The method reads no state and keeps none, so each call
 * yields a new, independent profile holding the same numbers. Helmet placement fields are set
 * last, after all bone entries.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Fills the profile in three passes: bone fits, then bone calibration anchors, then helmet
        /// fields. The two dictionaries cover different bone sets: Hips gets a fit but no anchor,
        /// and finger bones get anchors but no fit.
        /// </summary>
        private static RaceFitProfile BuildEnanoFemaleProfile()
        {
            RaceFitProfile profile = new RaceFitProfile();

            // Stores every fit with the identity quaternion (0,0,0,1), so no fit in this profile
            // carries a rotation. Assigning through the indexer replaces any earlier entry for the
            // same bone name rather than throwing.
            void SetFit(string bone, Vector3 scale, Vector3 offset)
            {
                profile.Fit[bone] = new BoneFit(scale, offset, new Quaternion(0f, 0f, 0f, 1f));
            }

            // Writes the same anchor into both items of the calibration tuple, so each pair starts
            // out equal. As in SetFit, a repeated bone name overwrites the earlier value.
            void SetCalibration(string bone, float x, float y, float z)
            {
                Vector3 anchor = new Vector3(x, y, z);
                profile.Calibration[bone] = (anchor, anchor);
            }

            // Every fit keeps the Y scale at 1 and the Y offset at 0, changing only X and Z. Left
            // and right pairs share one scale while the X offset flips sign, e.g. LeftFoot +0.0123
            // against RightFoot -0.0123.
            SetFit("Head", new Vector3(1.063f, 1f, 1.062f), new Vector3(0f, 0f, -0.0003f));
            SetFit("Hips", new Vector3(1.039f, 1f, 1.037f), new Vector3(0f, 0f, 0.0057f));
            SetFit("Jaw", new Vector3(1f, 1f, 1.084f), new Vector3(0f, 0f, 0.0039f));
            SetFit("LeftArm", new Vector3(1.018f, 1f, 1.091f), new Vector3(0.0008f, 0f, -0.007f));
            SetFit("RightArm", new Vector3(1.018f, 1f, 1.091f), new Vector3(-0.0008f, 0f, -0.007f));
            SetFit("LeftFoot", new Vector3(1.16f, 1f, 1f), new Vector3(0.0123f, 0f, 0f));
            SetFit("RightFoot", new Vector3(1.16f, 1f, 1f), new Vector3(-0.0123f, 0f, 0f));
            SetFit("LeftForeArm", new Vector3(1.053f, 1f, 1.101f), new Vector3(-0.0007f, 0f, -0.0072f));
            SetFit("RightForeArm", new Vector3(1.053f, 1f, 1.101f), new Vector3(0.0007f, 0f, -0.0072f));
            SetFit("LeftHand", new Vector3(1.092f, 1f, 1.15f), new Vector3(0.0081f, 0f, -0.0078f));
            SetFit("RightHand", new Vector3(1.092f, 1f, 1.15f), new Vector3(-0.0081f, 0f, -0.0078f));
            SetFit("LeftLeg", new Vector3(1.099f, 1f, 1.015f), new Vector3(-0.0053f, 0f, -0.001f));
            SetFit("RightLeg", new Vector3(1.099f, 1f, 1.015f), new Vector3(0.0053f, 0f, -0.001f));
            SetFit("LeftShoulder", new Vector3(1.083f, 1f, 1.129f), new Vector3(0.0008f, 0f, -0.0154f));
            SetFit("RightShoulder", new Vector3(1.083f, 1f, 1.129f), new Vector3(-0.0008f, 0f, -0.0154f));
            SetFit("LeftToeBase", new Vector3(1.038f, 1f, 1.044f), new Vector3(0.0024f, 0f, 0.0006f));
            SetFit("RightToeBase", new Vector3(1.038f, 1f, 1.044f), new Vector3(-0.0024f, 0f, 0.0006f));
            SetFit("LeftUpLeg", new Vector3(1.123f, 1f, 1.034f), new Vector3(-0.0122f, 0f, -0.0033f));
            SetFit("RightUpLeg", new Vector3(1.123f, 1f, 1.034f), new Vector3(0.0122f, 0f, -0.0033f));
            SetFit("Neck", new Vector3(1.085f, 1f, 1.069f), new Vector3(0f, 0f, -0.0062f));
            // Spine gets the largest factors in this profile: X times 1.191 and Z times 1.237,
            // i.e. 19.1% and 23.7% above the neutral 1.
            SetFit("Spine", new Vector3(1.191f, 1f, 1.237f), new Vector3(0f, 0f, 0.0203f));
            SetFit("Spine1", new Vector3(1.114f, 1f, 1.099f), new Vector3(0f, 0f, 0.0041f));
            SetFit("Spine2", new Vector3(1.104f, 1f, 1.038f), new Vector3(0f, 0f, 0.0065f));

            // Bones that continue a chain (spine, neck, arm, leg and later finger segments) have
            // anchors only on Y. Bones that branch sideways, such as Jaw, the shoulders, the first
            // finger joints and the upper legs, also carry X and sometimes Z.
            SetCalibration("Spine", 0f, 0.1202f, 0f);
            SetCalibration("Spine1", 0f, 0.3014f, 0f);
            SetCalibration("Spine2", 0f, 0.1508f, 0f);
            SetCalibration("Neck", 0f, 0.1649f, 0f);
            SetCalibration("Head", 0f, 0.0788f, 0f);
            SetCalibration("Jaw", 0.0537f, 0.0683f, 0f);

            SetCalibration("LeftShoulder", 0.0765f, 0.1434f, -0.0029f);
            SetCalibration("LeftArm", 0f, 0.1608f, 0f);
            SetCalibration("LeftForeArm", 0f, 0.3347f, 0f);
            SetCalibration("LeftHand", 0f, 0.2737f, 0f);
            SetCalibration("LeftHandThumb1", -0.0496f, 0.0415f, 0.0152f);
            SetCalibration("LeftHandThumb2", 0f, 0.0568f, 0f);
            SetCalibration("LeftHandThumb3", 0f, 0.0463f, 0f);
            SetCalibration("LeftHandIndex1", -0.0396f, 0.111f, -0.0049f);
            SetCalibration("LeftHandIndex2", 0f, 0.0531f, 0f);
            SetCalibration("LeftHandIndex3", 0f, 0.0336f, 0f);
            SetCalibration("LeftHandMiddle1", -0.0117f, 0.1193f, -0.0046f);
            SetCalibration("LeftHandMiddle2", 0f, 0.0532f, 0f);
            SetCalibration("LeftHandMiddle3", 0f, 0.0361f, 0f);
            SetCalibration("LeftHandRing1", 0.0175f, 0.1246f, -0.0033f);
            SetCalibration("LeftHandRing2", 0f, 0.05f, 0f);
            SetCalibration("LeftHandRing3", 0f, 0.0322f, 0f);
            SetCalibration("LeftHandPinky1", 0.0485f, 0.1126f, -0.0073f);
            SetCalibration("LeftHandPinky2", 0f, 0.0396f, 0f);
            SetCalibration("LeftHandPinky3", 0f, 0.0244f, 0f);

            // Right-side anchors mirror the left ones: same Y and Z with X negated, e.g.
            // LeftShoulder 0.0765 against RightShoulder -0.0765, and LeftHandPinky1 0.0485 against
            // RightHandPinky1 -0.0485.
            SetCalibration("RightShoulder", -0.0765f, 0.1434f, -0.0029f);
            SetCalibration("RightArm", 0f, 0.1608f, 0f);
            SetCalibration("RightForeArm", 0f, 0.3347f, 0f);
            SetCalibration("RightHand", 0f, 0.2737f, 0f);
            SetCalibration("RightHandThumb1", 0.0496f, 0.0415f, 0.0152f);
            SetCalibration("RightHandThumb2", 0f, 0.0568f, 0f);
            SetCalibration("RightHandThumb3", 0f, 0.0463f, 0f);
            SetCalibration("RightHandIndex1", 0.0396f, 0.111f, -0.0049f);
            SetCalibration("RightHandIndex2", 0f, 0.0531f, 0f);
            SetCalibration("RightHandIndex3", 0f, 0.0336f, 0f);
            SetCalibration("RightHandMiddle1", 0.0117f, 0.1193f, -0.0046f);
            SetCalibration("RightHandMiddle2", 0f, 0.0532f, 0f);
            SetCalibration("RightHandMiddle3", 0f, 0.0361f, 0f);
            SetCalibration("RightHandRing1", -0.0175f, 0.1246f, -0.0033f);
            SetCalibration("RightHandRing2", 0f, 0.05f, 0f);
            SetCalibration("RightHandRing3", 0f, 0.0322f, 0f);
            SetCalibration("RightHandPinky1", -0.0485f, 0.1126f, -0.0073f);
            SetCalibration("RightHandPinky2", 0f, 0.0396f, 0f);
            SetCalibration("RightHandPinky3", 0f, 0.0244f, 0f);

            // The legs follow the same mirror rule: only the upper legs carry X (±0.1028) and Z,
            // and the lower segments are Y-only.
            SetCalibration("LeftUpLeg", 0.1028f, 0.1145f, -0.0053f);
            SetCalibration("LeftLeg", 0f, 0.4739f, 0f);
            SetCalibration("LeftFoot", 0f, 0.47f, 0f);
            SetCalibration("LeftToeBase", 0f, 0.2159f, 0f);
            SetCalibration("RightUpLeg", -0.1028f, 0.1145f, -0.0053f);
            SetCalibration("RightLeg", 0f, 0.4739f, 0f);
            SetCalibration("RightFoot", 0f, 0.47f, 0f);
            SetCalibration("RightToeBase", 0f, 0.2159f, 0f);

            // A helmet scale of 1 is the neutral factor. The offset moves only on X and Y, leaving
            // Z at 0.
            profile.HelmetScale = 1f;
            profile.HelmetOffset = new Vector3(0.004f, -0.0098f, 0f);
            // The forward and up axes are perpendicular. Their dot product is 0.9757·(-0.395) +
            // 0.395·0.9757 = 0, and up is forward turned a quarter turn about Z. Neither is a unit
            // vector: each has a length of about 1.053.
            profile.HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f);
            profile.HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f);
            return profile;
        }
    }
}
