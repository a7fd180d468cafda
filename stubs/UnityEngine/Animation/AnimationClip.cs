// Stand-in for UnityEngine.AnimationClip, AnimationEvent and AvatarMask (plain stand-in, not the real engine): they keep what is set on them.
namespace UnityEngine
{
    public enum WrapMode
    {
        Loop = 2,
        ClampForever = 8
    }

    public class AnimationEvent
    {
    }

    public class AnimationClip : Object
    {
        // Length in seconds; the asset that makes the clip sets it.
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public enum AvatarMaskBodyPart
    {
        Root = 0,
        Body = 1,
        Head = 2,
        LeftLeg = 3,
        RightLeg = 4,
        LeftArm = 5,
        RightArm = 6,
        LeftFingers = 7,
        RightFingers = 8,
        LeftFootIK = 9,
        RightFootIK = 10,
        LeftHandIK = 11,
        RightHandIK = 12,
        LastBodyPart = 13
    }

    public class AvatarMask : Object
    {
        // Every body part starts active.
        private readonly bool[] m_active = { true, true, true, true, true, true, true, true, true, true, true, true, true };

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value)
        {
            m_active[(int)index] = value;
        }
    }
}
