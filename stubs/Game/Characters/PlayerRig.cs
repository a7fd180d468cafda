// Stand-in only, with no counterpart in the game: builds a player GameObject shaped like the game's player prefab as src sees it (the game loads that prefab from its assets); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public static class PlayerRig
{
    // The game's skeleton: name, parent, rest position in the parent's frame, and the bone's turn in the body's space (Euler
    // degrees). Each limb bone points its local y along the limb; the positions are the human rest pose the race fit profiles
    // were authored against. The race models in the placeholder bundle carry the same bones in this order.
    private static readonly (string Name, string Parent, Vector3 Position, Vector3 Turn)[] Bones =
    {
        ("Hips", null, new Vector3(0f, 0.9f, 0f), new Vector3(0f, 180f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 0.1202f, 0f), new Vector3(0f, 180f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.3014f, 0f), new Vector3(0f, 180f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.1508f, 0f), new Vector3(0f, 180f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.1649f, 0f), new Vector3(0f, 180f, 0f)),
        ("Head", "Neck", new Vector3(0f, 0.0788f, 0f), new Vector3(0f, -90f, 0f)),
        ("Jaw", "Head", new Vector3(0.0537f, 0.0683f, 0f), new Vector3(0f, -90f, 0f)),
        ("LeftShoulder", "Spine2", new Vector3(0.0765f, 0.1434f, -0.0029f), new Vector3(0f, 0f, 90f)),
        ("LeftArm", "LeftShoulder", new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0f, 90f)),
        ("LeftForeArm", "LeftArm", new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0f, 90f)),
        ("LeftHand", "LeftForeArm", new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0f, 90f)),
        ("LeftHandIndex1", "LeftHand", new Vector3(-0.0396f, 0.111f, -0.0049f), new Vector3(0f, 0f, 90f)),
        ("LeftHandMiddle1", "LeftHand", new Vector3(-0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0f, 90f)),
        ("RightShoulder", "Spine2", new Vector3(-0.0765f, 0.1434f, -0.0029f), new Vector3(0f, 0f, -90f)),
        ("RightArm", "RightShoulder", new Vector3(0f, 0.1608f, 0f), new Vector3(0f, 0f, -90f)),
        ("RightForeArm", "RightArm", new Vector3(0f, 0.3347f, 0f), new Vector3(0f, 0f, -90f)),
        ("RightHand", "RightForeArm", new Vector3(0f, 0.2737f, 0f), new Vector3(0f, 0f, -90f)),
        ("RightHandIndex1", "RightHand", new Vector3(0.0396f, 0.111f, -0.0049f), new Vector3(0f, 0f, -90f)),
        ("RightHandMiddle1", "RightHand", new Vector3(0.0117f, 0.1193f, -0.0046f), new Vector3(0f, 0f, -90f)),
        ("LeftUpLeg", "Hips", new Vector3(0.1028f, 0.1145f, -0.0053f), new Vector3(0f, 0f, 180f)),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0f, 180f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, 0.47f, 0f), new Vector3(90f, 0f, 0f)),
        ("LeftToeBase", "LeftFoot", new Vector3(0f, 0.2159f, 0f), new Vector3(90f, 0f, 0f)),
        ("RightUpLeg", "Hips", new Vector3(-0.1028f, 0.1145f, -0.0053f), new Vector3(0f, 0f, 180f)),
        ("RightLeg", "RightUpLeg", new Vector3(0f, 0.4739f, 0f), new Vector3(0f, 0f, 180f)),
        ("RightFoot", "RightLeg", new Vector3(0f, 0.47f, 0f), new Vector3(90f, 0f, 0f)),
        ("RightToeBase", "RightFoot", new Vector3(0f, 0.2159f, 0f), new Vector3(90f, 0f, 0f))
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

        GameObject body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        bodyModel.rootBone = FindBone(armature.transform, "Hips");
        List<Transform> bones = new List<Transform>(armature.GetComponentsInChildren<Transform>(true));
        bones.Remove(armature.transform);
        bodyModel.bones = bones.ToArray();
        // The body mesh here holds no vertices or triangles, only the bind poses set below, so the
        // player draws nothing, unlike the game's player prefab, whose body is a modelled, skinned
        // mesh.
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
        // Not bones of the body: the eye (head frame: x forward) and the hands' item points.
        Transform head = FindBone(armature.transform, "Head");
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(head, false);
        eye.transform.localPosition = new Vector3(0.1f, 0.1f, 0f);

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
        vis.m_leftHand = AttachPoint(armature.transform, "LeftHand");
        vis.m_rightHand = AttachPoint(armature.transform, "RightHand");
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
                new AnimationClip { name = "Jump", length = 0.6f },
                new AnimationClip { name = "HumanM@MagicAttackCall1H01_L", length = 1.2f }
            }
        };
    }

    private static void BuildBones(Transform armature)
    {
        foreach (var bone in Bones)
        {
            Transform t = new GameObject(bone.Name).transform;
            t.SetParent(bone.Parent != null ? FindBone(armature, bone.Parent) : armature, false);
            t.localPosition = bone.Position;
            t.rotation = armature.rotation * Quaternion.Euler(bone.Turn);
        }
    }

    private static Transform AttachPoint(Transform armature, string hand)
    {
        Transform point = new GameObject(hand + "_Attach").transform;
        point.SetParent(FindBone(armature, hand), false);
        return point;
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
