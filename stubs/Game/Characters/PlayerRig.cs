// Stand-in only, with no counterpart in the game: builds a player GameObject shaped like the game's player prefab as src sees it (the game loads that prefab from its assets); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public static class PlayerRig
{
    // Spine, head, arms and legs named after HumanBodyBones, so Animator.GetBoneTransform finds them.
    private static readonly string[][] Chains =
    {
        new[] { "Hips", "Spine", "Chest", "UpperChest", "Neck", "Head" },
        new[] { "UpperChest", "LeftShoulder", "LeftUpperArm", "LeftLowerArm", "LeftHand" },
        new[] { "UpperChest", "RightShoulder", "RightUpperArm", "RightLowerArm", "RightHand" },
        new[] { "Hips", "LeftUpperLeg", "LeftLowerLeg", "LeftFoot", "LeftToes" },
        new[] { "Hips", "RightUpperLeg", "RightLowerLeg", "RightFoot", "RightToes" },
        new[] { "LeftHand", "LeftIndexProximal", "LeftMiddleProximal" },
        new[] { "RightHand", "RightIndexProximal", "RightMiddleProximal" },
        new[] { "Head", "LeftEye" },
        new[] { "Head", "RightEye" },
        new[] { "Head", "Jaw" }
    };

    public static Player Create(string name, long ownerPeer)
    {
        GameObject root = new GameObject("Player");
        root.SetActive(false);

        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(root.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = CreateController();
        GameObject armature = new GameObject("Armature");
        armature.transform.SetParent(visual.transform, false);
        BuildBones(armature.transform);
        Transform head = FindBone(armature.transform, "Head");
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(head, false);
        eye.transform.localPosition = new Vector3(0f, 0.1f, 0.1f);

        GameObject body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        bodyModel.rootBone = FindBone(armature.transform, "Hips");
        bodyModel.bones = armature.GetComponentsInChildren<Transform>(true);
        bodyModel.sharedMesh = new Mesh { name = "body" };
        // Bind poses: each bone's rest pose seen from the body.
        Matrix4x4[] bindposes = new Matrix4x4[bodyModel.bones.Length];
        for (int i = 0; i < bindposes.Length; i++) bindposes[i] = bodyModel.bones[i].localToWorldMatrix.inverse * body.transform.localToWorldMatrix;
        bodyModel.sharedMesh.bindposes = bindposes;
        Shader shader = Shader.Find("Standard");
        if (shader != null)
        {
            bodyModel.material = new Material(shader) { name = "PlayerBody" };
        }
        visual.AddComponent<CharacterAnimEvent>();

        ZNetView nview = root.AddComponent<ZNetView>();
        Rigidbody rigidbody = root.AddComponent<Rigidbody>();
        rigidbody.useGravity = true;
        CapsuleCollider collider = root.AddComponent<CapsuleCollider>();
        collider.height = 1.85f;
        collider.radius = 0.4f;
        collider.center = new Vector3(0f, 0.925f, 0f);
        root.AddComponent<ZSyncAnimation>();
        VisEquipment vis = root.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_visual = visual;
        vis.m_bodyModel = bodyModel;
        vis.m_leftHand = FindBone(armature.transform, "LeftHand");
        vis.m_rightHand = FindBone(armature.transform, "RightHand");
        vis.m_helmet = head;
        vis.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = bodyModel.sharedMesh, m_baseMaterial = bodyModel.sharedMaterial },
            new VisEquipment.PlayerModel { m_mesh = new Mesh { name = "body_female" }, m_baseMaterial = bodyModel.sharedMaterial }
        };
        root.AddComponent<Skills>();
        Player player = root.AddComponent<Player>();
        player.m_eye = eye.transform;
        player.m_name = name;
        player.m_playerName = name;
        player.m_playerID = ownerPeer * 1000 + Player.s_players.Count + 1;
        // The game's player takes no spirit damage (spirit hurts the undead).
        player.m_damageModifiers.m_spirit = HitData.DamageModifier.Immune;
        // Players, unlike most creatures, choke in smoke.
        player.m_tolerateSmoke = false;
        root.AddComponent<PlayerController>();

        root.SetActive(true);
        ZDO zdo = nview.GetZDO();
        if (zdo != null)
        {
            zdo.SetOwner(ownerPeer);
            zdo.Set("playerName", name);
            zdo.Set("playerID", player.m_playerID);
        }
        return player;
    }

    // The animation controller as src reads it: parameter names and types, one layer, a few states and clips.
    private static RuntimeAnimatorController CreateController()
    {
        List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        foreach (string name in new[] { "forward_speed", "sideway_speed", "turn_speed" })
        {
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Float });
        }
        foreach (string name in new[] { "onGround", "inWater", "moving", "crouching", "encumbered", "attach_chair", "attach_bed", "sit" })
        {
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool });
        }
        foreach (string name in new[] { "gpower", "jump", "stagger" })
        {
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Trigger });
        }
        return new RuntimeAnimatorController
        {
            name = "player",
            parameters = parameters.ToArray(),
            layers = new[] { "Base Layer" },
            states = new[] { "Base Layer.Idle", "Base Layer.Walk", "Base Layer.Run", "Base Layer.Swim", "Base Layer.Jump" },
            animationClips = new[]
            {
                new AnimationClip { name = "Idle", length = 1f },
                new AnimationClip { name = "Walk", length = 1f },
                new AnimationClip { name = "Run", length = 0.8f },
                new AnimationClip { name = "Swim", length = 1.2f },
                new AnimationClip { name = "Jump", length = 0.6f }
            }
        };
    }

    private static void BuildBones(Transform armature)
    {
        foreach (string[] chain in Chains)
        {
            Transform parent = FindBone(armature, chain[0]);
            if (parent == null)
            {
                parent = new GameObject(chain[0]).transform;
                parent.SetParent(armature, false);
                parent.localPosition = new Vector3(0f, 1f, 0f);
            }
            for (int i = 1; i < chain.Length; i++)
            {
                Transform bone = FindBone(armature, chain[i]);
                if (bone == null)
                {
                    bone = new GameObject(chain[i]).transform;
                    bone.SetParent(parent, false);
                    bone.localPosition = Offset(chain[i]);
                }
                parent = bone;
            }
        }
    }

    private static Vector3 Offset(string bone)
    {
        float side = bone.StartsWith("Left") ? -1f : bone.StartsWith("Right") ? 1f : 0f;
        if (bone.EndsWith("UpperLeg"))
        {
            return new Vector3(0.1f * side, -0.05f, 0f);
        }
        if (bone.EndsWith("LowerLeg") || bone.EndsWith("Foot"))
        {
            return new Vector3(0f, -0.45f, 0f);
        }
        if (bone.EndsWith("Toes"))
        {
            return new Vector3(0f, -0.05f, 0.12f);
        }
        if (bone.EndsWith("Shoulder"))
        {
            return new Vector3(0.05f * side, 0.05f, 0f);
        }
        if (bone.EndsWith("UpperArm") || bone.EndsWith("LowerArm") || bone.EndsWith("Hand") || bone.EndsWith("Proximal"))
        {
            return new Vector3(0.25f * side, 0f, 0f);
        }
        if (bone.EndsWith("Eye"))
        {
            return new Vector3(0.03f * side, 0.08f, 0.08f);
        }
        return new Vector3(0f, 0.15f, 0f);
    }

    private static Transform FindBone(Transform root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name)
            {
                return t;
            }
        }
        return null;
    }
}
