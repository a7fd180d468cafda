/*
 * Builds the goblin fitting profile as a single static factory that fills a new RaceFitProfile
 * with hard-coded per-bone data and returns it. Two keyed tables are populated, Fit and
 * Calibration, followed by four helmet fields. The method reads no state other than the
 * WeaponScaleDefault constant and needs no call order.
 */
using UnityEngine;

namespace ObleTo.Systems
{
internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
{
	/// <summary>
	/// Each call creates and fills a new RaceFitProfile, so a caller that changes the returned
	/// object leaves later calls unaffected.
	/// </summary>
	private static RaceFitProfile BuildGoblinProfile()
	{
		RaceFitProfile profile = new RaceFitProfile();
		// Each Fit value is a BoneFit built from a Vector3, a second Vector3 and a Quaternion in
		// (x, y, z, w) order. The non-identity quaternions here are close to unit length; for
		// Hips, 0.0416² + 0.9991² ≈ 0.0017 + 0.9982 ≈ 0.9999.
		profile.Fit["Hips"] = new BoneFit(new Vector3(0.914f, 0.527f, 0.941f), new Vector3(0f, -0.008f, 0.0038f), new Quaternion(0.0416f, 0f, 0f, 0.9991f));
		profile.Fit["Spine"] = new BoneFit(new Vector3(0.916f, 0.786f, 1.024f), new Vector3(0f, -0.0003f, 0.0115f), new Quaternion(0.0503f, 0f, 0f, 0.9987f));
		profile.Fit["Spine1"] = new BoneFit(new Vector3(1.119f, 0.809f, 0.81f), new Vector3(0f, -0.0009f, -0.0192f), new Quaternion(-0.0814f, 0f, 0f, 0.9967f));
		profile.Fit["Spine2"] = new BoneFit(new Vector3(0.887f, 0.851f, 0.778f), new Vector3(0f, 0.0004f, -0.0146f), new Quaternion(0.0119f, 0f, 0f, 0.9999f));
		profile.Fit["Neck"] = new BoneFit(new Vector3(1.068f, 1.043f, 1.014f), new Vector3(0f, 0f, 0f), new Quaternion(0.0429f, 0f, 0.0271f, 0.9987f));
		// Head takes WeaponScaleDefault on all three axes, and its second vector matches
		// HelmetOffset below, so a change to one of these values is not carried to the other.
		profile.Fit["Head"] = new BoneFit(new Vector3(WeaponScaleDefault, WeaponScaleDefault, WeaponScaleDefault), new Vector3(-0.0767f, -0.0567f, 0f), new Quaternion(0f, 0f, 0f, 1f));
		// Jaw is all ones, zeros and the identity quaternion, yet it still gets a key, so a lookup
		// for "Jaw" in Fit finds an entry.
		profile.Fit["Jaw"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f));
		// Left and right Fit pairs share the same first vector. The second vector flips the sign
		// of x, and the quaternion flips the sign of z. For example, LeftShoulder has x = 0.0023
		// and z = -0.0726, while RightShoulder has x = -0.0023 and z = 0.0726. A one-sided edit
		// breaks this symmetry.
		profile.Fit["LeftShoulder"] = new BoneFit(new Vector3(0.732f, 0.902f, 0.771f), new Vector3(0.0023f, -0.0006f, -0.0029f), new Quaternion(-0.0432f, 0f, -0.0726f, 0.9964f));
		profile.Fit["RightShoulder"] = new BoneFit(new Vector3(0.732f, 0.902f, 0.771f), new Vector3(-0.0023f, -0.0006f, -0.0029f), new Quaternion(-0.0432f, 0f, 0.0726f, 0.9964f));
		profile.Fit["LeftArm"] = new BoneFit(new Vector3(0.794f, 0.84f, 0.658f), new Vector3(0.0006f, 0f, -0.0043f), new Quaternion(0f, 0f, 0f, 1f));
		profile.Fit["RightArm"] = new BoneFit(new Vector3(0.794f, 0.84f, 0.658f), new Vector3(-0.0006f, 0f, -0.0043f), new Quaternion(0f, 0f, 0f, 1f));
		profile.Fit["LeftForeArm"] = new BoneFit(new Vector3(1.149f, 1.01f, 1.348f), new Vector3(-0.0075f, 0f, -0.0065f), new Quaternion(0f, 0f, 0f, 1f));
		profile.Fit["RightForeArm"] = new BoneFit(new Vector3(1.149f, 1.01f, 1.348f), new Vector3(0.0075f, 0f, -0.0065f), new Quaternion(0f, 0f, 0f, 1f));
		profile.Fit["LeftHand"] = new BoneFit(new Vector3(1.363f, 1.298f, 1.845f), new Vector3(-0.0371f, 0.0031f, 0.0128f), new Quaternion(0.019f, 0f, -0.0487f, 0.9986f));
		profile.Fit["RightHand"] = new BoneFit(new Vector3(1.363f, 1.298f, 1.845f), new Vector3(0.0371f, 0.0031f, 0.0128f), new Quaternion(0.019f, 0f, 0.0487f, 0.9986f));
		// UpLeg, Leg and Foot follow the same mirroring rule: negate offset x and rotation z. For
		// LeftUpLeg, x = 0.007 and z = 0.0937, which become -0.007 and -0.0937 on the right.
		profile.Fit["LeftUpLeg"] = new BoneFit(new Vector3(1f, 0.451f, 0.869f), new Vector3(0.007f, 0.003f, -0.0179f), new Quaternion(0.0442f, 0f, 0.0937f, 0.9946f));
		profile.Fit["RightUpLeg"] = new BoneFit(new Vector3(1f, 0.451f, 0.869f), new Vector3(-0.007f, 0.003f, -0.0179f), new Quaternion(0.0442f, 0f, -0.0937f, 0.9946f));
		profile.Fit["LeftLeg"] = new BoneFit(new Vector3(0.993f, 0.482f, 0.928f), new Vector3(-0.0018f, 0.0021f, 0.0183f), new Quaternion(-0.0635f, 0f, 0.0572f, 0.9963f));
		profile.Fit["RightLeg"] = new BoneFit(new Vector3(0.993f, 0.482f, 0.928f), new Vector3(0.0018f, 0.0021f, 0.0183f), new Quaternion(-0.0635f, 0f, -0.0572f, 0.9963f));
		profile.Fit["LeftFoot"] = new BoneFit(new Vector3(1.717f, 1.06f, 1.263f), new Vector3(-0.0072f, -0.0063f, 0.0203f), new Quaternion(0.117f, 0f, 0.0939f, 0.9887f));
		profile.Fit["RightFoot"] = new BoneFit(new Vector3(1.717f, 1.06f, 1.263f), new Vector3(0.0072f, -0.0063f, 0.0203f), new Quaternion(0.117f, 0f, -0.0939f, 0.9887f));
		profile.Fit["LeftToeBase"] = new BoneFit(new Vector3(1.965f, 1.761f, 2.035f), new Vector3(0.0157f, -0.0146f, -0.0216f), new Quaternion(0f, 0f, 0f, 1f));
		profile.Fit["RightToeBase"] = new BoneFit(new Vector3(1.965f, 1.761f, 2.035f), new Vector3(-0.0157f, -0.0146f, -0.0216f), new Quaternion(0f, 0f, 0f, 1f));
		// Each Calibration value is a tuple of two Vector3s. Calibration covers bones that Fit
		// does not, such as the finger joints, and it has no Hips entry. A bone present in one
		// table is therefore not guaranteed to be in the other.
		profile.Calibration["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.0632f, 0.0053f));
		profile.Calibration["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2357f, 0.0238f));
		profile.Calibration["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1204f, -0.0198f));
		profile.Calibration["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1404f, 0.0033f));
		profile.Calibration["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0044f, 0.0818f, 0.007f));
		// Jaw is the only head-chain Calibration entry with a nonzero x in its first vector
		// (0.0537).
		profile.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(-0.0365f, 0.0761f, 0f));
		// In the left/right Calibration pairs, the first vector is mirrored exactly on x:
		// LeftShoulder x = 0.0765 against RightShoulder x = -0.0765. The second vector is only
		// roughly mirrored. LeftShoulder has (0.0737, 0.1105, -0.0155) and RightShoulder has
		// (-0.0684, 0.1115, -0.026), so one side cannot be derived from the other by negating x.
		profile.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0737f, 0.1105f, -0.0155f));
		profile.Calibration["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0.0192f, 0.1464f, -0.0135f));
		profile.Calibration["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.2809f, 0f));
		profile.Calibration["LeftHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2766f, 0f));
		// The finger chains are listed per hand in a fixed order, Thumb, Index, Middle, Ring and
		// Pinky, with segments 1 to 3. Only segment 1 has nonzero x or z in its first vector;
		// segments 2 and 3 are (0, y, 0).
		profile.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0575f, 0.0472f, 0.0176f));
		profile.Calibration["LeftHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0217f, 0.0905f, 0.0087f));
		profile.Calibration["LeftHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0086f, 0.0503f, 0.0138f));
		profile.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(-0.0661f, 0.1406f, -0.0156f));
		profile.Calibration["LeftHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(-0.0115f, 0.0686f, 0.0445f));
		profile.Calibration["LeftHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(-0.005f, 0.0398f, 0.0224f));
		profile.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1562f, 0f));
		profile.Calibration["LeftHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0225f, 0.0653f, 0.0555f));
		profile.Calibration["LeftHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0146f, 0.0439f, 0.0238f));
		profile.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0481f, 0.1326f, 0.0652f));
		profile.Calibration["LeftHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(-0.0249f, 0.0564f, 0.046f));
		profile.Calibration["LeftHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0152f, 0.033f, 0.0174f));
		profile.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0586f, 0.1321f, 0.0721f));
		profile.Calibration["LeftHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0332f, 0.0575f, 0.039f));
		profile.Calibration["LeftHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0151f, 0.0327f, 0.0181f));
		// The right arm and hand block repeats the left block entry for entry, with the
		// first-vector x negated. The second-vector values differ slightly from exact mirrors, as
		// with the shoulders.
		profile.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0684f, 0.1115f, -0.026f));
		profile.Calibration["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(-0.0226f, 0.1395f, -0.0115f));
		profile.Calibration["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.2811f, 0f));
		profile.Calibration["RightHand"] = (new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2765f, 0f));
		profile.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0577f, 0.0473f, 0.0177f));
		profile.Calibration["RightHandThumb2"] = (new Vector3(0f, 0.0568f, 0f), new Vector3(0.0218f, 0.0907f, 0.0087f));
		profile.Calibration["RightHandThumb3"] = (new Vector3(0f, 0.0463f, 0f), new Vector3(0.0081f, 0.0504f, 0.0135f));
		profile.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0.0658f, 0.1408f, -0.0161f));
		profile.Calibration["RightHandIndex2"] = (new Vector3(0f, 0.0531f, 0f), new Vector3(0.0113f, 0.0688f, 0.0442f));
		profile.Calibration["RightHandIndex3"] = (new Vector3(0f, 0.0336f, 0f), new Vector3(0.005f, 0.0399f, 0.0222f));
		profile.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1554f, 0f));
		profile.Calibration["RightHandMiddle2"] = (new Vector3(0f, 0.0532f, 0f), new Vector3(0.0219f, 0.0658f, 0.0551f));
		profile.Calibration["RightHandMiddle3"] = (new Vector3(0f, 0.0361f, 0f), new Vector3(0.0141f, 0.0442f, 0.0233f));
		profile.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0488f, 0.133f, 0.0638f));
		profile.Calibration["RightHandRing2"] = (new Vector3(0f, 0.05f, 0f), new Vector3(0.0249f, 0.0565f, 0.046f));
		profile.Calibration["RightHandRing3"] = (new Vector3(0f, 0.0322f, 0f), new Vector3(0.0154f, 0.033f, 0.0175f));
		profile.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0597f, 0.1331f, 0.07f));
		profile.Calibration["RightHandPinky2"] = (new Vector3(0f, 0.0396f, 0f), new Vector3(0.0332f, 0.0575f, 0.0389f));
		profile.Calibration["RightHandPinky3"] = (new Vector3(0f, 0.0244f, 0f), new Vector3(0.0152f, 0.0326f, 0.0182f));
		// For the legs, only UpLeg has nonzero x in its first vector (±0.1028). Leg, Foot and
		// ToeBase are (0, y, 0), with the same y on both sides.
		profile.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.0842f, 0.0526f, 0.0032f));
		profile.Calibration["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(-0.041f, 0.2093f, 0.0193f));
		profile.Calibration["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(-0.0274f, 0.223f, -0.0276f));
		profile.Calibration["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0359f, 0.2141f, 0.0498f));
		profile.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.079f, 0.0526f, -0.0053f));
		profile.Calibration["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0.0388f, 0.2094f, 0.0183f));
		profile.Calibration["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0.0242f, 0.2231f, -0.0297f));
		profile.Calibration["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0.0493f, 0.2226f, 0.0561f));
		// The helmet scale reuses WeaponScaleDefault, the same constant used for the Head Fit
		// scale.
		profile.HelmetScale = WeaponScaleDefault;
		// This value is identical to the Head Fit second vector, (-0.0767, -0.0567, 0).
		profile.HelmetOffset = new Vector3(-0.0767f, -0.0567f, 0f);
		// The forward and up axes are perpendicular and lie in the xy plane. Their dot product is
		// 0.9757 × -0.395 + 0.395 × 0.9757 = 0, and up equals forward turned a quarter turn about
		// z. Neither vector is unit length: 0.9757² + 0.395² ≈ 1.108.
		profile.HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f);
		profile.HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f);
		// The profile is returned fully populated. Nothing else holds a reference to it.
		return profile;
	}
}
}
