/*
 * Builds the fixed bone-fitting data for one race as a RaceFitProfile, read by other code in the
 * partial LNE_RaceBonePositions class. The profile holds three things. The first is a Fit table
 * that gives each of 23 body bones a scale, an offset and a rotation. The second is a Calibration
 * table that maps bones, including every finger joint, to a pair of vectors. The third is a set of
 * helmet settings. Nothing is computed, and no instance state is touched.
 */
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Static and private, so only code inside LNE_RaceBonePositions can call it, and it needs
        /// no component instance. Each call returns a newly built profile, so changing one result
        /// does not change the next call's result. Fit names bones from Hips to the toes but no
        /// finger joints. Calibration names every finger joint but has no Hips entry, so the two
        /// tables do not share the same key set.
        /// </summary>
        private static RaceFitProfile BuildMirmidonProfile()
        {
            return new RaceFitProfile
            {
                Fit =
                {
                    ["Hips"] = new BoneFit(new Vector3(0.821f, 1.050f, 1.111f), new Vector3(0f, 0.0011f, 0.0101f), new Quaternion(0.0352f, 0f, 0f, 0.9994f)),
                    ["Spine"] = new BoneFit(new Vector3(1.066f, 1.408f, 1.151f), new Vector3(0f, -0.0044f, 0.0704f), new Quaternion(0.1010f, 0f, 0f, 0.9949f)),
                    ["Spine1"] = new BoneFit(new Vector3(1.234f, 1.439f, 1.001f), new Vector3(0f, -0.0023f, 0.0431f), new Quaternion(0.0563f, 0f, 0f, 0.9984f)),
                    ["Spine2"] = new BoneFit(new Vector3(1.263f, 1.404f, 1.228f), new Vector3(0f, 0.0016f, 0.0358f), new Quaternion(0.1362f, 0f, 0f, 0.9907f)),
                    ["Neck"] = new BoneFit(new Vector3(1.182f, 1.854f, 1.164f), new Vector3(0f, -0.0021f, 0.0126f), new Quaternion(0.0768f, 0f, 0.0268f, 0.9967f)),
                    ["Head"] = new BoneFit(new Vector3(1.1f, 1.1f, 1.1f), new Vector3(-0.0817f, -0.1473f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["Jaw"] = new BoneFit(new Vector3(1.0f, 1.0f, 1.0f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftShoulder"] = new BoneFit(new Vector3(1.123f, 1.360f, 1.596f), new Vector3(0.0136f, 0.010f, 0.0332f), new Quaternion(-0.1420f, 0f, 0.0091f, 0.9898f)),
                    ["RightShoulder"] = new BoneFit(new Vector3(1.123f, 1.360f, 1.596f), new Vector3(-0.0136f, 0.010f, 0.0332f), new Quaternion(-0.1420f, 0f, -0.0091f, 0.9898f)),
                    ["LeftArm"] = new BoneFit(new Vector3(0.960f, 1.053f, 0.772f), new Vector3(0.0143f, 0f, -0.0219f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightArm"] = new BoneFit(new Vector3(0.960f, 1.053f, 0.772f), new Vector3(-0.0143f, 0f, -0.0219f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftForeArm"] = new BoneFit(new Vector3(1.090f, 0.552f, 1.254f), new Vector3(0.020f, 0f, 0.0098f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightForeArm"] = new BoneFit(new Vector3(1.090f, 0.552f, 1.254f), new Vector3(-0.020f, 0f, 0.0098f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftHand"] = new BoneFit(new Vector3(1.068f, 1.763f, 1.383f), new Vector3(-0.0184f, 0.0021f, -0.0080f), new Quaternion(0.0190f, 0f, -0.0487f, 0.9986f)),
                    ["RightHand"] = new BoneFit(new Vector3(1.068f, 1.763f, 1.383f), new Vector3(0.0184f, 0.0021f, -0.0080f), new Quaternion(0.0190f, 0f, 0.0487f, 0.9986f)),
                    ["LeftUpLeg"] = new BoneFit(new Vector3(1.627f, 1.046f, 1.114f), new Vector3(0.0238f, 0.0023f, 0.0165f), new Quaternion(-0.0805f, 0f, -0.0077f, 0.9967f)),
                    ["RightUpLeg"] = new BoneFit(new Vector3(1.627f, 1.046f, 1.114f), new Vector3(-0.0238f, 0.0023f, 0.0165f), new Quaternion(-0.0805f, 0f, 0.0077f, 0.9967f)),
                    ["LeftLeg"] = new BoneFit(new Vector3(1.502f, 0.962f, 1.158f), new Vector3(0.0083f, 0.0380f, 0.0157f), new Quaternion(-0.5547f, 0f, -0.0022f, 0.8321f)),
                    ["RightLeg"] = new BoneFit(new Vector3(1.502f, 0.962f, 1.158f), new Vector3(-0.0083f, 0.0380f, 0.0157f), new Quaternion(-0.5547f, 0f, 0.0022f, 0.8321f)),
                    ["LeftFoot"] = new BoneFit(new Vector3(1.083f, 1.588f, 0.926f), new Vector3(0.0021f, 0.0137f, -0.0140f), new Quaternion(0.8881f, 0f, 0.0797f, -0.4528f)),
                    ["RightFoot"] = new BoneFit(new Vector3(1.083f, 1.588f, 0.926f), new Vector3(-0.0021f, 0.0137f, -0.0140f), new Quaternion(0.8881f, 0f, -0.0797f, -0.4528f)),
                    ["LeftToeBase"] = new BoneFit(new Vector3(0.993f, 1.471f, 0.997f), new Vector3(-0.0116f, -0.0587f, -0.0117f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightToeBase"] = new BoneFit(new Vector3(0.993f, 1.471f, 0.997f), new Vector3(0.0116f, -0.0587f, -0.0117f), new Quaternion(0f, 0f, 0f, 1f))
                },
                Calibration =
                {
                    ["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1259f, 0.0089f)),
                    ["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.4158f, 0.0853f)),
                    ["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.2156f, 0.0244f)),
                    ["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.2230f, 0.0625f)),
                    ["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0078f, 0.1442f, 0.0224f)),
                    ["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0902f, 0.0454f, 0f)),
                    ["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0826f, 0.2185f, 0.0748f)),
                    ["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.0039f, 0.2099f, -0.0615f)),
                    ["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3523f, 0f)),
                    ["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.1512f, 0f)),
                    ["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0503f, 0.0559f, 0.0184f)),
                    ["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0033f, 0.0736f, 0.0005f)),
                    ["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0.0199f, 0.0392f, -0.0058f)),
                    ["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.1110f, -0.0049f), new Vector3(-0.0668f, 0.2095f, -0.0038f)),
                    ["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0.0011f, 0.0533f, 0.0025f)),
                    ["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0.0008f, 0.0320f, 0.0151f)),
                    ["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.2116f, 0f)),
                    ["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0.0029f, 0.0531f, 0.0127f)),
                    ["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0138f, 0.0318f, 0.0139f)),
                    ["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0253f, 0.2058f, 0.0068f)),
                    ["LeftHandRing2"] = (new Vector3(0f, 0.0500f, 0f), new Vector3(-0.0017f, 0.0543f, 0.0122f)),
                    ["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0168f, 0.0307f, 0.0141f)),
                    ["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0481f, 0.2002f, 0.0122f)),
                    ["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0099f, 0.0554f, 0.0050f)),
                    ["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0167f, 0.0308f, 0.0148f)),
                    ["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0826f, 0.2185f, 0.0748f)),
                    ["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.0039f, 0.2099f, -0.0615f)),
                    ["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3523f, 0f)),
                    ["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.1512f, 0f)),
                    ["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0503f, 0.0559f, 0.0184f)),
                    ["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0.0033f, 0.0736f, 0.0005f)),
                    ["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0199f, 0.0392f, -0.0058f)),
                    ["RightHandIndex1"] = (new Vector3(0.0396f, 0.1110f, -0.0049f), new Vector3(0.0668f, 0.2095f, -0.0038f)),
                    ["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(-0.0011f, 0.0533f, 0.0025f)),
                    ["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(-0.0008f, 0.0320f, 0.0151f)),
                    ["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.2116f, 0f)),
                    ["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0029f, 0.0531f, 0.0127f)),
                    ["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0.0138f, 0.0318f, 0.0139f)),
                    ["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0253f, 0.2058f, 0.0068f)),
                    ["RightHandRing2"] = (new Vector3(0f, 0.0500f, 0f), new Vector3(0.0017f, 0.0543f, 0.0122f)),
                    ["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0.0168f, 0.0307f, 0.0141f)),
                    ["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0481f, 0.2002f, 0.0122f)),
                    ["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0.0099f, 0.0554f, 0.0050f)),
                    ["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0.0167f, 0.0308f, 0.0148f)),
                    ["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.0058f, 0.1258f, 0.0164f)),
                    ["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.0076f, 0.4891f, -0.0796f)),
                    ["LeftFoot"] = (new Vector3(0f, 0.4700f, 0f), new Vector3(-0.0052f, 0.1737f, -0.4167f)),
                    ["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0864f, -0.2281f, -0.2373f)),
                    ["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.0058f, 0.1258f, 0.0164f)),
                    ["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.0076f, 0.4891f, -0.0796f)),
                    ["RightFoot"] = (new Vector3(0f, 0.4700f, 0f), new Vector3(-0.0084f, 0.1739f, -0.4179f)),
                    ["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.1360f, -0.2185f, -0.2303f))
                },
                HelmetScale = 1.1f,
                HelmetOffset = new Vector3(-0.0817f, -0.1473f, 0f),
                HelmetForwardAxis = new Vector3(0.9757f, 0.3950f, 0f),
                HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f)
            };
        }
    }
}
