/*
 * Builds the fit profile for the Fuling race as a fresh RaceFitProfile: 23 per-bone BoneFit
 * entries in Fit, 52 two-vector entries in Calibration keyed by bone name, and four helmet
 * settings. Right-side entries are mirrors of their left-side counterparts. Several values are
 * tied to each other across the three groups, so changing one entry can put it out of step with
 * others. Nothing is cached here, and each call allocates and fills a new profile.
 */
using UnityEngine;
namespace ObleTo.Systems {
internal sealed partial class LNE_RaceBonePositions : MonoBehaviour {
    // ----- Fuling fit -------------------------------------------------------

    private static RaceFitProfile BuildFulingProfile() {
      // A new instance per call means a caller that edits the returned profile does not affect
      // later calls.
      var p = new RaceFitProfile();
      // Each BoneFit gets two Vector3s and a quaternion. The quaternions here are close to
      // identity, and most tilt only about x. Hips appears only in Fit and has no Calibration
      // entry.
      p.Fit["Hips"] = new BoneFit(new Vector3(1.089f, 0.744f, 0.860f), new Vector3(0f, 0f, -0.0057f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["Spine"] = new BoneFit(new Vector3(0.915f, 0.821f, 0.841f), new Vector3(0f, 0.0010f, -0.0092f), new Quaternion(0.035f, 0f, 0f, 0.9994f));
      p.Fit["Spine1"] = new BoneFit(new Vector3(1.072f, 0.769f, 0.939f), new Vector3(0f, -0.0008f, -0.0037f), new Quaternion(0.0222f, 0f, 0f, 0.9998f));
      p.Fit["Spine2"] = new BoneFit(new Vector3(1.031f, 0.898f, 1.074f), new Vector3(0f, -0.0022f, 0.0155f), new Quaternion(0.0031f, 0f, 0f, 1f));
      // Neck carries the largest rotation in the table, about -0.14 on x with a small z part, and
      // has a zero offset.
      p.Fit["Neck"] = new BoneFit(new Vector3(1.015f, 0.621f, 1.037f), new Vector3(0f, 0f, 0f), new Quaternion(-0.1398f, 0f, 0.0269f, 0.9898f));
      // This offset, (-0.0271, -0.0325, -0.0043), is the same vector assigned to HelmetOffset
      // below. The two copies are independent literals, so editing one leaves the other unchanged.
      p.Fit["Head"] = new BoneFit(new Vector3(1.000f, 1.000f, 1.000f), new Vector3(-0.0271f, -0.0325f, -0.0043f), new Quaternion(0f, 0f, 0f, 1f));
      // Jaw is fully neutral: unit scale, zero offset and identity rotation.
      p.Fit["Jaw"] = new BoneFit(new Vector3(1.000f, 1.000f, 1.000f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f));
      // Left/right pairs share the same scale. The right side negates the offset's x and the
      // quaternion's z. Shoulders have zero offsets, so only the z rotation component flips here.
      p.Fit["LeftShoulder"] = new BoneFit(new Vector3(1.000f, 1.131f, 1.000f), new Vector3(0f, 0f, 0f), new Quaternion(0.0022f, 0f, -0.0014f, 1f));
      p.Fit["RightShoulder"] = new BoneFit(new Vector3(1.000f, 1.131f, 1.000f), new Vector3(0f, 0f, 0f), new Quaternion(0.0022f, 0f, 0.0014f, 1f));
      p.Fit["LeftArm"] = new BoneFit(new Vector3(0.635f, 0.826f, 0.591f), new Vector3(0.0137f, 0f, -0.0038f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["RightArm"] = new BoneFit(new Vector3(0.635f, 0.826f, 0.591f), new Vector3(-0.0137f, 0f, -0.0038f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["LeftForeArm"] = new BoneFit(new Vector3(0.606f, 1.161f, 0.764f), new Vector3(0.0086f, 0f, 0.0029f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["RightForeArm"] = new BoneFit(new Vector3(0.606f, 1.161f, 0.764f), new Vector3(-0.0086f, 0f, 0.0029f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["LeftHand"] = new BoneFit(new Vector3(0.741f, 1.026f, 0.710f), new Vector3(-0.0083f, 0.0001f, 0.0059f), new Quaternion(0.0034f, 0f, -0.0088f, 1f));
      p.Fit["RightHand"] = new BoneFit(new Vector3(0.741f, 1.026f, 0.710f), new Vector3(0.0083f, 0.0001f, 0.0059f), new Quaternion(0.0034f, 0f, 0.0088f, 1f));
      // The UpLeg pair follows the same mirror rule: offset x 0.0190 against -0.0190, and
      // quaternion z -0.0170 against 0.0170.
      p.Fit["LeftUpLeg"] = new BoneFit(new Vector3(0.996f, 0.603f, 0.890f), new Vector3(0.0190f, -0.0007f, 0.0003f), new Quaternion(0.0060f, 0f, -0.0170f, 0.9998f));
      p.Fit["RightUpLeg"] = new BoneFit(new Vector3(0.996f, 0.603f, 0.890f), new Vector3(-0.0190f, -0.0007f, 0.0003f), new Quaternion(0.0060f, 0f, 0.0170f, 0.9998f));
      p.Fit["LeftLeg"] = new BoneFit(new Vector3(0.797f, 0.681f, 0.843f), new Vector3(0.0020f, 0.0002f, 0.0227f), new Quaternion(-0.0053f, 0f, -0.0047f, 1f));
      p.Fit["RightLeg"] = new BoneFit(new Vector3(0.797f, 0.681f, 0.843f), new Vector3(-0.0020f, 0.0002f, 0.0227f), new Quaternion(-0.0053f, 0f, 0.0047f, 1f));
      p.Fit["LeftFoot"] = new BoneFit(new Vector3(0.856f, 0.779f, 0.716f), new Vector3(0.0054f, -0.0001f, 0.0013f), new Quaternion(0.0997f, 0f, 0.0175f, 0.9949f));
      p.Fit["RightFoot"] = new BoneFit(new Vector3(0.856f, 0.779f, 0.716f), new Vector3(-0.0054f, -0.0001f, 0.0013f), new Quaternion(0.0997f, 0f, -0.0175f, 0.9949f));
      p.Fit["LeftToeBase"] = new BoneFit(new Vector3(0.722f, 0.678f, 0.945f), new Vector3(0.0132f, -0.0020f, -0.0020f), new Quaternion(0f, 0f, 0f, 1f));
      p.Fit["RightToeBase"] = new BoneFit(new Vector3(0.722f, 0.678f, 0.945f), new Vector3(-0.0132f, -0.0020f, -0.0020f), new Quaternion(0f, 0f, 0f, 1f));

      // Each Calibration value is a pair of Vector3s. For the chain bones, the second vector's
      // length divided by the first matches a Fit y scale. For example, Spine gives 0.0895 /
      // 0.1202 ≈ 0.744, which is Hips y. Spine1 gives 0.2468 / 0.3014 ≈ 0.819, which is about
      // Spine's 0.821.
      p.Calibration["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.0895f, 0f));
      p.Calibration["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2468f, 0.0173f));
      p.Calibration["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1158f, 0.0051f));
      p.Calibration["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1480f, 0.0009f));
      // The ratio holds only when the off-axis parts are counted. The second vector's length is
      // about 0.0489, and 0.0489 / 0.0788 ≈ 0.620, matching Neck's y scale of 0.621.
      p.Calibration["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0026f, 0.0469f, -0.0135f));
      // Jaw does not follow the ratio pattern: 0.0476 / 0.0869 ≈ 0.55, while Head's y scale is 1.
      p.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0364f, 0.0307f, 0f));
      p.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0684f, 0.1343f, 0.0112f));
      // 0.1818 / 0.1608 ≈ 1.131, which is the shoulder y scale. Further down, ForeArm gives 0.826
      // (Arm's y) and Hand gives 1.161 (ForeArm's y).
      p.Calibration["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.0005f, 0.1818f, 0.0008f));
      p.Calibration["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.2765f, 0f));
      p.Calibration["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.3179f, 0f));
      // The thumb and finger bones exist only in Calibration. None of them has a Fit entry.
      p.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0417f, 0.0427f, 0.0128f));
      p.Calibration["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0f, 0.0546f, 0f));
      p.Calibration["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0f, 0.0441f, 0f));
      p.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.1110f, -0.0049f), new Vector3(-0.0333f, 0.1141f, -0.0041f));
      p.Calibration["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0f, 0.0541f, 0f));
      p.Calibration["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0f, 0.0342f, 0f));
      p.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(-0.0098f, 0.1227f, -0.0038f));
      p.Calibration["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0f, 0.0545f, 0f));
      p.Calibration["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0f, 0.0365f, 0f));
      p.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0147f, 0.1280f, -0.0028f));
      p.Calibration["LeftHandRing2"] = (new Vector3(0f, 0.0500f, 0f), new Vector3(0f, 0.0513f, 0f));
      p.Calibration["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0f, 0.0327f, 0f));
      p.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0407f, 0.1157f, -0.0061f));
      p.Calibration["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0f, 0.0406f, 0f));
      p.Calibration["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0f, 0.0249f, 0f));
      // Right-side calibration entries negate x in both vectors of the matching left-side entry
      // and keep y and z.
      p.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0684f, 0.1343f, 0.0112f));
      p.Calibration["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.0005f, 0.1818f, 0.0008f));
      p.Calibration["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.2765f, 0f));
      p.Calibration["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.3179f, 0f));
      // This entry mirrors LeftHandThumb1 except for the second vector's y, which is 0.0426 here
      // and 0.0427 on the left.
      p.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0417f, 0.0426f, 0.0128f));
      p.Calibration["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0f, 0.0546f, 0f));
      p.Calibration["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0f, 0.0441f, 0f));
      p.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.1110f, -0.0049f), new Vector3(0.0333f, 0.1141f, -0.0041f));
      p.Calibration["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0f, 0.0541f, 0f));
      p.Calibration["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0f, 0.0342f, 0f));
      p.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0.0098f, 0.1227f, -0.0038f));
      p.Calibration["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0f, 0.0545f, 0f));
      p.Calibration["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0f, 0.0365f, 0f));
      p.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0147f, 0.1280f, -0.0028f));
      p.Calibration["RightHandRing2"] = (new Vector3(0f, 0.0500f, 0f), new Vector3(0f, 0.0513f, 0f));
      p.Calibration["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0f, 0.0327f, 0f));
      p.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0407f, 0.1157f, -0.0061f));
      p.Calibration["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0f, 0.0406f, 0f));
      p.Calibration["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0f, 0.0249f, 0f));
      // The UpLeg vectors have large x components, and their length ratio, about 0.125 / 0.154 ≈
      // 0.81, does not match any Fit y scale.
      p.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1053f, 0.0674f, -0.0042f));
      // 0.2856 / 0.4739 ≈ 0.603 equals LeftUpLeg's y scale. LeftFoot below gives 0.3201 / 0.4700 ≈
      // 0.681, which is LeftLeg's y.
      p.Calibration["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.0097f, 0.2856f, 0.0034f));
      p.Calibration["LeftFoot"] = (new Vector3(0f, 0.4700f, 0f), new Vector3(0.0030f, 0.3201f, -0.0034f));
      // Counting the off-axis parts, the length is about 0.1683, and 0.1683 / 0.2159 ≈ 0.779,
      // which is LeftFoot's y scale.
      p.Calibration["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0059f, 0.1648f, 0.0334f));
      p.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1053f, 0.0674f, -0.0042f));
      p.Calibration["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.0097f, 0.2856f, 0.0034f));
      p.Calibration["RightFoot"] = (new Vector3(0f, 0.4700f, 0f), new Vector3(-0.0030f, 0.3201f, -0.0034f));
      p.Calibration["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0.0059f, 0.1648f, 0.0334f));

      // A helmet scale of 1.000 matches Head's unit Fit scale.
      p.HelmetScale = 1.000f;
      p.HelmetOffset = new Vector3(-0.0271f, -0.0325f, -0.0043f);
      // The forward and up axes lie in the xy plane. Up is forward turned 90° about z, so their
      // dot product is 0.9757 × -0.3950 + 0.3950 × 0.9757 = 0. Neither vector has unit length,
      // since each is about 1.053 long.
      p.HelmetForwardAxis = new Vector3(0.9757f, 0.3950f, 0f);
      p.HelmetUpAxis = new Vector3(-0.3950f, 0.9757f, 0f);
      // The caller receives the only reference to this freshly filled profile.
      return p;
    }
}
}
