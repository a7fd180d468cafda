/*
 * Builds one race's fixed fitting table as a RaceFitProfile, from constants only, with no input
 * and no shared state. The Fit map gives each body bone a BoneFit made of two vectors and a
 * rotation, and the Calibration map gives each bone, fingers included, a pair of vectors. Four
 * helmet values complete the profile. The partial class gets this data from the method and uses it
 * elsewhere, and right-side entries mirror the left ones by sign.
 */
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Right-side entries mirror their left twins, and any edit to one side should be copied to
        /// the other. The first vector stays the same, the x of each offset and calibration vector
        /// is negated, and the quaternion's z is negated (LeftHand z 0.0074, RightHand z -0.0074).
        /// The calibration pairs also follow a length rule: the second vector is about as long as
        /// the first times the y scale in Fit of the bone listed before it. For Spine1, 0.2146 /
        /// 0.3014 ≈ 0.712, which is Spine's y. For Head, |(-0.0031, 0.0551, -0.0128)| ≈ 0.0567, and
        /// 0.0567 / 0.0788 ≈ 0.719, which is Neck's y.
        /// </summary>
        private static RaceFitProfile BuildDvergrProfile()
        {
            // Fit and Calibration use nested indexer initializers, so they write into collections
            // the new RaceFitProfile already holds rather than creating new ones. Those
            // collections must therefore be non-null after construction. For a dictionary, a
            // repeated key would overwrite the earlier value instead of throwing. The two key sets
            // differ: Hips appears only in Fit, and the finger bones appear only in Calibration. A
            // lookup for a bone missing from one map has to be handled by whatever reads the
            // profile. The Head fit's uniform 1.4 scale and its offset are the same numbers as
            // HelmetScale and HelmetOffset, so changing one without the other puts them out of
            // step.
            var p = new RaceFitProfile
            {
                Fit =
                {
                    ["Hips"]        = new BoneFit(new Vector3(1.692f,0.885f,1.106f),   new Vector3(0f, 0f, 0f),          new Quaternion(0f, 0f, 0f, 1f)),
                    ["Spine"]       = new BoneFit(new Vector3(1.287f,0.712f,1.098f),   new Vector3(0f, 0f, -0.0047f),     new Quaternion(-0.0214f, 0f, 0f, 0.9998f)),
                    ["Spine1"]      = new BoneFit(new Vector3(1.602f,0.919f,1.182f),   new Vector3(0f, 0f, 0.0003f),      new Quaternion(-0.0097f, 0f, 0f, 1f)),
                    ["Spine2"]      = new BoneFit(new Vector3(1.579f,1.04f,1.23f),     new Vector3(0f, 0f, 0.0371f),      new Quaternion(0.0879f, 0f, 0f, 0.9961f)),
                    ["Neck"]        = new BoneFit(new Vector3(1.49f,0.719f,1.315f),    new Vector3(0f, 0f, 0f),           new Quaternion(-0.114f, 0f, 0.0271f, 0.9931f)),
                    ["Head"]        = new BoneFit(new Vector3(1.4f,1.4f,1.4f),          new Vector3(-0.0634f,-0.0536f,-0.006f),new Quaternion(0f, 0f, 0f, 1f)),
                    ["Jaw"]         = new BoneFit(new Vector3(1f,1f,1f),                new Vector3(0f, 0f, 0f),           new Quaternion(0f, 0f, 0f, 1f)),

                    ["LeftShoulder"]= new BoneFit(new Vector3(1f,1.166f,1f),            new Vector3(0f, 0f, 0f),           new Quaternion(-0.0471f, 0f, 0.0084f, 0.9989f)),
                    ["RightShoulder"]= new BoneFit(new Vector3(1f,1.166f,1f),           new Vector3(0f, 0f, 0f),           new Quaternion(-0.0471f, 0f, -0.0084f, 0.9989f)),
                    ["LeftArm"]     = new BoneFit(new Vector3(0.937f,1.088f,0.816f),    new Vector3(0.0014f,0f,-0.0207f),  new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightArm"]    = new BoneFit(new Vector3(0.937f,1.088f,0.816f),    new Vector3(-0.0014f,0f,-0.0207f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftForeArm"] = new BoneFit(new Vector3(1.006f,1.059f,1.019f),    new Vector3(0.0018f,0f,-0.0003f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightForeArm"]= new BoneFit(new Vector3(1.006f,1.059f,1.019f),    new Vector3(-0.0018f,0f,-0.0003f),new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftHand"]    = new BoneFit(new Vector3(0.884f,0.781f,0.853f),    new Vector3(0.0008f,0f,0.0011f),  new Quaternion(-0.0029f, 0f, 0.0074f, 1f)),
                    ["RightHand"]   = new BoneFit(new Vector3(0.884f,0.781f,0.853f),    new Vector3(-0.0008f,0f,0.0011f), new Quaternion(-0.0029f, 0f, -0.0074f, 1f)),

                    ["LeftUpLeg"]   = new BoneFit(new Vector3(1.506f,0.862f,1.086f),    new Vector3(0.0133f,-0.0004f,0.0029f),new Quaternion(-0.0093f, 0f, -0.0162f, 0.9998f)),
                    ["RightUpLeg"]  = new BoneFit(new Vector3(1.506f,0.862f,1.086f),    new Vector3(-0.0133f,-0.0004f,0.0029f),new Quaternion(-0.0093f, 0f, 0.0162f, 0.9998f)),
                    ["LeftLeg"]     = new BoneFit(new Vector3(1.138f,0.521f,1.026f),    new Vector3(-0.0039f,-0.0006f,-0.0069f),new Quaternion(-0.042f, 0f, 0.0079f, 0.9991f)),
                    ["RightLeg"]    = new BoneFit(new Vector3(1.138f,0.521f,1.026f),    new Vector3(0.0039f,-0.0006f,-0.0069f), new Quaternion(-0.042f, 0f, -0.0079f, 0.9991f)),
                    ["LeftFoot"]    = new BoneFit(new Vector3(1.048f,1.005f,0.773f),    new Vector3(-0.0037f,0.0004f,-0.0028f),new Quaternion(0.0723f, 0f, -0.0011f, 0.9974f)),
                    ["RightFoot"]   = new BoneFit(new Vector3(1.048f,1.005f,0.773f),    new Vector3(0.0037f,0.0004f,-0.0028f), new Quaternion(0.0723f, 0f, 0.0011f, 0.9974f)),
                    ["LeftToeBase"] = new BoneFit(new Vector3(0.974f,1.116f,0.882f),    new Vector3(0.005f,-0.0004f,-0.0016f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightToeBase"]= new BoneFit(new Vector3(0.974f,1.116f,0.882f),    new Vector3(-0.005f,-0.0004f,-0.0016f),new Quaternion(0f, 0f, 0f, 1f)),
                },
                Calibration =
                {
                    ["Spine"]       = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1064f, 0f)),
                    ["Spine1"]      = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2146f, -0.0092f)),
                    ["Spine2"]      = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1386f, -0.0027f)),
                    ["Neck"]        = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1689f, 0.0301f)),
                    ["Head"]        = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0031f, 0.0551f, -0.0128f)),
                    ["Jaw"]         = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.1029f, 0.0432f, 0f)),
                    ["LeftShoulder"]= (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.1105f, 0.1223f, 0.0307f)),
                    ["LeftArm"]     = (new Vector3(0f, 0.1608f, 0f),       new Vector3(-0.0031f, 0.1866f, -0.0176f)),
                    ["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f),       new Vector3(0f, 0.3643f, 0f)),
                    ["LeftHand"]    = (new Vector3(0f, 0.2737f, 0f),       new Vector3(0f, 0.29f, 0f)),
                    ["LeftHandThumb1"]  = (new Vector3(-0.0496f,0.0415f,0.0152f),  new Vector3(-0.0447f,0.0324f,0.0137f)),
                    ["LeftHandThumb2"]  = (new Vector3(0f,0.0568f,0f),             new Vector3(-0.0032f,0.0468f,0.0007f)),
                    ["LeftHandThumb3"]  = (new Vector3(0f,0.0463f,0f),             new Vector3(-0.0015f,0.0368f,0.001f)),
                    ["LeftHandIndex1"]  = (new Vector3(-0.0396f,0.111f,-0.0049f),  new Vector3(-0.0356f,0.0866f,-0.0044f)),
                    ["LeftHandIndex2"]  = (new Vector3(0f,0.0531f,0f),             new Vector3(-0.0014f,0.0418f,0.0004f)),
                    ["LeftHandIndex3"]  = (new Vector3(0f,0.0336f,0f),             new Vector3(-0.0007f,0.0266f,0.0009f)),
                    ["LeftHandMiddle1"] = (new Vector3(-0.0117f,0.1193f,-0.0046f), new Vector3(-0.0105f,0.0931f,-0.0041f)),
                    ["LeftHandMiddle2"] = (new Vector3(0f,0.0532f,0f),             new Vector3(-0.0008f,0.0416f,-0.0003f)),
                    ["LeftHandMiddle3"] = (new Vector3(0f,0.0361f,0f),             new Vector3(-0.0005f,0.0284f,0.0009f)),
                    ["LeftHandRing1"]   = (new Vector3(0.0175f,0.1246f,-0.0033f),  new Vector3(0.0158f,0.0972f,-0.003f)),
                    ["LeftHandRing2"]   = (new Vector3(0f,0.05f,0f),               new Vector3(-0.0002f,0.039f,-0.0002f)),
                    ["LeftHandRing3"]   = (new Vector3(0f,0.0322f,0f),             new Vector3(-0.0001f,0.0253f,0.0008f)),
                    ["LeftHandPinky1"]  = (new Vector3(0.0485f,0.1126f,-0.0073f),  new Vector3(0.0436f,0.0878f,-0.0066f)),
                    ["LeftHandPinky2"]  = (new Vector3(0f,0.0396f,0f),             new Vector3(0.0006f,0.031f,0.0004f)),
                    ["LeftHandPinky3"]  = (new Vector3(0f,0.0244f,0f),             new Vector3(0.0001f,0.0192f,0.0006f)),
                    ["RightShoulder"]= (new Vector3(-0.0765f,0.1434f,-0.0029f), new Vector3(-0.1105f,0.1223f,0.0307f)),
                    ["RightArm"]     = (new Vector3(0f,0.1608f,0f),         new Vector3(0.0031f,0.1866f,-0.0176f)),
                    ["RightForeArm"] = (new Vector3(0f,0.3347f,0f),         new Vector3(0f,0.3643f,0f)),
                    ["RightHand"]    = (new Vector3(0f,0.2737f,0f),         new Vector3(0f,0.29f,0f)),
                    ["RightHandThumb1"]  = (new Vector3(0.0496f,0.0415f,0.0152f),  new Vector3(0.0447f,0.0324f,0.0137f)),
                    ["RightHandThumb2"]  = (new Vector3(0f,0.0568f,0f),            new Vector3(0.0032f,0.0468f,0.0007f)),
                    ["RightHandThumb3"]  = (new Vector3(0f,0.0463f,0f),            new Vector3(0.0015f,0.0368f,0.001f)),
                    ["RightHandIndex1"]  = (new Vector3(0.0396f,0.111f,-0.0049f),  new Vector3(0.0356f,0.0866f,-0.0044f)),
                    ["RightHandIndex2"]  = (new Vector3(0f,0.0531f,0f),            new Vector3(0.0014f,0.0418f,0.0004f)),
                    ["RightHandIndex3"]  = (new Vector3(0f,0.0336f,0f),            new Vector3(0.0007f,0.0266f,0.0009f)),
                    ["RightHandMiddle1"] = (new Vector3(0.0117f,0.1193f,-0.0046f), new Vector3(0.0105f,0.0931f,-0.0041f)),
                    ["RightHandMiddle2"] = (new Vector3(0f,0.0532f,0f),            new Vector3(0.0008f,0.0416f,-0.0003f)),
                    ["RightHandMiddle3"] = (new Vector3(0f,0.0361f,0f),            new Vector3(0.0005f,0.0284f,0.0009f)),
                    ["RightHandRing1"]   = (new Vector3(-0.0175f,0.1246f,-0.0033f), new Vector3(-0.0158f,0.0972f,-0.003f)),
                    ["RightHandRing2"]   = (new Vector3(0f,0.05f,0f),              new Vector3(0.0002f,0.039f,-0.0002f)),
                    ["RightHandRing3"]   = (new Vector3(0f,0.0322f,0f),            new Vector3(0.0001f,0.0253f,0.0008f)),
                    ["RightHandPinky1"]  = (new Vector3(-0.0485f,0.1126f,-0.0073f), new Vector3(-0.0436f,0.0878f,-0.0066f)),
                    ["RightHandPinky2"]  = (new Vector3(0f,0.0396f,0f),            new Vector3(-0.0006f,0.031f,0.0004f)),
                    ["RightHandPinky3"]  = (new Vector3(0f,0.0244f,0f),            new Vector3(-0.0001f,0.0192f,0.0006f)),
                    ["LeftUpLeg"]    = (new Vector3(0.1028f,0.1145f,-0.0053f),   new Vector3(0.1325f,0.1031f,-0.0058f)),
                    ["LeftLeg"]      = (new Vector3(0f,0.4739f,0f),              new Vector3(0.0132f,0.408f,-0.0076f)),
                    ["LeftFoot"]     = (new Vector3(0f,0.47f,0f),                new Vector3(-0.0039f,0.2437f,-0.0205f)),
                    ["LeftToeBase"]  = (new Vector3(0f,0.2159f,0f),              new Vector3(0.0005f,0.2146f,0.0313f)),
                    ["RightUpLeg"]   = (new Vector3(-0.1028f,0.1145f,-0.0053f), new Vector3(-0.1325f,0.1031f,-0.0058f)),
                    ["RightLeg"]     = (new Vector3(0f,0.4739f,0f),              new Vector3(-0.0132f,0.408f,-0.0076f)),
                    ["RightFoot"]    = (new Vector3(0f,0.47f,0f),                new Vector3(0.0039f,0.2437f,-0.0205f)),
                    ["RightToeBase"] = (new Vector3(0f,0.2159f,0f),              new Vector3(-0.0005f,0.2146f,0.0313f)),
                },
                HelmetScale = 1.4f,
                HelmetOffset = new Vector3(-0.0634f, -0.0536f, -0.006f),
                HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f),
                HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f),
            };
            // Each call returns a newly built instance with its own collections, so a caller that
            // changes the returned profile does not affect the result of any other call.
            // HelmetForwardAxis (0.9757, 0.395, 0) and HelmetUpAxis (-0.395, 0.9757, 0) are
            // perpendicular, since 0.9757·-0.395 + 0.395·0.9757 = 0. The up axis is the forward
            // axis turned a quarter turn in the XY plane, and both have the same length.
            return p;
        }
    }
}
