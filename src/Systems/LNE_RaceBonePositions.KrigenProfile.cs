/*
 * Builds and returns a complete fit profile for the Krigen body type as hard-coded data. It fills
 * three groups in turn. The first is a per-bone BoneFit table with two vectors and a rotation per
 * entry. The second is a per-bone Calibration table holding a pair of vectors. The third is a set
 * of helmet placement values. The method takes no input and reads no shared state, so it can be
 * called at any time, and each call produces an independent profile.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems;

internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
{
    /// <summary>
    /// Static and private to the partial class. It constructs everything inline rather than loading
    /// it, so any tuning change to a Krigen bone means editing the literals below.
    /// </summary>
    private static RaceFitProfile BuildKrigenProfile()
    {
        // A new profile is created on every call, so a caller that changes the returned object
        // does not affect later results from this method.
        RaceFitProfile p = new RaceFitProfile();

        // Hips uses the identity quaternion (0, 0, 0, 1). Only its first vector is non-uniform,
        // and its second vector moves only along z.
        p.Fit["Hips"] = new BoneFit(new Vector3(1.291f, 1.484f, 1.063f), new Vector3(0f, 0f, 0.0051f), new Quaternion(0f, 0f, 0f, 1f));
        p.Fit["Spine"] = new BoneFit(new Vector3(1.038f, 0.812f, 1.037f), new Vector3(0f, -0.0007f, -0.0037f), new Quaternion(-0.0535f, 0f, 0f, 0.9986f));
        p.Fit["Spine1"] = new BoneFit(new Vector3(1.664f, 1.23f, 1.194f), new Vector3(0f, 0.0002f, 0.0063f), new Quaternion(0.0321f, 0f, 0f, 0.9995f));
        p.Fit["Spine2"] = new BoneFit(new Vector3(1.395f, 1.141f, 1.133f), new Vector3(0f, 0.0378f, -0.0178f), new Quaternion(0.1025f, 0f, 0f, 0.9947f));
        p.Fit["Neck"] = new BoneFit(new Vector3(1.398f, 0.978f, 1.266f), new Vector3(0f, -0.0096f, -0.0942f), new Quaternion(-0.0494f, 0f, 0.0273f, 0.9984f));
        // Head is the only Fit entry with a uniform first vector (1.4 on every axis) and a
        // non-zero x in its second vector. Both of these values are copied exactly into the helmet
        // settings at the end, so a change here usually needs the matching change there.
        p.Fit["Head"] = new BoneFit(new Vector3(1.400f, 1.400f, 1.400f), new Vector3(0.0438f, -0.1202f, 0f), new Quaternion(0f, 0f, 0f, 1f));
        // Jaw is given neutral values: a first vector of all ones, a zero second vector and the
        // identity rotation. It is still listed explicitly, so the table has an entry for it.
        p.Fit["Jaw"] = new BoneFit(new Vector3(1.000f, 1.000f, 1.000f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f));
        // Left/right pairs follow one mirror rule that should be kept when editing either side.
        // The first vector is identical on both sides, the second vector flips the sign of x, and
        // the quaternion flips the sign of z. For example, the shoulder has x 0.0021 against
        // -0.0021 and z -0.2398 against 0.2398.
        p.Fit["LeftShoulder"] = new BoneFit(new Vector3(0.860f, 1.541f, 1.409f), new Vector3(0.0021f, -0.0064f, -0.0094f), new Quaternion(-0.2296f, 0f, -0.2398f, 0.9433f));
        p.Fit["RightShoulder"] = new BoneFit(new Vector3(0.860f, 1.541f, 1.409f), new Vector3(-0.0021f, -0.0064f, -0.0094f), new Quaternion(-0.2296f, 0f, 0.2398f, 0.9433f));
        p.Fit["LeftArm"] = new BoneFit(new Vector3(1.265f, 1.183f, 0.951f), new Vector3(0.0033f, 0f, -0.0292f), new Quaternion(0f, 0f, 0f, 1f));
        p.Fit["RightArm"] = new BoneFit(new Vector3(1.265f, 1.183f, 0.951f), new Vector3(-0.0033f, 0f, -0.0292f), new Quaternion(0f, 0f, 0f, 1f));
        p.Fit["LeftForeArm"] = new BoneFit(new Vector3(1.13f, 1.04f, 1.142f), new Vector3(-0.0157f, 0f, -0.0002f), new Quaternion(0f, 0f, 0f, 1f));
        p.Fit["RightForeArm"] = new BoneFit(new Vector3(1.13f, 1.04f, 1.142f), new Vector3(0.0157f, 0f, -0.0002f), new Quaternion(0f, 0f, 0f, 1f));
        // The hand entries keep the same mirror rule. The y and w components of the quaternion
        // stay shared, for example 0.019 and 0.9986.
        p.Fit["LeftHand"] = new BoneFit(new Vector3(0.969f, 1.023f, 0.931f), new Vector3(-0.0098f, 0.0009f, 0.0021f), new Quaternion(0.019f, 0f, -0.0487f, 0.9986f));
        p.Fit["RightHand"] = new BoneFit(new Vector3(0.969f, 1.023f, 0.931f), new Vector3(0.0098f, 0.0009f, 0.0021f), new Quaternion(0.019f, 0f, 0.0487f, 0.9986f));
        p.Fit["LeftUpLeg"] = new BoneFit(new Vector3(1.33f, 1.042f, 1.15f), new Vector3(0.0078f, 0.001f, -0.0147f), new Quaternion(0.0306f, 0f, 0.0044f, 0.9995f));
        p.Fit["RightUpLeg"] = new BoneFit(new Vector3(1.33f, 1.042f, 1.15f), new Vector3(-0.0078f, 0.001f, -0.0147f), new Quaternion(0.0306f, 0f, -0.0044f, 0.9995f));
        p.Fit["LeftLeg"] = new BoneFit(new Vector3(1.308f, 1.041f, 1.175f), new Vector3(0.0015f, 0f, 0.0007f), new Quaternion(-0.0084f, 0f, 0.0073f, 0.9999f));
        p.Fit["RightLeg"] = new BoneFit(new Vector3(1.308f, 1.041f, 1.175f), new Vector3(-0.0015f, 0f, 0.0007f), new Quaternion(-0.0084f, 0f, -0.0073f, 0.9999f));
        p.Fit["LeftFoot"] = new BoneFit(new Vector3(1.389f, 0.837f, 1.192f), new Vector3(-0.0024f, 0.0023f, 0.0296f), new Quaternion(-0.0401f, 0f, 0.027f, 0.9988f));
        p.Fit["RightFoot"] = new BoneFit(new Vector3(1.389f, 0.837f, 1.192f), new Vector3(0.0024f, 0.0023f, 0.0296f), new Quaternion(-0.0401f, 0f, -0.027f, 0.9988f));
        // The toe bases have the largest single component in the table, 1.974 on z, and use the
        // identity rotation.
        p.Fit["LeftToeBase"] = new BoneFit(new Vector3(1.401f, 1.522f, 1.974f), new Vector3(-0.0098f, 0.0044f, 0.0051f), new Quaternion(0f, 0f, 0f, 1f));
        p.Fit["RightToeBase"] = new BoneFit(new Vector3(1.401f, 1.522f, 1.974f), new Vector3(0.0098f, 0.0044f, 0.0051f), new Quaternion(0f, 0f, 0f, 1f));

        // Each Calibration entry is a tuple of two vectors. This table covers the finger joints,
        // which have no Fit entry, but it has no Hips entry. Most bones have a first vector that
        // lies only on the y axis.
        p.Calibration["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1784f, 0f));
        p.Calibration["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2434f, -0.0262f));
        p.Calibration["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1852f, 0.0119f));
        p.Calibration["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1841f, 0.0384f));
        p.Calibration["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0042f, 0.0766f, -0.0076f));
        // Jaw is the only Calibration entry with no left/right counterpart, and its second vector
        // has a negative y (-0.0154).
        p.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0978f, -0.0154f, 0f));
        p.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0748f, 0.0793f, 0.1053f));
        p.Calibration["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.1121f, 0.1932f, -0.1074f));
        p.Calibration["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3959f, 0f));
        p.Calibration["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2847f, 0f));
        // The fingers run in joint order 1 to 3 for each digit. Joint 1 of each digit carries x
        // and z offsets in its first vector, while joints 2 and 3 have only a y value there.
        p.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0481f, 0.0403f, 0.0128f));
        p.Calibration["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0.0086f, 0.0677f, 0.0022f));
        p.Calibration["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0.0164f, 0.0662f, 0.0045f));
        p.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(-0.0289f, 0.1184f, -0.0043f));
        p.Calibration["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0.0047f, 0.0719f, 0.0113f));
        p.Calibration["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0.0027f, 0.0524f, 0.0015f));
        // Middle1 is the one finger entry whose second vector has x = 0. Because of that it
        // mirrors to an identical value, (0, 0.1228, 0), on the right.
        p.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1228f, 0f));
        p.Calibration["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0.0025f, 0.0761f, 0.0179f));
        p.Calibration["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0.0023f, 0.0554f, 0.0023f));
        p.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0309f, 0.1257f, -0.0001f));
        p.Calibration["LeftHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(-0.0016f, 0.0785f, 0.0158f));
        p.Calibration["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0016f, 0.0461f, 0.0006f));
        p.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0561f, 0.1239f, 0.0002f));
        p.Calibration["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0033f, 0.0608f, 0.0122f));
        p.Calibration["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0.0002f, 0.0384f, 0.0003f));
        // The right-side calibration mirrors the left by negating x in both vectors and leaving y
        // and z unchanged. For example, the left shoulder's first vector (0.0765, 0.1434, -0.0029)
        // becomes (-0.0765, 0.1434, -0.0029) here.
        p.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0748f, 0.0793f, 0.1053f));
        p.Calibration["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.1121f, 0.1932f, -0.1074f));
        p.Calibration["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3959f, 0f));
        p.Calibration["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2847f, 0f));
        p.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0481f, 0.0403f, 0.0128f));
        p.Calibration["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0086f, 0.0677f, 0.0022f));
        p.Calibration["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0164f, 0.0662f, 0.0045f));
        p.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0.0289f, 0.1184f, -0.0043f));
        p.Calibration["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(-0.0047f, 0.0719f, 0.0113f));
        p.Calibration["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(-0.0027f, 0.0524f, 0.0015f));
        p.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1228f, 0f));
        p.Calibration["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0025f, 0.0761f, 0.0179f));
        p.Calibration["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0023f, 0.0554f, 0.0023f));
        p.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0309f, 0.1257f, -0.0001f));
        p.Calibration["RightHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(0.0016f, 0.0785f, 0.0158f));
        p.Calibration["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0.0016f, 0.0461f, 0.0006f));
        p.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0561f, 0.1239f, 0.0002f));
        p.Calibration["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0.0033f, 0.0608f, 0.0122f));
        p.Calibration["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0002f, 0.0384f, 0.0003f));
        // Leg calibration follows the same x-negation rule. The right-leg block that follows it
        // must mirror this block value for value.
        p.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1409f, 0.0906f, 0.0118f));
        p.Calibration["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.0044f, 0.4929f, 0.0302f));
        p.Calibration["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(-0.0072f, 0.4893f, -0.0082f));
        p.Calibration["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0097f, 0.1799f, -0.0145f));
        p.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1409f, 0.0906f, 0.0118f));
        p.Calibration["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.0044f, 0.4929f, 0.0302f));
        p.Calibration["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0.0072f, 0.4893f, -0.0082f));
        p.Calibration["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0.0097f, 0.1799f, -0.0145f));

        // This value equals the Head entry's uniform 1.4 in Fit.
        p.HelmetScale = 1.4f;
        // This is the same vector as the Head entry's second Fit vector.
        p.HelmetOffset = new Vector3(0.0438f, -0.1202f, 0f);
        // The forward and up axes lie in the xy-plane and are perpendicular. Their dot product is
        // 0.9757 × -0.395 + 0.395 × 0.9757 = 0. The up axis is the forward axis turned 90 degrees
        // about z, so if either axis is edited the other must change to match.
        p.HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f);
        p.HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f);

        // The caller receives the fully populated profile. No field is filled in after this point.
        return p;
    }
}
