/*
 * Checks rules behind the troll, orc, high elf, drow and dark forest elf abilities on the started
 * plug-in. Most bodies run inside AsRace with a race's console name and use SpawnMonster, Hit,
 * Press and Ground, all imported from TrollOrcElfDrowTests; other peers are played by RPCs sent
 * with chosen peer IDs. Expected damage and costs are computed from the live config values rather
 * than fixed numbers.
 */
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;
using static ObleTo.Tests.TrollOrcElfDrowTests;

namespace ObleTo.Tests
{
    // The rules under J70–J77: the owner's hit receipt, the Demolisher and the taunt RPC, the High Elf's
    // barrier RPCs and owner routing, and the Drow's veil.
    [Collection("plugin")]
    public sealed class TrollOrcElfDrowRuleTests
    {
        /// <summary>
        /// The fixture is taken and not kept; the tests reach the plug-in through static state.
        /// </summary>
        public TrollOrcElfDrowRuleTests(PluginFixture fixture) { }

        private static Player Local => Player.m_localPlayer;

        [Fact]
        public void J70_APreyOwnedByAnotherPeerIsMarkedOnlyWhenThatPeerSendsTheHitReceipt()
        {
            AsRace("troll", () =>
            {
                const long owner = 7101L;
                // The prey is owned by peer 7101, not by this game.
                Humanoid prey = SpawnMonster("Boar", new Vector3(0f, 0f, 3f), 500f, owner);
                try
                {
                    ZDOID id = prey.m_nview.GetZDO().m_uid;
                    prey.Damage(Hit(Local, Skills.SkillType.Spears, slash: 10f));
                    // A receipt from 7999, not the owner, is ignored: the next 10-slash hit still
                    // takes exactly 10.
                    GameStandIn.InvokeRPCFrom(Local.m_nview, 7999L, "LNE_TrollTribalHit_v1", id);
                    float before = prey.GetHealth();
                    prey.Damage(Hit(Local, Skills.SkillType.Spears, slash: 10f));
                    Assert.Equal(10f, before - prey.GetHealth(), 3);

                    // The owner's receipt marks the prey: a 10 hit now takes 10 × (1 +
                    // DamagePerStack).
                    GameStandIn.InvokeRPCFrom(Local.m_nview, owner, "LNE_TrollTribalHit_v1", id);
                    before = prey.GetHealth();
                    prey.Damage(Hit(Local, Skills.SkillType.Spears, slash: 10f));
                    Assert.Equal(10f * (1f + LNE_TrollTribalConfig.DamagePerStack.Value), before - prey.GetHealth(), 3);
                }
                finally { Object.Destroy(prey.gameObject); }
            });
        }

        [Fact]
        public void J72_HArmsADemolisherThatSpendsFuryOnTheNextMeleeHitAndATauntRpcTurnsTheMonster()
        {
            AsRace("orcoverde", () =>
            {
                Humanoid brute = SpawnMonster("Troll", new Vector3(0f, 0f, 4f), 2000f);
                Humanoid wolf = SpawnMonster("Wolf", new Vector3(30f, 0f, 30f), 200f);
                try
                {
                    float before = brute.GetHealth();
                    brute.Damage(Hit(Local, Skills.SkillType.Clubs, slash: 10f));
                    // Damage of the same hit without any Demolisher, for comparison.
                    float plain = before - brute.GetHealth();
                    int shown = GameStandIn.Messages.Count;
                    // With no fury, H does not arm the strike.
                    Press(KeyCode.H);
                    Assert.DoesNotContain(GameStandIn.Messages.Skip(shown), m => m.Contains("Demolisher Strike ready"));

                    GameStandIn.RunConsole("lnefill orcfury");
                    // Fury lives on the player's ZDO under LNE_OrcFuryAmount; read after the fill,
                    // it is the amount the cost comes off.
                    float full = Local.m_nview.GetZDO().GetFloat("LNE_OrcFuryAmount", 0f);
                    Press(KeyCode.H);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Demolisher Strike ready"));
                    before = brute.GetHealth();
                    brute.Damage(Hit(Local, Skills.SkillType.Clubs, slash: 10f));
                    // The armed hit deals plain × (1 + bonus) and takes OrcFuryDemolisherCost from
                    // the fury.
                    Assert.Equal(plain * (1f + LNE_RaceServerConfig.OrcFuryDemolisherDamageBonus.Value), before - brute.GetHealth(), 2);
                    Assert.Equal(full - LNE_RaceServerConfig.OrcFuryDemolisherCost.Value, Local.m_nview.GetZDO().GetFloat("LNE_OrcFuryAmount", 0f), 2);

                    // Taunt from peer 7202 on the wolf's view, naming the player's ZDOID; the
                    // wolf, far off at (30, 0, 30), then targets the player.
                    GameStandIn.InvokeRPCFrom(wolf.m_nview, 7202L, "LNE_OrcWarcryTaunt", Local.GetZDOID(), 5f);
                    Assert.Same(Local, ((MonsterAI)wolf.GetBaseAI()).m_targetCreature);
                }
                finally
                {
                    Object.Destroy(brute.gameObject);
                    Object.Destroy(wolf.gameObject);
                }
            });
        }

        [Fact]
        public void J74_AnAllyElfsBarrierRpcShieldsThisPlayerItsBreakRpcEndsItAndHitsOnOthersGoToTheirOwner()
        {
            const long peer = 7301L;
            Player elf = GameStandIn.AddRemotePlayer("Aelar", peer);
            try
            {
                // The elf stands 2 m to the side; two frames run before the RPCs.
                elf.transform.position = Local.transform.position + new Vector3(2f, 0f, 0f);
                EngineLoop.Run(2);
                int ally = "SE_LNE_HighElfArcaneBarrierAlly".GetStableHashCode();
                // The barrier RPC for this player's ID gives it the ally status effect; the break
                // RPC below removes it.
                GameStandIn.InvokeRPCFrom(elf.m_nview, peer, "LNE_HighElf_Barrier_V1", LNE_HighElfArcaneMasterySystem.SerializeBarrier(Local.GetPlayerID(), true, 30f));
                Assert.True(Local.GetSEMan().HaveStatusEffect(ally));
                GameStandIn.InvokeRPCFrom(elf.m_nview, peer, "LNE_HighElf_BarrierBreak_V1", LNE_HighElfArcaneMasterySystem.SerializeBarrierBreak(Local.GetPlayerID()));
                Assert.False(Local.GetSEMan().HaveStatusEffect(ally));

                // The other player's peer applies the hit (its resistances act on its copy, not on ours).
                Local.m_pvp = elf.m_pvp = true;
                elf.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
                HitData hit = Hit(Local, Skills.SkillType.Swords, slash: 10f);
                float before = elf.GetHealth();
                elf.Damage(hit);
                // The HitData still holds its 10 slash, so the elf's Resistant modifier was not
                // applied to it here, yet the elf's health still drops.
                Assert.Equal(10f, hit.m_damage.m_slash);
                Assert.True(elf.GetHealth() < before);
            }
            finally
            {
                Local.m_pvp = false;
                Object.Destroy(elf.gameObject);
                // The peer is removed too, and two frames run, so later tests see no extra player.
                ZNet.instance.RemovePeer(ZNet.instance.GetPeer(peer));
                EngineLoop.Run(2);
            }
        }

        [Fact]
        public void J77_AVeiledDrowIsLostByTheMonsterItSteppedBehind()
        {
            AsRace("elfooscuro", () =>
            {
                foreach (string boss in new[] { "Eikthyr", "Elder", "Bonemass" }) Local.m_customData["LNE_Drow_" + boss] = "1";
                Humanoid target = SpawnMonster("Draugr", new Vector3(0f, 0f, 6f), 500f);
                // The Draugr, 6 m ahead, is turned to face back toward the player.
                target.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
                GameObject ground = Ground();
                Vector3 start = Local.transform.position;
                try
                {
                    EngineLoop.Run(70);
                    var ai = (MonsterAI)target.GetBaseAI();
                    ai.SetTarget(Local);
                    EngineLoop.Run(3);
                    Assert.Same(Local, ai.m_targetCreature);
                    Press(KeyCode.H);
                    EngineLoop.Run(3);
                    // After H and three frames the Draugr has lost its target.
                    Assert.Null(ai.m_targetCreature);
                }
                finally
                {
                    foreach (string boss in new[] { "Eikthyr", "Elder", "Bonemass" }) Local.m_customData.Remove("LNE_Drow_" + boss);
                    Object.Destroy(target.gameObject);
                    Object.Destroy(ground);
                    // The veil can move and turn the player, so position, rotation and look
                    // direction are put back.
                    Local.transform.position = start;
                    Local.transform.rotation = Quaternion.identity;
                    Local.SetLookDir(Vector3.forward);
                }
            });
        }

        [Fact]
        public void J74_HoldingVToFullChargeLoosesTheGreaterProjectileAndAnEmptyReserveBringsArcaneBreakdown()
        {
            AsRace("altoelfo", () =>
            {
                Humanoid target = SpawnMonster("Greydwarf", new Vector3(0f, 0f, 8f), 500f);
                try
                {
                    // 900 frames run before the charge begins.
                    EngineLoop.Run(900);
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V, 190);
                    EngineLoop.Run(90);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Greater Arcane Projectile charged 100%"));
                    // The charged projectile reached the Greydwarf 8 m ahead.
                    Assert.True(target.GetHealth() < 500f);

                    Local.SetHealth(Local.GetMaxHealth());
                    float health = Local.GetHealth();
                    Local.Damage(Hit(target, Skills.SkillType.None, slash: 4f));
                    // Damage of a plain 4-slash hit from the Greydwarf, before any breakdown.
                    float plain = health - Local.GetHealth();
                    // Any eitr spend (a staff, say) that empties the reserve brings the breakdown.
                    Local.UseEitr(Local.GetMaxEitr() * 2f);
                    // Twice the maximum eitr empties the reserve whatever it held.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Arcane Breakdown!"));
                    Local.SetHealth(Local.GetMaxHealth());
                    health = Local.GetHealth();
                    Local.Damage(Hit(target, Skills.SkillType.None, slash: 4f));
                    // During the breakdown the same hit costs plain × BreakdownDamageMultiplier.
                    Assert.Equal(plain * LNE_HighElfArcaneConfig.BreakdownDamageMultiplier.Value, health - Local.GetHealth(), 2);
                }
                finally
                {
                    Object.Destroy(target.gameObject);
                    // 1200 frames (20 × 60) run before the next test.
                    EngineLoop.Run(60 * 20);
                }
            });
        }

        [Fact]
        public void J75_TapVCalmsATameableBeastHoldHReadiesTheLunarArrowAndHoldBCallsAStarfallThatThenCoolsDown()
        {
            string[] bosses = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };
            AsRace("elfobosqueoscuro", () =>
            {
                Humanoid boar = SpawnMonster("Boar", new Vector3(0f, 0f, 5f), 300f);
                // Set to AnimalsVeg and given Tameable so the boar counts as a tameable beast.
                boar.m_faction = Character.Faction.AnimalsVeg;
                boar.gameObject.AddComponent<Tameable>();
                try
                {
                    // Flags for all seven bosses are set before any ability is used.
                    foreach (string boss in bosses) Local.m_customData["LNE_DarkForestElf_" + boss] = "1";
                    EngineLoop.Run(70);
                    GameStandIn.RunConsole("lnefill gracia");
                    int shown = GameStandIn.Messages.Count;
                    Press(KeyCode.V);
                    // Either message passes: the beast calming or being tamed.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("The beast calms down.") || m.Contains("It is your companion now."));

                    Press(KeyCode.H, 30);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Lunar Arrow ready: your next shot stuns."));

                    // Grace is refilled before the Starfall.
                    GameStandIn.RunConsole("lnefill gracia");
                    Press(KeyCode.B, 30);
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Starfall!"));
                    Press(KeyCode.B, 30);
                    // The second B falls within the cooldown and shows only the time left.
                    Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains("Starfall cooldown: "));
                }
                finally
                {
                    foreach (string boss in bosses) Local.m_customData.Remove("LNE_DarkForestElf_" + boss);
                    Object.Destroy(boar.gameObject);
                }
            });
        }
    }
}
