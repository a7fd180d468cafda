// Stand-in for the game's Player (the player character: stamina, eitr, food, skills, known texts, messages); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static bool m_debugMode;
    public static readonly int s_encumbered = ZSyncAnimation.GetHash("encumbered");

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxStamina = 50f;
    public float m_stamina = 50f;
    public float m_maxEitr;
    public float m_eitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public float m_eitrRegenTimer;
    public float m_healthRegenTimer;
    public float m_maxCarryWeight = 300f;
    public long m_playerID;
    public string m_playerName = "";
    public bool m_pvp;
    public bool m_godMode;
    public bool m_debugFly;
    public bool m_teleporting;
    public bool m_isLoading;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_maxAirAltitude = -10000f;
    public float m_drownDamageTimer;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public Skills m_skills;
    public List<Food> m_foods = new List<Food>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_inPlaceMode;
    public string m_emoteState = "";
    public bool m_inBed;
    public bool m_inShelter;
    public bool m_underRoof;
    public bool m_inInterior;
    public bool m_sitting;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public Character m_hoveringCreature;
    public GameObject m_hovering;
    public Transform m_attachPoint;
    public bool m_attached;
    public List<ItemDrop.ItemData> m_actionQueue = new List<ItemDrop.ItemData>();
    public Vector3 m_hairColor = Vector3.one;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        m_skills.m_player = this;
        m_maxHealth = m_baseHP;
        m_health = m_baseHP;
        m_maxStamina = m_baseStamina;
        m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    // Called once the player is placed in the world; the local one becomes m_localPlayer.
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored here, while the game uses it to send the valkyrie arrival on a
        // first spawn.
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_localPlayer = this;
        }
        m_dead = false;
        m_health = GetMaxHealth();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        SetupVisEquipment(m_visEquipment, false);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // Per frame for the local player: food timers, regen, teleport, queued equip actions, swimming stops running, E interacts with the hovered object.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateStats(dt);
        UpdateTeleport(dt);
        UpdateActionQueue();
        if (IsSwimming())
        {
            m_run = false;
        }
        // This stub reads the E key itself; the game reads the use action through its rebindable
        // input layer.
        if (TakeInput() && m_hovering != null && Input.GetKeyDown(KeyCode.E))
        {
            Interact(m_hovering, false, false);
        }
    }

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_zanim != null)
        {
            m_zanim.SetBool(s_encumbered, IsEncumbered());
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
    }

    public void UpdateFood(float dt)
    {
        // Each food keeps its full health, stamina and eitr until its timer runs out and then
        // drops at once, whereas in the game a food's values fade as its time runs down.
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
            }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float multiplier = 1f;
            m_seman.ModifyEitrRegen(ref multiplier);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * multiplier * dt);
        }
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer > 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 1f;
            foreach (Food food in m_foods)
            {
                regen += food.m_item != null ? food.m_item.m_shared.m_foodRegen : 0f;
            }
            float multiplier = 1f;
            m_seman.ModifyHealthRegen(ref multiplier);
            if (regen * multiplier > 0f)
            {
                Heal(regen * multiplier, true);
            }
        }
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f)
        {
            return false;
        }
        // A food already in the list is always refused here, while the game lets it be eaten again
        // once it has worn down far enough.
        foreach (Food existing in m_foods)
        {
            if (existing.m_item != null && existing.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                return false;
            }
        }
        if (m_foods.Count >= 3)
        {
            return false;
        }
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr
        });
        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // checkWorldLevel is ignored in this stub, unlike the game, which uses it to check the
        // item against the world level.
        if (item == null || inventory == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !EatFood(item))
        {
            return false;
        }
        if (effect != null)
        {
            m_seman.AddStatusEffect(effect, true, item.m_quality, 0f);
        }
        // A consumable is drunk even when it carries neither food nor an effect (e.g. a potion whose use is handled elsewhere).
        if (!food && effect == null && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    public void Load(ZPackage pkg)
    {
        // This stub reads nothing from the package and only clears foods and known texts, whereas
        // the game's Load restores the saved player data from it.
        m_foods.Clear();
        m_knownTexts.Clear();
    }

    // Equipping takes a moment: the item waits in the queue and Update equips or unequips it on the next frame.
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null || m_actionQueue.Contains(item))
        {
            return;
        }
        m_actionQueue.Add(item);
    }

    public void UpdateActionQueue()
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        // One queued item per frame is equipped or unequipped at once, with no equip time or
        // animation as the game's queue has.
        ItemDrop.ItemData item = m_actionQueue[0];
        m_actionQueue.RemoveAt(0);
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
        }
        else
        {
            EquipItem(item, true);
        }
    }

    public int GetActionQueueCount()
    {
        return m_actionQueue.Count;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
        {
            if (player.GetPlayerID() == playerID)
            {
                return player;
            }
        }
        return null;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override void Heal(float hp, bool showText = true)
    {
        base.Heal(hp, showText);
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetRandomSkillFactor(skill) : 0.5f;
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skill + ": " + (int)level, 0, null);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || MessageHud.instance == null)
        {
            return;
        }
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_eitr > amount;
    }

    public override void UseEitr(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    public override float GetBodyArmor()
    {
        return base.GetBodyArmor();
    }

    public override bool IsEncumbered()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return m_inventory.GetTotalWeight() > limit;
    }

    // Swimming costs stamina; without stamina the player starts drowning.
    public void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude < 0.1f)
        {
            return;
        }
        float skill = GetSkillFactor(Skills.SkillType.Swim);
        float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, skill) * dt;
        if (HaveStamina(drain))
        {
            m_drownDamageTimer = 0f;
            UseStamina(drain);
            RaiseSkill(Skills.SkillType.Swim, dt);
            return;
        }
        m_drownDamageTimer += dt;
        if (m_drownDamageTimer > 1f)
        {
            m_drownDamageTimer = 0f;
            HitData hit = new HitData();
            hit.m_damage.m_damage = Mathf.Ceil(GetMaxHealth() / 20f);
            hit.m_point = GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Drowning;
            Damage(hit);
        }
    }

    public override void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(true);
        base.OnDeath();
        Message(MessageHud.MessageType.Center, "$msg_youdied", 0, null);
    }

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        // distantTeleport is ignored here, though the game uses it for long-range teleports.
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        // The move happens after a fixed two seconds whatever the distance, with none of the
        // game's wait for the target area to load.
        if (m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_maxAirAltitude = m_teleportTargetPos.y;
            m_teleporting = false;
        }
    }

    public bool TakeInput()
    {
        bool chatFocus = Chat.instance != null && Chat.instance.HasFocus();
        return !chatFocus && !InCutscene() && !IsTeleporting();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // autoRun and dodge are ignored by this stub, whereas the game acts on both.
        if (IsDead())
        {
            return;
        }
        m_moveDir = movedir;
        m_run = run;
        m_crouchToggled = crouch;
        m_blocking = block || blockHold;
        if (jump)
        {
            Jump(false);
        }
        if (attack || attackHold)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack || secondaryAttackHold)
        {
            StartAttack(null, true);
        }
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack())
        {
            return false;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public bool PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        if (prefab == null)
        {
            return false;
        }
        // autoequip is ignored here, while the game equips the picked-up item when it is set.
        int amount = stackSize > 0 ? stackSize : 1;
        if (!m_inventory.AddItem(prefab, amount))
        {
            return false;
        }
        return true;
    }

    public void AddKnownText(string label, string text)
    {
        if (!m_knownTexts.ContainsKey(label))
        {
            m_knownTexts[label] = text;
            Message(MessageHud.MessageType.TopLeft, "$msg_newtext: " + label, 0, null);
        }
    }

    public bool InPlaceMode()
    {
        return m_inPlaceMode;
    }

    public bool InEmote()
    {
        return !string.IsNullOrEmpty(m_emoteState);
    }

    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emoteState = emote;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("emote_" + emote);
        }
    }

    public void StopEmote()
    {
        m_emoteState = "";
    }

    public bool IsSitting()
    {
        return m_sitting;
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool InShelter()
    {
        return m_inShelter;
    }

    public bool IsUnderRoof()
    {
        return m_underRoof;
    }

    public bool InInterior()
    {
        return m_inInterior;
    }

    public bool InIntro()
    {
        // Always false in this stub, unlike the game, where it reports the arrival intro.
        return false;
    }

    public bool InMinorAction()
    {
        // Always false here, though the game reports queued minor actions such as equipping.
        return false;
    }

    public bool IsDrawingBow()
    {
        // Always false in this stub, while the game reports whether a bow is being drawn.
        return false;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Transform GetAttachCameraPoint()
    {
        return m_attachPoint;
    }

    public Ship GetStandingOnShip()
    {
        // Always null here, whereas the game returns the ship the player stands on.
        return null;
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome;
    }

    public void FaceLookDirection()
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.magnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat.normalized);
        }
    }

    public Vector3 GetHairColor()
    {
        return m_hairColor;
    }
}
