/*
 * Supplies the built-in Draconian fit data and declares the per-instance state of the
 * LNE_RaceBonePositions component. BuildDraconianProfile is a static factory: it fills one
 * RaceFitProfile with per-bone BoneFit entries, per-bone pairs of calibration vectors, a
 * rigged-headwear fit and helmet-mount values, then returns it. It reads none of the fields, so it
 * can run before any component exists. The state region holds lists, dictionaries and sets keyed
 * by Transform, SkinnedMeshRenderer, Component, Collider or bone name, plus scalar factors and
 * counters. Every Left entry in the data has a Right twin built by the mirror rules noted below.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        #region Built-in race data

        /// <summary>
        /// Each call allocates a new RaceFitProfile and has no branches, so the profile always gets
        /// the same keys and values; the dictionary indexer replaces an existing key instead of
        /// throwing, so a name written twice keeps the later value.
        /// </summary>
        private static RaceFitProfile BuildDraconianProfile()
        {
            var p = new RaceFitProfile();

            // Body layout
            p.Fit["Hips"] = new BoneFit(new Vector3(1.1010f, 1.9560f, 0.9580f), new Vector3(0.0000f, 0.0040f, 0.0059f), new Quaternion(0.0607f, 0.0000f, 0.0000f, 0.9982f));
            // Hips, on the line above, has a Fit entry but no Calibration entry, while Spine
            // through Jaw appear in both tables; a lookup of Hips in Calibration finds nothing.
            p.Fit["Spine"] = new BoneFit(new Vector3(1.0540f, 0.4500f, 1.0430f), new Vector3(0.0000f, -0.0008f, 0.0296f), new Quaternion(0.0430f, 0.0000f, 0.0000f, 0.9991f));
            p.Fit["Spine1"] = new BoneFit(new Vector3(1.4750f, 0.7810f, 1.0830f), new Vector3(0.0000f, -0.0058f, 0.0068f), new Quaternion(0.0385f, 0.0000f, 0.0000f, 0.9993f));
            p.Fit["Spine2"] = new BoneFit(new Vector3(1.2360f, 2.2120f, 1.1640f), new Vector3(0.0000f, 0.0007f, -0.0108f), new Quaternion(0.0214f, 0.0000f, 0.0000f, 0.9998f));
            p.Fit["Neck"] = new BoneFit(new Vector3(1.2580f, 1.4280f, 1.2220f), new Vector3(0.0000f, 0.0073f, 0.0179f), new Quaternion(-0.1976f, 0.0000f, 0.0262f, 0.9799f));
            // The first vector is a uniform 1.28 and the second is (-0.0330, -0.1543, 0);
            // HelmetScale and HelmetOffset at the end repeat these exact numbers, so editing one
            // side without the other makes them disagree.
            p.Fit["Head"] = new BoneFit(new Vector3(1.2800f, 1.2800f, 1.2800f), new Vector3(-0.0330f, -0.1543f, 0.0000f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            // Jaw holds neutral values: (1, 1, 1), the zero vector and the identity quaternion (0,
            // 0, 0, 1).
            p.Fit["Jaw"] = new BoneFit(new Vector3(1.0000f, 1.0000f, 1.0000f), new Vector3(0.0000f, 0.0000f, 0.0000f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            // The quaternion has zero Y, so mirroring it across the YZ plane, (x, y, z, w) to (x,
            // -y, -z, w), only flips the sign of Z; the Right twin below does exactly that.
            p.Fit["LeftShoulder"] = new BoneFit(new Vector3(0.9330f, 1.6090f, 1.2640f), new Vector3(0.0306f, -0.0203f, -0.0198f), new Quaternion(-0.1177f, 0.0000f, -0.2226f, 0.9678f));
            p.Fit["LeftArm"] = new BoneFit(new Vector3(0.9810f, 0.9270f, 0.9050f), new Vector3(0.0093f, 0.0000f, -0.0256f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            p.Fit["LeftForeArm"] = new BoneFit(new Vector3(0.9020f, 1.2020f, 1.0930f), new Vector3(0.0032f, 0.0000f, 0.0127f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            p.Fit["LeftHand"] = new BoneFit(new Vector3(0.9740f, 1.2080f, 0.9550f), new Vector3(-0.0047f, 0.0005f, -0.0005f), new Quaternion(0.0190f, 0.0000f, -0.0487f, 0.9986f));
            // Same first vector as LeftShoulder, second vector with X negated (0.0306 to -0.0306),
            // quaternion with Z negated (-0.2226 to 0.2226); every Left/Right pair in Fit follows
            // this reflection, so edit both sides together.
            p.Fit["RightShoulder"] = new BoneFit(new Vector3(0.9330f, 1.6090f, 1.2640f), new Vector3(-0.0306f, -0.0203f, -0.0198f), new Quaternion(-0.1177f, 0.0000f, 0.2226f, 0.9678f));
            p.Fit["RightArm"] = new BoneFit(new Vector3(0.9810f, 0.9270f, 0.9050f), new Vector3(-0.0093f, 0.0000f, -0.0256f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            p.Fit["RightForeArm"] = new BoneFit(new Vector3(0.9020f, 1.2020f, 1.0930f), new Vector3(-0.0032f, 0.0000f, 0.0127f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            p.Fit["RightHand"] = new BoneFit(new Vector3(0.9740f, 1.2080f, 0.9550f), new Vector3(0.0047f, 0.0005f, -0.0005f), new Quaternion(0.0190f, 0.0000f, 0.0487f, 0.9986f));
            // Leg entries follow the same rule, e.g. LeftFoot quaternion Z 0.0320 becomes -0.0320
            // on RightFoot and LeftUpLeg X 0.0179 becomes -0.0179.
            p.Fit["LeftUpLeg"] = new BoneFit(new Vector3(1.2980f, 1.2000f, 0.9760f), new Vector3(0.0179f, -0.0006f, 0.0036f), new Quaternion(0.0427f, 0.0000f, -0.0078f, 0.9991f));
            p.Fit["LeftLeg"] = new BoneFit(new Vector3(0.9810f, 1.1950f, 0.9240f), new Vector3(0.0076f, 0.0000f, -0.0061f), new Quaternion(0.0043f, 0.0000f, -0.0047f, 1.0000f));
            p.Fit["LeftFoot"] = new BoneFit(new Vector3(1.1000f, 0.8600f, 1.0010f), new Vector3(0.0103f, -0.0015f, 0.0156f), new Quaternion(0.0693f, 0.0000f, 0.0320f, 0.9971f));
            p.Fit["LeftToeBase"] = new BoneFit(new Vector3(1.1090f, 1.4270f, 0.9460f), new Vector3(-0.0116f, 0.0114f, -0.0021f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));
            p.Fit["RightUpLeg"] = new BoneFit(new Vector3(1.2980f, 1.2000f, 0.9760f), new Vector3(-0.0179f, -0.0006f, 0.0036f), new Quaternion(0.0427f, 0.0000f, 0.0078f, 0.9991f));
            p.Fit["RightLeg"] = new BoneFit(new Vector3(0.9810f, 1.1950f, 0.9240f), new Vector3(-0.0076f, 0.0000f, -0.0061f), new Quaternion(0.0043f, 0.0000f, 0.0047f, 1.0000f));
            p.Fit["RightFoot"] = new BoneFit(new Vector3(1.1000f, 0.8600f, 1.0010f), new Vector3(-0.0103f, -0.0015f, 0.0156f), new Quaternion(0.0693f, 0.0000f, -0.0320f, 0.9971f));
            p.Fit["RightToeBase"] = new BoneFit(new Vector3(1.1090f, 1.4270f, 0.9460f), new Vector3(0.0116f, 0.0114f, -0.0021f), new Quaternion(0.0000f, 0.0000f, 0.0000f, 1.0000f));

            // Calibration data
            // Body
            p.Calibration["Spine"] = (new Vector3(0.0000f, 0.1202f, 0.0000f), new Vector3(0.0000f, 0.2334f, 0.0285f));
            // Each Calibration value is a tuple of two Vector3s; in many entries the first vector
            // has only a Y component, while the second often also carries small X and Z values.
            p.Calibration["Spine1"] = (new Vector3(0.0000f, 0.3014f, 0.0000f), new Vector3(0.0000f, 0.1174f, 0.0101f));
            p.Calibration["Spine2"] = (new Vector3(0.0000f, 0.1508f, 0.0000f), new Vector3(0.0000f, 0.1174f, 0.0091f));
            p.Calibration["Neck"] = (new Vector3(0.0000f, 0.1649f, 0.0000f), new Vector3(0.0000f, 0.3644f, 0.0156f));
            p.Calibration["Head"] = (new Vector3(0.0000f, 0.0788f, 0.0000f), new Vector3(-0.0058f, 0.1036f, -0.0436f));
            // Jaw is the only body entry whose first vector has a nonzero X (0.0537), and as a
            // center bone it has no mirrored twin.
            p.Calibration["Jaw"] = (new Vector3(0.0537f, 0.0683f, 0.0000f), new Vector3(0.0205f, 0.0165f, 0.0000f));
            // Limbs
            p.Calibration["LeftShoulder"] = (new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0.0221f, 0.2257f, 0.1001f));
            p.Calibration["LeftArm"] = (new Vector3(0.0000f, 0.1608f, 0.0000f), new Vector3(0.1114f, 0.2258f, -0.0589f));
            p.Calibration["LeftForeArm"] = (new Vector3(0.0000f, 0.3347f, 0.0000f), new Vector3(0.0000f, 0.3101f, 0.0000f));
            p.Calibration["LeftHand"] = (new Vector3(0.0000f, 0.2737f, 0.0000f), new Vector3(0.0000f, 0.3291f, 0.0000f));
            // Fingers have three joints each, numbered 1 to 3, for thumb, index, middle, ring and
            // pinky; these fifteen names per hand appear only in Calibration and have no Fit
            // entries.
            p.Calibration["LeftHandThumb1"] = (new Vector3(-0.0496f, 0.0415f, 0.0152f), new Vector3(-0.0267f, 0.0447f, 0.0076f));
            p.Calibration["LeftHandThumb2"] = (new Vector3(0.0000f, 0.0568f, 0.0000f), new Vector3(-0.0115f, 0.0507f, 0.0053f));
            p.Calibration["LeftHandThumb3"] = (new Vector3(0.0000f, 0.0463f, 0.0000f), new Vector3(-0.0056f, 0.0387f, 0.0135f));
            p.Calibration["LeftHandIndex1"] = (new Vector3(-0.0396f, 0.1110f, -0.0049f), new Vector3(-0.0360f, 0.1421f, -0.0008f));
            p.Calibration["LeftHandIndex2"] = (new Vector3(0.0000f, 0.0531f, 0.0000f), new Vector3(-0.0001f, 0.0408f, -0.0040f));
            p.Calibration["LeftHandIndex3"] = (new Vector3(0.0000f, 0.0336f, 0.0000f), new Vector3(-0.0014f, 0.0327f, -0.0045f));
            p.Calibration["LeftHandMiddle1"] = (new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0.0000f, 0.1450f, 0.0000f));
            p.Calibration["LeftHandMiddle2"] = (new Vector3(0.0000f, 0.0532f, 0.0000f), new Vector3(0.0065f, 0.0465f, 0.0007f));
            p.Calibration["LeftHandMiddle3"] = (new Vector3(0.0000f, 0.0361f, 0.0000f), new Vector3(0.0042f, 0.0368f, -0.0049f));
            p.Calibration["LeftHandRing1"] = (new Vector3(0.0175f, 0.1246f, -0.0033f), new Vector3(0.0291f, 0.1337f, 0.0073f));
            p.Calibration["LeftHandRing2"] = (new Vector3(0.0000f, 0.0500f, 0.0000f), new Vector3(0.0119f, 0.0400f, 0.0065f));
            p.Calibration["LeftHandRing3"] = (new Vector3(0.0000f, 0.0322f, 0.0000f), new Vector3(0.0088f, 0.0332f, -0.0017f));
            p.Calibration["LeftHandPinky1"] = (new Vector3(0.0485f, 0.1126f, -0.0073f), new Vector3(0.0518f, 0.1159f, 0.0185f));
            p.Calibration["LeftHandPinky2"] = (new Vector3(0.0000f, 0.0396f, 0.0000f), new Vector3(0.0104f, 0.0290f, 0.0051f));
            p.Calibration["LeftHandPinky3"] = (new Vector3(0.0000f, 0.0244f, 0.0000f), new Vector3(0.0084f, 0.0185f, 0.0021f));
            // Each Right entry negates X in both vectors of its Left twin, e.g. (0.0765, 0.1434,
            // -0.0029) becomes (-0.0765, 0.1434, -0.0029); Y and Z stay unchanged throughout the
            // right side.
            p.Calibration["RightShoulder"] = (new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(-0.0221f, 0.2257f, 0.1001f));
            p.Calibration["RightArm"] = (new Vector3(0.0000f, 0.1608f, 0.0000f), new Vector3(-0.1114f, 0.2258f, -0.0589f));
            p.Calibration["RightForeArm"] = (new Vector3(0.0000f, 0.3347f, 0.0000f), new Vector3(0.0000f, 0.3101f, 0.0000f));
            p.Calibration["RightHand"] = (new Vector3(0.0000f, 0.2737f, 0.0000f), new Vector3(0.0000f, 0.3291f, 0.0000f));
            p.Calibration["RightHandThumb1"] = (new Vector3(0.0496f, 0.0415f, 0.0152f), new Vector3(0.0267f, 0.0447f, 0.0076f));
            p.Calibration["RightHandThumb2"] = (new Vector3(0.0000f, 0.0568f, 0.0000f), new Vector3(0.0115f, 0.0507f, 0.0053f));
            p.Calibration["RightHandThumb3"] = (new Vector3(0.0000f, 0.0463f, 0.0000f), new Vector3(0.0056f, 0.0387f, 0.0135f));
            p.Calibration["RightHandIndex1"] = (new Vector3(0.0396f, 0.1110f, -0.0049f), new Vector3(0.0360f, 0.1421f, -0.0008f));
            p.Calibration["RightHandIndex2"] = (new Vector3(0.0000f, 0.0531f, 0.0000f), new Vector3(0.0001f, 0.0408f, -0.0040f));
            p.Calibration["RightHandIndex3"] = (new Vector3(0.0000f, 0.0336f, 0.0000f), new Vector3(0.0014f, 0.0327f, -0.0045f));
            p.Calibration["RightHandMiddle1"] = (new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0.0000f, 0.1450f, 0.0000f));
            p.Calibration["RightHandMiddle2"] = (new Vector3(0.0000f, 0.0532f, 0.0000f), new Vector3(-0.0065f, 0.0465f, 0.0007f));
            p.Calibration["RightHandMiddle3"] = (new Vector3(0.0000f, 0.0361f, 0.0000f), new Vector3(-0.0042f, 0.0368f, -0.0049f));
            p.Calibration["RightHandRing1"] = (new Vector3(-0.0175f, 0.1246f, -0.0033f), new Vector3(-0.0291f, 0.1337f, 0.0073f));
            p.Calibration["RightHandRing2"] = (new Vector3(0.0000f, 0.0500f, 0.0000f), new Vector3(-0.0119f, 0.0400f, 0.0065f));
            p.Calibration["RightHandRing3"] = (new Vector3(0.0000f, 0.0322f, 0.0000f), new Vector3(-0.0088f, 0.0332f, -0.0017f));
            p.Calibration["RightHandPinky1"] = (new Vector3(-0.0485f, 0.1126f, -0.0073f), new Vector3(-0.0518f, 0.1159f, 0.0185f));
            p.Calibration["RightHandPinky2"] = (new Vector3(0.0000f, 0.0396f, 0.0000f), new Vector3(-0.0104f, 0.0290f, 0.0051f));
            p.Calibration["RightHandPinky3"] = (new Vector3(0.0000f, 0.0244f, 0.0000f), new Vector3(-0.0084f, 0.0185f, 0.0021f));
            // Both vectors share the Y value 0.1145 here, and the X values mirror to -0.1028 and
            // -0.1164 on RightUpLeg.
            p.Calibration["LeftUpLeg"] = (new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0.1164f, 0.1145f, 0.0000f));
            p.Calibration["LeftLeg"] = (new Vector3(0.0000f, 0.4739f, 0.0000f), new Vector3(0.0089f, 0.5664f, 0.0485f));
            p.Calibration["LeftFoot"] = (new Vector3(0.0000f, 0.4700f, 0.0000f), new Vector3(0.0053f, 0.5616f, 0.0048f));
            p.Calibration["LeftToeBase"] = (new Vector3(0.0000f, 0.2159f, 0.0000f), new Vector3(-0.0119f, 0.1836f, 0.0257f));
            p.Calibration["RightUpLeg"] = (new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(-0.1164f, 0.1145f, 0.0000f));
            p.Calibration["RightLeg"] = (new Vector3(0.0000f, 0.4739f, 0.0000f), new Vector3(-0.0089f, 0.5664f, 0.0485f));
            p.Calibration["RightFoot"] = (new Vector3(0.0000f, 0.4700f, 0.0000f), new Vector3(-0.0053f, 0.5616f, 0.0048f));
            p.Calibration["RightToeBase"] = (new Vector3(0.0000f, 0.2159f, 0.0000f), new Vector3(0.0119f, 0.1836f, 0.0257f));

            // Headwear
            p.RiggedHeadwear = new BoneFit(new Vector3(1.2168f, 1.1893f, 1.2324f), new Vector3(0.0340f, -0.09330f, 0.0f), new Quaternion(0.0f, 0.0f, 0.1913f, 0.9815f));

            // Helm mount
            p.HelmetScale = 1.28f;                                // Scale factor for helmets
            // Same numbers as the second vector of the Head Fit entry; the comment's word centered
            // is not checked by any code here.
            p.HelmetOffset = new Vector3(-0.033f, -0.1543f, 0);   // Centered local pivot offset
            // The two-argument Vector3 constructor leaves Z at 0; this axis lies about 22 degrees
            // from +X toward +Y, since atan(0.395 / 0.9757) ≈ 22°, the same angle as the
            // RiggedHeadwear Z rotation, where 2·asin(0.1913) ≈ 22°.
            p.HelmetForwardAxis = new Vector3(0.9757f, 0.3950f);
            // The forward axis rotated +90° in the XY plane: components swapped and the new X
            // negated, so the dot product 0.9757·(-0.395) + 0.395·0.9757 is 0.
            p.HelmetUpAxis = new Vector3(-0.395f, 0.9757f);
            // The caller gets the only reference to this profile; nothing here keeps a copy.
            return p;
        }

        #endregion
        #region State

        /// <summary>
        /// The collection fields are readonly, so their contents may change but each object stays
        /// the same for the component's life.
        /// </summary>
        private readonly List<Transform> _spineBones = new List<Transform>();
        private readonly List<Quaternion> _spineRest = new List<Quaternion>();
        /// <summary>
        /// Keyed by bone or hand name as a string, unlike the Transform-keyed maps below.
        /// </summary>
        private readonly Dictionary<string, HandOffset> _defaultHandOffsets = new Dictionary<string, HandOffset>();
        private readonly List<Transform> _bones = new List<Transform>();
        private readonly List<Vector3> _racePositions = new List<Vector3>();
        private readonly List<Vector3> _humanPositions = new List<Vector3>();
        /// <summary>
        /// Starts at 1f, not the float default of 0.
        /// </summary>
        private float _smallFactor = 1f;
        /// <summary>
        /// Starts at -1 together with _appliedVersion and _lastChildCount below.
        /// </summary>
        private int _smallVersion = -1;
        /// <summary>
        /// Keys here and in the other Transform- or renderer-keyed maps are Unity objects;
        /// destroying one does not remove its entry, and such a key then compares equal to null
        /// under Unity's == operator.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _orientByBone = new Dictionary<Transform, Transform>();

        // SkinnedMeshRenderer instances for all race armor - the ones that share the race skeleton.
        private readonly List<SkinnedMeshRenderer> _raceSkins = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// A HashSet, so adding the same renderer again keeps one copy and membership tests need no
        /// list scan.
        /// </summary>
        private readonly HashSet<SkinnedMeshRenderer> _nativeArmorSkins = new HashSet<SkinnedMeshRenderer>();

        /// <summary>
        /// Allocated once with three slots, indices 0 to 2, as is _sign on the next line.
        /// </summary>
        private readonly int[] _perm = new int[3];
        private readonly float[] _sign = new float[3];
        /// <summary>
        /// _k and _helmetScale both start at 1f rather than 0.
        /// </summary>
        private float _k = 1f;
        private float _helmetScale = 1f;

        /// <summary>
        /// Set form gives constant-time membership checks for Transforms.
        /// </summary>
        private readonly HashSet<Transform> _boneSet = new HashSet<Transform>();
        /// <summary>
        /// Maps each Transform to a UFit value.
        /// </summary>
        private readonly Dictionary<Transform, UFit> _fit = new Dictionary<Transform, UFit>();
        /// <summary>
        /// Two Transform-to-Transform maps in opposite directions, so a lookup from either side is
        /// a single hash access; an entry added to one needs its reverse in the other.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _proxyByBone = new Dictionary<Transform, Transform>();
        private readonly Dictionary<Transform, Transform> _boneByProxy = new Dictionary<Transform, Transform>();
        /// <summary>
        /// A list keeps insertion order and allows repeats; the set on the next line answers
        /// membership for Transforms.
        /// </summary>
        private readonly List<AttachEntry> _attach = new List<AttachEntry>();
        private readonly HashSet<Transform> _attachSet = new HashSet<Transform>();
        // Renderers already rebound onto the race skeleton this pass.
        private readonly HashSet<SkinnedMeshRenderer> _rebound = new HashSet<SkinnedMeshRenderer>();

        /// <summary>
        /// Stores one Vector3 per Transform.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _capeHumanRel = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// One Matrix4x4 per Transform.
        /// </summary>
        private readonly Dictionary<Transform, Matrix4x4> _capeRestInv = new Dictionary<Transform, Matrix4x4>();
        /// <summary>
        /// Values are typed as Component, so any component type can be stored per renderer.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Component> _capeCloth = new Dictionary<SkinnedMeshRenderer, Component>();
        private readonly Dictionary<SkinnedMeshRenderer, Vector3> _capeScale = new Dictionary<SkinnedMeshRenderer, Vector3>();
        /// <summary>
        /// Set of renderers; a renderer can be in it at most once.
        /// </summary>
        private readonly HashSet<SkinnedMeshRenderer> _capeHidden = new HashSet<SkinnedMeshRenderer>();
        /// <summary>
        /// Starts at 1f, not 0.
        /// </summary>
        private float _capeAutoScale = 1f;
        /// <summary>
        /// Another pair of opposite-direction Transform maps, with the same rule of adding both
        /// directions.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _capeProxyByBone = new Dictionary<Transform, Transform>();
        private readonly Dictionary<Transform, Transform> _boneByCapeProxy = new Dictionary<Transform, Transform>();
        private readonly HashSet<SkinnedMeshRenderer> _capes = new HashSet<SkinnedMeshRenderer>();

        /// <summary>
        /// Stores one Vector3 per Transform.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _hairBaseScale = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Transform> _hairProxyByBone = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Sets of Components and GameObjects; adding an item already present leaves the set
        /// unchanged.
        /// </summary>
        private readonly HashSet<Component> _hairClothDisabled = new HashSet<Component>();
        private readonly HashSet<GameObject> _hairClothChecked = new HashSet<GameObject>();

        /// <summary>
        /// Keyed by bone name, with one Matrix4x4 per name; the next line is the matching table for
        /// the human rig.
        /// </summary>
        private readonly Dictionary<string, Matrix4x4> _raceRestFromHips = new Dictionary<string, Matrix4x4>();
        private readonly Dictionary<string, Matrix4x4> _humanRestFromHips = new Dictionary<string, Matrix4x4>();
        /// <summary>
        /// Stores one bool per renderer.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, bool> _nativeHairCache = new Dictionary<SkinnedMeshRenderer, bool>();
        private readonly HashSet<Component> _capeDisabled = new HashSet<Component>();
        /// <summary>
        /// Starts at 1f, not 0.
        /// </summary>
        private float _capeRigScale = 1f;
        /// <summary>
        /// Opposite-direction Transform maps again, with the same rule of adding both directions.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _capeRigByReal = new Dictionary<Transform, Transform>();
        private readonly Dictionary<Transform, Transform> _realByCapeRig = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Two Transform lists; neither their order nor their length is tied to each other by
        /// anything here.
        /// </summary>
        private readonly List<Transform> _capeRigReal = new List<Transform>();
        private readonly List<Transform> _capeRigShadow = new List<Transform>();
        /// <summary>
        /// Each holds one Vector3 per Transform, one map for human values and one for race values.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _humanLocal = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> _raceLocal = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// A list of ints, so values may repeat and keep their insertion order.
        /// </summary>
        private readonly List<int> _attachParams = new List<int>();
        /// <summary>
        /// Starts at 1f.
        /// </summary>
        private float _hipsBlend = 1f;
        /// <summary>
        /// Maps each Collider to a ColliderOriginal value.
        /// </summary>
        private readonly Dictionary<Collider, ColliderOriginal> _clothColliders = new Dictionary<Collider, ColliderOriginal>();
        /// <summary>
        /// Sets of renderers, Components and Transforms; each item is held at most once.
        /// </summary>
        private readonly HashSet<SkinnedMeshRenderer> _rigMagicaCapes = new HashSet<SkinnedMeshRenderer>();
        private readonly HashSet<Component> _rigMagicaComponents = new HashSet<Component>();
        private readonly HashSet<Transform> _ignoredChildren = new HashSet<Transform>();
        /// <summary>
        /// Starts at -1.
        /// </summary>
        private int _appliedVersion = -1;
        /// <summary>
        /// Transform.childCount is never negative, so the starting value -1 cannot equal any real
        /// child count.
        /// </summary>
        private int _lastChildCount = -1;
        #endregion

    }
}
