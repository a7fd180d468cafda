// Stand-in for the game's VisEquipment (what a character visibly wears: item models attached to bones, body model, hair and beard); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public GameObject m_visual;
    public Texture m_emptyBodyTexture;
    public Texture m_emptyBodyBumpTexture;
    public Texture m_emptyLegsTexture;
    public Dictionary<string, Transform> m_boneMap = new Dictionary<string, Transform>();
    public List<MagicaCloth2.ColliderComponent> m_clothColliders = new List<MagicaCloth2.ColliderComponent>();

    public string m_leftItem = "";
    public string m_rightItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_helmetItem = "";
    public string m_shoulderItem = "";
    public string m_beardItem = "";
    public string m_hairItem = "";
    public string m_utilityItem = "";
    public string m_trinketItem = "";
    public int m_shoulderItemVariant;
    public int m_leftItemVariant;
    public int m_modelIndex;
    public Vector3 m_hairColor = Vector3.one;

    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_helmetItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_beardItemInstance;
    public GameObject m_hairItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_utilityItemInstances;
    public List<GameObject> m_trinketItemInstances;

    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentBeardItemHash;
    public int m_currentHairItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentModelIndex;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_visual == null)
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator != null)
            {
                m_visual = animator.gameObject;
            }
        }
        if (m_bodyModel == null)
        {
            m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>();
        }
        if (m_visual != null)
        {
            foreach (Transform bone in m_visual.GetComponentsInChildren<Transform>(true))
            {
                if (!m_boneMap.ContainsKey(bone.name))
                {
                    m_boneMap[bone.name] = bone;
                }
            }
        }
    }

    public void LateUpdate()
    {
        UpdateVisuals();
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name;
        m_leftItemVariant = variant;
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name;
    }

    public void SetChestItem(string name)
    {
        m_chestItem = name;
    }

    public void SetLegItem(string name)
    {
        m_legItem = name;
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItem = name;
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name;
        m_shoulderItemVariant = variant;
    }

    public void SetUtilityItem(string name)
    {
        m_utilityItem = name;
    }

    public void SetTrinketItem(string name)
    {
        m_trinketItem = name;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
    }

    public int GetModelIndex()
    {
        return m_currentModelIndex;
    }

    public void UpdateVisuals()
    {
        UpdateBaseModel();
        UpdateEquipmentVisuals();
    }

    public void UpdateBaseModel()
    {
        if (m_models == null || m_models.Length == 0 || m_modelIndex == m_currentModelIndex)
        {
            m_currentModelIndex = m_modelIndex;
            return;
        }
        m_currentModelIndex = Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1);
        PlayerModel model = m_models[m_currentModelIndex];
        if (m_bodyModel != null && model != null)
        {
            m_bodyModel.sharedMesh = model.m_mesh;
            m_bodyModel.material = model.m_baseMaterial;
        }
    }

    // Compares the wanted items with what is attached and re-attaches the slots that changed.
    public void UpdateEquipmentVisuals()
    {
        // This stub reads only the local item fields; the game's VisEquipment takes them from the
        // networked ZDO when another peer owns the character.
        int hairHash = Hash(m_hairItem);
        int beardHash = Hash(m_beardItem);
        int helmetHash = Hash(m_helmetItem);
        SetRightHandEquipped(Hash(m_rightItem));
        SetLeftHandEquipped(Hash(m_leftItem), m_leftItemVariant);
        SetChestEquipped(Hash(m_chestItem));
        SetLegEquipped(Hash(m_legItem));
        SetHelmetEquipped(helmetHash);
        SetShoulderEquipped(Hash(m_shoulderItem), m_shoulderItemVariant);
        SetUtilityEquipped(Hash(m_utilityItem));
        SetTrinketEquipped(Hash(m_trinketItem));
        SetHairEquipped(hairHash);
        SetBeardEquipped(beardHash);
    }

    public static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    public bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash)
        {
            return false;
        }
        DestroyInstance(ref m_rightItemInstance);
        m_currentRightItemHash = hash;
        if (hash != 0)
        {
            m_rightItemInstance = AttachItem(hash, 0, m_rightHand, true, false);
        }
        return true;
    }

    public bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash)
        {
            return false;
        }
        DestroyInstance(ref m_leftItemInstance);
        m_currentLeftItemHash = hash;
        if (hash != 0)
        {
            m_leftItemInstance = AttachItem(hash, variant, m_leftHand, true, false);
        }
        return true;
    }

    public bool SetHelmetEquipped(int hash)
    {
        if (m_currentHelmetItemHash == hash)
        {
            return false;
        }
        DestroyInstance(ref m_helmetItemInstance);
        m_currentHelmetItemHash = hash;
        if (hash != 0)
        {
            m_helmetItemInstance = AttachItem(hash, 0, m_helmet, true, false);
        }
        return true;
    }

    public bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash)
        {
            return false;
        }
        DestroyInstances(ref m_chestItemInstances);
        m_currentChestItemHash = hash;
        if (hash != 0)
        {
            m_chestItemInstances = AttachArmor(hash, -1, 0);
        }
        return true;
    }

    public bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash)
        {
            return false;
        }
        DestroyInstances(ref m_legItemInstances);
        m_currentLegItemHash = hash;
        if (hash != 0)
        {
            m_legItemInstances = AttachArmor(hash, -1, 0);
        }
        return true;
    }

    public bool SetShoulderEquipped(int hash, int variant)
    {
        if (m_currentShoulderItemHash == hash)
        {
            return false;
        }
        DestroyInstances(ref m_shoulderItemInstances);
        m_currentShoulderItemHash = hash;
        if (hash != 0)
        {
            m_shoulderItemInstances = AttachArmor(hash, variant, 0);
        }
        return true;
    }

    public bool SetUtilityEquipped(int hash)
    {
        if (m_currentUtilityItemHash == hash)
        {
            return false;
        }
        DestroyInstances(ref m_utilityItemInstances);
        m_currentUtilityItemHash = hash;
        if (hash != 0)
        {
            m_utilityItemInstances = AttachArmor(hash, -1, 0);
        }
        return true;
    }

    public bool SetTrinketEquipped(int hash)
    {
        if (m_currentTrinketItemHash == hash)
        {
            return false;
        }
        DestroyInstances(ref m_trinketItemInstances);
        m_currentTrinketItemHash = hash;
        if (hash != 0)
        {
            m_trinketItemInstances = AttachArmor(hash, -1, 0);
        }
        return true;
    }

    public bool SetHairEquipped(int hash)
    {
        if (m_currentHairItemHash == hash)
        {
            return false;
        }
        DestroyInstance(ref m_hairItemInstance);
        m_currentHairItemHash = hash;
        if (hash != 0)
        {
            m_hairItemInstance = AttachItem(hash, 0, m_helmet, true, false);
        }
        return true;
    }

    public bool SetBeardEquipped(int hash)
    {
        if (m_currentBeardItemHash == hash)
        {
            return false;
        }
        DestroyInstance(ref m_beardItemInstance);
        m_currentBeardItemHash = hash;
        if (hash != 0)
        {
            m_beardItemInstance = AttachItem(hash, 0, m_helmet, true, false);
        }
        return true;
    }

    public static void DestroyInstance(ref GameObject instance)
    {
        if (instance != null)
        {
            Object.Destroy(instance);
            instance = null;
        }
    }

    public static void DestroyInstances(ref List<GameObject> instances)
    {
        if (instances == null)
        {
            return;
        }
        foreach (GameObject instance in instances)
        {
            if (instance != null)
            {
                Object.Destroy(instance);
            }
        }
        instances = null;
    }

    // Copies the item prefab's "attach" child onto the joint.
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null)
        {
            return null;
        }
        Transform source = backAttach ? prefab.transform.Find("attach_back") : null;
        if (source == null)
        {
            source = prefab.transform.Find("attach");
        }
        if (source == null)
        {
            return null;
        }
        GameObject instance = Object.Instantiate(source.gameObject);
        instance.SetActive(true);
        CleanupInstance(instance);
        if (enableEquipEffects)
        {
            EnableEquippedEffects(instance);
        }
        instance.transform.SetParent(joint, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        IEquipmentVisual visual = instance.GetComponentInChildren<IEquipmentVisual>();
        if (visual != null)
        {
            visual.Setup(variant);
        }
        return instance;
    }

    // Copies each "attach_<Bone>" child of the item prefab onto the bone of that name; "attach_skin" goes next to the body.
    public List<GameObject> AttachArmor(int itemHash, int variant = -1, int skinIndex = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null)
        {
            return null;
        }
        List<GameObject> instances = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (!child.name.StartsWith("attach_"))
            {
                continue;
            }
            string jointName = child.name.Substring(7);
            Transform joint;
            if (jointName == "skin")
            {
                joint = m_bodyModel != null ? m_bodyModel.transform.parent : transform;
            }
            else if (!m_boneMap.TryGetValue(jointName, out joint))
            {
                continue;
            }
            GameObject instance = Object.Instantiate(child.gameObject);
            instance.SetActive(true);
            instance.transform.SetParent(joint, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            if (variant >= 0)
            {
                IEquipmentVisual visual = instance.GetComponentInChildren<IEquipmentVisual>();
                if (visual != null)
                {
                    visual.Setup(variant);
                }
            }
            if (jointName == "skin" && m_bodyModel != null)
            {
                // Skinned armour deforms with the body: it is bound to the body's bones.
                foreach (SkinnedMeshRenderer skin in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    skin.rootBone = m_bodyModel.rootBone;
                    skin.bones = m_bodyModel.bones;
                }
            }
            SetupCloth(instance);
            CleanupInstance(instance);
            EnableEquippedEffects(instance);
            instances.Add(instance);
        }
        return instances;
    }

    // Binds cloth in the attached armour to this character's cloth colliders.
    public void SetupCloth(GameObject instance)
    {
        foreach (MagicaCloth2.MagicaCloth cloth in instance.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
        {
            cloth.colliderList = new List<MagicaCloth2.ColliderComponent>(m_clothColliders);
            cloth.enabled = true;
        }
    }

    // Removes the world-only parts of an item copy (its physics and network pieces).
    public static void CleanupInstance(GameObject instance)
    {
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
        {
            Object.Destroy(body);
        }
        foreach (ZNetView view in instance.GetComponentsInChildren<ZNetView>(true))
        {
            Object.Destroy(view);
        }
    }

    // Turns on the children named "equiped" (the effects shown only while worn).
    public static void EnableEquippedEffects(GameObject instance)
    {
        foreach (Transform child in instance.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "equiped")
            {
                child.gameObject.SetActive(true);
            }
        }
    }
}
