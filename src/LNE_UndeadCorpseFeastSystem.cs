/*
 * Lets a local player of the undead race devour the corpses of organic creatures. Eating a corpse
 * gives healing, stamina and permanent stage progress. Harmony patches on creature death record
 * each corpse, put a pulsing blood-bag marker on it and send it by routed RPC so other clients add
 * the same record; a ragdoll that appears nearby is then bound to the record so the marker follows
 * the body. The local Player.Update postfix finds the nearest corpse, shows a prompt, and on Use
 * runs a two-phase PlayableGraph animation, granting the reward when lowering ends and clearing
 * all consume state after rising. Progress lives in the player's custom data, is gated by a boss
 * tier built from boss-kill flags, and is shown in a HUD badge and a compendium text entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;
#pragma warning disable CS0618

namespace ObleTo
{
    /// <summary>
    /// Undead corpse feast passive.
    ///
    /// CONSUME_CADAVER is a two-phase custom animation:
    /// 1) lowering phase: MCU_am_Undead_Trans_UndeadFours
    /// 2) rising phase: MCU_am_UndeadFours_Trans_Undead
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_UndeadCorpseFeastSystem
    {
        internal const string Version = "8-CORRUPTED-FLESH-COLORED-COMPENDIUM";

        /// <summary>
        /// Prefab name of the undead race; IsUndead compares it, after stripping any (Clone)
        /// suffix, with the race stored in custom data, in the racial equipment item and in the
        /// player's ZDO.
        /// </summary>
        private const string UndeadRacePrefab = "LNE_Nomuerto";
        /// <summary>
        /// Status effect whose stable hash is the last source IsUndead checks.
        /// </summary>
        private const string UndeadRaceEffect = "SE_RaceUndead";
        private const string CurrentRacePrefabKey = "LNE_CurrentRacePrefab";
        /// <summary>
        /// Custom-data keys holding progress as decimal strings: the completed stage index (absent
        /// or -1 means none) and the corpses eaten toward the next stage. The Player.OnDeath prefix
        /// sets the lost-on-death flag to "1", and the OnSpawned postfix removes it after showing a
        /// message.
        /// </summary>
        private const string CompletedStageKey = "LNE_UndeadCorruptedFleshStage";
        private const string CurrentCountKey = "LNE_UndeadCorruptedFleshCount";
        private const string LostProgressOnDeathKey = "LNE_UndeadCorruptedFleshLostOnDeath";
        /// <summary>
        /// Also used as the key in the player's known-texts table, so changing it makes
        /// UpdateCorruptedFleshCompendium write under a different key.
        /// </summary>
        internal const string CompendiumLabel = "Carne Corrupta / Corrupted Flesh";
        /// <summary>
        /// Rich-text color codes used by the Compendium* wrapper methods for titles, sections,
        /// values, gains and warnings.
        /// </summary>
        private const string CompendiumColorTitle = "#E89A2F";
        private const string CompendiumColorSection = "#D9A441";
        private const string CompendiumColorValue = "#F2A23A";
        private const string CompendiumColorPositive = "#8FCF72";
        private const string CompendiumColorWarning = "#E27955";
        /// <summary>
        /// Embedded sprite files loaded through LNE_EmbeddedIconLoader; when loading yields null,
        /// the HUD uses the blood-bag item icon, and failing that a plain dark-red tint.
        /// </summary>
        private const string ProgressIconFileName = "UndeadCorpseFeastProgressIcon.png";
        private const string MasteredIconFileName = "UndeadCorpseFeastMasteredIcon.png";

        private static readonly int[] StageRequirements = { 5, 8, 12, 16, 20, 24, 28, 31, 35 };
        private static readonly float[] StageHealthBonuses = { 5f, 8.5f, 12f, 15.5f, 19f, 22.5f, 26f, 30.2f, 32f };
        private static readonly float[] StageStaminaBonuses = { 3f, 5f, 7f, 9f, 11f, 13f, 14.5f, 16.95f, 18f };
        private static readonly float[] StageEitrBonuses = { 3f, 6f, 9f, 12f, 15f, 18f, 21f, 23.8f, 25f };
        /// <summary>
        /// Fractions of max health and max stamina restored per corpse, indexed by the boss tier
        /// clamped to 0..8. With tier 3 and 200 max health, the heal is 200 × 0.095 = 19 before the
        /// configured multiplier.
        /// </summary>
        private static readonly float[] HealPercentByBossTier = { 0.08f, 0.085f, 0.09f, 0.095f, 0.10f, 0.105f, 0.11f, 0.117f, 0.12f };
        private static readonly float[] StaminaPercentByBossTier = { 0.10f, 0.10625f, 0.1125f, 0.11875f, 0.125f, 0.13125f, 0.1375f, 0.14625f, 0.15f };

        // Two-phase consume animation: lowering, then rising.
        private const string ConsumeLowerClipName = "MCU_am_Undead_Trans_UndeadFours";
        private const string ConsumeRiseClipName = "MCU_am_UndeadFours_Trans_Undead";
        /// <summary>
        /// Playback speeds of the two phases. They also shorten the wait, because a phase lasts
        /// clip length divided by speed, and they are sent to other clients in the L and R relay
        /// payloads.
        /// </summary>
        private const float ConsumeLowerSpeed = 1.35f;
        private const float ConsumeRiseSpeed = 1.7f;
        // Fallbacks si por alguna razon un clip no se encuentra (no afecta el caso normal).
        private const float ConsumeLowerFallbackDuration = 3.25f;
        /// <summary>
        /// Used as the phase length whenever PlayConsumePhase cannot play a clip, so the lowering
        /// and rising timers still run and consumption still completes with no animation.
        /// </summary>
        private const float ConsumeRiseFallbackDuration = 4.15f;

        /// <summary>
        /// Name handed out by GetConsumeRpcName for the per-player relay; the corpse-spawn name is
        /// registered on ZRoutedRpc in EnsureCorpseSpawnRpc.
        /// </summary>
        private const string ConsumeRpc = "LNE_RPC_UndeadCorpseConsume";
        private const string CorpseSpawnRpc = "LNE_RPC_UndeadCorpseSpawn";

        /// <summary>
        /// Boss tiers 1..8. Each entry holds the custom-data flag this class sets on a kill, the
        /// key also accepted from the comma-separated private-key list, a display name, and the
        /// prefab names that FindBoss matches.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress =
        {
            new BossProgressDef(1, "LNE_Undead_Eikthyr", "defeated_eikthyr", "Eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Undead_Elder", "defeated_gdking", "El Anciano", "gd_king", "TheElder"),
            new BossProgressDef(3, "LNE_Undead_Bonemass", "defeated_bonemass", "Masa Osea", "Bonemass"),
            new BossProgressDef(4, "LNE_Undead_Moder", "defeated_dragon", "Moder", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Undead_Yagluth", "defeated_goblinking", "Yagluth", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Undead_Queen", "defeated_queen", "La Reina", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Undead_Fader", "defeated_fader", "Fader", "Fader"),
            new BossProgressDef(8, "LNE_Undead_DeepNorth", "defeated_frozenking_p3", "Deep North", "FrozenKing_p3")
        };

        /// <summary>
        /// Read-only description of one boss tier; a null prefab list becomes an empty array so
        /// FindBoss can loop over it without a check.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] BossPrefabs;
            internal readonly string DisplayName;

            internal BossProgressDef(int tier, string lneKey, string ventureKey, string displayName, params string[] bossPrefabs)
            {
                Tier = tier;
                LneKey = lneKey;
                VentureKey = ventureKey;
                DisplayName = displayName;
                BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Local record of one edible corpse: where it lies, what it was, its marker and when it
        /// expires. Only TryAddCorpseRecord creates records, and they stay in Corpses until they
        /// are consumed, expire or are trimmed.
        /// </summary>
        private sealed class CorpseRecord
        {
            /// <summary>
            /// E relay payloads carry this Id, and MarkRemoteCorpseConsumed matches it ordinally
            /// against local records.
            /// </summary>
            internal string Id;
            internal string CreaturePrefab;
            internal string DisplayName;
            internal Vector3 Position;
            internal Transform RagdollTransform;
            internal ZNetView RagdollView;
            internal GameObject BloodbagMarker;
            /// <summary>
            /// Scale from ComputeBloodbagMarkerScale; it is the centre of the pulse in
            /// UpdateBloodbagMarker and part of the marker's height offset.
            /// </summary>
            internal float BloodbagBaseScale = 1f;
            internal float CreatedAt;
            /// <summary>
            /// Expiry in Time.time seconds, equal to CreatedAt plus CorpseRecordLifetime;
            /// IsCorpseAvailable and CleanupCorpseRecords both treat the record as gone from this
            /// moment.
            /// </summary>
            internal float ExpiresAt;
            internal bool Consumed;

            /// <summary>
            /// Reading this property also writes Position from the bound ragdoll, so once a ragdoll
            /// is matched the record follows the body; with no ragdoll it returns the death
            /// position. MatchRagdoll and the duplicate check read Position directly, which is the
            /// last value cached here.
            /// </summary>
            internal Vector3 CurrentPosition
            {
                get
                {
                    if (RagdollTransform != null)
                    {
                        Position = RagdollTransform.position;
                    }

                    return Position;
                }
            }
        }

        /// <summary>
        /// Step of the local consume sequence; it is None whenever _isConsuming is false.
        /// </summary>
        private enum ConsumePhase
        {
            None = 0,
            Lowering,
            Rising
        }

        /// <summary>
        /// Default distances in metres and times in seconds. Awareness, interaction, scan, cooldown
        /// and boss-credit values can be overridden through LNE_RaceServerConfig and are read
        /// through ConfigValue on each use. The record lifetime, ragdoll matching values and cancel
        /// distance are used as written.
        /// </summary>
        private const float BossCreditRange = 100f;
        private const float CorpseAwarenessRange = 80f;
        private const float CorpseInteractionRange = 2.6f;
        private const float CorpseRecordLifetime = 50f;
        private const float RagdollMatchDistance = 4f;
        private const float RagdollMatchWindow = 5f;
        private const float CorpseScanInterval = 0.15f;
        private const float ConsumeCooldown = 10f;
        private const float ConsumeCancelDistance = 4f;

        /// <summary>
        /// Corpse records known to the local player. The list is trimmed to the newest 96 when it
        /// passes 128 entries, and emptied when the local player dies, leaves the undead race or
        /// the feature is disabled.
        /// </summary>
        private static readonly List<CorpseRecord> Corpses = new List<CorpseRecord>(32);
        /// <summary>
        /// Per-client counter appended to corpse ids, so two deaths at the same rounded position
        /// still get distinct ids.
        /// </summary>
        private static int _nextCorpseSequence;
        /// <summary>
        /// Id of the corpse last prompted for, so the prompt appears once for each newly nearest
        /// corpse rather than on every scan.
        /// </summary>
        private static string _lastPromptCorpseId = "";
        private static float _nextCorpseScan;
        /// <summary>
        /// Time.time before which Use is ignored; it is set only when a corpse is actually eaten,
        /// not when an attempt is cancelled.
        /// </summary>
        private static float _consumeCooldownUntil;
        private static CorpseRecord _nearestCorpse;
        /// <summary>
        /// Consume state shared by BeginConsumption, TickConsumption and the Update postfix. While
        /// _isConsuming is true, scanning and Use handling stop, locomotion parameters are zeroed
        /// each frame and the StartAttack prefix blocks attacks.
        /// </summary>
        private static bool _isConsuming;
        private static CorpseRecord _consumingCorpse;
        private static ConsumePhase _consumePhase = ConsumePhase.None;
        private static float _consumeCompleteAt;
        /// <summary>
        /// Player position when lowering began; moving more than ConsumeCancelDistance from it
        /// during lowering cancels the attempt.
        /// </summary>
        private static Vector3 _consumeStartPosition;

        /// <summary>
        /// The active consume graph, plus a flag telling StopConsumeAnimation whether there is a
        /// graph to destroy, because the struct field alone does not say whether Create ever
        /// succeeded.
        /// </summary>
        private static PlayableGraph _consumeGraph;
        private static bool _consumeGraphValid;
        /// <summary>
        /// Animator driven by the graph and its applyRootMotion value from before the first phase.
        /// The saved value survives the switch between phases and is restored only when the whole
        /// sequence stops.
        /// </summary>
        private static Animator _consumeAnimator;
        private static bool _savedApplyRootMotion;
        private static bool _hasSavedApplyRootMotion;
        /// <summary>
        /// Clips are cached once found. While either is missing, lookups are retried at most every
        /// 5 seconds, and each missing clip is warned about only once.
        /// </summary>
        private static AnimationClip _lowerConsumeClip;
        private static AnimationClip _riseConsumeClip;
        private static float _nextConsumeClipSearchTime;
        private static bool _loggedMissingLowerClip;
        private static bool _loggedMissingRiseClip;

        /// <summary>
        /// HUD objects built lazily under Hud.instance, plus a cached font for the badge text.
        /// </summary>
        private static GameObject _corruptedFleshHud;
        private static Image _corruptedFleshIcon;
        private static Text _corruptedFleshIconBadge;
        private static Font _corruptedFleshFont;
        /// <summary>
        /// Values last pushed to the HUD and compendium. Setting one to int.MinValue forces the
        /// next UpdateCorruptedFleshHud to rebuild both; AdvanceCorruptedFlesh and the death and
        /// boss patches do this after changing progress.
        /// </summary>
        private static Player _lastHudPlayer;
        private static int _lastHudStage = int.MinValue;
        private static int _lastHudCount = int.MinValue;
        private static int _lastHudBossTier = int.MinValue;
        private static bool _lastHudSpanish;
        /// <summary>
        /// ZRoutedRpc instance that holds the corpse-spawn registration; when the game creates a
        /// new instance, registration is done again.
        /// </summary>
        private static bool _corpseSpawnRpcRegistered;
        private static ZRoutedRpc _corpseSpawnRpcInstance;

        /// <summary>
        /// Captures a dying edible creature as a corpse. Position, cleaned prefab name and marker
        /// scale are read here, in the OnDeath prefix, while the character and its renderers still
        /// exist. Every client that sees the death then tries to add its own local record, and
        /// TryAddCorpseRecord filters it by race, distance and duplicates.
        /// </summary>
        private static void RegisterCorpse(Character character)
        {
            if (character == null)
            {
                return;
            }

            Vector3 position = character.transform.position;
            // Spawned instances carry a (Clone) suffix; CleanUnityName strips it, so "Boar(Clone)"
            // is stored as "Boar".
            string prefab = CleanUnityName(character.gameObject != null ? character.gameObject.name : character.name);
            float bloodbagScale = ComputeBloodbagMarkerScale(character);
            string id = BuildCorpseId(prefab, position);

            // Several clients may see OnDeath for the same character and create a local marker.
            // Only the current owner of the dying character broadcasts the telegraph.
            if (IsAuthoritativeCharacter(character))
            {
                EnsureCorpseSpawnRpc();
                BroadcastCorpseSpawn(BuildCorpsePayload(id, prefab, position, bloodbagScale));
            }

            TryAddCorpseRecord(id, prefab, position, bloodbagScale, character);
        }

        /// <summary>
        /// Adds a record only for a living undead local player within the awareness range (80 m by
        /// default), so clients of other races keep no records. Local deaths and RPC payloads both
        /// arrive here.
        /// </summary>
        private static void TryAddCorpseRecord(string id, string prefab, Vector3 position, float bloodbagScale, Character sourceCharacter)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !IsUndead(player))
            {
                return;
            }

            if (Vector3.Distance(player.transform.position, position) > ConfigValue(LNE_RaceServerConfig.UndeadCorpseAwarenessRange, CorpseAwarenessRange))
            {
                return;
            }

            // Evita duplicados por diferencias pequeñas de posición entre client/server
            // o por eventos OnDeath repetidos.
            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                CorpseRecord existing = Corpses[i];
                if (existing == null || existing.Consumed)
                {
                    continue;
                }

                // Only records younger than 0.75 s can count as duplicates, so a later death of
                // the same kind at the same spot is kept.
                if (Time.time - existing.CreatedAt > 0.75f)
                {
                    continue;
                }

                if (!string.Equals(existing.CreaturePrefab, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The same prefab with an identical id, or a position within 0.75 m, is treated as
                // the same death. Ids built on different clients differ in their sequence part, so
                // the distance test is what pairs a local record with the RPC copy of the same
                // death.
                if (string.Equals(existing.Id, id, StringComparison.Ordinal) || Vector3.Distance(existing.Position, position) <= 0.75f)
                {
                    return;
                }
            }

            CorpseRecord record = new CorpseRecord
            {
                Id = id,
                CreaturePrefab = prefab,
                DisplayName = sourceCharacter != null
                    ? GetCreatureDisplayName(sourceCharacter, prefab)
                    : prefab,
                Position = position,
                BloodbagBaseScale = bloodbagScale,
                CreatedAt = Time.time,
                ExpiresAt = Time.time + CorpseRecordLifetime,
                Consumed = false
            };
            // Null when ObjectDB or the blood-bag prefab is unavailable; the record can still be
            // eaten without a marker.
            record.BloodbagMarker = CreateBloodbagMarkerVisual(position, bloodbagScale);

            Corpses.Add(record);

            // Past 128 records, the aggressive pass also drops the oldest entries until 96 remain,
            // on top of removing consumed and expired ones.
            if (Corpses.Count > 128)
            {
                CleanupCorpseRecords(true);
            }
        }

        /// <summary>
        /// Builds an id from the prefab, the position in tenths of a metre and a running sequence.
        /// For prefab Boar at (12.34, 30, -5.06), with the counter reaching 7, the id is
        /// "Boar:123:300:-51:7". A null prefab becomes "corpse".
        /// </summary>
        private static string BuildCorpseId(string prefab, Vector3 position)
        {
            _nextCorpseSequence++;
            return (prefab ?? "corpse") + ":" +
                   Mathf.RoundToInt(position.x * 10f) + ":" +
                   Mathf.RoundToInt(position.y * 10f) + ":" +
                   Mathf.RoundToInt(position.z * 10f) + ":" +
                   _nextCorpseSequence;
        }

        /// <summary>
        /// Serialises a corpse for the spawn RPC as seven '|'-separated fields led by the tag "C".
        /// Floats use round-trip format in the invariant culture, so RegisterRemoteCorpse parses
        /// them the same way on any locale. The scale is clamped to 0.1..4, the same range the
        /// receiver applies.
        /// </summary>
        private static string BuildCorpsePayload(string id, string prefab, Vector3 position, float bloodbagScale)
        {
            return string.Join("|", new[]
            {
                "C",
                id ?? "",
                prefab ?? "",
                position.x.ToString("R", CultureInfo.InvariantCulture),
                position.y.ToString("R", CultureInfo.InvariantCulture),
                position.z.ToString("R", CultureInfo.InvariantCulture),
                Mathf.Clamp(bloodbagScale, 0.1f, 4f).ToString("R", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Runs after each ragdoll's Awake, at the lowest priority so other patches finish first,
        /// and binds the ragdoll to a recent corpse record.
        /// </summary>
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        private static class Ragdoll_Awake_UndeadCorpsePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Ragdoll __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                MatchRagdoll(__instance);
            }
        }

        /// <summary>
        /// Binds a new ragdoll to the closest unbound, unconsumed record created within the last 5
        /// s and lying within 4 m. Records are scanned newest first, and only a strictly closer
        /// distance replaces the best, so the newer record wins a tie. The ragdoll's network view
        /// is looked up on the ragdoll or a parent, and the marker moves to the ragdoll at once.
        /// </summary>
        private static void MatchRagdoll(Ragdoll ragdoll)
        {
            if (ragdoll == null || Corpses.Count == 0)
            {
                return;
            }

            Vector3 ragPos = ragdoll.transform.position;
            CorpseRecord best = null;
            float bestDistance = float.MaxValue;

            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                CorpseRecord record = Corpses[i];
                if (record == null || record.Consumed || record.RagdollTransform != null)
                {
                    continue;
                }
                if (Time.time - record.CreatedAt > RagdollMatchWindow)
                {
                    continue;
                }

                float dist = Vector3.Distance(record.Position, ragPos);
                if (dist > RagdollMatchDistance || dist >= bestDistance)
                {
                    continue;
                }

                best = record;
                bestDistance = dist;
            }

            if (best == null)
            {
                return;
            }

            best.RagdollTransform = ragdoll.transform;
            try
            {
                best.RagdollView = ragdoll.GetComponent<ZNetView>();
                if (best.RagdollView == null)
                {
                    best.RagdollView = ragdoll.GetComponentInParent<ZNetView>();
                }
            }
            catch
            {
                best.RagdollView = null;
            }
            UpdateBloodbagMarker(best);
        }

        /// <summary>
        /// Returns the available record nearest to the player within the interaction range (2.6 m
        /// by default), or null. bestRange starts at that range and shrinks to each accepted
        /// distance, so a later record at an equal or smaller distance replaces the current one.
        /// Every available marker is refreshed along the way.
        /// </summary>
        private static CorpseRecord FindNearestCorpse(Player player)
        {
            if (player == null)
            {
                return null;
            }

            Vector3 playerPos = player.transform.position;
            CorpseRecord best = null;
            float bestRange = ConfigValue(LNE_RaceServerConfig.UndeadCorpseInteractionRange, CorpseInteractionRange);

            for (int i = 0; i < Corpses.Count; i++)
            {
                CorpseRecord record = Corpses[i];
                if (!IsCorpseAvailable(record))
                {
                    continue;
                }

                UpdateBloodbagMarker(record);

                float dist = Vector3.Distance(playerPos, record.CurrentPosition);
                if (dist > bestRange)
                {
                    continue;
                }

                bestRange = dist;
                best = record;
            }

            return best;
        }

        /// <summary>
        /// A record is available until it is consumed or Time.time reaches ExpiresAt; a null record
        /// is never available.
        /// </summary>
        private static bool IsCorpseAvailable(CorpseRecord record)
        {
            if (record == null || record.Consumed || Time.time >= record.ExpiresAt)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes null, consumed and expired records, destroying their markers, and refreshes the
        /// marker of each record kept. Iterating from the end keeps indices valid across RemoveAt.
        /// In the aggressive pass an entry is also removed while its index is below Count − 96:
        /// with 129 fresh records, indices 32 down to 0 go, leaving the newest 96.
        /// </summary>
        private static void CleanupCorpseRecords(bool aggressive = false)
        {
            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                CorpseRecord record = Corpses[i];

                if (record == null ||
                    record.Consumed ||
                    Time.time >= record.ExpiresAt ||
                    (aggressive && Corpses.Count > 96 && i < Corpses.Count - 96))
                {
                    DestroyBloodbagMarker(record);
                    Corpses.RemoveAt(i);
                    continue;
                }

                UpdateBloodbagMarker(record);
            }
        }

        /// <summary>
        /// Destroys every marker and empties the list. It also forgets the nearest corpse and the
        /// prompted id, so no stale reference outlives its record.
        /// </summary>
        private static void ClearLocalCorpseRecords()
        {
            if (Corpses.Count == 0)
            {
                return;
            }

            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                DestroyBloodbagMarker(Corpses[i]);
            }

            Corpses.Clear();
            _nearestCorpse = null;
            _lastPromptCorpseId = "";
        }

        /// <summary>
        /// Picks a marker scale from the height of the combined renderer bounds, skipping particle,
        /// trail and line renderers. Heights map in steps: up to 1.25 m gives 0.62, 1.6 m gives
        /// 0.78, up to 3 m gives 1.0, up to 4.25 m gives 1.28, up to 5.75 m gives 1.55, and
        /// anything taller gives 1.85. No usable renderer, or an exception, gives 0.8.
        /// </summary>
        private static float ComputeBloodbagMarkerScale(Character character)
        {
            if (character == null)
            {
                return 0.8f;
            }

            try
            {
                Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);
                bool hasBounds = false;
                // Placeholder only: it is replaced by the first renderer's bounds, so the
                // zero-size box at the creature's pivot is never folded into the result.
                Bounds bounds = new Bounds(character.transform.position, Vector3.zero);

                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                    {
                        continue;
                    }

                    if (!hasBounds)
                    {
                        bounds = renderer.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                if (!hasBounds)
                {
                    return 0.8f;
                }

                float height = Mathf.Max(0.25f, bounds.size.y);
                if (height <= 1.25f) return 0.62f;
                if (height <= 2.0f) return 0.78f;
                if (height <= 3.0f) return 1.0f;
                if (height <= 4.25f) return 1.28f;
                if (height <= 5.75f) return 1.55f;
                return 1.85f;
            }
            catch
            {
                return 0.8f;
            }
        }

        /// <summary>
        /// Builds the marker from copies of the blood-bag item's meshes. Only MeshFilter and
        /// MeshRenderer components are added, so the marker carries none of the prefab's other
        /// components. The marker root gets a random yaw and the given scale. If nothing could be
        /// copied, the partial object is destroyed and null is returned.
        /// </summary>
        private static GameObject CreateBloodbagMarkerVisual(Vector3 worldPosition, float baseScale)
        {
            // Corpse telegraph: a local visual copy of the Bloodbag meshes placed on top of the corpse.
            if (ObjectDB.instance == null)
            {
                return null;
            }

            GameObject template = null;
            try { template = ObjectDB.instance.GetItemPrefab("Bloodbag"); } catch { }
            if (template == null)
            {
                return null;
            }

            GameObject marker = new GameObject("LNE_UndeadCorpseBloodbagVisual");
            marker.transform.position = worldPosition + Vector3.up * 0.1f;
            marker.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            marker.transform.localScale = Vector3.one * Mathf.Max(0.1f, baseScale);

            bool built = false;
            try
            {
                MeshFilter[] meshFilters = template.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter meshFilter in meshFilters)
                {
                    if (meshFilter == null || meshFilter.sharedMesh == null)
                    {
                        continue;
                    }

                    MeshRenderer meshRenderer = meshFilter.GetComponent<MeshRenderer>();
                    if (meshRenderer == null)
                    {
                        continue;
                    }

                    GameObject visual = new GameObject(meshFilter.gameObject.name + "_LNEVisual");
                    visual.transform.SetParent(marker.transform, false);
                    // Position and rotation are taken in the template root's space, so each copy
                    // sits under the marker as its mesh sat under the prefab root.
                    visual.transform.localPosition = template.transform.InverseTransformPoint(meshFilter.transform.position);
                    visual.transform.localRotation = Quaternion.Inverse(template.transform.rotation) * meshFilter.transform.rotation;

                    // Dividing each lossy scale by the root's gives the child's scale relative to
                    // the root; SafeScaleRatio keeps the raw value when a root axis is near zero.
                    Vector3 templateScale = template.transform.lossyScale;
                    Vector3 meshScale = meshFilter.transform.lossyScale;
                    visual.transform.localScale = new Vector3(
                        SafeScaleRatio(meshScale.x, templateScale.x),
                        SafeScaleRatio(meshScale.y, templateScale.y),
                        SafeScaleRatio(meshScale.z, templateScale.z));

                    MeshFilter copiedFilter = visual.AddComponent<MeshFilter>();
                    copiedFilter.sharedMesh = meshFilter.sharedMesh;

                    MeshRenderer copiedRenderer = visual.AddComponent<MeshRenderer>();
                    copiedRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                    copiedRenderer.enabled = true;
                    copiedRenderer.forceRenderingOff = false;
                    built = true;
                }
            }
            catch
            {
                built = false;
            }

            if (!built)
            {
                UnityEngine.Object.Destroy(marker);
                return null;
            }

            return marker;
        }

        /// <summary>
        /// Returns value / divisor, or value unchanged when |divisor| is 0.0001 or less, so there
        /// is no division by zero or a near-zero number.
        /// </summary>
        private static float SafeScaleRatio(float value, float divisor)
        {
            return Mathf.Abs(divisor) > 0.0001f ? value / divisor : value;
        }

        /// <summary>
        /// Places the marker above the corpse's current position, higher for bigger markers (0.13 m
        /// at scale 1). Its scale pulses by ±3.5% on a sine of about 0.5 Hz, with the phase offset
        /// by the id's hash so markers with different ids pulse out of step.
        /// </summary>
        private static void UpdateBloodbagMarker(CorpseRecord record)
        {
            if (record == null || record.BloodbagMarker == null)
            {
                return;
            }

            Vector3 basePosition = record.CurrentPosition;
            record.BloodbagMarker.transform.position = basePosition + Vector3.up * (0.1f + record.BloodbagBaseScale * 0.03f);
            float pulse = 1f + Mathf.Sin(Time.time * 3.2f + record.Id.GetHashCode() * 0.001f) * 0.035f;
            record.BloodbagMarker.transform.localScale = Vector3.one * Mathf.Max(0.1f, record.BloodbagBaseScale * pulse);
        }

        /// <summary>
        /// Destroys the marker and clears the reference, so a second call does nothing.
        /// </summary>
        private static void DestroyBloodbagMarker(CorpseRecord record)
        {
            if (record == null || record.BloodbagMarker == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(record.BloodbagMarker);
            record.BloodbagMarker = null;
        }

        /// <summary>
        /// Starts the lowering phase only if the corpse is still available and within interaction
        /// range; this is checked again because the nearest corpse was chosen at the last scan. The
        /// completion time is set from the returned phase length, so the corpse is eaten when
        /// lowering ends, not now. Other clients get an L payload with the speed so they can play
        /// the same clip.
        /// </summary>
        private static void BeginConsumption(Player player, CorpseRecord corpse)
        {
            if (player == null || corpse == null || !IsCorpseAvailable(corpse))
            {
                return;
            }

            float range = ConfigValue(LNE_RaceServerConfig.UndeadCorpseInteractionRange, CorpseInteractionRange);
            if (Vector3.Distance(player.transform.position, corpse.CurrentPosition) > range)
            {
                return;
            }

            _isConsuming = true;
            _consumingCorpse = corpse;
            _consumePhase = ConsumePhase.Lowering;
            _consumeStartPosition = player.transform.position;

            float lowerDuration = PlayConsumePhase(player, GetLowerConsumeClip(), ConsumeLowerSpeed, ConsumeLowerFallbackDuration, "Lowering");
            BroadcastConsume(player, "L|" + ConsumeLowerSpeed.ToString("R", CultureInfo.InvariantCulture));
            _consumeCompleteAt = Time.time + lowerDuration;

            player.Message(MessageHud.MessageType.Center,
                IsSpanish() ? "Devorando cadaver..." : LNE_Localization.English("Devouring corpse..."), 0, null);
        }

        /// <summary>
        /// Per-frame driver while consuming. Death or leaving the undead race cancels in either
        /// phase. During lowering the corpse must stay available, and the player must stay within 4
        /// m of the start point and of the corpse; otherwise the attempt is cancelled with no
        /// reward and no cooldown. When lowering time runs out the corpse is eaten and the rising
        /// clip starts; rising only waits out its time, then finishes.
        /// </summary>
        private static void TickConsumption(Player player)
        {
            if (!_isConsuming || player == null)
            {
                return;
            }

            CorpseRecord corpse = _consumingCorpse;
            if (player.IsDead() || !IsUndead(player))
            {
                CancelConsumption();
                return;
            }

            if (_consumePhase == ConsumePhase.Lowering)
            {
                if (corpse == null || !IsCorpseAvailable(corpse))
                {
                    CancelConsumption();
                    return;
                }

                if (Vector3.Distance(player.transform.position, _consumeStartPosition) > ConsumeCancelDistance ||
                    Vector3.Distance(player.transform.position, corpse.CurrentPosition) > ConsumeCancelDistance)
                {
                    player.Message(MessageHud.MessageType.Center,
                        IsSpanish() ? "Has interrumpido el festin." : LNE_Localization.English("You interrupted the feast."), 0, null);
                    CancelConsumption();
                    return;
                }

                if (Time.time < _consumeCompleteAt)
                {
                    return;
                }

                // Consume when the lowering phase ends, then play the rising clip.
                CompleteConsumption(player, corpse);
                _consumePhase = ConsumePhase.Rising;
                float riseDuration = PlayConsumePhase(player, GetRiseConsumeClip(), ConsumeRiseSpeed, ConsumeRiseFallbackDuration, "Rising");
                BroadcastConsume(player, "R|" + ConsumeRiseSpeed.ToString("R", CultureInfo.InvariantCulture));
                _consumeCompleteAt = Time.time + riseDuration;
                return;
            }

            if (_consumePhase == ConsumePhase.Rising)
            {
                if (Time.time < _consumeCompleteAt)
                {
                    return;
                }

                FinishConsumption();
            }
        }

        /// <summary>
        /// Grants the reward once. It marks the corpse consumed, removes its marker, tells other
        /// clients with an E payload carrying the id, and starts the cooldown (10 s by default).
        /// Heal and stamina are fractions of the current maxima, chosen by boss tier and scaled by
        /// config multipliers: tier 3 with 200 max health and 100 max stamina gives 19 and 11.875,
        /// shown rounded as +19 and +12. The heal applies even when AdvanceCorruptedFlesh refuses
        /// to count the corpse.
        /// </summary>
        private static void CompleteConsumption(Player player, CorpseRecord corpse)
        {
            if (player == null || corpse == null || !IsCorpseAvailable(corpse))
            {
                return;
            }

            corpse.Consumed = true;
            DestroyBloodbagMarker(corpse);
            BroadcastConsume(player, "E|" + corpse.Id);
            _consumeCooldownUntil = Time.time + ConfigValue(LNE_RaceServerConfig.UndeadCorpseConsumeCooldown, ConsumeCooldown);
            _nearestCorpse = null;
            _lastPromptCorpseId = "";

            int bossTier = GetBossTier(player);
            // Clamped to 0..8 so it always indexes the nine-entry percentage tables.
            bossTier = Mathf.Clamp(bossTier, 0, 8);

            float maxHealth = 0f;
            float maxStamina = 0f;
            // Each read is guarded on its own, so a failure leaves only that maximum, and its
            // reward, at 0.
            try { maxHealth = player.GetMaxHealth(); } catch { }
            try { maxStamina = player.GetMaxStamina(); } catch { }

            float heal = Mathf.Max(0f, maxHealth * HealPercentByBossTier[bossTier] * ConfigValue(LNE_RaceServerConfig.UndeadCorpseHealingMultiplier, 1f));
            float stamina = Mathf.Max(0f, maxStamina * StaminaPercentByBossTier[bossTier] * ConfigValue(LNE_RaceServerConfig.UndeadCorpseStaminaMultiplier, 1f));

            try
            {
                if (heal > 0f)
                {
                    player.Heal(heal, true);
                }
            }
            catch { }

            try
            {
                if (stamina > 0f)
                {
                    player.AddStamina(stamina);
                }
            }
            catch { }

            AdvanceCorruptedFlesh(player);

            player.Message(MessageHud.MessageType.Center,
                IsSpanish()
                    ? "Carne profanada: +" + Mathf.RoundToInt(heal) + " vida, +" + Mathf.RoundToInt(stamina) + " estamina."
                    : LNE_Localization.English("Profaned flesh: +") + Mathf.RoundToInt(heal) + LNE_Localization.English(" health, +") + Mathf.RoundToInt(stamina) + LNE_Localization.English(" stamina."), 0, null);

            LNE_Logger.Debug("[LNE Undead] Cadaver consumido | " + corpse.CreaturePrefab + " | tier=" + bossTier +
                      " | heal=" + heal.ToString("0.#") + " | stamina=" + stamina.ToString("0.#"));
        }

        /// <summary>
        /// Aborts the sequence. It destroys the graph, restores root motion, sends X so other
        /// clients stop playback, and clears all consume state. The corpse stays available if
        /// lowering had not finished, and no cooldown starts. When nothing is being consumed, it
        /// only tears down leftover animation state and sends nothing.
        /// </summary>
        private static void CancelConsumption()
        {
            Player player = Player.m_localPlayer;

            StopConsumeAnimation(true);

            if (_isConsuming && player != null)
            {
                BroadcastConsume(player, "X");
            }

            _isConsuming = false;
            _consumingCorpse = null;
            _consumePhase = ConsumePhase.None;
            _consumeCompleteAt = 0f;
        }

        /// <summary>
        /// Ends the sequence after the rising phase, using the same teardown and X payload as a
        /// cancel.
        /// </summary>
        private static void FinishConsumption()
        {
            Player player = Player.m_localPlayer;
            StopConsumeAnimation(true);
            if (_isConsuming && player != null)
            {
                BroadcastConsume(player, "X");
            }

            _isConsuming = false;
            _consumingCorpse = null;
            _consumePhase = ConsumePhase.None;
            _consumeCompleteAt = 0f;
        }

        private static void ShowCorpsePrompt(Player player, CorpseRecord corpse)
        {
            if (player == null || corpse == null)
            {
                return;
            }

            int completedStage = GetCompletedStage(player);
            int nextStage = completedStage + 1;
            int bossTier = GetBossTier(player);

            string extra = "";
            if (nextStage >= 0 && nextStage < StageRequirements.Length)
            {
                if (nextStage <= bossTier)
                {
                    int current = GetCurrentCount(player);
                    extra = "  [" + current + "/" + StageRequirements[nextStage] + "]";
                }
            }

            player.Message(MessageHud.MessageType.Center,
                IsSpanish()
                    ? "[E] Devorar " + corpse.DisplayName + extra
                    : LNE_Localization.English("[E] Devour ") + corpse.DisplayName + extra, 0, null);
        }

        /// <summary>
        /// Plays one clip on the player's animator through a new PlayableGraph and returns how long
        /// to wait: clip length divided by speed, at least 0.05 s, so a 2.7 s clip at 1.35 lasts 2
        /// s. Any earlier graph is destroyed first without restoring root motion, so the value
        /// saved before lowering is still the one restored at the end. With no clip, no animator or
        /// an error, it plays nothing and returns the fallback length.
        /// </summary>
        private static float PlayConsumePhase(Player player, AnimationClip clip, float speed, float fallbackDuration, string phaseName)
        {
            if (player == null || clip == null)
            {
                return fallbackDuration;
            }

            Animator animator = null;
            try { animator = player.m_animator; } catch { }
            if (animator == null)
            {
                try { animator = player.GetComponentInChildren<Animator>(true); } catch { }
            }

            if (animator == null)
            {
                return fallbackDuration;
            }

            StopConsumeAnimation(false);
            _consumeAnimator = animator;

            if (!_hasSavedApplyRootMotion)
            {
                _savedApplyRootMotion = animator.applyRootMotion;
                _hasSavedApplyRootMotion = true;
            }

            // Evita que el clip intente mover el collider del jugador.
            animator.applyRootMotion = false;

            try
            {
                _consumeGraph = PlayableGraph.Create("LNE_UndeadCorpseFeast_" + phaseName);
                // Scaled game time, the same clock as the Time.time completion checks in
                // TickConsumption.
                _consumeGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                AnimationClipPlayable playable = AnimationClipPlayable.Create(_consumeGraph, clip);
                playable.SetApplyFootIK(true);
                playable.SetApplyPlayableIK(false);
                playable.SetSpeed(Mathf.Max(0.01f, speed));

                // Binding the output to the player's animator lets this graph drive it until
                // StopConsumeAnimation destroys the graph.
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(_consumeGraph, "LNE_UndeadCorpseFeastOutput", animator);
                output.SetSourcePlayable(playable);

                _consumeGraph.Play();
                _consumeGraphValid = true;

                float duration = clip.length / Mathf.Max(0.01f, speed);
                LNE_Logger.Debug("[LNE Undead] " + phaseName + " | " + clip.name + " | x" + speed.ToString("0.##") +
                          " | " + duration.ToString("0.##") + "s");
                return Mathf.Max(0.05f, duration);
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Undead] Error reproduciendo " + phaseName + ": " + ex.Message);
                StopConsumeAnimation(false);
                return fallbackDuration;
            }
        }

        /// <summary>
        /// Destroys the graph if one exists. With restoreRootMotion true it also puts back the
        /// saved applyRootMotion and forgets the animator and the saved value, which ends the
        /// sequence. With false it keeps them, so the next phase reuses the saved value.
        /// </summary>
        private static void StopConsumeAnimation(bool restoreRootMotion)
        {
            if (_consumeGraphValid)
            {
                try
                {
                    if (_consumeGraph.IsValid())
                    {
                        _consumeGraph.Destroy();
                    }
                }
                catch
                {
                    // PlayableGraph puede estar afectado por limpieza de escena.
                }
                _consumeGraphValid = false;
            }

            if (restoreRootMotion && _hasSavedApplyRootMotion && _consumeAnimator != null)
            {
                try { _consumeAnimator.applyRootMotion = _savedApplyRootMotion; } catch { }
            }

            if (restoreRootMotion)
            {
                _consumeAnimator = null;
                _hasSavedApplyRootMotion = false;
            }
        }

        /// <summary>
        /// Returns the cached clip and triggers a throttled search when it is missing. The result
        /// can be null, in which case PlayConsumePhase uses the fallback length.
        /// </summary>
        private static AnimationClip GetLowerConsumeClip()
        {
            if (_lowerConsumeClip == null)
            {
                SearchConsumeClipsIfNeeded();
            }

            return _lowerConsumeClip;
        }

        private static AnimationClip GetRiseConsumeClip()
        {
            if (_riseConsumeClip == null)
            {
                SearchConsumeClipsIfNeeded();
            }

            return _riseConsumeClip;
        }

        /// <summary>
        /// Looks for both clips among all loaded AnimationClip objects, then by name in each loaded
        /// AssetBundle, and stops once both are found. While a clip is missing, a search runs at
        /// most once every 5 s, so calls from the Update path do not rescan every frame.
        /// </summary>
        private static void SearchConsumeClipsIfNeeded()
        {
            if (_lowerConsumeClip != null && _riseConsumeClip != null)
            {
                return;
            }

            if (Time.time < _nextConsumeClipSearchTime)
            {
                return;
            }

            _nextConsumeClipSearchTime = Time.time + 5f;

            try
            {
                AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();
                foreach (AnimationClip clip in clips)
                {
                    TryAssignConsumeClip(clip);
                    if (_lowerConsumeClip != null && _riseConsumeClip != null)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            // Fallback: cargar los clips directo desde los AssetBundles actualmente cargados.
            if (_lowerConsumeClip == null || _riseConsumeClip == null)
            {
                try
                {
                    AssetBundle[] bundles = AssetBundle.GetAllLoadedAssetBundles();
                    foreach (AssetBundle bundle in bundles)
                    {
                        if (bundle == null)
                        {
                            continue;
                        }

                        if (_lowerConsumeClip == null)
                        {
                            TryAssignConsumeClip(TryLoadClipFromBundle(bundle, ConsumeLowerClipName));
                        }

                        if (_riseConsumeClip == null)
                        {
                            TryAssignConsumeClip(TryLoadClipFromBundle(bundle, ConsumeRiseClipName));
                        }

                        if (_lowerConsumeClip != null && _riseConsumeClip != null)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            if (_lowerConsumeClip == null && !_loggedMissingLowerClip)
            {
                _loggedMissingLowerClip = true;
                Debug.LogWarning("[LNE Undead] No se encontro AnimationClip: " + ConsumeLowerClipName);
            }

            if (_riseConsumeClip == null && !_loggedMissingRiseClip)
            {
                _loggedMissingRiseClip = true;
                Debug.LogWarning("[LNE Undead] No se encontro AnimationClip: " + ConsumeRiseClipName);
            }
        }

        /// <summary>
        /// Loads a clip from one bundle, first by its plain name, then by comparing each asset
        /// path's file name without extension, ignoring case, so a path ending in
        /// "/&lt;name&gt;.anim" also matches. Returns null when neither finds a clip.
        /// </summary>
        private static AnimationClip TryLoadClipFromBundle(AssetBundle bundle, string clipName)
        {
            if (bundle == null || string.IsNullOrWhiteSpace(clipName))
            {
                return null;
            }

            try
            {
                AnimationClip direct = bundle.LoadAsset<AnimationClip>(clipName);
                if (direct != null)
                {
                    return direct;
                }
            }
            catch
            {
            }

            try
            {
                string[] assetNames = bundle.GetAllAssetNames();
                if (assetNames == null)
                {
                    return null;
                }

                foreach (string assetName in assetNames)
                {
                    if (string.IsNullOrWhiteSpace(assetName))
                    {
                        continue;
                    }

                    string fileName = Path.GetFileNameWithoutExtension(assetName);
                    if (!string.Equals(fileName, clipName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    AnimationClip clip = bundle.LoadAsset<AnimationClip>(assetName);
                    if (clip != null)
                    {
                        return clip;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Stores a clip in whichever empty slot its name matches, ignoring case; a clip that is
        /// already cached is never replaced.
        /// </summary>
        private static void TryAssignConsumeClip(AnimationClip clip)
        {
            if (clip == null || string.IsNullOrWhiteSpace(clip.name))
            {
                return;
            }

            if (_lowerConsumeClip == null && string.Equals(clip.name, ConsumeLowerClipName, StringComparison.OrdinalIgnoreCase))
            {
                _lowerConsumeClip = clip;
                LNE_Logger.Debug("[LNE Undead] Clip de bajada: " + clip.name + " (" + clip.length.ToString("0.###") + "s)");
            }

            if (_riseConsumeClip == null && string.Equals(clip.name, ConsumeRiseClipName, StringComparison.OrdinalIgnoreCase))
            {
                _riseConsumeClip = clip;
                LNE_Logger.Debug("[LNE Undead] Clip de subida: " + clip.name + " (" + clip.length.ToString("0.###") + "s)");
            }
        }

        // ---------------------------------------------------------------------
        // Multiplayer sync helpers. Corpse records are broadcast so every client mirrors
        // the Bloodbag marker; consume phases are relayed through the player's network relay.
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_UndeadCorpseFeastPatch
        {
            /// <summary>
            /// Adds a relay to every player that wakes, local or remote, so BroadcastConsume finds
            /// it on the local player. It also tries the spawn RPC registration, which each Update
            /// repeats until it succeeds.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                EnsureCorpseSpawnRpc();
                EnsureNetworkRelay(__instance);
            }
        }

        /// <summary>
        /// Reuses an existing relay, so a repeated Awake does not stack components, and
        /// re-initialises it with the player each time.
        /// </summary>
        private static void EnsureNetworkRelay(Player player)
        {
            if (player == null)
            {
                return;
            }

            LNE_UndeadCorpseFeastNetworkRelay relay = player.GetComponent<LNE_UndeadCorpseFeastNetworkRelay>();
            if (relay == null)
            {
                relay = player.gameObject.AddComponent<LNE_UndeadCorpseFeastNetworkRelay>();
            }

            relay.Initialize(player);
        }

        /// <summary>
        /// Decides whether this client broadcasts a corpse: the owner of the creature's network
        /// view does. A character with no view counts as authoritative, one with an invalid view
        /// does not, and an exception from IsOwner falls back to broadcasting.
        /// </summary>
        private static bool IsAuthoritativeCharacter(Character character)
        {
            if (character == null || character.m_nview == null)
            {
                return true;
            }

            if (!character.m_nview.IsValid())
            {
                return false;
            }

            try { return character.m_nview.IsOwner(); }
            catch { return true; }
        }

        /// <summary>
        /// Registers the spawn handler once per ZRoutedRpc instance. The flag is cleared before
        /// trying, so a failed registration leaves it false and the next call tries again.
        /// </summary>
        private static void EnsureCorpseSpawnRpc()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            if (instance == null)
            {
                return;
            }

            if (_corpseSpawnRpcRegistered && _corpseSpawnRpcInstance == instance)
            {
                return;
            }

            _corpseSpawnRpcRegistered = false;

            try
            {
                // If a fresh ZRoutedRpc is created, register this route again on that new instance
                // instead of assuming the previous one still exists.
                instance.Register<string>(CorpseSpawnRpc, RPC_CorpseSpawn);
                _corpseSpawnRpcInstance = instance;
                _corpseSpawnRpcRegistered = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the payload by routed RPC with target 0, which the game's ZRoutedRpc treats as
        /// everybody. Failures are swallowed, leaving only this client's own record.
        /// </summary>
        private static void BroadcastCorpseSpawn(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            EnsureCorpseSpawnRpc();
            if (!_corpseSpawnRpcRegistered || _corpseSpawnRpcInstance == null)
            {
                return;
            }

            try
            {
                _corpseSpawnRpcInstance.InvokeRoutedRPC(0L, CorpseSpawnRpc, payload);
            }
            catch
            {
            }
        }

        private static void RPC_CorpseSpawn(long sender, string payload)
        {
            RegisterRemoteCorpse(payload);
        }

        /// <summary>
        /// Parses a "C|id|prefab|x|y|z|scale" payload. Fewer than seven fields, another tag, an
        /// empty id or prefab, or an unparsable coordinate drops it; fields past the seventh are
        /// ignored. A valid payload passes the same TryAddCorpseRecord filters as a local death,
        /// with the scale clamped to 0.1..4 and no source character.
        /// </summary>
        private static void RegisterRemoteCorpse(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            string[] parts = payload.Split('|');
            if (parts.Length < 7 || !string.Equals(parts[0], "C", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string id = parts[1];
            string prefab = CleanUnityName(parts[2]);
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(prefab))
            {
                return;
            }

            float x;
            float y;
            float z;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return;
            }

            float bloodbagScale = 0.8f;
            float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out bloodbagScale);

            TryAddCorpseRecord(id, prefab, new Vector3(x, y, z), Mathf.Clamp(bloodbagScale, 0.1f, 4f), null);
        }

        /// <summary>
        /// Sends a consume payload through the player's relay; nothing is sent when the player has
        /// no relay component.
        /// </summary>
        private static void BroadcastConsume(Player player, string payload)
        {
            if (player == null || string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            LNE_UndeadCorpseFeastNetworkRelay relay = player.GetComponent<LNE_UndeadCorpseFeastNetworkRelay>();
            relay?.Broadcast(payload);
        }

        internal static string GetConsumeRpcName()
        {
            return ConsumeRpc;
        }

        /// <summary>
        /// Applies a consume payload from another player; the local player is skipped because its
        /// own state already drives it. "E|id" marks that corpse consumed, and "X" stops that
        /// player's remote playback. "L|speed" and "R|speed" queue the lowering or rising clip,
        /// with the speed clamped to 0.05..8, or the phase's default speed when missing or
        /// unparsable. Unknown modes are ignored.
        /// </summary>
        internal static void HandleRemoteConsume(Player player, string payload)
        {
            if (player == null || player == Player.m_localPlayer || string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            string[] parts = payload.Split('|');
            string mode = parts.Length > 0 ? parts[0] : "";

            if (mode.Equals("E", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length > 1)
                {
                    MarkRemoteCorpseConsumed(parts[1]);
                }

                return;
            }

            if (mode.Equals("X", StringComparison.OrdinalIgnoreCase))
            {
                LNE_UndeadRemoteConsumePlayback playback = player.GetComponent<LNE_UndeadRemoteConsumePlayback>();
                playback?.StopPlayback();
                return;
            }

            bool lowering = mode.Equals("L", StringComparison.OrdinalIgnoreCase);
            bool rising = mode.Equals("R", StringComparison.OrdinalIgnoreCase);
            if (!lowering && !rising)
            {
                return;
            }

            float defaultSpeed = lowering ? ConsumeLowerSpeed : ConsumeRiseSpeed;
            float speed = defaultSpeed;
            if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedSpeed))
            {
                speed = Mathf.Clamp(parsedSpeed, 0.05f, 8f);
            }

            LNE_UndeadRemoteConsumePlayback remotePlayback = player.GetComponent<LNE_UndeadRemoteConsumePlayback>();
            if (remotePlayback == null)
            {
                remotePlayback = player.gameObject.AddComponent<LNE_UndeadRemoteConsumePlayback>();
            }

            remotePlayback.QueuePhase(lowering, speed);
        }

        /// <summary>
        /// Marks the first record with this exact id consumed and removes its marker. If that
        /// record was the prompted nearest corpse, the prompt state is cleared so Use cannot start
        /// on it. CleanupCorpseRecords removes the record itself later.
        /// </summary>
        private static void MarkRemoteCorpseConsumed(string corpseId)
        {
            if (string.IsNullOrWhiteSpace(corpseId))
            {
                return;
            }

            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                CorpseRecord record = Corpses[i];
                if (record == null || !string.Equals(record.Id, corpseId, StringComparison.Ordinal))
                {
                    continue;
                }

                record.Consumed = true;
                DestroyBloodbagMarker(record);
                if (ReferenceEquals(_nearestCorpse, record))
                {
                    _nearestCorpse = null;
                    _lastPromptCorpseId = "";
                }

                break;
            }
        }

        /// <summary>
        /// Lets remote playback use the clips found by the same search and cache as the local
        /// consume animation.
        /// </summary>
        internal static AnimationClip GetConsumeClipForNetwork(bool lowering)
        {
            return lowering ? GetLowerConsumeClip() : GetRiseConsumeClip();
        }

        /// <summary>
        /// While consuming, zeroes the speed and turn floats each frame and clears the moving bool,
        /// for whichever of them the player's animator controller defines.
        /// </summary>
        private static void SuppressLocomotionWhileConsuming(Player player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                Animator animator = player.m_animator;
                if (animator == null)
                {
                    return;
                }

                SetAnimatorFloatIfPresent(animator, "forward_speed", 0f);
                SetAnimatorFloatIfPresent(animator, "sideway_speed", 0f);
                SetAnimatorFloatIfPresent(animator, "turn_speed", 0f);
                SetAnimatorFloatIfPresent(animator, "speed", 0f);
                SetAnimatorBoolIfPresent(animator, "moving", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks through the controller's parameters for a float with this name, ignoring case, and
        /// sets it under the controller's own spelling; a missing parameter is skipped.
        /// </summary>
        private static void SetAnimatorFloatIfPresent(Animator animator, string name, float value)
        {
            if (animator == null || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter != null && parameter.type == AnimatorControllerParameterType.Float && string.Equals(parameter.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    animator.SetFloat(parameter.name, value);
                    break;
                }
            }
        }

        /// <summary>
        /// Bool counterpart of SetAnimatorFloatIfPresent, with the same name matching and skip
        /// rule.
        /// </summary>
        private static void SetAnimatorBoolIfPresent(Animator animator, string name, bool value)
        {
            if (animator == null || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter != null && parameter.type == AnimatorControllerParameterType.Bool && string.Equals(parameter.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    animator.SetBool(parameter.name, value);
                    break;
                }
            }
        }

        /// <summary>
        /// Refreshes the compendium entry and the HUD badge for the local player, rebuilding them
        /// only when stage, count, boss tier, language or player differ from the cached values. The
        /// compendium is updated before the HUD-enabled check, so it stays current even with the
        /// HUD option off. The badge is redrawn only when values changed or the HUD was just
        /// created.
        /// </summary>
        private static void UpdateCorruptedFleshHud(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                HideCorruptedFleshHud();
                return;
            }

            int completedStage = GetCompletedStage(player);
            int nextStage = completedStage + 1;
            int current = GetCurrentCount(player);
            int bossTier = GetBossTier(player);
            bool spanish = IsSpanish();

            bool compendiumChanged = _lastHudPlayer != player ||
                                     _lastHudStage != completedStage ||
                                     _lastHudCount != current ||
                                     _lastHudBossTier != bossTier ||
                                     _lastHudSpanish != spanish;

            if (compendiumChanged)
            {
                _lastHudPlayer = player;
                _lastHudStage = completedStage;
                _lastHudCount = current;
                _lastHudBossTier = bossTier;
                _lastHudSpanish = spanish;
                UpdateCorruptedFleshCompendium(player, completedStage, current, bossTier, spanish);
            }

            if (Hud.instance == null || !ConfigBool(LNE_RaceServerConfig.UndeadCorpseProgressHudEnabled, true))
            {
                HideCorruptedFleshHud();
                return;
            }

            bool createdNow = _corruptedFleshHud == null;
            EnsureCorruptedFleshHud();
            if (_corruptedFleshHud == null)
            {
                return;
            }

            if (!_corruptedFleshHud.activeSelf)
            {
                _corruptedFleshHud.SetActive(true);
            }

            if (!compendiumChanged && !createdNow)
            {
                return;
            }

            // All nine stages done: mastered icon showing IX.
            if (nextStage >= StageRequirements.Length)
            {
                SetCorruptedFleshHudIcon(true, StageRoman(StageRequirements.Length - 1));
                return;
            }

            // Next stage locked by boss tier. The badge shows the last completed stage's numeral
            // on the mastered icon, or, if nothing is completed, the first stage's requirement of
            // 5.
            if (nextStage > bossTier)
            {
                SetCorruptedFleshHudIcon(completedStage >= 0, completedStage >= 0 ? StageRoman(completedStage) : StageRequirements[Mathf.Clamp(nextStage, 0, StageRequirements.Length - 1)].ToString());
                return;
            }

            // Next stage unlocked. Just after completing a stage (count 0), the badge shows its
            // numeral on the mastered icon; otherwise it shows the corpses still needed. With
            // stage II done and 4 eaten toward stage III, which needs 12, the badge shows 8.
            int required = StageRequirements[nextStage];
            bool mastered = completedStage >= 0 && current <= 0;
            SetCorruptedFleshHudIcon(mastered, mastered ? StageRoman(completedStage) : Mathf.Max(0, required - current).ToString());
        }

        /// <summary>
        /// Builds the HUD once under Hud.instance: a 52×52 root anchored at the bottom-left corner
        /// at (135, 88), an icon filling it, and a 26×20 dark badge over its lower-right part
        /// holding the text. It starts inactive, and UpdateCorruptedFleshHud shows it.
        /// </summary>
        private static void EnsureCorruptedFleshHud()
        {
            if (_corruptedFleshHud != null || Hud.instance == null)
            {
                return;
            }

            _corruptedFleshHud = new GameObject("LNE_UndeadCorruptedFleshHUD");
            _corruptedFleshHud.transform.SetParent(Hud.instance.transform, false);

            RectTransform root = _corruptedFleshHud.AddComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(52f, 52f);
            root.anchoredPosition = new Vector2(135f, 88f);

            GameObject iconObj = CreateHudChild(_corruptedFleshHud.transform, "BloodbagIcon", new Vector2(0f, 0f), new Vector2(52f, 52f));
            _corruptedFleshIcon = iconObj.AddComponent<Image>();
            _corruptedFleshIcon.raycastTarget = false;
            _corruptedFleshIcon.preserveAspect = true;
            _corruptedFleshIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(ProgressIconFileName) ?? GetBloodbagHudIcon();
            _corruptedFleshIcon.color = _corruptedFleshIcon.sprite != null ? Color.white : new Color(0.62f, 0.07f, 0.07f, 0.95f);

            GameObject badgeObj = CreateHudChild(_corruptedFleshHud.transform, "ProgressBadge", new Vector2(26f, 0f), new Vector2(26f, 20f));
            Image badgeBg = badgeObj.AddComponent<Image>();
            badgeBg.raycastTarget = false;
            badgeBg.color = new Color(0f, 0f, 0f, 0.68f);

            GameObject textObj = CreateHudChild(badgeObj.transform, "StageOrRemaining", new Vector2(0f, 0f), new Vector2(26f, 20f));
            _corruptedFleshIconBadge = textObj.AddComponent<Text>();
            ConfigureCorruptedFleshText(_corruptedFleshIconBadge, 13, TextAnchor.MiddleCenter);
            _corruptedFleshIconBadge.color = new Color(1f, 0.78f, 0.31f, 1f);

            _corruptedFleshHud.SetActive(false);
        }

        /// <summary>
        /// Takes the first icon of the blood-bag item's shared data; returns null when ObjectDB,
        /// the prefab or the icon is missing.
        /// </summary>
        private static Sprite GetBloodbagHudIcon()
        {
            try
            {
                if (ObjectDB.instance == null)
                {
                    return null;
                }

                GameObject bloodbag = ObjectDB.instance.GetItemPrefab("Bloodbag");
                ItemDrop drop = bloodbag != null ? bloodbag.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null)
                {
                    return icons[0];
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Switches between the progress and mastered sprites and sets the badge text; mastered
        /// numerals get a slightly larger font and a deeper gold.
        /// </summary>
        private static void SetCorruptedFleshHudIcon(bool mastered, string badge)
        {
            if (_corruptedFleshIcon != null)
            {
                Sprite compendiumSprite = LNE_EmbeddedIconLoader.LoadSprite(mastered ? MasteredIconFileName : ProgressIconFileName);
                _corruptedFleshIcon.sprite = compendiumSprite ?? GetBloodbagHudIcon();
                _corruptedFleshIcon.color = _corruptedFleshIcon.sprite != null ? Color.white : new Color(0.62f, 0.07f, 0.07f, 0.95f);
            }

            if (_corruptedFleshIconBadge != null)
            {
                _corruptedFleshIconBadge.text = badge ?? "";
                _corruptedFleshIconBadge.fontSize = mastered ? 14 : 12;
                _corruptedFleshIconBadge.color = mastered ? new Color(1f, 0.82f, 0.36f, 1f) : new Color(1f, 0.9f, 0.66f, 1f);
            }
        }

        /// <summary>
        /// Creates a child whose rect is anchored and pivoted at the parent's bottom-left corner,
        /// so position is an offset from that corner.
        /// </summary>
        private static GameObject CreateHudChild(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            RectTransform rt = child.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return child;
        }

        /// <summary>
        /// Makes a bold, non-interactive, non-wrapping label with a dark outline offset one unit
        /// down and to the right.
        /// </summary>
        private static void ConfigureCorruptedFleshText(Text text, int size, TextAnchor anchor)
        {
            if (text == null)
            {
                return;
            }

            text.font = GetCorruptedFleshFont();
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.color = Color.white;
            text.raycastTarget = false;
            text.text = "";
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Uses the first HUD font whose name does not contain "arial" and caches it once found.
        /// Until one is found, each call searches again and returns the built-in Arial.
        /// </summary>
        private static Font GetCorruptedFleshFont()
        {
            if (_corruptedFleshFont != null)
            {
                return _corruptedFleshFont;
            }

            try
            {
                if (Hud.instance != null)
                {
                    Text[] texts = Hud.instance.GetComponentsInChildren<Text>(true);
                    foreach (Text text in texts)
                    {
                        if (text == null || text.font == null)
                        {
                            continue;
                        }

                        string name = text.font.name ?? "";
                        if (name.IndexOf("arial", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            _corruptedFleshFont = text.font;
                            break;
                        }
                    }
                }
            }
            catch
            {
                _corruptedFleshFont = null;
            }

            return _corruptedFleshFont != null ? _corruptedFleshFont : Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        private static void HideCorruptedFleshHud()
        {
            if (_corruptedFleshHud != null && _corruptedFleshHud.activeSelf)
            {
                _corruptedFleshHud.SetActive(false);
            }
        }

        /// <summary>
        /// Writes the compendium text into the player's known texts under CompendiumLabel,
        /// replacing an existing entry in place or adding one through AddKnownText.
        /// </summary>
        private static void UpdateCorruptedFleshCompendium(Player player, int completedStage, int currentCount, int bossTier, bool spanish)
        {
            if (player == null)
            {
                return;
            }

            string key = CompendiumLabel;
            string text = BuildCorruptedFleshCompendiumText(player, completedStage, currentCount, bossTier, spanish);

            try
            {
                if (player.m_knownTexts != null && player.m_knownTexts.ContainsKey(key))
                {
                    player.m_knownTexts[key] = text;
                }
                else
                {
                    player.AddKnownText(key, text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the compendium entry from stored progress without touching the HUD cache;
        /// errors are swallowed.
        /// </summary>
        internal static void RefreshCompendiumEntry(Player player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                UpdateCorruptedFleshCompendium(
                    player,
                    GetCompletedStage(player),
                    GetCurrentCount(player),
                    GetBossTier(player),
                    IsSpanish());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each wrapper puts text in bold rich text with one compendium color; a null value becomes
        /// empty.
        /// </summary>
        private static string CompendiumTitle(string value)
        {
            return "<color=" + CompendiumColorTitle + "><b>" + value + "</b></color>";
        }

        private static string CompendiumSection(string value)
        {
            return "<color=" + CompendiumColorSection + "><b>" + value + "</b></color>";
        }

        private static string CompendiumValue(object value)
        {
            return "<color=" + CompendiumColorValue + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        private static string CompendiumPositive(object value)
        {
            return "<color=" + CompendiumColorPositive + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        private static string CompendiumWarning(object value)
        {
            return "<color=" + CompendiumColorWarning + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        /// <summary>
        /// Builds the compendium page in Spanish or English. The progress section shows one of
        /// three states: all stages mastered, next stage locked with the boss that unlocks it, or
        /// the current count against the requirement. It adds the mastered bonus, the fixed rules
        /// and a nine-row stage table. The bonuses come from HealthBonusAt and its siblings, so
        /// they include the config multipliers, and LNE_RaceCompendiumSystem.StyleLegacyPage styles
        /// the result.
        /// </summary>
        private static string BuildCorruptedFleshCompendiumText(Player player, int completedStage, int currentCount, int bossTier, bool spanish)
        {
            StringBuilder sb = new StringBuilder(1024);
            int nextStage = completedStage + 1;

            if (spanish)
            {
                sb.AppendLine(CompendiumTitle("CARNE CORRUPTA"));
                sb.AppendLine();
                sb.AppendLine("Devorar cadáveres orgánicos fortalece permanentemente el cuerpo del No Muerto.");
                sb.AppendLine();
                sb.AppendLine(CompendiumSection("PROGRESO ACTUAL"));

                if (nextStage >= StageRequirements.Length)
                {
                    sb.AppendLine("• Dominio completo: " + CompendiumPositive("etapa " + StageRoman(StageRequirements.Length - 1)) + ".");
                }
                else if (nextStage > bossTier)
                {
                    // A stage's index equals the boss tier that unlocks it, so
                    // GetLocalizedBossName(nextStage) names the right boss: stage III, index 2,
                    // needs tier 2.
                    sb.AppendLine("• Próxima etapa: " + CompendiumValue(StageRoman(nextStage)) + " " + CompendiumWarning("(bloqueada hasta derrotar a " + GetLocalizedBossName(nextStage, true) + ")") + ".");
                }
                else
                {
                    int required = StageRequirements[nextStage];
                    sb.AppendLine("• Etapa " + CompendiumValue(StageRoman(nextStage)) + ": " + CompendiumValue(currentCount + " / " + required) + " cadáveres.");
                    sb.AppendLine("• Faltan: " + Mathf.Max(0, required - currentCount) + ".");
                }

                sb.AppendLine("• Bonificación dominada: " + CompendiumPositive("+" + GetPermanentHealthBonus(player).ToString("0") + " vida") + " / " + CompendiumPositive("+" + GetPermanentStaminaBonus(player).ToString("0") + " estamina") + " / " + CompendiumPositive("+" + GetPermanentEitrBonus(player).ToString("0.#") + " eitr") + ".");
                sb.AppendLine();
                sb.AppendLine(CompendiumSection("REGLAS"));
                sb.AppendLine("• Al morir solo se pierde el progreso incompleto.");
                sb.AppendLine("• Las etapas dominadas son permanentes.");
                sb.AppendLine("• Las etapas superiores requieren derrotar Renegados.");
                sb.AppendLine();
                sb.AppendLine(CompendiumSection("ETAPAS"));
            }
            else
            {
                sb.AppendLine(CompendiumTitle(LNE_Localization.English("CORRUPTED FLESH")));
                sb.AppendLine();
                sb.AppendLine(LNE_Localization.English("Devouring organic corpses permanently strengthens ") + LNE_Localization.English("the Undead body."));
                sb.AppendLine();
                sb.AppendLine(CompendiumSection(LNE_Localization.English("CURRENT PROGRESS")));

                if (nextStage >= StageRequirements.Length)
                {
                    sb.AppendLine(LNE_Localization.English("• Complete mastery: ") + CompendiumPositive(LNE_Localization.English("stage ") + StageRoman(StageRequirements.Length - 1)) + ".");
                }
                else if (nextStage > bossTier)
                {
                    sb.AppendLine(LNE_Localization.English("• Next stage: ") + CompendiumValue(StageRoman(nextStage)) + " " + CompendiumWarning(LNE_Localization.English("(locked until ") + GetLocalizedBossName(nextStage, false) + LNE_Localization.English(" is defeated)")) + ".");
                }
                else
                {
                    int required = StageRequirements[nextStage];
                    sb.AppendLine(LNE_Localization.English("• Stage ") + CompendiumValue(StageRoman(nextStage)) + ": " + CompendiumValue(currentCount + " / " + required) + LNE_Localization.English(" corpses."));
                    sb.AppendLine(LNE_Localization.English("• Remaining: ") + Mathf.Max(0, required - currentCount) + ".");
                }

                sb.AppendLine(LNE_Localization.English("• Mastered bonus: ") + CompendiumPositive("+" + GetPermanentHealthBonus(player).ToString("0") + LNE_Localization.English(" health")) + " / " + CompendiumPositive("+" + GetPermanentStaminaBonus(player).ToString("0") + LNE_Localization.English(" stamina")) + " / " + CompendiumPositive("+" + GetPermanentEitrBonus(player).ToString("0.#") + " eitr") + ".");
                sb.AppendLine();
                sb.AppendLine(CompendiumSection(LNE_Localization.English("RULES")));
                sb.AppendLine(LNE_Localization.English("• Death only removes incomplete progress."));
                sb.AppendLine(LNE_Localization.English("• Mastered stages are permanent."));
                sb.AppendLine(LNE_Localization.English("• Higher stages require defeating Forsaken."));
                sb.AppendLine();
                sb.AppendLine(CompendiumSection(LNE_Localization.English("STAGES")));
            }

            for (int i = 0; i < StageRequirements.Length; i++)
            {
                string boss = i == 0
                    ? (spanish ? "Inicio" : LNE_Localization.English("Start"))
                    : GetLocalizedBossName(i, spanish);

                sb.Append("• ")
                  .Append(CompendiumValue(StageRoman(i)))
                  .Append(" — ")
                  .Append(CompendiumValue(StageRequirements[i]))
                  .Append(spanish ? " cadáveres" : LNE_Localization.English(" corpses"))
                  .Append(" — ")
                  .Append(CompendiumPositive("+" + HealthBonusAt(i).ToString("0") + " HP"))
                  .Append(" / ")
                  .Append(CompendiumPositive("+" + StaminaBonusAt(i).ToString("0") + " STA"))
                  .Append(" / ")
                  .Append(CompendiumPositive("+" + EitrBonusAt(i).ToString("0.#") + " EITR"))
                  .Append(" — ")
                  .Append(boss);
                // The last stage row gets no trailing line break.
                if (i + 1 < StageRequirements.Length)
                {
                    sb.AppendLine();
                }
            }

            return LNE_RaceCompendiumSystem.StyleLegacyPage(CompendiumLabel, sb.ToString(), bossTier, spanish);
        }

        private static string GetLocalizedBossName(int tier, bool spanish)
        {
            switch (tier)
            {
                case 1: return "Eikthyr";
                case 2: return spanish ? "El Anciano" : LNE_Localization.English("The Elder");
                case 3: return spanish ? "Masa Ósea" : LNE_Localization.English("Bonemass");
                case 4: return "Moder";
                case 5: return "Yagluth";
                case 6: return spanish ? "La Reina" : LNE_Localization.English("The Queen");
                case 7: return "Fader";
                case 8: return "Deep North";
                default: return spanish ? "Inicio" : LNE_Localization.English("Start");
            }
        }

        /// <summary>
        /// Finds a BossProgress entry by tier and returns its display name; an unknown tier gets a
        /// generic phrase.
        /// </summary>
        private static string GetBossDisplayNameForTier(int tier)
        {
            foreach (BossProgressDef def in BossProgress)
            {
                if (def != null && def.Tier == tier)
                {
                    return def.DisplayName;
                }
            }
            return IsSpanish() ? "el siguiente jefe" : LNE_Localization.English("the next boss");
        }

        /// <summary>
        /// Counts one eaten corpse toward the next stage. Nothing happens when all stages are
        /// complete. When the next stage exceeds the boss tier, the player is told and the corpse
        /// is not counted. Otherwise the count rises by one; on reaching the requirement the stage
        /// is stored as completed, the count resets to 0 and TryRefreshFood runs. With nothing
        /// completed, 4 corpses and tier 0, the fifth corpse reaches 5 and completes stage I.
        /// </summary>
        private static void AdvanceCorruptedFlesh(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureCustomData(player);

            int completedStage = GetCompletedStage(player);
            int nextStage = completedStage + 1;
            int bossTier = GetBossTier(player);

            if (nextStage >= StageRequirements.Length)
            {
                return;
            }

            if (nextStage > bossTier)
            {
                player.Message(MessageHud.MessageType.Center,
                    IsSpanish()
                        ? "Tu carne corrupta no puede evolucionar mas hasta derrotar al siguiente jefe."
                        : LNE_Localization.English("Your corrupted flesh cannot evolve further until the next boss is defeated."), 0, null);
                return;
            }

            int current = Mathf.Max(0, GetCurrentCount(player)) + 1;
            int required = StageRequirements[nextStage];

            if (current < required)
            {
                SetIntData(player, CurrentCountKey, current);
                // Clearing the cached count makes the next Update push the new value to the HUD
                // and compendium.
                _lastHudCount = int.MinValue;
                player.Message(MessageHud.MessageType.Center,
                    IsSpanish() ? "Carne Corrupta " + StageRoman(nextStage) + ": " + current + "/" + required : LNE_Localization.English("Corrupted Flesh ") + StageRoman(nextStage) + ": " + current + "/" + required, 0, null);
            }
            else
            {
                SetIntData(player, CompletedStageKey, nextStage);
                SetIntData(player, CurrentCountKey, 0);
                _lastHudStage = int.MinValue;
                _lastHudCount = int.MinValue;
                TryRefreshFood(player);

                float total = HealthBonusAt(nextStage);
                float totalStamina = StaminaBonusAt(nextStage);
                float totalEitr = EitrBonusAt(nextStage);
                player.Message(MessageHud.MessageType.Center,
                    IsSpanish()
                        ? "CARNE CORRUPTA " + StageRoman(nextStage) + " DOMINADA - Bonus permanente total: +" + total.ToString("0") + " vida / +" + totalStamina.ToString("0") + " estamina / +" + totalEitr.ToString("0.#") + " eitr."
                        : LNE_Localization.English("CORRUPTED FLESH ") + StageRoman(nextStage) + LNE_Localization.English(" MASTERED - Permanent total bonus: +") + total.ToString("0") + LNE_Localization.English(" health / +") + totalStamina.ToString("0") + LNE_Localization.English(" stamina / +") + totalEitr.ToString("0.#") + " eitr.", 0, null);

                LNE_Logger.Debug("[LNE Undead] Etapa completada " + nextStage + " | HP +" + total + " | Stamina +" + totalStamina);
            }
        }

        /// <summary>
        /// Completed stage index clamped to -1..8; -1, which is also the default for a missing or
        /// unparsable value, means no stage is completed.
        /// </summary>
        internal static int GetCompletedStage(Player player)
        {
            return Mathf.Clamp(GetIntData(player, CompletedStageKey, -1), -1, StageRequirements.Length - 1);
        }

        /// <summary>
        /// Corpses counted toward the next stage, never below 0.
        /// </summary>
        internal static int GetCurrentCount(Player player)
        {
            return Mathf.Max(0, GetIntData(player, CurrentCountKey, 0));
        }

        /// <summary>
        /// Permanent bonus totals at the highest completed stage, given only while the player is
        /// undead and 0 with no stage completed. Stage index 2 gives 12 health times the configured
        /// multiplier; the stamina and eitr versions below follow the same rule.
        /// </summary>
        internal static float GetPermanentHealthBonus(Player player)
        {
            if (!IsUndead(player))
            {
                return 0f;
            }

            int stage = GetCompletedStage(player);
            if (stage < 0 || stage >= StageHealthBonuses.Length)
            {
                return 0f;
            }

            return HealthBonusAt(stage);
        }

        internal static float GetPermanentStaminaBonus(Player player)
        {
            if (!IsUndead(player))
            {
                return 0f;
            }

            int stage = GetCompletedStage(player);
            if (stage < 0 || stage >= StageStaminaBonuses.Length)
            {
                return 0f;
            }

            return StaminaBonusAt(stage);
        }

        internal static float GetPermanentEitrBonus(Player player)
        {
            if (!IsUndead(player))
            {
                return 0f;
            }

            int stage = GetCompletedStage(player);
            if (stage < 0 || stage >= StageEitrBonuses.Length)
            {
                return 0f;
            }

            return EitrBonusAt(stage);
        }

        /// <summary>
        /// Calls the first declared Player method named UpdateFood whose parameters are (float,
        /// bool), (float) or none. It passes 0 for the float and true for the bool.
        /// </summary>
        private static void TryRefreshFood(Player player)
        {
            if (player == null)
            {
                return;
            }

            // Refresh the currently applied food modifiers without waiting for the next food-table tick.
            // Reflective so that whichever UpdateFood overload exists is used.
            try
            {
                MethodInfo[] methods = AccessTools.GetDeclaredMethods(typeof(Player)).ToArray();
                foreach (MethodInfo method in methods)
                {
                    if (method == null || !string.Equals(method.Name, "UpdateFood", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(float) && parameters[1].ParameterType == typeof(bool))
                    {
                        method.Invoke(player, new object[] { 0f, true });
                        return;
                    }

                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(float))
                    {
                        method.Invoke(player, new object[] { 0f });
                        return;
                    }

                    if (parameters.Length == 0)
                    {
                        method.Invoke(player, null);
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns boss-kill evidence into a tier. A boss counts when its own custom-data flag is set
        /// or its key is in the private-key list; its tier bit then goes into a mask, which
        /// LNE_RaceProgression turns into a tier clamped to 0..8. Stage index n is unlocked when
        /// this tier is at least n.
        /// </summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            int unlockedMask = 0;
            foreach (BossProgressDef def in BossProgress)
            {
                if (HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey))
                {
                    unlockedMask |= LNE_RaceProgression.MaskBit(def.Tier);
                }
            }

            return Mathf.Clamp(LNE_RaceProgression.TierFromMask(unlockedMask), 0, 8);
        }

        /// <summary>
        /// Finds the boss whose prefab list contains the character's cleaned prefab name, ignoring
        /// case; returns null for ordinary creatures.
        /// </summary>
        private static BossProgressDef FindBoss(Character character)
        {
            if (character == null)
            {
                return null;
            }

            string prefab = CleanUnityName(character.gameObject != null ? character.gameObject.name : character.name);
            foreach (BossProgressDef def in BossProgress)
            {
                foreach (string bossPrefab in def.BossPrefabs)
                {
                    if (string.Equals(prefab, bossPrefab, StringComparison.OrdinalIgnoreCase))
                    {
                        return def;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A flag counts as set for any non-blank value other than "0" or "false".
        /// </summary>
        private static bool HasLneProgress(Player player, string key)
        {
            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string value;
            return player.m_customData.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Deep North key is answered by LNE_DeepNorthProgress. Other keys are searched in the
        /// comma-separated "VV_PrivateKeys" custom-data value, with entries trimmed and case
        /// ignored, so "defeated_eikthyr, defeated_gdking" contains defeated_gdking.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3")
                return LNE_DeepNorthProgress.HasPrivateCredit(player);

            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            try
            {
                string value;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out value) || string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                string[] keys = value.Split(',');
                foreach (string k in keys)
                {
                    if (string.Equals(k?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Decides whether a dying creature leaves an edible corpse, using case-insensitive
        /// substring checks on the prefab and hover name together. Players and tamed creatures are
        /// never edible. The exclusion list is checked first and overrides everything, so a name
        /// containing any of those fragments is rejected even if it drops meat. Otherwise an
        /// organic drop, or a name matching the creature list, makes it edible.
        /// </summary>
        private static bool IsEdibleOrganicCreature(Character character)
        {
            if (character == null || character is Player)
            {
                return false;
            }

            try { if (character.IsTamed()) return false; } catch { }

            string prefab = CleanUnityName(character.gameObject != null ? character.gameObject.name : character.name).ToLowerInvariant();
            string hover = "";
            try { hover = (character.GetHoverName() ?? "").ToLowerInvariant(); } catch { }
            string combined = prefab + " " + hover;

            // Criaturas inorgánicas, constructos y espíritus no generan cadáveres comestibles.
            if (ContainsAny(combined, "stonegolem", "golem", "skeleton", "ghost", "wraith", "specter", "spirit", "greydwarf", "greydwar", "graydwarf", "blob", "ooze", "growth", "abomination", "root", "draugr", "rancid", "yagluth", "goblinking", "surtling"))
            {
                return false;
            }

            if (HasOrganicDrop(character))
            {
                return true;
            }

            return ContainsAny(combined,
                "troll", "boar", "deer", "neck", "wolf", "lox", "hare", "chicken", "hen", "bat",
                "serpent", "eikthyr", "dragon", "moder", "seeker", "tick", "asksvin", "volture", "vulture",
                "morgen", "bear", "goat", "lion", "jaguar", "panther", "hippo", "hippopotamus", "elephant", "rhino", "horse", "zebra");
        }

        /// <summary>
        /// Reads the creature's drop table by reflection and reports whether any drop's prefab name
        /// or item name contains a meat, hide, blood or flesh fragment, in English or Spanish. Drop
        /// prefabs stored as components are resolved to their GameObject, and errors give false.
        /// </summary>
        private static bool HasOrganicDrop(Character character)
        {
            if (character == null)
            {
                return false;
            }

            try
            {
                CharacterDrop drop = character.GetComponent<CharacterDrop>();
                if (drop == null)
                {
                    return false;
                }

                IEnumerable drops = ReadMember(drop, "m_drops") as IEnumerable;
                if (drops == null)
                {
                    return false;
                }

                foreach (object item in drops)
                {
                    object prefabObj = ReadMember(item, "m_prefab");
                    GameObject dropPrefab = prefabObj as GameObject;
                    if (dropPrefab == null && prefabObj is Component component)
                    {
                        dropPrefab = component.gameObject;
                    }
                    if (dropPrefab == null)
                    {
                        continue;
                    }

                    ItemDrop itemDrop = dropPrefab.GetComponent<ItemDrop>();
                    string text = CleanUnityName(dropPrefab.name) + " " + itemDrop?.m_itemData?.m_shared?.m_name;
                    text = text.ToLowerInvariant();
                    if (ContainsAny(text,
                        "meat", "rawmeat",
                        "hide", "pelt", "skin", "leather",
                        "blood", "bloodbag", "entrail", "viscera", "flesh", "sinew", "carcass",
                        "piel", "cuero", "carne", "sangre"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reads a field, or failing that a readable property, by name through AccessTools, so
        /// private members are found too; returns null when neither exists or reading fails.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = instance.GetType();
            try
            {
                FieldInfo field = AccessTools.Field(type, memberName);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            catch
            {
            }

            try
            {
                PropertyInfo property = AccessTools.Property(type, memberName);
                if (property != null && property.CanRead)
                {
                    return property.GetValue(instance, null);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns true when any of four sources names the undead race: the custom-data race key,
        /// the racial equipment's current race item, the race string in the player's ZDO, or the
        /// undead status effect. Each source is checked in its own guard, so a failing one does not
        /// stop the next.
        /// </summary>
        internal static bool IsUndead(Player player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                if (player.m_customData != null)
                {
                    string prefab;
                    if (player.m_customData.TryGetValue(CurrentRacePrefabKey, out prefab) && SameUnityName(prefab, UndeadRacePrefab))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                LNE_RacialEquipment equip = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData item = equip != null ? equip.CurrentRaceItem : null;
                if (item?.m_dropPrefab != null && SameUnityName(item.m_dropPrefab.name, UndeadRacePrefab))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string prefab = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (SameUnityName(prefab, UndeadRacePrefab))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                SEMan se = player.GetSEMan();
                if (se != null && se.HaveStatusEffect(UndeadRaceEffect.GetStableHashCode()))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Blocks Use while chat has focus or the console, menu or inventory is open; a check that
        /// throws is skipped rather than treated as blocking.
        /// </summary>
        private static bool GameplayInputAllowed()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                if (Console.IsVisible() || Menu.IsVisible())
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Reads Use for keyboard and gamepad from the game's input layer, falling back to the raw
        /// E key only if that call throws.
        /// </summary>
        private static bool UsePressed()
        {
            try
            {
                return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
            }
            catch
            {
                return Input.GetKeyDown(KeyCode.E);
            }
        }

        private static bool SameUnityName(string value, string expected)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected))
            {
                return false;
            }

            return string.Equals(CleanUnityName(value), CleanUnityName(expected), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, then removes one trailing "(Clone)": "Boar(Clone) " becomes "Boar".
        /// </summary>
        private static string CleanUnityName(string value)
        {
            string clean = (value ?? "").Trim();
            if (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(0, clean.Length - "(Clone)".Length).Trim();
            }

            return clean;
        }

        /// <summary>
        /// Returns the creature's localized hover name, else the fallback, else the word for
        /// corpse.
        /// </summary>
        private static string GetCreatureDisplayName(Character character, string fallback)
        {
            try
            {
                string hover = character.GetHoverName();
                if (!string.IsNullOrWhiteSpace(hover))
                {
                    if (Localization.instance != null)
                    {
                        hover = Localization.instance.Localize(hover);
                    }

                    if (!string.IsNullOrWhiteSpace(hover))
                    {
                        return hover;
                    }
                }
            }
            catch
            {
            }

            return string.IsNullOrWhiteSpace(fallback) ? (IsSpanish() ? "cadaver" : LNE_Localization.English("corpse")) : fallback;
        }

        /// <summary>
        /// Case-insensitive substring test against each non-empty needle; an empty value gives
        /// false.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value) || needles == null)
            {
                return false;
            }

            foreach (string needle in needles)
            {
                if (!string.IsNullOrEmpty(needle) && value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void EnsureCustomData(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Parses an int from custom data, returning the fallback when the dictionary, the key or a
        /// parsable value is missing.
        /// </summary>
        private static int GetIntData(Player player, string key, int fallback)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            string raw;
            int value;
            if (player.m_customData.TryGetValue(key, out raw) && int.TryParse(raw, out value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Stores an int as a string, creating the custom-data dictionary first when it is null.
        /// </summary>
        private static void SetIntData(Player player, string key, int value)
        {
            if (player == null)
            {
                return;
            }

            EnsureCustomData(player);
            player.m_customData[key] = value.ToString();
        }

        /// <summary>
        /// Turns a stage index into a Roman numeral; anything outside 0..8 becomes "?".
        /// </summary>
        private static string StageRoman(int stage)
        {
            switch (stage)
            {
                case 0: return "I";
                case 1: return "II";
                case 2: return "III";
                case 3: return "IV";
                case 4: return "V";
                case 5: return "VI";
                case 6: return "VII";
                case 7: return "VIII";
                case 8: return "IX";
                default: return "?";
            }
        }

        private static bool IsFeastEnabled()
        {
            return ConfigBool(LNE_RaceServerConfig.UndeadCorpseFeastEnabled, true);
        }

        /// <summary>
        /// Total bonus at a stage times its config multiplier, or 0 outside 0..8; for example stage
        /// index 7 health is 30.2 × the multiplier. The stamina and eitr versions follow the same
        /// rule.
        /// </summary>
        private static float HealthBonusAt(int stage)
        {
            if (stage < 0 || stage >= StageHealthBonuses.Length)
            {
                return 0f;
            }

            return StageHealthBonuses[stage] * ConfigValue(LNE_RaceServerConfig.UndeadCorpsePermanentHealthMultiplier, 1f);
        }

        private static float StaminaBonusAt(int stage)
        {
            if (stage < 0 || stage >= StageStaminaBonuses.Length)
            {
                return 0f;
            }

            return StageStaminaBonuses[stage] * ConfigValue(LNE_RaceServerConfig.UndeadCorpsePermanentStaminaMultiplier, 1f);
        }

        private static float EitrBonusAt(int stage)
        {
            if (stage < 0 || stage >= StageEitrBonuses.Length)
            {
                return 0f;
            }

            return StageEitrBonuses[stage] * ConfigValue(LNE_RaceServerConfig.UndeadCorpsePermanentEitrMultiplier, 1f);
        }

        /// <summary>
        /// Return the configured value, or the fallback when the entry is not bound.
        /// </summary>
        private static bool ConfigBool(ConfigEntry<bool> entry, bool fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        private static float ConfigValue(ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        /// <summary>
        /// Any selected language whose name contains "span" counts as Spanish; an error or missing
        /// Localization gives English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                string language = Localization.instance?.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Main per-frame loop, run after the game's own Update. The RPC check runs for every
        /// player before filtering to the local one. A dead player, a disabled feature or a
        /// non-undead race ends any consumption and clears local records and the HUD. Otherwise the
        /// HUD and records are refreshed; while consuming, only the consume tick runs. When not
        /// consuming, the nearest corpse is rescanned on its interval, a newly nearest one is
        /// prompted once, and Use starts consumption when no cooldown runs and input is free.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_UndeadCorpseFeastPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                EnsureCorpseSpawnRpc();

                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (__instance.IsDead())
                {
                    CancelConsumption();
                    _nearestCorpse = null;
                    ClearLocalCorpseRecords();
                    HideCorruptedFleshHud();
                    return;
                }

                if (!IsFeastEnabled())
                {
                    CancelConsumption();
                    _nearestCorpse = null;
                    _lastPromptCorpseId = "";
                    ClearLocalCorpseRecords();
                    HideCorruptedFleshHud();
                    return;
                }

                if (!IsUndead(__instance))
                {
                    CancelConsumption();
                    _nearestCorpse = null;
                    _lastPromptCorpseId = "";
                    ClearLocalCorpseRecords();
                    HideCorruptedFleshHud();
                    return;
                }

                UpdateCorruptedFleshHud(__instance);
                CleanupCorpseRecords();

                if (_isConsuming)
                {
                    SuppressLocomotionWhileConsuming(__instance);
                    TickConsumption(__instance);
                    return;
                }

                // The scan interval (0.15 s by default) limits nearest-corpse searches, while Use
                // is checked every frame against the last result.
                if (Time.time >= _nextCorpseScan)
                {
                    _nextCorpseScan = Time.time + ConfigValue(LNE_RaceServerConfig.UndeadCorpseScanInterval, CorpseScanInterval);
                    _nearestCorpse = FindNearestCorpse(__instance);

                    if (_nearestCorpse == null)
                    {
                        _lastPromptCorpseId = "";
                    }
                    else if (!string.Equals(_lastPromptCorpseId, _nearestCorpse.Id, StringComparison.Ordinal))
                    {
                        _lastPromptCorpseId = _nearestCorpse.Id;
                        ShowCorpsePrompt(__instance, _nearestCorpse);
                    }
                }

                if (_nearestCorpse == null || Time.time < _consumeCooldownUntil || !GameplayInputAllowed())
                {
                    return;
                }

                if (!UsePressed())
                {
                    return;
                }

                BeginConsumption(__instance, _nearestCorpse);
            }
        }

        /// <summary>
        /// Returning false skips the original StartAttack, so the local player cannot attack while
        /// consuming; other characters are unaffected.
        /// </summary>
        [HarmonyPatch(typeof(Character), "StartAttack")]
        private static class Character_StartAttack_UndeadCorpseFeastPatch
        {
            private static bool Prefix(Character __instance)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return true;
                }

                return !_isConsuming;
            }
        }

        /// <summary>
        /// Runs first among OnDeath prefixes, before the original death handling, so the corpse is
        /// recorded while the character is still intact.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_UndeadCorpseCapturePatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance)
            {
                if (!IsFeastEnabled() || __instance == null || __instance is Player)
                {
                    return;
                }

                if (!IsEdibleOrganicCreature(__instance))
                {
                    return;
                }

                RegisterCorpse(__instance);
            }
        }

        /// <summary>
        /// When the local undead player dies, drops the incomplete count and sets the lost flag,
        /// which OnSpawned turns into a message; completed stages stay. With a count of 0 nothing
        /// changes and no message follows.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Player_OnDeath_UndeadProgressLossPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer || !IsUndead(__instance))
                {
                    return;
                }

                int current = GetCurrentCount(__instance);
                if (current > 0)
                {
                    EnsureCustomData(__instance);
                    SetIntData(__instance, CurrentCountKey, 0);
                    __instance.m_customData[LostProgressOnDeathKey] = "1";
                    _lastHudCount = int.MinValue;
                    CancelConsumption();
                    HideCorruptedFleshHud();
                    LNE_Logger.Debug("[LNE Undead] Muerte: progreso incompleto perdido | " + current);
                }
            }
        }

        /// <summary>
        /// After spawning, clears leftover consume and prompt state. For an undead player it also
        /// forces a food refresh and, if the death flag was set, shows the progress-lost message
        /// once.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_UndeadProgressPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                CancelConsumption();
                _nearestCorpse = null;
                _lastPromptCorpseId = "";

                if (!IsUndead(__instance))
                {
                    return;
                }

                TryRefreshFood(__instance);

                if (__instance.m_customData != null)
                {
                    string lost;
                    if (__instance.m_customData.TryGetValue(LostProgressOnDeathKey, out lost) && lost == "1")
                    {
                        __instance.m_customData.Remove(LostProgressOnDeathKey);
                        __instance.Message(MessageHud.MessageType.Center,
                            IsSpanish()
                                ? "La corrupcion acumulada se ha perdido. Tu hambre comienza nuevamente."
                                : LNE_Localization.English("Your accumulated corruption was lost. Your hunger begins anew."), 0, null);
                    }
                }
            }
        }

        /// <summary>
        /// Grants boss credit to the local undead player when a listed boss dies within the
        /// boss-credit range (100 m by default); each client checks this for its own player. Credit
        /// is stored once, in the boss's own custom-data flag. The cached boss tier is then cleared
        /// so the HUD and compendium pick up the new tier.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_UndeadBossProgressPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !IsUndead(player))
                {
                    return;
                }

                BossProgressDef boss = FindBoss(__instance);
                if (boss == null)
                {
                    return;
                }

                if (Vector3.Distance(player.transform.position, __instance.transform.position) > ConfigValue(LNE_RaceServerConfig.UndeadCorpseBossCreditRange, BossCreditRange))
                {
                    return;
                }

                if (HasLneProgress(player, boss.LneKey))
                {
                    return;
                }

                EnsureCustomData(player);
                player.m_customData[boss.LneKey] = "1";
                _lastHudBossTier = int.MinValue;

                int nextStage = GetCompletedStage(player) + 1;
                if (nextStage <= boss.Tier && nextStage >= 0 && nextStage < StageRequirements.Length)
                {
                    player.Message(MessageHud.MessageType.Center,
                        IsSpanish()
                            ? boss.DisplayName + " ha fortalecido tu corrupcion. Nueva etapa disponible: Carne Corrupta " + StageRoman(nextStage) + " (" + StageRequirements[nextStage] + " cadaveres)."
                            : boss.DisplayName + LNE_Localization.English(" strengthened your corruption. New stage available: Corrupted Flesh ") + StageRoman(nextStage) + " (" + StageRequirements[nextStage] + LNE_Localization.English(" corpses)."), 0, null);
                    return;
                }

                player.Message(MessageHud.MessageType.Center,
                    IsSpanish()
                        ? "Tu dominio de la muerte ha aumentado tras derrotar a " + boss.DisplayName + "."
                        : LNE_Localization.English("Your mastery over death increased after defeating ") + boss.DisplayName + ".", 0, null);
            }
        }
    }
}
