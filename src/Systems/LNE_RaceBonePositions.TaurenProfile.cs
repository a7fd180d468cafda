/*
 * Builds the fitting profile for one race as a hard-coded set of values that other parts of
 * LNE_RaceBonePositions can read. A RaceFitProfile is created with helmet settings, then filled
 * with per-bone BoneFit entries in Fit and paired vectors in Calibration, keyed by bone name. Each
 * call builds a new profile, so no state is shared between calls. Bone keys have to match the bone
 * names used wherever the profile is looked up.
 */
using UnityEngine;
using BepInEx;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Static and parameterless, so it can be called before any component instance exists; it
        /// takes no input and its result depends only on the literals below.
        /// </summary>
        private static RaceFitProfile BuildTaurenProfile()
        {
            // HelmetForwardAxis and HelmetUpAxis are perpendicular: their dot product is
            // 0.9757×(-0.3950) + 0.3950×0.9757 = 0, and the up axis is the forward axis turned 90°
            // about Z. Any edit to one should keep this relationship with the other.
            var p = new RaceFitProfile
            {
                HelmetScale = 1.5500f,
                HelmetOffset = new Vector3(0.0034f, -0.0691f, -0.0067f),
                HelmetForwardAxis = new Vector3(0.9757f, 0.3950f, 0.0000f),
                HelmetUpAxis = new Vector3(-0.3950f, 0.9757f, 0.0000f),
            };

            // Each BoneFit takes two Vector3 values and a Quaternion written as (x, y, z, w).
            // Every quaternion in this file is close to unit length; here 0.1765² + 0.9843² ≈
            // 1.0000. That is a turn of about 20° about the negative X axis, since 2·acos(0.9843)
            // ≈ 20.3°.
            p.Fit["Hips"] = new BoneFit(
                new Vector3(1.6150f, 0.8400f, 1.2761f),
                new Vector3(0.0000f, -0.0771f, -0.0432f),
                new Quaternion(-0.1765f, 0.0000f, 0.0000f, 0.9843f));

            // The spine entries rotate only about X, with the angle growing up the chain: Spine
            // about 1.5°, Spine1 about 5.7°, and Spine2 about 27° from 2·acos(0.9714).
            p.Fit["Spine"] = new BoneFit(
                new Vector3(1.4637f, 0.8000f, 1.6044f),
                new Vector3(0.0000f, -0.0004f, 0.0153f),
                new Quaternion(0.0129f, 0.0000f, 0.0000f, 0.9999f));

            p.Fit["Spine1"] = new BoneFit(
                new Vector3(1.9303f, 1.3260f, 1.5141f),
                new Vector3(0.0000f, -0.0011f, 0.0374f),
                new Quaternion(0.0494f, 0.0000f, 0.0000f, 0.9988f));

            p.Fit["Spine2"] = new BoneFit(
                new Vector3(1.5410f, 1.3750f, 1.7633f),
                new Vector3(0.0000f, 0.0000f, 0.0324f),
                new Quaternion(0.2374f, 0.0000f, 0.0000f, 0.9714f));

            // Neck has the largest rotation among the spine entries, about 51° from
            // 2·acos(0.9012), plus a small Z component. Of all Fit entries, this has the largest
            // first-vector Y value, 2.4.
            p.Fit["Neck"] = new BoneFit(
                new Vector3(1.6606f, 2.4000f, 1.8371f),
                new Vector3(0.0000f, 0.0000f, -0.0023f),
                new Quaternion(0.4330f, 0.0000f, 0.0178f, 0.9012f));

            // The Head values repeat the helmet settings: the first vector is HelmetScale (1.55)
            // on all three axes, and the second vector equals HelmetOffset exactly. Changing only
            // one of the two places makes them disagree.
            p.Fit["Head"] = new BoneFit(
                new Vector3(1.5500f, 1.5500f, 1.5500f),
                new Vector3(0.0034f, -0.0691f, -0.0067f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            // Jaw gets a neutral entry: one on each axis, a zero vector and the identity
            // quaternion (w = 1). It is still set explicitly, so the key is present in Fit.
            p.Fit["Jaw"] = new BoneFit(
                new Vector3(1.0000f, 1.0000f, 1.0000f),
                new Vector3(0.0000f, 0.0000f, 0.0000f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            // Left and right entries mirror across X. The first vector is identical, the second
            // vector's X is negated, and the quaternion's Y and Z are negated, which is the
            // reflection of a rotation through the YZ plane. Here 0.0219 flips to -0.0219.
            p.Fit["LeftShoulder"] = new BoneFit(
                new Vector3(2.3211f, 2.2840f, 2.4000f),
                new Vector3(-0.0023f, -0.0252f, -0.0801f),
                new Quaternion(-0.1785f, 0.0000f, -0.0219f, 0.9837f));

            p.Fit["RightShoulder"] = new BoneFit(
                new Vector3(2.3211f, 2.2840f, 2.4000f),
                new Vector3(0.0023f, -0.0252f, -0.0801f),
                new Quaternion(-0.1785f, 0.0000f, 0.0219f, 0.9837f));

            // The arm and forearm pairs use identity rotations, so only their vectors differ
            // between sides, and only in the sign of the second vector's X.
            p.Fit["LeftArm"] = new BoneFit(
                new Vector3(1.9253f, 1.0860f, 2.3583f),
                new Vector3(-0.0102f, 0.0000f, -0.0066f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            p.Fit["RightArm"] = new BoneFit(
                new Vector3(1.9253f, 1.0860f, 2.3583f),
                new Vector3(0.0102f, 0.0000f, -0.0066f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            p.Fit["LeftForeArm"] = new BoneFit(
                new Vector3(2.0519f, 1.7420f, 2.3131f),
                new Vector3(0.0031f, 0.0000f, -0.0564f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            p.Fit["RightForeArm"] = new BoneFit(
                new Vector3(2.0519f, 1.7420f, 2.3131f),
                new Vector3(-0.0031f, 0.0000f, -0.0564f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            // The hands show the full quaternion mirror: Y (0.0079) and Z (0.1365) change sign on
            // the right side while X (0.0275) and W stay the same.
            p.Fit["LeftHand"] = new BoneFit(
                new Vector3(1.9171f, 1.5830f, 2.3424f),
                new Vector3(0.0218f, 0.0164f, -0.0194f),
                new Quaternion(0.0275f, 0.0079f, 0.1365f, 0.9902f));

            p.Fit["RightHand"] = new BoneFit(
                new Vector3(1.9171f, 1.5830f, 2.3424f),
                new Vector3(-0.0218f, 0.0164f, -0.0194f),
                new Quaternion(0.0275f, -0.0079f, -0.1365f, 0.9902f));

            // The leg entries follow the same mirroring rule. Their first vectors have Y values
            // well below X and Z (0.863 against 1.85 and 1.62), unlike the arms.
            p.Fit["LeftUpLeg"] = new BoneFit(
                new Vector3(1.8511f, 0.8630f, 1.6194f),
                new Vector3(0.0285f, 0.0058f, 0.0569f),
                new Quaternion(0.0129f, 0.0000f, 0.1030f, 0.9946f));

            p.Fit["RightUpLeg"] = new BoneFit(
                new Vector3(1.8511f, 0.8630f, 1.6194f),
                new Vector3(-0.0285f, 0.0058f, 0.0569f),
                new Quaternion(0.0129f, 0.0000f, -0.1030f, 0.9946f));

            p.Fit["LeftLeg"] = new BoneFit(
                new Vector3(1.5488f, 0.8000f, 1.4330f),
                new Vector3(0.0148f, -0.0026f, -0.0424f),
                new Quaternion(-0.0735f, 0.0000f, 0.0561f, 0.9957f));

            p.Fit["RightLeg"] = new BoneFit(
                new Vector3(1.5488f, 0.8000f, 1.4330f),
                new Vector3(-0.0148f, -0.0026f, -0.0424f),
                new Quaternion(-0.0735f, 0.0000f, -0.0561f, 0.9957f));

            // The feet reach 2.4 on the first vector's X, the same value as the shoulders' Z and
            // the Neck's Y, and the highest number in any first vector here.
            p.Fit["LeftFoot"] = new BoneFit(
                new Vector3(2.4000f, 1.1240f, 2.0790f),
                new Vector3(-0.0200f, -0.0005f, 0.0606f),
                new Quaternion(-0.0175f, 0.0000f, 0.1237f, 0.9922f));

            p.Fit["RightFoot"] = new BoneFit(
                new Vector3(2.4000f, 1.1240f, 2.0790f),
                new Vector3(0.0200f, -0.0005f, 0.0606f),
                new Quaternion(-0.0175f, 0.0000f, -0.1237f, 0.9922f));

            // The toe entries end the Fit table with identity rotations and mirrored X offsets,
            // for 23 Fit keys in total.
            p.Fit["LeftToeBase"] = new BoneFit(
                new Vector3(1.5115f, 1.7770f, 2.2521f),
                new Vector3(0.0118f, -0.0068f, -0.0290f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            p.Fit["RightToeBase"] = new BoneFit(
                new Vector3(1.5115f, 1.7770f, 2.2521f),
                new Vector3(-0.0118f, -0.0068f, -0.0290f),
                new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            // Calibration stores a pair of Vector3 values per bone name. It has 46 keys, and its
            // key set differs from Fit's: there is no Hips key, and it adds finger bones that have
            // no Fit entry. For chain bones the first vector is usually along Y only, as with
            // Spine's (0, 0.1202, 0).
            p.Calibration["Spine"] = (new Vector3(0.0000f, 0.1202f, 0.0000f), new Vector3(0.0000f, 0.0946f, -0.0351f));
            p.Calibration["Spine1"] = (new Vector3(0.0000f, 0.3014f, 0.0000f), new Vector3(0.0000f, 0.2002f, 0.0052f));
            p.Calibration["Spine2"] = (new Vector3(0.0000f, 0.1508f, 0.0000f), new Vector3(0.0000f, 0.1990f, 0.0197f));
            p.Calibration["Neck"] = (new Vector3(0.0000f, 0.1649f, 0.0000f), new Vector3(0.0000f, 0.2012f, 0.1046f));
            p.Calibration["Head"] = (new Vector3(0.0000f, 0.0788f, 0.0000f), new Vector3(-0.0101f, 0.1976f, 0.2470f));
            // Jaw is the only spine or head entry whose first vector has a non-zero X; both of its
            // vectors lie in the XY plane.
            p.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0.0000f), new Vector3(0.1387f, 0.0221f, 0.0000f));

            // The left shoulder starts the left arm chain, which runs shoulder, arm, forearm,
            // hand, then three joints for each of the five fingers.
            p.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0842f, 0.2493f, 0.0459f));
            p.Calibration["LeftArm"] = (new Vector3(0.0000f, 0.1608f, 0.0000f), new Vector3(0.0247f, 0.3411f, -0.1252f));
            p.Calibration["LeftForeArm"] = (new Vector3(0.0000f, 0.3347f, 0.0000f), new Vector3(0.0000f, 0.3641f, 0.0000f));
            p.Calibration["LeftHand"] = (new Vector3(0.0000f, 0.2737f, 0.0000f), new Vector3(0.0000f, 0.4777f, 0.0000f));
            // Each finger's first joint has a first vector with X and Z parts. Joints 2 and 3 have
            // first vectors along Y only, and they shorten outward, for example Thumb 0.0568 then
            // 0.0463.
            p.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0824f, 0.0212f, 0.0681f));
            p.Calibration["LeftHandThumb2"] = (new Vector3(0.0000f, 0.0568f, 0.0000f), new Vector3(0.0000f, 0.0896f, 0.0000f));
            p.Calibration["LeftHandThumb3"] = (new Vector3(0.0000f, 0.0463f, 0.0000f), new Vector3(0.0000f, 0.0515f, 0.0000f));
            p.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.1110f, -0.0049f), new Vector3(-0.0635f, 0.1757f, 0.0014f));
            p.Calibration["LeftHandIndex2"] = (new Vector3(0.0000f, 0.0531f, 0.0000f), new Vector3(0.0043f, 0.0883f, -0.0051f));
            p.Calibration["LeftHandIndex3"] = (new Vector3(0.0000f, 0.0336f, 0.0000f), new Vector3(0.0020f, 0.0534f, 0.0002f));
            p.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(-0.0635f, 0.1757f, 0.0014f));
            p.Calibration["LeftHandMiddle2"] = (new Vector3(0.0000f, 0.0532f, 0.0000f), new Vector3(-0.0043f, 0.0883f, 0.0050f));
            p.Calibration["LeftHandMiddle3"] = (new Vector3(0.0000f, 0.0361f, 0.0000f), new Vector3(-0.0020f, 0.0534f, -0.0004f));
            p.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0810f, 0.1687f, -0.0027f));
            p.Calibration["LeftHandRing2"] = (new Vector3(0.0000f, 0.0500f, 0.0000f), new Vector3(0.0071f, 0.0928f, 0.0060f));
            p.Calibration["LeftHandRing3"] = (new Vector3(0.0000f, 0.0322f, 0.0000f), new Vector3(0.0009f, 0.0604f, 0.0002f));
            p.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0810f, 0.1687f, -0.0027f));
            p.Calibration["LeftHandPinky2"] = (new Vector3(0.0000f, 0.0396f, 0.0000f), new Vector3(-0.0072f, 0.0928f, -0.0060f));
            p.Calibration["LeftHandPinky3"] = (new Vector3(0.0000f, 0.0244f, 0.0000f), new Vector3(-0.0009f, 0.0604f, -0.0001f));

            // The right side's first vectors mirror the left ones exactly by negating X (0.0765
            // becomes -0.0765). The second vectors do not mirror exactly, so each side has to be
            // edited on its own.
            p.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0842f, 0.2493f, 0.0459f));
            // RightArm's second vector is (-0.0069, 0.3457, -0.1327) while LeftArm's is (0.0247,
            // 0.3411, -0.1252), so the arms differ beyond a sign flip.
            p.Calibration["RightArm"] = (new Vector3(0.0000f, 0.1608f, 0.0000f), new Vector3(-0.0069f, 0.3457f, -0.1327f));
            p.Calibration["RightForeArm"] = (new Vector3(0.0000f, 0.3347f, 0.0000f), new Vector3(0.0000f, 0.3629f, 0.0000f));
            p.Calibration["RightHand"] = (new Vector3(0.0000f, 0.2737f, 0.0000f), new Vector3(0.0000f, 0.4759f, 0.0000f));
            p.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0709f, 0.0008f, 0.0830f));
            p.Calibration["RightHandThumb2"] = (new Vector3(0.0000f, 0.0568f, 0.0000f), new Vector3(0.0000f, 0.0897f, 0.0000f));
            p.Calibration["RightHandThumb3"] = (new Vector3(0.0000f, 0.0463f, 0.0000f), new Vector3(0.0000f, 0.0566f, 0.0000f));
            p.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.1110f, -0.0049f), new Vector3(0.0745f, 0.1782f, 0.0060f));
            p.Calibration["RightHandIndex2"] = (new Vector3(0.0000f, 0.0531f, 0.0000f), new Vector3(-0.0043f, 0.0890f, -0.0051f));
            p.Calibration["RightHandIndex3"] = (new Vector3(0.0000f, 0.0336f, 0.0000f), new Vector3(-0.0020f, 0.0531f, 0.0002f));
            p.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0.0745f, 0.1782f, 0.0060f));
            p.Calibration["RightHandMiddle2"] = (new Vector3(0.0000f, 0.0532f, 0.0000f), new Vector3(0.0043f, 0.0890f, 0.0051f));
            p.Calibration["RightHandMiddle3"] = (new Vector3(0.0000f, 0.0361f, 0.0000f), new Vector3(0.0020f, 0.0531f, -0.0004f));
            p.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0712f, 0.1903f, -0.0157f));
            p.Calibration["RightHandRing2"] = (new Vector3(0.0000f, 0.0500f, 0.0000f), new Vector3(-0.0069f, 0.0901f, 0.0059f));
            p.Calibration["RightHandRing3"] = (new Vector3(0.0000f, 0.0322f, 0.0000f), new Vector3(-0.0008f, 0.0591f, 0.0002f));
            p.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0712f, 0.1903f, -0.0157f));
            p.Calibration["RightHandPinky2"] = (new Vector3(0.0000f, 0.0396f, 0.0000f), new Vector3(0.0070f, 0.0901f, -0.0058f));
            p.Calibration["RightHandPinky3"] = (new Vector3(0.0000f, 0.0244f, 0.0000f), new Vector3(0.0008f, 0.0591f, -0.0001f));

            // The upper legs are the only chain roots whose second vector has a negative Y
            // (-0.0211). The lower leg, foot and toe entries below them have first vectors along Y
            // only.
            p.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.2105f, -0.0211f, -0.0140f));
            p.Calibration["LeftLeg"] = (new Vector3(0.0000f, 0.4739f, 0.0000f), new Vector3(-0.0769f, 0.4003f, -0.0037f));
            p.Calibration["LeftFoot"] = (new Vector3(0.0000f, 0.4700f, 0.0000f), new Vector3(-0.0409f, 0.3538f, -0.0537f));
            p.Calibration["LeftToeBase"] = (new Vector3(0.0000f, 0.2159f, 0.0000f), new Vector3(-0.0662f, 0.2437f, 0.0074f));

            // The right leg mirrors the left leg's first vectors by negating X. The second vectors
            // again differ in magnitude, for example 0.0906 against -0.0769 on RightLeg and
            // LeftLeg.
            p.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.2105f, -0.0211f, -0.0140f));
            p.Calibration["RightLeg"] = (new Vector3(0.0000f, 0.4739f, 0.0000f), new Vector3(0.0906f, 0.3997f, 0.0247f));
            p.Calibration["RightFoot"] = (new Vector3(0.0000f, 0.4700f, 0.0000f), new Vector3(0.0379f, 0.3387f, -0.0495f));
            p.Calibration["RightToeBase"] = (new Vector3(0.0000f, 0.2159f, 0.0000f), new Vector3(0.0532f, 0.2253f, -0.0230f));

            // The caller receives a new, fully populated profile, with every Fit and Calibration
            // entry already set.
            return p;
        }
    }
}
