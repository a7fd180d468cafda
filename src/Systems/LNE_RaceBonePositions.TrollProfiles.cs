/*
 * Supplies two hard-coded fit profiles for one race, and each call returns a newly built
 * RaceFitProfile. Each profile fills a Fit table that maps 23 bone names to BoneFit values (two
 * vectors and a rotation), a Calibration table that maps 20 bone names to pairs of vectors, and
 * four helmet settings. The two profiles have identical Calibration tables and helmet axes. They
 * differ in their Fit values, helmet scale and helmet offset. Both builders are private static and
 * neither reads or writes shared state, so they can be called in any order.
 */
using UnityEngine;

namespace ObleTo.Systems;

internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
{
    /// <summary>
    /// Builds the lighter of the two profiles. Thirteen of its 23 Fit entries keep the first vector
    /// at (1,1,1) and the second at zero; only Spine1, Jaw, the hands, upper legs, feet and toe
    /// bases depart from that. Every rotation is (0,0,0,1), the identity quaternion. Left and right
    /// entries mirror each other: they share the first vector, and the x of the second vector has
    /// the opposite sign. For example, LeftFoot has (0.0047, 0, 0.0262) and RightFoot has (-0.0047,
    /// 0, 0.0262). Keep that sign pairing when editing either side.
    /// </summary>
    private static RaceFitProfile BuildTrollProfile()
    {
        // Fit and Calibration are filled with nested initializers that have no new. These assign
        // through the indexers of the collections the RaceFitProfile already holds, so that type
        // must create them itself or the assignments fail at run time. Calibration has no Hips,
        // LeftHand or RightHand keys, although all three are in Fit. Each Calibration pair holds
        // the same vector twice. The helmet forward and up axes lie in the x-y plane and are
        // perpendicular, because the dot product is -0.9757·0.395 + 0.395·0.9757 = 0.
        return new RaceFitProfile
        {
            Fit =
            {
                ["Hips"] = new BoneFit(new Vector3(1.0f, 1.0f, 1.0f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Spine"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Spine1"] = new BoneFit(new Vector3(1f, 1f, 1.01f), new Vector3(0f, 0f, 0.0015f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Spine2"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Neck"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Head"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["Jaw"] = new BoneFit(new Vector3(1f, 1f, 1.048f), new Vector3(0f, 0f, 0.0023f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftShoulder"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightShoulder"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftArm"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightArm"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftForeArm"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightForeArm"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftHand"] = new BoneFit(new Vector3(1.014f, 1f, 1.068f), new Vector3(-0.0009f, 0f, -0.0035f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightHand"] = new BoneFit(new Vector3(1.014f, 1f, 1.068f), new Vector3(0.0009f, 0f, -0.0035f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftUpLeg"] = new BoneFit(new Vector3(1.043f, 1f, 1.0f), new Vector3(-0.0043f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightUpLeg"] = new BoneFit(new Vector3(1.043f, 1f, 1.0f), new Vector3(0.0043f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftLeg"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightLeg"] = new BoneFit(new Vector3(1f, 1f, 1f), new Vector3(0f, 0f, 0f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftFoot"] = new BoneFit(new Vector3(1.104f, 1f, 1.178f), new Vector3(0.0047f, 0f, 0.0262f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightFoot"] = new BoneFit(new Vector3(1.104f, 1f, 1.178f), new Vector3(-0.0047f, 0f, 0.0262f), new Quaternion(0f, 0f, 0f, 1f)),
                ["LeftToeBase"] = new BoneFit(new Vector3(1.132f, 1f, 1.034f), new Vector3(0.009f, 0f, 0.0004f), new Quaternion(0f, 0f, 0f, 1f)),
                ["RightToeBase"] = new BoneFit(new Vector3(1.132f, 1f, 1.034f), new Vector3(-0.009f, 0f, 0.0004f), new Quaternion(0f, 0f, 0f, 1f))
            },
            Calibration =
            {
                ["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1202f, 0f)),
                ["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.3014f, 0f)),
                ["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1508f, 0f)),
                ["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1649f, 0f)),
                ["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(0f, 0.0788f, 0f)),
                ["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0537f, 0.0683f, 0f)),
                ["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0765f, 0.1434f, -0.0029f)),
                ["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0.1608f, 0f)),
                ["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3347f, 0f)),
                ["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0765f, 0.1434f, -0.0029f)),
                ["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0.1608f, 0f)),
                ["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3347f, 0f)),
                ["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1028f, 0.1145f, -0.0053f)),
                ["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0.4739f, 0f)),
                ["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0f, 0.47f, 0f)),
                ["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0f, 0.2159f, 0f)),
                ["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1028f, 0.1145f, -0.0053f)),
                ["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0.4739f, 0f)),
                ["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0f, 0.47f, 0f)),
                ["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0f, 0.2159f, 0f))
            },
            HelmetScale = 1.15f,
            HelmetOffset = new Vector3(-0.0419f, -0.0170f, 0f),
            HelmetForwardAxis = new Vector3(0.9757f, 0.395f, 0f),
            HelmetUpAxis = new Vector3(-0.395f, 0.9757f, 0f)
        };
    }

    /// <summary>
    /// Builds the heavier profile. Every Fit entry keeps the middle component of the first vector
    /// at 1 and raises its last component above 1, and every entry except Hips also raises the
    /// first component. Spine changes most, with (1.544, 1, 1.871). The second vector's middle
    /// component is zero throughout. Left and right entries again share the first vector and flip
    /// the sign of the second vector's x, for example LeftUpLeg -0.024 against RightUpLeg 0.024.
    /// Quaternion.identity equals the (0,0,0,1) written out in the other builder, so both profiles
    /// use the same rotations.
    /// </summary>
    private static RaceFitProfile BuildNaturalTrollProfile()
    {
        // The Calibration table below matches the other builder's entry for entry, so a change
        // meant for both profiles has to be made in both places. The helmet axes also have the
        // same values as the other builder's; 0.3950 here equals 0.395 there. Only HelmetScale and
        // HelmetOffset differ: the scale is 1.4 instead of 1.15, and the offset's first component
        // is 0.0330 instead of -0.0419.
        return new RaceFitProfile
        {
            Fit =
            {
                ["Hips"] = new BoneFit(new Vector3(1.0f, 1.0f, 1.086f), new Vector3(0f, 0f, 0.005f), Quaternion.identity),
                ["Spine"] = new BoneFit(new Vector3(1.544f, 1f, 1.871f), new Vector3(0f, 0f, 0.0349f), Quaternion.identity),
                ["Spine1"] = new BoneFit(new Vector3(1.269f, 1f, 1.608f), new Vector3(0f, 0f, -0.009f), Quaternion.identity),
                ["Spine2"] = new BoneFit(new Vector3(1.072f, 1f, 1.465f), new Vector3(0f, 0f, -0.0317f), Quaternion.identity),
                ["Neck"] = new BoneFit(new Vector3(1.183f, 1f, 1.397f), new Vector3(0f, 0f, -0.0021f), Quaternion.identity),
                ["Head"] = new BoneFit(new Vector3(1.105f, 1f, 1.384f), new Vector3(0f, 0f, -0.0017f), Quaternion.identity),
                ["Jaw"] = new BoneFit(new Vector3(1.129f, 1f, 1.094f), new Vector3(0f, 0f, -0.0095f), Quaternion.identity),
                ["LeftShoulder"] = new BoneFit(new Vector3(1.2f, 1f, 1.117f), new Vector3(-0.0148f, 0f, -0.0086f), Quaternion.identity),
                ["RightShoulder"] = new BoneFit(new Vector3(1.2f, 1f, 1.117f), new Vector3(0.0148f, 0f, -0.0086f), Quaternion.identity),
                ["LeftArm"] = new BoneFit(new Vector3(1.411f, 1f, 1.26f), new Vector3(0.0038f, 0f, -0.0107f), Quaternion.identity),
                ["RightArm"] = new BoneFit(new Vector3(1.411f, 1f, 1.26f), new Vector3(-0.0038f, 0f, -0.0107f), Quaternion.identity),
                ["LeftForeArm"] = new BoneFit(new Vector3(1.215f, 1f, 1.397f), new Vector3(-0.0014f, 0f, 0.0013f), Quaternion.identity),
                ["RightForeArm"] = new BoneFit(new Vector3(1.215f, 1f, 1.397f), new Vector3(0.0014f, 0f, 0.0013f), Quaternion.identity),
                ["LeftHand"] = new BoneFit(new Vector3(1.071f, 1f, 1.195f), new Vector3(0.0001f, 0f, -0.0031f), Quaternion.identity),
                ["RightHand"] = new BoneFit(new Vector3(1.071f, 1f, 1.195f), new Vector3(-0.0001f, 0f, -0.0031f), Quaternion.identity),
                ["LeftUpLeg"] = new BoneFit(new Vector3(1.302f, 1f, 1.202f), new Vector3(-0.024f, 0f, -0.0215f), Quaternion.identity),
                ["RightUpLeg"] = new BoneFit(new Vector3(1.302f, 1f, 1.202f), new Vector3(0.024f, 0f, -0.0215f), Quaternion.identity),
                ["LeftLeg"] = new BoneFit(new Vector3(1.15f, 1f, 1.142f), new Vector3(-0.0122f, 0f, 0.0088f), Quaternion.identity),
                ["RightLeg"] = new BoneFit(new Vector3(1.15f, 1f, 1.142f), new Vector3(0.0122f, 0f, 0.0088f), Quaternion.identity),
                ["LeftFoot"] = new BoneFit(new Vector3(1.109f, 1f, 1.093f), new Vector3(0.0082f, 0f, 0.0032f), Quaternion.identity),
                ["RightFoot"] = new BoneFit(new Vector3(1.109f, 1f, 1.093f), new Vector3(-0.0082f, 0f, 0.0032f), Quaternion.identity),
                ["LeftToeBase"] = new BoneFit(new Vector3(1.047f, 1f, 1.378f), new Vector3(0.0012f, 0f, -0.0076f), Quaternion.identity),
                ["RightToeBase"] = new BoneFit(new Vector3(1.047f, 1f, 1.378f), new Vector3(-0.0012f, 0f, -0.0076f), Quaternion.identity)
            },
            Calibration =
            {
                ["Spine"] = (new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 0.1202f, 0f)),
                ["Spine1"] = (new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 0.3014f, 0f)),
                ["Spine2"] = (new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 0.1508f, 0f)),
                ["Neck"] = (new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 0.1649f, 0f)),
                ["Head"] = (new Vector3(0f, 0.0788f, 0f), new Vector3(0f, 0.0788f, 0f)),
                ["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0.0537f, 0.0683f, 0f)),
                ["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0765f, 0.1434f, -0.0029f)),
                ["LeftArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0.1608f, 0f)),
                ["LeftForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3347f, 0f)),
                ["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0765f, 0.1434f, -0.0029f)),
                ["RightArm"] = (new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0.1608f, 0f)),
                ["RightForeArm"] = (new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0.3347f, 0f)),
                ["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1028f, 0.1145f, -0.0053f)),
                ["LeftLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0.4739f, 0f)),
                ["LeftFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0f, 0.47f, 0f)),
                ["LeftToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0f, 0.2159f, 0f)),
                ["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1028f, 0.1145f, -0.0053f)),
                ["RightLeg"] = (new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0.4739f, 0f)),
                ["RightFoot"] = (new Vector3(0f, 0.47f, 0f), new Vector3(0f, 0.47f, 0f)),
                ["RightToeBase"] = (new Vector3(0f, 0.2159f, 0f), new Vector3(0f, 0.2159f, 0f))
            },
            HelmetScale = 1.400f,
            HelmetOffset = new Vector3(0.0330f, -0.0480f, 0f),
            HelmetForwardAxis = new Vector3(0.9757f, 0.3950f, 0f),
            HelmetUpAxis = new Vector3(-0.3950f, 0.9757f, 0f)
        };
    }
}
