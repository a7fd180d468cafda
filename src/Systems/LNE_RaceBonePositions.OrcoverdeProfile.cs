/*
 * Builds one fixed fitting profile for a skeleton by filling a RaceFitProfile with per-bone
 * entries keyed by bone-name strings, then setting a few helmet values. The Fit table gets 23
 * bones, each with two vectors and a rotation. The Calibration table gets 52 bones, each with a
 * pair of vectors, and it covers every finger joint. Left and right entries mirror each other, so
 * editing one side usually means editing its twin. The helmet scale and offset repeat numbers from
 * the Head entry, and the method keeps no state beyond the profile it returns.
 */
using UnityEngine;

namespace ObleTo.Systems;

internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
{
    /// <summary>
    /// Each call allocates and fills a new profile, so changes made to a returned object do not
    /// carry into later calls.
    /// </summary>
    private static LNE_RaceBonePositions.RaceFitProfile BuildOrcoverdeProfile()
    {
        // The tables are indexed straight after construction, so RaceFitProfile itself must create
        // Fit and Calibration.
        LNE_RaceBonePositions.RaceFitProfile raceFitProfile = new LNE_RaceBonePositions.RaceFitProfile();
        // Each BoneFit gets a first vector, a second vector and a quaternion. Here the quaternion
        // (-0.0138, 0, 0, 0.9999) turns only about X, by roughly 2·asin(0.0138) ≈ 1.6 degrees.
        raceFitProfile.Fit["Hips"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.272f, 1.085f, 1.024f), new Vector3(0f, 0f, 0.0269f), new Quaternion(-0.0138f, 0f, 0f, 0.9999f));
        raceFitProfile.Fit["Spine"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.455f, 1.169f, 1.4f), new Vector3(0f, 0f, 0.0477f), new Quaternion(-0.0109f, 0f, 0f, 0.9999f));
        raceFitProfile.Fit["Spine1"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.923f, 1.001f, 1.323f), new Vector3(0f, 0f, 0.0418f), new Quaternion(0.0121f, 0f, 0f, 0.9999f));
        raceFitProfile.Fit["Spine2"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.405f, 0.919f, 1.165f), new Vector3(0f, 0f, 0.0322f), new Quaternion(-0.0667f, 0f, 0f, 0.9978f));
        // Neck has the largest y value in the Fit table (1.886) and an all-zero second vector. Its
        // rotation is the biggest in the torso: 2·acos(0.9752) ≈ 25.6 degrees, mostly about X.
        raceFitProfile.Fit["Neck"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.228f, 1.886f, 1.108f), new Vector3(0f, 0f, 0f), new Quaternion(0.2201f, 0f, 0.0247f, 0.9752f));
        // Head scales evenly by 1.05 and, like Jaw below, keeps the identity rotation (w = 1),
        // unlike every other torso bone.
        raceFitProfile.Fit["Head"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.05f, 1.05f, 1.05f), new Vector3(0.0114f, -0.0059f, -0.0045f), new Quaternion(0f, 0f, 0f, 1f));
        // Jaw's Fit entry is all ones, all zeros and identity, yet Jaw still gets a non-trivial
        // Calibration entry further down.
        raceFitProfile.Fit["Jaw"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f));
        // Paired bones mirror by copying the first vector, negating x of the second vector, and
        // negating y and z of the quaternion. For example, LeftShoulder's offset x of -0.0402
        // becomes 0.0402, and its quaternion z of 0.0316 becomes -0.0316. Negating y and z mirrors
        // a rotation across the YZ plane.
        raceFitProfile.Fit["LeftShoulder"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.235f, 1.535f, 1.084f), new Vector3(-0.0402f, 0.0039f, 0.0189f), new Quaternion(-0.1659f, 0f, 0.0316f, 0.9856f));
        raceFitProfile.Fit["RightShoulder"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.235f, 1.535f, 1.084f), new Vector3(0.0402f, 0.0039f, 0.0189f), new Quaternion(-0.1659f, 0f, -0.0316f, 0.9856f));
        raceFitProfile.Fit["LeftArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.406f, 1.087f, 1.154f), new Vector3(-0.0172f, 0f, 0.0064f), new Quaternion(0f, 0f, 0.0001f, 1f));
        raceFitProfile.Fit["RightArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.406f, 1.087f, 1.154f), new Vector3(0.0172f, 0f, 0.0064f), new Quaternion(0f, 0f, -0.0001f, 1f));
        raceFitProfile.Fit["LeftForeArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.266f, 1.067f, 1.589f), new Vector3(-0.0031f, 0f, 0.0131f), new Quaternion(0f, 0f, 0.0017f, 1f));
        raceFitProfile.Fit["RightForeArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.266f, 1.067f, 1.589f), new Vector3(0.0031f, 0f, 0.0131f), new Quaternion(0f, 0f, -0.0017f, 1f));
        raceFitProfile.Fit["LeftHand"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.731f, 1.602f, 1.693f), new Vector3(-0.0201f, -0.0004f, -0.0002f), new Quaternion(0.002f, 0.0006f, 0.0102f, 0.9999f));
        raceFitProfile.Fit["RightHand"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.731f, 1.602f, 1.693f), new Vector3(0.0201f, -0.0004f, -0.0002f), new Quaternion(0.002f, -0.0006f, -0.0102f, 0.9999f));
        // The sign of the left-side x offset changes from bone to bone: it is 0.0304 for UpLeg but
        // -0.0199 for Leg. To mirror an entry, negate each value rather than assuming one side is
        // always positive.
        raceFitProfile.Fit["LeftUpLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.371f, 1.152f, 1.033f), new Vector3(0.0304f, -0.0054f, 0.0415f), new Quaternion(0.0479f, 0f, -0.0229f, 0.9986f));
        raceFitProfile.Fit["RightUpLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.371f, 1.152f, 1.033f), new Vector3(-0.0304f, -0.0054f, 0.0415f), new Quaternion(0.0479f, 0f, 0.0229f, 0.9986f));
        raceFitProfile.Fit["LeftLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.385f, 0.943f, 1.11f), new Vector3(-0.0199f, 0.0014f, 0.018f), new Quaternion(-0.0054f, 0f, -0.0304f, 0.9995f));
        raceFitProfile.Fit["RightLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.385f, 0.943f, 1.11f), new Vector3(0.0199f, 0.0014f, 0.018f), new Quaternion(-0.0054f, 0f, 0.0304f, 0.9995f));
        raceFitProfile.Fit["LeftFoot"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.368f, 1.028f, 0.988f), new Vector3(-0.0314f, -0.0049f, 0.0096f), new Quaternion(-0.0152f, 0f, 0.0813f, 0.9966f));
        raceFitProfile.Fit["RightFoot"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.368f, 1.028f, 0.988f), new Vector3(0.0314f, -0.0049f, 0.0096f), new Quaternion(-0.0152f, 0f, -0.0813f, 0.9966f));
        raceFitProfile.Fit["LeftToeBase"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.274f, 1.384f, 0.967f), new Vector3(0.0185f, -0.0089f, 0.0155f), new Quaternion(0f, 0f, 0f, 1f));
        raceFitProfile.Fit["RightToeBase"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.274f, 1.384f, 0.967f), new Vector3(-0.0185f, -0.0089f, 0.0155f), new Quaternion(0f, 0f, 0f, 1f));
        // Each Calibration entry is a tuple of two vectors. For most bones the first vector is
        // nonzero only in y, as with Spine's (0, 0.1202, 0), while the second also carries small x
        // or z parts. Hips has a Fit entry but no Calibration entry.
        raceFitProfile.Calibration["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1304f, -0.0036f));
        raceFitProfile.Calibration["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.3522f, -0.0077f));
        raceFitProfile.Calibration["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1509f, 0.0037f));
        raceFitProfile.Calibration["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1502f, -0.0202f));
        // Head's second vector moves well off the y axis (x -0.0072, z 0.0638) while its first
        // stays on it, a larger sideways shift than any spine bone above.
        raceFitProfile.Calibration["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0072f, 0.1341f, 0.0638f));
        raceFitProfile.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0787f, 0.058f, 0f));
        raceFitProfile.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0937f, 0.1308f, -0.0066f));
        raceFitProfile.Calibration["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.0154f, 0.2327f, -0.0807f));
        raceFitProfile.Calibration["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(-0.0001f, 0.3639f, 0f));
        raceFitProfile.Calibration["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(-0.001f, 0.292f, 0f));
        // Finger joints appear only in Calibration, never in Fit. For each finger, joint 1 has a
        // sideways x in its first vector, and joints 2 and 3 sit on the y axis only.
        raceFitProfile.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.1035f, 0.0657f, 0.0246f));
        raceFitProfile.Calibration["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0131f, 0.1f, -0.0008f));
        raceFitProfile.Calibration["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0066f, 0.0764f, 0.0025f));
        raceFitProfile.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(-0.0809f, 0.1771f, -0.006f));
        raceFitProfile.Calibration["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(-0.005f, 0.086f, 0f));
        raceFitProfile.Calibration["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(-0.003f, 0.0542f, -0.0002f));
        raceFitProfile.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(-0.0226f, 0.1908f, -0.0065f));
        raceFitProfile.Calibration["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0024f, 0.0853f, 0.0004f));
        raceFitProfile.Calibration["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0019f, 0.0578f, -0.0007f));
        raceFitProfile.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0384f, 0.1996f, -0.0057f));
        raceFitProfile.Calibration["LeftHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(-0.0001f, 0.0799f, 0.0002f));
        raceFitProfile.Calibration["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0001f, 0.0513f, -0.0007f));
        raceFitProfile.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.1028f, 0.1809f, -0.0128f));
        raceFitProfile.Calibration["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0.0027f, 0.0638f, -0.0006f));
        raceFitProfile.Calibration["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0.0003f, 0.039f, -0.0006f));
        // Right-side calibrations repeat the left ones with x negated in both vectors and y and z
        // kept. For example, LeftShoulder's x values of 0.0765 and 0.0937 become -0.0765 and
        // -0.0937 here.
        raceFitProfile.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0937f, 0.1308f, -0.0066f));
        raceFitProfile.Calibration["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.0154f, 0.2327f, -0.0807f));
        raceFitProfile.Calibration["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0.0001f, 0.3639f, 0f));
        raceFitProfile.Calibration["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0.001f, 0.292f, 0f));
        raceFitProfile.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.1035f, 0.0657f, 0.0246f));
        raceFitProfile.Calibration["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0.0131f, 0.1f, -0.0008f));
        raceFitProfile.Calibration["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0.0066f, 0.0764f, 0.0025f));
        raceFitProfile.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0.0809f, 0.1771f, -0.006f));
        raceFitProfile.Calibration["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0.005f, 0.086f, 0f));
        raceFitProfile.Calibration["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0.003f, 0.0542f, -0.0002f));
        raceFitProfile.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0.0226f, 0.1908f, -0.0065f));
        raceFitProfile.Calibration["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0.0024f, 0.0853f, 0.0004f));
        raceFitProfile.Calibration["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0.0019f, 0.0578f, -0.0007f));
        raceFitProfile.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0384f, 0.1996f, -0.0057f));
        raceFitProfile.Calibration["RightHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(0.0001f, 0.0799f, 0.0002f));
        raceFitProfile.Calibration["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0.0001f, 0.0513f, -0.0007f));
        raceFitProfile.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.1028f, 0.1809f, -0.0128f));
        raceFitProfile.Calibration["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0027f, 0.0638f, -0.0006f));
        raceFitProfile.Calibration["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0003f, 0.039f, -0.0006f));
        // UpLeg carries the large sideways x in its first vector: 0.1028 on the left and -0.1028
        // on the right. Leg, Foot and ToeBase have first vectors on the y axis only.
        raceFitProfile.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1721f, 0.1097f, -0.0255f));
        raceFitProfile.Calibration["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.025f, 0.5428f, 0.0522f));
        raceFitProfile.Calibration["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0.027f, 0.4425f, -0.0048f));
        raceFitProfile.Calibration["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.036f, 0.2189f, -0.0067f));
        raceFitProfile.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1721f, 0.1097f, -0.0255f));
        raceFitProfile.Calibration["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.025f, 0.5428f, 0.0522f));
        raceFitProfile.Calibration["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(-0.027f, 0.4425f, -0.0048f));
        raceFitProfile.Calibration["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0.036f, 0.2189f, -0.0067f));
        // HelmetScale and HelmetOffset are literal copies of Head's first and second Fit vectors.
        // Editing Head's entry alone leaves the helmet on the old numbers.
        raceFitProfile.HelmetScale = 1.05f;
        raceFitProfile.HelmetOffset = new Vector3(0.0114f, -0.0059f, -0.0045f);
        // The two axes are perpendicular, since 0.9757·(-0.395) + 0.395·0.9757 = 0. Both lie in
        // the XY plane, and the up axis is the forward axis turned 90 degrees about Z.
        raceFitProfile.HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f);
        raceFitProfile.HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f);
        return raceFitProfile;
    }
}
