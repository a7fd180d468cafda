/*
 * Tests the racial abilities of six races inside the running game. Each test enters a race through
 * AsRace, spawns monsters with SpawnMonster, and drives abilities by simulated key and mouse
 * presses, by direct Damage calls built with Hit, or by an RPC sent from a fake remote peer.
 * Results are read back from monster health, the local player's ZDO and custom data, status
 * effects, console messages added after a recorded count, and HUD objects. All tests share the one
 * local player, so each test undoes its own setup in finally blocks. EngineLoop advances frames
 * between steps so that timers, cooldowns and projectiles can run.
 */
using System;
using System.Linq;
using System.Reflection;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;

namespace ObleTo.Tests
{
    // Troll, Orcs, Vile Orc, High Elf, Dark Forest Elf and Drow abilities (J70–J77), driven by keys, hits and RPCs.
    [Collection("plugin")]
    public sealed class TrollOrcElfDrowTests
    {
        /// <summary>
        /// xUnit injects the shared fixture of the "plugin" collection, and that collection makes
        /// these tests run one at a time against the same game state. The constructor keeps nothing
        /// from the fixture.
        /// </summary>
        public TrollOrcElfDrowTests(PluginFixture fixture) { }

        /// <summary>
        /// Every helper and test acts on this single static player, so whatever one test leaves
        /// behind is seen by the next.
        /// </summary>
        private static Player Local => Player.m_localPlayer;

        /// <summary>Runs body as the given race (set by the admin command), then takes the race away again.</summary>
        internal static void AsRace(string command, Action body)
        {
            // The player faces and looks along +z (the camera follows the look), at full health.
            Local.transform.rotation = Quaternion.identity;
            // The starting rotation and look direction are what let the tests place monsters
            // "ahead" with a +z offset.
            Local.SetLookDir(Vector3.forward);
            // The race command runs with the cheat flag on, and that flag is switched off again in
            // the finally block.
            Terminal.m_cheat = true;
            GameStandIn.RunConsole(command + " me");
            // Two frames let the race change take effect before health is refilled, because a new
            // race may change maximum health.
            EngineLoop.Run(2);
            Local.SetHealth(Local.GetMaxHealth());
            try { body(); }
            finally
            {
                // V, H and B are the ability keys the tests press; releasing all three keeps a
                // test that failed mid-press from leaving a key held for the next test.
                foreach (KeyCode key in new[] { KeyCode.V, KeyCode.H, KeyCode.B }) Input.SetKey(key, false);
                // Takes the race away, so a later AsRace starts from a player with no race.
                GameStandIn.RunConsole("quitarraza me");
                Terminal.m_cheat = false;
                Local.SetHealth(Local.GetMaxHealth());
                EngineLoop.Run(2);
            }
        }

        /// <summary>
        /// Builds a bare ForestMonsters humanoid at an offset from the player. The defaults give
        /// 500 health and keep the ownership the ZDO was created with.
        /// </summary>
        internal static Humanoid SpawnMonster(string name, Vector3 offset, float health = 500f, long owner = 0L)
        {
            var go = new GameObject(name);
            // The object stays inactive while its components are added, so their Awake runs only
            // at SetActive(true), after layer, position, name, faction and max health are already
            // set.
            go.SetActive(false);
            // The "character" layer lets the abilities' physics queries find the monster.
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = Local.transform.position + offset;
            go.AddComponent<ZNetView>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            // A capsule of height 2 centred one unit up spans from the feet to two units high,
            // giving hits and projectiles a body to strike.
            body.center = Vector3.up;
            body.height = 2f;
            body.radius = 0.5f;
            Humanoid monster = go.AddComponent<Humanoid>();
            go.AddComponent<MonsterAI>();
            monster.m_name = name;
            monster.m_faction = Character.Faction.ForestMonsters;
            monster.m_maxHealth = health;
            go.SetActive(true);
            // Health is set after activation, once the components have woken, and starts at the
            // full value passed in.
            monster.SetHealth(health);
            // Only a nonzero owner is written, so tests can make a monster belong to another peer.
            if (owner != 0L) monster.m_nview.GetZDO().SetOwner(owner);
            return monster;
        }

        /// <summary>
        /// Builds a player-type hit that carries only slash and fire damage and names its attacker,
        /// which can be null. The skill type lets abilities tell a weapon family apart, for example
        /// Axes for the troll and Knives for the drow.
        /// </summary>
        internal static HitData Hit(Character attacker, Skills.SkillType skill, float slash = 0f, float fire = 0f)
        {
            var hit = new HitData { m_skill = skill, m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Holds a key down for holdFrames frames and then releases it. The extra frame after
        /// release lets code that reacts to the key going up run before the test asserts.
        /// </summary>
        internal static void Press(KeyCode key, int holdFrames = 1)
        {
            Input.SetKey(key, true);
            EngineLoop.Run(holdFrames);
            Input.SetKey(key, false);
            EngineLoop.Frame();
        }

        /// <summary>The stand-in world's land has no collider; a wide terrain sphere under the player stands in for it.</summary>
        internal static GameObject Ground()
        {
            var ground = new GameObject("Ground");
            ground.layer = LayerMask.NameToLayer("terrain");
            // A sphere of radius 1000 centred at y = -1000 has its top at y = 0, so the spot under
            // the player reads as almost flat ground.
            ground.transform.position = new Vector3(0f, -1000f, 0f);
            ground.AddComponent<SphereCollider>().radius = 1000f;
            return ground;
        }

        /// <summary>
        /// The search includes inactive children, but the match also needs activeInHierarchy, so
        /// only a HUD object that is visible and whose name starts with the given prefix counts.
        /// </summary>
        internal static bool HudShown(string name) =>
            Hud.instance.GetComponentsInChildren<Transform>(true).Any(t => t.name.StartsWith(name) && t.gameObject.activeInHierarchy);

        [Fact]
        public void J70_TrollHitsMarkPreyBuildFrenzyAndHOpensItWhileFirePausesRegeneration()
        {
            AsRace("troll", () =>
            {
                Humanoid prey = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 3f));
                try
                {
                    prey.Damage(Hit(Local, Skills.SkillType.Axes, slash: 10f));
                    // The first hit carries no bonus: 500 - 10 = 490.
                    Assert.Equal(490f, prey.GetHealth(), 3);
                    // The 30-frame pause spaces the second hit away from the first.
                    EngineLoop.Run(30);
                    prey.Damage(Hit(Local, Skills.SkillType.Axes, slash: 10f));
                    // The second hit gains one stack of damage. If DamagePerStack were 0.1, the
                    // expected health would be 490 - 10 × 1.1 = 479.
                    Assert.Equal(490f - 10f * (1f + LNE_TrollTribalConfig.DamagePerStack.Value), prey.GetHealth(), 3);
                    // Thirteen more one-damage hits, 25 frames apart, build up the prey count
                    // before Frenzy is opened.
                    for (int i = 0; i < 13; i++) { prey.Damage(Hit(Local, Skills.SkillType.Axes, slash: 1f)); EngineLoop.Run(25); }
                    // Remembering the message count lets the assertion look only at messages added
                    // after this point; later tests use the same pattern.
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.H);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Frenzy!"));
                    // Frenzy state is kept as a bool in the player's ZDO under the stable hash of
                    // the key string.
                    Assert.True(Local.m_nview.GetZDO().GetBool("LNE_TrollFrenzyActive_v1".GetStableHashCode()));
                    float stamina = 20f;
                    Local.GetSEMan().ModifyAttackStaminaUsage(20f, ref stamina);
                    // While Frenzy is active, attack stamina shrinks by StaminaReduction. With a
                    // reduction of 0.25, a cost of 20 becomes 15.
                    Assert.Equal(20f * (1f - LNE_TrollTribalConfig.StaminaReduction.Value), stamina, 3);
                    Assert.True(HudShown("LNE_TrollFrenzyHUD"));

                    // Five seconds of healing bring the racial tick; a fire hit then suspends it.
                    float hurt = Local.GetMaxHealth() / 2f;
                    Local.SetHealth(hurt);
                    EngineLoop.Run(305);
                    // Over those frames health must rise by at least one PassiveHealing tick,
                    // checked as a minimum because regeneration may add more.
                    Assert.True(Local.GetHealth() - hurt >= LNE_TrollTribalSystem.PassiveHealing(Local));
                    // A fire hit with no attacker and no skill, only one point of damage, is
                    // enough to suspend regeneration.
                    Local.Damage(Hit(null, Skills.SkillType.None, fire: 1f));
                    EngineLoop.Run(120);
                    // The suppression notice is expected in the HUD text element named PreyCount.
                    Assert.Contains(Hud.instance.GetComponentsInChildren<UnityEngine.UI.Text>(true), t => t.name == "PreyCount" && t.text.Contains("Regeneration suppressed"));
                }
                finally { UnityEngine.Object.Destroy(prey.gameObject); }
            });
        }

        /// <summary>
        /// Creates a plain item with the given name, skill, type and slash damage, adds it to the
        /// inventory and equips it, and asserts that both steps succeed. Durability is off for the
        /// item.
        /// </summary>
        internal static ItemDrop.ItemData GiveWeapon(Player player, string name, Skills.SkillType skill, ItemDrop.ItemData.ItemType type, float slash)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_itemType = type;
            item.m_shared.m_damages.m_slash = slash;
            item.m_shared.m_useDurability = false;
            Assert.True(player.GetInventory().AddItem(item));
            Assert.True(player.EquipItem(item));
            return item;
        }

        /// <summary>
        /// Undoes GiveWeapon: the item is unequipped before it is removed from the inventory.
        /// </summary>
        internal static void DropWeapon(Player player, ItemDrop.ItemData item)
        {
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);
        }

        [Fact]
        public void J71_TheTrollsSecondaryAttackThrowsItsAxeWhichHitsAndComesBackAndARemoteThrowIsOnlyShown()
        {
            AsRace("troll", () =>
            {
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 6f));
                // Throwing needs an axe in hand, and the Axes skill on this one-handed weapon
                // provides it.
                ItemDrop.ItemData axe = GiveWeapon(Local, "$item_axe_bronze", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.OneHandedWeapon, slash: 40f);
                // Peer id 7001 is reused as the RPC sender below and is removed again in the
                // finally block.
                Player other = GameStandIn.AddRemotePlayer("Grom", 7001L);
                try
                {
                    // One frame settles the newly equipped axe before the stamina reading.
                    EngineLoop.Frame();
                    float stamina = Local.m_stamina;
                    // Mouse button 2 (the middle button), held for one short 0.02-second frame, is
                    // the secondary attack that throws the axe.
                    Input.SetMouseButton(2, true);
                    EngineLoop.Frame(0.02f);
                    Input.SetMouseButton(2, false);
                    // Dropping stamina shows that the throw was paid for on the local side.
                    Assert.True(Local.m_stamina < stamina);
                    // 120 frames give the axe time to fly 6 units out, hit and come back.
                    EngineLoop.Run(120);
                    Assert.True(target.GetHealth() < 500f);

                    float before = target.GetHealth();
                    Vector3 from = other.transform.position + Vector3.up;
                    // A throw announced by the remote peer must draw only visuals on this client.
                    // The origin coordinates are formatted with the invariant culture so their
                    // decimal separators cannot be mistaken for field separators.
                    GameStandIn.InvokeRPCFrom(other.m_nview, 7001L, "LNE_TrollAxeThrow_v1",
                        FormattableString.Invariant($"1;0;{from.x};{from.y};{from.z};0;0;1;18;26"));
                    EngineLoop.Run(120);
                    // Health stays exactly unchanged, which shows that a remote throw deals no
                    // damage here.
                    Assert.Equal(before, target.GetHealth());
                }
                finally
                {
                    DropWeapon(Local, axe);
                    UnityEngine.Object.Destroy(target.gameObject);
                    UnityEngine.Object.Destroy(other.gameObject);
                    // The remote player is destroyed and its peer removed so that later tests do
                    // not see a second player.
                    ZNet.instance.RemovePeer(ZNet.instance.GetPeer(7001L));
                }
            });
        }

        /// <summary>
        /// Fury is read from the player's ZDO under a string key, and reads 0 when unset.
        /// </summary>
        private static float Fury => Local.m_nview.GetZDO().GetFloat("LNE_OrcFuryAmount", 0f);

        [Fact]
        public void J72_OrcFuryGrowsFromHitsBlocksAndKillsAndVCallsAWarThatTauntsMonsters()
        {
            AsRace("orcoverde", () =>
            {
                // The troll gets 2000 health so it survives every hit in the test and stays a live
                // target for the taunt.
                Humanoid brute = SpawnMonster("Troll", new Vector3(0f, 0f, 4f), 2000f);
                ItemDrop.ItemData sword = GiveWeapon(Local, "$item_sword_iron", Skills.SkillType.Swords, ItemDrop.ItemData.ItemType.OneHandedWeapon, slash: 10f);
                try
                {
                    brute.Damage(Hit(Local, Skills.SkillType.Swords, slash: 10f));
                    // Boss credit left by earlier play scales every gain alike (Eikthyr's generation bonus).
                    float unit = Fury / LNE_RaceServerConfig.OrcFuryPerMeleeHit.Value;
                    Assert.True(unit >= 1f);

                    // With 5 health, this monster dies to a single 10-slash hit, so that hit earns
                    // both the melee gain and the kill gain.
                    Humanoid weakling = SpawnMonster("Neck", new Vector3(2f, 0f, 2f), 5f);
                    EngineLoop.Run(30);
                    weakling.Damage(Hit(Local, Skills.SkillType.Swords, slash: 10f));
                    // Total after two hits and one kill: unit × (2 × per-hit + per-kill). For
                    // example, with unit 1, per-hit 2 and per-kill 10, fury is 14.
                    Assert.Equal(unit * (2f * LNE_RaceServerConfig.OrcFuryPerMeleeHit.Value + LNE_RaceServerConfig.OrcFuryPerKill.Value), Fury, 3);

                    EngineLoop.Run(30);
                    // Holding the right mouse button (button 1) for three frames raises the block
                    // before the hit lands.
                    Input.SetMouseButton(1, true);
                    EngineLoop.Run(3);
                    var blocked = Hit(brute, Skills.SkillType.None, slash: 2f);
                    blocked.m_blockable = true;
                    // The hit points along -forward, so it arrives from the front, where a block
                    // can stop it.
                    blocked.m_dir = -Local.transform.forward;
                    float health = Local.GetHealth();
                    Local.Damage(blocked);
                    Input.SetMouseButton(1, false);
                    EngineLoop.Frame();
                    // The blocked hit feeds the incoming-hit minimum first; the parry's own gain then falls in the gain throttle.
                    Assert.Equal(health, Local.GetHealth());
                    // The block adds exactly the incoming-hit minimum on top of the earlier total.
                    Assert.Equal(unit * (2f * LNE_RaceServerConfig.OrcFuryPerMeleeHit.Value + LNE_RaceServerConfig.OrcFuryPerKill.Value + LNE_RaceServerConfig.OrcFuryIncomingFuryMinimum.Value), Fury, 3);

                    // After the loop, plain holds the damage of the second of two spaced hits made
                    // before War. That value is the baseline for the War bonus.
                    float plain = 0f;
                    for (int i = 0; i < 2; i++)
                    {
                        EngineLoop.Run(30);
                        float health0 = brute.GetHealth();
                        brute.Damage(Hit(Local, Skills.SkillType.Swords, slash: 10f));
                        plain = health0 - brute.GetHealth();
                    }
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("War Fury"));
                    // Calling War spends all fury.
                    Assert.Equal(0f, Fury);
                    // The taunt makes the monster's AI target the local player.
                    Assert.Same(Local, ((MonsterAI)brute.GetBaseAI()).m_targetCreature);
                    // The war visual tier is published in the ZDO, and the test expects tier 1.
                    Assert.Equal(1, Local.m_nview.GetZDO().GetInt("LNE_OrcWarVisualTier".GetStableHashCode(), 0));
                    float before = brute.GetHealth();
                    brute.Damage(Hit(Local, Skills.SkillType.Swords, slash: 10f));
                    // During War, a hit deals the baseline times (1 + OrcFuryWarDamageBase). A
                    // baseline of 10 with a base of 0.5 gives 15.
                    Assert.Equal(plain * (1f + LNE_RaceServerConfig.OrcFuryWarDamageBase.Value), before - brute.GetHealth(), 3);
                    Assert.True(HudShown("LNE_OrcFury"));
                }
                finally
                {
                    DropWeapon(Local, sword);
                    UnityEngine.Object.Destroy(brute.gameObject);
                }
            });
        }

        /// <summary>
        /// Fel energy is kept as invariant-culture text in the player's custom data, and reads 0
        /// when absent.
        /// </summary>
        private static float FelEnergy => Local.m_customData.TryGetValue("LNE_Orcovil_FelEnergy", out string value)
            ? float.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : 0f;

        [Fact]
        public void J73_VileOrcKillsGiveFelEnergyVHealsAndHErupts()
        {
            AsRace("orcovil", () =>
            {
                Humanoid victim = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 2f), 250f);
                // The skeleton, with 1000 health, stays alive through the kill and is only hit
                // later by the eruption.
                Humanoid bystander = SpawnMonster("Skeleton", new Vector3(1f, 0f, 3f), 1000f);
                try
                {
                    float energy = FelEnergy;
                    victim.Damage(Hit(Local, Skills.SkillType.Swords, slash: 300f));
                    Assert.True(victim.IsDead());
                    // One kill adds exactly 3 fel energy to whatever amount was already there.
                    Assert.Equal(energy + 3f, FelEnergy, 3);

                    // The fill command tops up fel energy, and 20 frames later the overload flag
                    // must be set in the ZDO.
                    GameStandIn.RunConsole("lnefill orcovil");
                    EngineLoop.Run(20);
                    Assert.True(Local.m_nview.GetZDO().GetBool(LNE_OrcovilFelVeins.OverloadZdoHash, false));
                    Assert.True(HudShown("LNE_Orcovil"));

                    float hurt = Local.GetMaxHealth() / 2f;
                    Local.SetHealth(hurt);
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V);
                    Assert.True(Local.GetHealth() > hurt);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("You absorb"));
                    // Absorbing from the filled bar leaves exactly 50 energy.
                    Assert.Equal(50f, FelEnergy, 2);
                    EngineLoop.Run(20);
                    // The default true passed to GetBool means the assertion only passes if the
                    // flag is actually stored as false.
                    Assert.False(Local.m_nview.GetZDO().GetBool(LNE_OrcovilFelVeins.OverloadZdoHash, true));

                    // Fel Eruption opens with The Elder; a full bar pays it.
                    Press(KeyCode.H);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Fel Eruption unlocks after defeating The Elder"));
                    // These custom-data flags stand for having defeated the bosses, and they
                    // unlock the eruption; the frames after them let the race code notice the
                    // change.
                    Local.m_customData["LNE_Orcovil_Eikthyr"] = "1";
                    Local.m_customData["LNE_Orcovil_Elder"] = "1";
                    EngineLoop.Run(130);
                    GameStandIn.RunConsole("lnefill orcovil");
                    float full = FelEnergy;
                    Press(KeyCode.H);
                    EngineLoop.Run(90);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("FEL ERUPTION"));
                    Assert.True(bystander.GetHealth() < 1000f);
                    // Energy is compared with the full amount read just before, so any spending
                    // passes the test.
                    Assert.True(FelEnergy < full);
                }
                finally
                {
                    Local.m_customData.Remove("LNE_Orcovil_Eikthyr");
                    Local.m_customData.Remove("LNE_Orcovil_Elder");
                    Local.m_customData.Remove("LNE_Orcovil_FelEnergy");
                    // The victim died earlier, so the Unity null check skips destroying an object
                    // that may already be gone.
                    if (victim) UnityEngine.Object.Destroy(victim.gameObject);
                    UnityEngine.Object.Destroy(bystander.gameObject);
                }
            });
        }

        /// <summary>
        /// The barrier status effect is looked up by the stable hash of its name.
        /// </summary>
        private static readonly int ElfBarrier = "SE_LNE_HighElfArcaneBarrier".GetStableHashCode();

        [Fact]
        public void J74_HighElfVFiresAnArcaneBoltAndHRaisesABarrierThatAbsorbsHits()
        {
            AsRace("altoelfo", () =>
            {
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 6f), 500f);
                try
                {
                    // Ten seconds of frames let eitr appear and build up before the bolt is cast.
                    EngineLoop.Run(600);
                    Assert.True(Local.GetMaxEitr() > 0f);
                    float eitr = Local.GetEitr();
                    Assert.True(eitr > 0f);
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V);
                    // The bolt's cost is paid at once when the key is pressed, before the
                    // projectile lands.
                    Assert.True(Local.GetEitr() < eitr);
                    EngineLoop.Run(90);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.EndsWith("Arcane Projectile"));
                    Assert.True(target.GetHealth() < 500f);
                    Assert.True(HudShown("LNE_HighElf"));

                    Press(KeyCode.H);
                    // Without the boss flags, H only reports the requirement and adds no status
                    // effect.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Arcane Barrier requires personally defeating The Elder"));
                    Assert.False(Local.GetSEMan().HaveStatusEffect(ElfBarrier));
                    Local.m_customData["LNE_HighElf_Eikthyr"] = "1";
                    Local.m_customData["LNE_HighElf_Elder"] = "1";
                    // The extra frames let the flags be picked up and any cooldown from the first
                    // press run out.
                    EngineLoop.Run(600);
                    Press(KeyCode.H);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Arcane Barrier activated."));
                    Assert.True(Local.GetSEMan().HaveStatusEffect(ElfBarrier));
                    float health = Local.GetHealth();
                    Local.Damage(Hit(target, Skills.SkillType.None, slash: 10f));
                    // While the barrier holds, a 10-slash hit leaves health exactly unchanged.
                    Assert.Equal(health, Local.GetHealth());
                    // Once the cast lands, the barrier wears the game's staff shield bubble.
                    EngineLoop.Run(180);
                    Assert.Contains(Local.GetComponentsInChildren<MeshRenderer>(true), r => r.name.StartsWith("Staff_shield_bubble"));
                }
                finally
                {
                    Local.m_customData.Remove("LNE_HighElf_Eikthyr");
                    Local.m_customData.Remove("LNE_HighElf_Elder");
                    UnityEngine.Object.Destroy(target.gameObject);
                }
            });
        }

        /// <summary>
        /// The Dark Forest Elf flags are set for all seven bosses, so every gated ability is open.
        /// </summary>
        private static readonly string[] ElfBosses = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };

        /// <summary>
        /// A held press, 30 frames by default, for abilities that need the key kept down.
        /// </summary>
        private static void Hold(KeyCode key, int frames = 30) => Press(key, frames);

        [Fact]
        public void J75_DarkForestElfSpendsLunarGraceOnRootsArrowsOwlAndStarfall()
        {
            AsRace("elfobosqueoscuro", () =>
            {
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 6f), 500f);
                try
                {
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.H);
                    // Before any boss flag is set, H only reports what unlocks Lunar Arrows.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Lunar Arrows awakens after defeating"));
                    foreach (string boss in ElfBosses) Local.m_customData["LNE_DarkForestElf_" + boss] = "1";
                    EngineLoop.Run(70);
                    // Fills lunar grace so each later ability has enough to spend.
                    GameStandIn.RunConsole("lnefill gracia");
                    EngineLoop.Run(2);
                    Assert.True(HudShown("LNE_DarkElfGraceHUD"));

                    // Holding V for 30 frames casts the roots at the target 6 units ahead.
                    Hold(KeyCode.V);
                    EngineLoop.Run(90);
                    Assert.True(target.GetHealth() < 500f);
                    // The roots around the target are copies of the game's staff model.
                    Assert.Contains(Resources.FindObjectsOfTypeAll<MeshFilter>(), f => f.sharedMesh.name == "Visual" && f.transform.parent?.name == "LNE_DarkElfVineRoots");
                    Press(KeyCode.H);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Lunar Arrows: "));
                    Press(KeyCode.B);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("The sentinel owl keeps watch from the sky."));
                }
                finally
                {
                    foreach (string boss in ElfBosses) Local.m_customData.Remove("LNE_DarkForestElf_" + boss);
                    UnityEngine.Object.Destroy(target.gameObject);
                }
            });
        }

        [Fact]
        public void J76_DrowCoatsItsKnifeWithAVialOnVAndItsStrikesPoison()
        {
            AsRace("elfooscuro", () =>
            {
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 2f), 500f);
                ItemDrop.ItemData knife = GiveWeapon(Local, "$item_knife_copper", Skills.SkillType.Knives, ItemDrop.ItemData.ItemType.OneHandedWeapon, slash: 10f);
                try
                {
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V);
                    // With no unlocked vial in the inventory, V only reports that none is carried.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("You are not carrying any unlocked Drow poison."));

                    // One weak vial is added to the inventory straight from its ObjectDB prefab.
                    Assert.True(Local.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LNE_DrowPoisonWeak"), 1));
                    Press(KeyCode.V);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("coated with"));
                    // Coating marks the knife itself through its custom data, not the player.
                    Assert.Equal("1", knife.m_customData["LNE_DrowPoisonReady"]);
                    // Coating uses up the vial, so no item made from that prefab stays in the
                    // inventory.
                    Assert.DoesNotContain(Local.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "LNE_DrowPoisonWeak");

                    target.Damage(Hit(Local, Skills.SkillType.Knives, slash: 10f));
                    EngineLoop.Run(300);
                    // The hit itself deals 10, so any loss above 10 after 300 frames comes from
                    // the poison.
                    Assert.True(500f - target.GetHealth() > 10f);
                    Assert.True(HudShown("LNE_Drow"));
                }
                finally
                {
                    DropWeapon(Local, knife);
                    UnityEngine.Object.Destroy(target.gameObject);
                }
            });
        }

        [Fact]
        public void J76_ABossKilledOutOfTheDrowsReachCountsOnlyThroughTheWorldKeyWhenWorldProgressIsOn()
        {
            AsRace("elfooscuro", () =>
            {
                // At 300 units away the boss is far outside the drow's reach, so its death should
                // not count as the player's own kill.
                Humanoid boss = SpawnMonster("Eikthyr", new Vector3(0f, 0f, 300f));
                boss.m_boss = true;
                boss.m_defeatSetGlobalKey = "defeated_eikthyr";
                try
                {
                    // A hit with no attacker and 1000 blunt damage kills the boss, which sets its
                    // defeat global key.
                    boss.Damage(new HitData { m_damage = { m_blunt = 1000f }, m_point = boss.GetCenterPoint() });
                    Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
                    Assert.False(Local.m_customData.ContainsKey("LNE_Drow_Eikthyr"));
                    // With world progress off, only personal boss flags raise the tier, so the
                    // world key counts for nothing.
                    Assert.Equal(0, LNE_DrowPoisonSystem.GetBossTier(Local));
                    LNE_RaceServerConfig.DrowUseWorldBossProgress.Value = true;
                    // The same world key now raises the tier to 1 as soon as the config value is
                    // switched on.
                    Assert.Equal(1, LNE_DrowPoisonSystem.GetBossTier(Local));
                }
                finally
                {
                    // The config value is reset, and the private global-key set is cleared through
                    // reflection so the defeat key does not carry over into later tests.
                    LNE_RaceServerConfig.DrowUseWorldBossProgress.Value = false;
                    ((System.Collections.Generic.HashSet<string>)typeof(ZoneSystem).GetField("m_globalKeys", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(ZoneSystem.instance)).Clear();
                }
            });
        }

        [Fact]
        public void J77_DrowHStepsBehindTheTargetAmbushesAndFromBonemassVeilsItself()
        {
            AsRace("elfooscuro", () =>
            {
                // The three boss flags unlock the shadowstep and, through Bonemass, the veil.
                foreach (string boss in new[] { "Eikthyr", "Elder", "Bonemass" }) Local.m_customData["LNE_Drow_" + boss] = "1";
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 6f), 500f);
                // The target faces -z, toward the player, so "behind" it lies beyond it on the +z
                // side.
                target.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
                // The ground gives the step a surface to land on.
                GameObject ground = Ground();
                Vector3 start = Local.transform.position;
                try
                {
                    EngineLoop.Run(70);
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.H);
                        Vector3 behind = Local.transform.position - target.transform.position;
                    // A negative dot product with the target's forward means the player now stands
                    // behind the target.
                    Assert.True(Vector3.Dot(behind, target.transform.forward) < 0f);
                    // The target started 6 units away, so landing behind it moves the player more
                    // than 6 units from the start.
                    Assert.True(Vector3.Distance(Local.transform.position, start) > 6f);
                    // The veil's end time is stored in the ZDO and must still lie ahead of the
                    // current network time.
                    Assert.True(Local.m_nview.GetZDO().GetFloat("LNE_DrowVeilUntil".GetStableHashCode(), 0f) > (float)ZNet.instance.GetTimeSeconds());

                    target.Damage(Hit(Local, Skills.SkillType.Knives, slash: 10f));
                    float first = 500f - target.GetHealth();
                    target.Damage(Hit(Local, Skills.SkillType.Knives, slash: 10f));
                    // Subtracting the first hit's damage leaves only the second hit's damage,
                    // which gets no ambush bonus.
                    float second = 500f - first - target.GetHealth();
                    // The first hit after the step gets the ambush bonus from
                    // LNE_DrowShadowstep.AmbushAt(3). With a bonus of 0.5 and 10 plain damage, the
                    // first hit deals 15.
                    Assert.Equal(second * (1f + LNE_DrowShadowstep.AmbushAt(3)), first, 2);
                    Assert.True(HudShown("LNE_Drow"));
                }
                finally
                {
                    foreach (string boss in new[] { "Eikthyr", "Elder", "Bonemass" }) Local.m_customData.Remove("LNE_Drow_" + boss);
                    UnityEngine.Object.Destroy(target.gameObject);
                    UnityEngine.Object.Destroy(ground);
                    // The step moved and turned the player, so position, rotation and look
                    // direction are put back for the next test.
                    Local.transform.position = start;
                    Local.transform.rotation = Quaternion.identity;
                    Local.SetLookDir(Vector3.forward);
                }
            });
        }
    }
}
