/*
 * Builds a complete fit profile for one body type of the LNE_RaceBonePositions component and hands
 * it back as a new object. Three groups of data are filled in order. First come per-bone fit
 * values for 23 body bones. Next come paired calibration vectors for 52 bones, including every
 * finger joint. Last come helmet placement values that repeat the head's fit numbers. Left and
 * right entries mirror each other, so editing one side usually means editing its counterpart the
 * same way.
 */
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Static and stateless, so each call returns a freshly built profile. A caller that
        /// changes the result cannot affect later calls.
        /// </summary>
        private static RaceFitProfile BuildEnanoProfile()
        {
            // The returned object is populated only by the assignments below, so any bone not
            // given a key here is simply absent from that table.
            RaceFitProfile profile = new RaceFitProfile();
            // Each BoneFit takes two Vector3 values and a Quaternion. The quaternions here are all
            // close to unit length; for example, 0.0455² + 0.999² ≈ 1.000.
            profile.Fit["Hips"] = new BoneFit(new Vector3(1.207f, 0.809f, 1.059f), new Vector3(0f, -0.0009f, -0.002f), new Quaternion(0.0455f, 0f, 0f, 0.999f));
            profile.Fit["Spine"] = new BoneFit(new Vector3(1.347f, 0.807f, 1.221f), new Vector3(0f, 0.0001f, 0.0095f), new Quaternion(-0.0036f, 0f, 0f, 1f));
            profile.Fit["Spine1"] = new BoneFit(new Vector3(1.611f, 0.805f, 1.089f), new Vector3(0f, 0.0001f, -0.0093f), new Quaternion(-0.0394f, 0f, 0f, 0.9992f));
            profile.Fit["Spine2"] = new BoneFit(new Vector3(1.161f, 0.883f, 1.086f), new Vector3(0f, -0.0002f, -0.0017f), new Quaternion(-0.0305f, 0f, 0f, 0.9995f));
            profile.Fit["Neck"] = new BoneFit(new Vector3(1.1f, 0.863f, 1.063f), new Vector3(0f, 0.008f, -0.0492f), new Quaternion(0.0789f, 0f, 0.0268f, 0.9965f));
            // The Head's first vector (1.04 on every axis) and second vector are copied into
            // HelmetScale and HelmetOffset at the end. Keep those fields in step with this line.
            profile.Fit["Head"] = new BoneFit(new Vector3(1.04f, 1.04f, 1.04f), new Vector3(0.0014f, -0.0289f, 0f), new Quaternion(0f, 0f, 0f, 1f));
            // Jaw gets all ones, all zeros and the identity rotation, so its fit entry holds
            // neutral values. It still has a separate Calibration entry below.
            profile.Fit["Jaw"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f));
            // Right-side entries mirror left ones: the first vector is identical, the second
            // vector's x is negated, and the quaternion's z is negated. RightShoulder, for
            // example, uses 0.0038 and -0.0014 where LeftShoulder uses -0.0038 and 0.0014.
            profile.Fit["LeftShoulder"] = new BoneFit(new Vector3(1.013f, 1.06f, 0.984f), new Vector3(-0.0038f, -0.0013f, -0.0138f), new Quaternion(-0.0459f, 0f, 0.0014f, 0.9989f));
            profile.Fit["RightShoulder"] = new BoneFit(new Vector3(1.013f, 1.06f, 0.984f), new Vector3(0.0038f, -0.0013f, -0.0138f), new Quaternion(-0.0459f, 0f, -0.0014f, 0.9989f));
            profile.Fit["LeftArm"] = new BoneFit(new Vector3(1.111f, 0.837f, 0.838f), new Vector3(-0.0009f, 0.0003f, -0.0201f), new Quaternion(0.0065f, 0f, 0.0001f, 1f));
            profile.Fit["RightArm"] = new BoneFit(new Vector3(1.111f, 0.837f, 0.838f), new Vector3(0.0009f, 0.0003f, -0.0201f), new Quaternion(0.0065f, 0f, -0.0001f, 1f));
            profile.Fit["LeftForeArm"] = new BoneFit(new Vector3(1.164f, 0.824f, 1.14f), new Vector3(-0.0005f, 0f, 0.0037f), new Quaternion(-0.0064f, 0f, 0.0007f, 1f));
            profile.Fit["RightForeArm"] = new BoneFit(new Vector3(1.164f, 0.824f, 1.14f), new Vector3(0.0005f, 0f, 0.0037f), new Quaternion(-0.0064f, 0f, -0.0007f, 1f));
            // The hands break the simpler pattern: the mirrored RightHand negates both the y and
            // the z of the quaternion, not z alone.
            profile.Fit["LeftHand"] = new BoneFit(new Vector3(1.05f, 0.889f, 1.11f), new Vector3(0.0044f, 0.0001f, -0.0002f), new Quaternion(-0.0193f, -0.0014f, 0.0116f, 0.9997f));
            profile.Fit["RightHand"] = new BoneFit(new Vector3(1.05f, 0.889f, 1.11f), new Vector3(-0.0044f, 0.0001f, -0.0002f), new Quaternion(-0.0193f, 0.0014f, -0.0116f, 0.9997f));
            profile.Fit["LeftUpLeg"] = new BoneFit(new Vector3(1.35f, 0.814f, 1.087f), new Vector3(0.0111f, -0.0004f, -0.0036f), new Quaternion(-0.0174f, 0f, -0.0115f, 0.9998f));
            profile.Fit["RightUpLeg"] = new BoneFit(new Vector3(1.35f, 0.814f, 1.087f), new Vector3(-0.0111f, -0.0004f, -0.0036f), new Quaternion(-0.0174f, 0f, 0.0115f, 0.9998f));
            profile.Fit["LeftLeg"] = new BoneFit(new Vector3(1.231f, 0.811f, 1.117f), new Vector3(0.0045f, -0.0001f, -0.0011f), new Quaternion(-0.0097f, 0f, -0.0104f, 0.9999f));
            profile.Fit["RightLeg"] = new BoneFit(new Vector3(1.231f, 0.811f, 1.117f), new Vector3(-0.0045f, -0.0001f, -0.0011f), new Quaternion(-0.0097f, 0f, 0.0104f, 0.9999f));
            profile.Fit["LeftFoot"] = new BoneFit(new Vector3(1.349f, 0.944f, 0.851f), new Vector3(0.0006f, 0.0005f, -0.005f), new Quaternion(0.0463f, 0f, -0.0012f, 0.9989f));
            profile.Fit["RightFoot"] = new BoneFit(new Vector3(1.349f, 0.944f, 0.851f), new Vector3(-0.0006f, 0.0005f, -0.005f), new Quaternion(0.0463f, 0f, 0.0012f, 0.9989f));
            // The toe bases use the identity rotation, and their second vector has a sizeable y
            // term (-0.0293), matching the Head's y offset.
            profile.Fit["LeftToeBase"] = new BoneFit(new Vector3(1.266f, 1.323f, 0.996f), new Vector3(0.0065f, -0.0293f, -0.0022f), new Quaternion(0f, 0f, 0f, 1f));
            profile.Fit["RightToeBase"] = new BoneFit(new Vector3(1.266f, 1.323f, 0.996f), new Vector3(-0.0065f, -0.0293f, -0.0022f), new Quaternion(0f, 0f, 0f, 1f));

            // Each Calibration entry is a pair of Vector3 values. Hips has a Fit entry but no
            // Calibration entry. For straight chain bones the first vector has only a y term, and
            // the second vector's y is about 0.8 times it: 0.1202 × 0.807 ≈ 0.097 against the
            // stored 0.0968.
            profile.Calibration["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.0968f, 0.0088f));
            profile.Calibration["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2432f, -0.0018f));
            profile.Calibration["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1211f, -0.0096f));
            profile.Calibration["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1453f, -0.0089f));
            profile.Calibration["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0036f, 0.0671f, 0.0107f));
            // Jaw, shoulders, upper legs and first finger joints have nonzero x in their first
            // vector. The other chain bones have only y.
            profile.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0433f, 0.0726f, 0f));
            // The right-side shoulder entry negates the x of both vectors and keeps y and z, the
            // same mirroring used for every Right* calibration line.
            profile.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0834f, 0.129f, -0.0109f));
            profile.Calibration["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.0005f, 0.1697f, -0.0156f));
            profile.Calibration["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(-0.0001f, 0.2803f, 0.0037f));
            profile.Calibration["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(-0.0003f, 0.2256f, -0.0029f));
            // The finger joints appear only in Calibration, never in Fit. Each finger runs 1 to 3,
            // and joints 2 and 3 carry only a y term in their first vector.
            profile.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0538f, 0.0353f, 0.015f));
            profile.Calibration["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0054f, 0.0541f, 0.0009f));
            profile.Calibration["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0024f, 0.0415f, 0.0024f));
            profile.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(-0.043f, 0.0982f, -0.0081f));
            profile.Calibration["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(-0.0023f, 0.0458f, 0.0027f));
            profile.Calibration["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(-0.0011f, 0.0296f, 0.002f));
            profile.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(-0.0128f, 0.1057f, -0.0082f));
            profile.Calibration["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0012f, 0.0453f, 0.0018f));
            profile.Calibration["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0008f, 0.0318f, 0.002f));
            profile.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0189f, 0.11f, -0.0065f));
            profile.Calibration["LeftHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(-0.0001f, 0.0424f, 0.0018f));
            profile.Calibration["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0001f, 0.0284f, 0.0013f));
            profile.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0524f, 0.099f, -0.01f));
            profile.Calibration["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0.0013f, 0.0341f, 0.0019f));
            profile.Calibration["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0.0002f, 0.0214f, 0.0015f));
            // From here the right arm and hand repeat the left values with x negated. Any change
            // to a left entry needs the same change here to stay symmetric.
            profile.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0834f, 0.129f, -0.0109f));
            profile.Calibration["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.0005f, 0.1697f, -0.0156f));
            profile.Calibration["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0.0001f, 0.2803f, 0.0037f));
            profile.Calibration["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0.0003f, 0.2256f, -0.0029f));
            profile.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0538f, 0.0353f, 0.015f));
            profile.Calibration["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0.0054f, 0.0541f, 0.0009f));
            profile.Calibration["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0.0024f, 0.0415f, 0.0024f));
            profile.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0.043f, 0.0982f, -0.0081f));
            profile.Calibration["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0.0023f, 0.0458f, 0.0027f));
            profile.Calibration["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0.0011f, 0.0296f, 0.002f));
            profile.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0.0128f, 0.1057f, -0.0082f));
            profile.Calibration["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0.0012f, 0.0453f, 0.0018f));
            profile.Calibration["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0.0008f, 0.0318f, 0.002f));
            profile.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0189f, 0.11f, -0.0065f));
            profile.Calibration["RightHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(0.0001f, 0.0424f, 0.0018f));
            profile.Calibration["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0.0001f, 0.0284f, 0.0013f));
            profile.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0524f, 0.099f, -0.01f));
            profile.Calibration["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0013f, 0.0341f, 0.0019f));
            profile.Calibration["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0002f, 0.0214f, 0.0015f));
            // Leg entries follow the same x-negation mirroring. LeftUpLeg and RightUpLeg are the
            // only leg bones with nonzero x and z in their first vector.
            profile.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1235f, 0.092f, 0.0022f));
            profile.Calibration["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.0089f, 0.3853f, -0.0135f));
            profile.Calibration["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0.008f, 0.3811f, -0.0074f));
            profile.Calibration["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0.0005f, 0.2029f, 0.0189f));
            profile.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1235f, 0.092f, 0.0022f));
            profile.Calibration["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.0089f, 0.3853f, -0.0135f));
            profile.Calibration["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(-0.008f, 0.3811f, -0.0074f));
            profile.Calibration["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0005f, 0.2029f, 0.0189f));
            // HelmetScale is a single float, equal to each component of the Head fit's first
            // vector.
            profile.HelmetScale = 1.04f;
            // This vector is identical to the Head fit's second vector.
            profile.HelmetOffset = new Vector3(0.0014f, -0.0289f, 0f);
            // The forward and up axes lie in the xy plane and are perpendicular: 0.9757 × -0.395 +
            // 0.395 × 0.9757 = 0. The up axis is the forward axis turned a quarter turn about z.
            // Neither has unit length, since each has a magnitude of about 1.053.
            profile.HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f);
            profile.HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f);
            // The profile is returned with all three groups set. No step here checks the data or
            // normalizes it.
            return profile;
        }
    }
}
