/*
 * Builds one fixed body-fit profile for a single race and sex as a partial piece of the
 * LNE_RaceBonePositions component, filling a RaceFitProfile with three groups of constant data.
 * The first group is a per-bone table of scale, offset and rotation. The second is a per-bone
 * table of vector pairs, built through the LneV3Pair alias, which is a plain ValueTuple of two
 * Vector3 values. The third is the helmet scale, offset and axes. Nothing here reads or changes
 * state, so callers can use the result in any order with the rest of the class.
 */
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ObleTo.Systems {
using LneV3Pair = System.ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3>;

    internal sealed partial class LNE_RaceBonePositions : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Returns a new profile on every call, with no caching here, so each caller gets its own
        /// instance. The Fit and Calibration blocks use nested collection initializers with indexer
        /// assignment. Under C# rules these write keys into the objects that RaceFitProfile's own
        /// construction already made, rather than replacing them, so those members must be non-null
        /// once the object exists. The tables are left and right mirrored by hand. Any edit to one
        /// side needs the matching edit on the other, or the body becomes lopsided.
        /// </summary>
        private static LNE_RaceBonePositions.RaceFitProfile BuildKrigenFemaleProfile() {
            return new LNE_RaceBonePositions.RaceFitProfile {
                Fit = {
                    ["Hips"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.278f, 1.484f, 1.016f), new Vector3(0f, 0f, 0.002f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["Spine"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.127f, 0.812f, 1.03f), new Vector3(0f, -0.0007f, -0.0027f), new Quaternion(-0.0535f, 0f, 0f, 0.9986f)),
                    ["Spine1"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.508f, 1.23f, 1.195f), new Vector3(0f, -0.0006f, 0.0164f), new Quaternion(0.0321f, 0f, 0f, 0.9995f)),
                    ["Spine2"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.377f, 1.141f, 1.096f), new Vector3(0f, 0.033f, -0.0037f), new Quaternion(0.1025f, 0f, 0f, 0.9947f)),
                    ["Neck"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.388f, 0.978f, 1.248f), new Vector3(0f, -0.0088f, -0.0869f), new Quaternion(-0.0494f, 0f, 0.0273f, 0.9984f)),
                    ["Head"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.4f, 1.4f, 1.4f), new Vector3(0.0428f, -0.1264f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["Jaw"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftShoulder"] = new LNE_RaceBonePositions.BoneFit(new Vector3(0.834f, 1.541f, 1.325f), new Vector3(-0.0009f, -0.0031f, -0.0065f), new Quaternion(-0.2296f, 0f, -0.2398f, 0.9433f)),
                    ["RightShoulder"] = new LNE_RaceBonePositions.BoneFit(new Vector3(0.834f, 1.541f, 1.325f), new Vector3(0.0009f, -0.0031f, -0.0065f), new Quaternion(-0.2296f, 0f, 0.2398f, 0.9433f)),
                    ["LeftArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.118f, 1.183f, 0.81f), new Vector3(-0.0012f, 0f, -0.011f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.118f, 1.183f, 0.81f), new Vector3(0.0012f, 0f, -0.011f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftForeArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.033f, 1.04f, 1.039f), new Vector3(-0.0106f, 0f, -0.001f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightForeArm"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.033f, 1.04f, 1.039f), new Vector3(0.0106f, 0f, -0.001f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["LeftHand"] = new LNE_RaceBonePositions.BoneFit(new Vector3(0.984f, 1.023f, 0.916f), new Vector3(-0.0093f, 0.0008f, 0.0027f), new Quaternion(0.019f, 0f, -0.0487f, 0.9986f)),
                    ["RightHand"] = new LNE_RaceBonePositions.BoneFit(new Vector3(0.984f, 1.023f, 0.916f), new Vector3(0.0093f, 0.0008f, 0.0027f), new Quaternion(0.019f, 0f, 0.0487f, 0.9986f)),
                    ["LeftUpLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.201f, 1.042f, 1.037f), new Vector3(0.0089f, 0.0017f, -0.0268f), new Quaternion(0.0306f, 0f, 0.0044f, 0.9995f)),
                    ["RightUpLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.201f, 1.042f, 1.037f), new Vector3(-0.0089f, 0.0017f, -0.0268f), new Quaternion(0.0306f, 0f, -0.0044f, 0.9995f)),
                    ["LeftLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.112f, 1.041f, 0.929f), new Vector3(-0.0053f, 0f, 0.0054f), new Quaternion(-0.0084f, 0f, 0.0073f, 0.9999f)),
                    ["RightLeg"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.112f, 1.041f, 0.929f), new Vector3(0.0053f, 0f, 0.0054f), new Quaternion(-0.0084f, 0f, -0.0073f, 0.9999f)),
                    ["LeftFoot"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.319f, 0.837f, 1.193f), new Vector3(-0.0006f, 0.0023f, 0.0289f), new Quaternion(-0.0401f, 0f, 0.027f, 0.9988f)),
                    ["RightFoot"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.319f, 0.837f, 1.193f), new Vector3(0.0006f, 0.0023f, 0.0289f), new Quaternion(-0.0401f, 0f, -0.027f, 0.9988f)),
                    ["LeftToeBase"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.279f, 1.423f, 1.772f), new Vector3(-0.0075f, 0.006f, 0.0046f), new Quaternion(0f, 0f, 0f, 1f)),
                    ["RightToeBase"] = new LNE_RaceBonePositions.BoneFit(new Vector3(1.279f, 1.423f, 1.772f), new Vector3(0.0075f, 0.006f, 0.0046f), new Quaternion(0f, 0f, 0f, 1f))
                },
                Calibration = {
                    ["Spine"] = new LneV3Pair(new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1784f, 0f)),
                    ["Spine1"] = new LneV3Pair(new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.2434f, -0.0262f)),
                    ["Spine2"] = new LneV3Pair(new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1852f, 0.0119f)),
                    ["Neck"] = new LneV3Pair(new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1841f, 0.0384f)),
                    ["Head"] = new LneV3Pair(new Vector3(0f, 0.0788f, 0f), new Vector3(-0.0042f, 0.0766f, -0.0076f)),
                    ["Jaw"] = new LneV3Pair(new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0978f, -0.0154f, 0f)),
                    ["LeftShoulder"] = new LneV3Pair(new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0748f, 0.0793f, 0.1053f)),
                    ["LeftArm"] = new LneV3Pair(new Vector3(0f, 0.1608f, 0f), new Vector3(0.1121f, 0.1932f, -0.1074f)),
                    ["LeftForeArm"] = new LneV3Pair(new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3959f, 0f)),
                    ["LeftHand"] = new LneV3Pair(new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2847f, 0f)),
                    ["LeftHandThumb1"] = new LneV3Pair(new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0481f, 0.0403f, 0.0128f)),
                    ["LeftHandThumb2"] = new LneV3Pair(new Vector3(0f, 0.0568f, 0f), new Vector3(0.0086f, 0.0677f, 0.0022f)),
                    ["LeftHandThumb3"] = new LneV3Pair(new Vector3(0f, 0.0463f, 0f), new Vector3(0.0164f, 0.0662f, 0.0045f)),
                    ["LeftHandIndex1"] = new LneV3Pair(new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(-0.0289f, 0.1184f, -0.0043f)),
                    ["LeftHandIndex2"] = new LneV3Pair(new Vector3(0f, 0.0531f, 0f), new Vector3(0.0047f, 0.0719f, 0.0113f)),
                    ["LeftHandIndex3"] = new LneV3Pair(new Vector3(0f, 0.0336f, 0f), new Vector3(0.0027f, 0.0524f, 0.0015f)),
                    ["LeftHandMiddle1"] = new LneV3Pair(new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1228f, 0f)),
                    ["LeftHandMiddle2"] = new LneV3Pair(new Vector3(0f, 0.0532f, 0f), new Vector3(0.0025f, 0.0761f, 0.0179f)),
                    ["LeftHandMiddle3"] = new LneV3Pair(new Vector3(0f, 0.0361f, 0f), new Vector3(0.0023f, 0.0554f, 0.0023f)),
                    ["LeftHandRing1"] = new LneV3Pair(new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0309f, 0.1257f, -0.0001f)),
                    ["LeftHandRing2"] = new LneV3Pair(new Vector3(0f, 0.05f, 0f), new Vector3(-0.0016f, 0.0785f, 0.0158f)),
                    ["LeftHandRing3"] = new LneV3Pair(new Vector3(0f, 0.0322f, 0f), new Vector3(-0.0016f, 0.0461f, 0.0006f)),
                    ["LeftHandPinky1"] = new LneV3Pair(new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0561f, 0.1239f, 0.0002f)),
                    ["LeftHandPinky2"] = new LneV3Pair(new Vector3(0f, 0.0396f, 0f), new Vector3(-0.0033f, 0.0608f, 0.0122f)),
                    ["LeftHandPinky3"] = new LneV3Pair(new Vector3(0f, 0.0244f, 0f), new Vector3(0.0002f, 0.0384f, 0.0003f)),
                    ["RightShoulder"] = new LneV3Pair(new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0748f, 0.0793f, 0.1053f)),
                    ["RightArm"] = new LneV3Pair(new Vector3(0f, 0.1608f, 0f), new Vector3(-0.1121f, 0.1932f, -0.1074f)),
                    ["RightForeArm"] = new LneV3Pair(new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3959f, 0f)),
                    ["RightHand"] = new LneV3Pair(new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0.2847f, 0f)),
                    ["RightHandThumb1"] = new LneV3Pair(new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0481f, 0.0403f, 0.0128f)),
                    ["RightHandThumb2"] = new LneV3Pair(new Vector3(0f, 0.0568f, 0f), new Vector3(-0.0086f, 0.0677f, 0.0022f)),
                    ["RightHandThumb3"] = new LneV3Pair(new Vector3(0f, 0.0463f, 0f), new Vector3(-0.0164f, 0.0662f, 0.0045f)),
                    ["RightHandIndex1"] = new LneV3Pair(new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0.0289f, 0.1184f, -0.0043f)),
                    ["RightHandIndex2"] = new LneV3Pair(new Vector3(0f, 0.0531f, 0f), new Vector3(-0.0047f, 0.0719f, 0.0113f)),
                    ["RightHandIndex3"] = new LneV3Pair(new Vector3(0f, 0.0336f, 0f), new Vector3(-0.0027f, 0.0524f, 0.0015f)),
                    ["RightHandMiddle1"] = new LneV3Pair(new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0.1228f, 0f)),
                    ["RightHandMiddle2"] = new LneV3Pair(new Vector3(0f, 0.0532f, 0f), new Vector3(-0.0025f, 0.0761f, 0.0179f)),
                    ["RightHandMiddle3"] = new LneV3Pair(new Vector3(0f, 0.0361f, 0f), new Vector3(-0.0023f, 0.0554f, 0.0023f)),
                    ["RightHandRing1"] = new LneV3Pair(new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0309f, 0.1257f, -0.0001f)),
                    ["RightHandRing2"] = new LneV3Pair(new Vector3(0f, 0.05f, 0f), new Vector3(0.0016f, 0.0785f, 0.0158f)),
                    ["RightHandRing3"] = new LneV3Pair(new Vector3(0f, 0.0322f, 0f), new Vector3(0.0016f, 0.0461f, 0.0006f)),
                    ["RightHandPinky1"] = new LneV3Pair(new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0561f, 0.1239f, 0.0002f)),
                    ["RightHandPinky2"] = new LneV3Pair(new Vector3(0f, 0.0396f, 0f), new Vector3(0.0033f, 0.0608f, 0.0122f)),
                    ["RightHandPinky3"] = new LneV3Pair(new Vector3(0f, 0.0244f, 0f), new Vector3(-0.0002f, 0.0384f, 0.0003f)),
                    ["LeftUpLeg"] = new LneV3Pair(new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1409f, 0.0906f, 0.0118f)),
                    ["LeftLeg"] = new LneV3Pair(new Vector3(0f, 0.4739f, 0f), new Vector3(-0.0044f, 0.4929f, 0.0302f)),
                    ["LeftFoot"] = new LneV3Pair(new Vector3(0f, 0.47f, 0f), new Vector3(-0.0072f, 0.4893f, -0.0082f)),
                    ["LeftToeBase"] = new LneV3Pair(new Vector3(0f, 0.2159f, 0f), new Vector3(-0.0097f, 0.1799f, -0.0145f)),
                    ["RightUpLeg"] = new LneV3Pair(new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1409f, 0.0906f, 0.0118f)),
                    ["RightLeg"] = new LneV3Pair(new Vector3(0f, 0.4739f, 0f), new Vector3(0.0044f, 0.4929f, 0.0302f)),
                    ["RightFoot"] = new LneV3Pair(new Vector3(0f, 0.47f, 0f), new Vector3(0.0072f, 0.4893f, -0.0082f)),
                    ["RightToeBase"] = new LneV3Pair(new Vector3(0f, 0.2159f, 0f), new Vector3(0.0097f, 0.1799f, -0.0145f))
                },
                HelmetScale = 1.4f,
                HelmetOffset = new Vector3(0.0428f, -0.1264f, 0f),
                HelmetForwardAxis = new Vector3(0.9757f, 0.3950f, 0f),
                HelmetUpAxis = new Vector3(-0.3950f, 0.9757f, 0f)
            };
        }
    }
}
