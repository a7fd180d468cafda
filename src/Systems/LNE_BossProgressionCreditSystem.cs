/*
 * Shares boss-kill progress among nearby players. When a non-player character dies, the
 * Character.OnDeath postfix matches its prefab name to a known boss, drops repeats of the same
 * kill seen within a few seconds, credits the local player and sends a routed RPC with the boss
 * token and death position. Each receiver credits its own local player if alive and in range,
 * storing a race-prefixed flag in the player's custom data. If there is no local player yet, the
 * credit is queued and retried from Player.Update until it expires. RPC registration is refreshed
 * from the Awake and Update postfixes whenever the routed RPC instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    [HarmonyPatch]
    internal static class LNE_BossProgressionCreditSystem
    {
        // This small RPC shares boss kill credit only while the local player
        // is inside 100 m of the boss that was defeated.
        private const string BossCreditRpc = "LNE_RPC_BossProgressionCredit";
        private const float CreditRange = 100f;
        /// <summary>
        /// Seconds a death key stays in RecentEvents; a second death report with the same key
        /// inside this window is ignored.
        /// </summary>
        private const float DuplicateWindow = 8f;
        /// <summary>
        /// Seconds a queued credit waits for a local player before being discarded.
        /// </summary>
        private const float PendingCreditLifetime = 15f;
        /// <summary>
        /// Throttles ProcessPendingCredits, which runs from every Player.Update, to about four
        /// sweeps per second.
        /// </summary>
        private const float PendingCreditSweepInterval = 0.25f;
        /// <summary>
        /// Death keys mapped to the Time.time they were first seen, compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, float> RecentEvents =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Credits that arrived by RPC while no local player existed, retried by
        /// ProcessPendingCredits.
        /// </summary>
        private static readonly List<PendingCredit> PendingCredits = new List<PendingCredit>();
        private static bool _rpcRegistered;
        private static ZRoutedRpc _registeredRpcInstance;
        private static float _nextPendingCreditSweep;

        /// <summary>
        /// Returns true only for a key not seen inside DuplicateWindow. Stale entries are purged
        /// first, so for a key recorded at t=0 a call at t=5 returns false while a call at t=9
        /// removes it and records it again.
        /// </summary>
        private static bool MarkNewEvent(string key)
        {
            float now = Time.time;
            // Expired keys are collected first because the dictionary cannot be changed while it
            // is being enumerated.
            List<string> expired = null;
            foreach (KeyValuePair<string, float> pair in RecentEvents)
            {
                if (now - pair.Value > DuplicateWindow)
                {
                    if (expired == null) expired = new List<string>();
                    expired.Add(pair.Key);
                }
            }
            if (expired != null)
                foreach (string old in expired) RecentEvents.Remove(old);
            if (RecentEvents.ContainsKey(key)) return false;
            RecentEvents[key] = now;
            return true;
        }

        /// <summary>
        /// Resolves the prefab name, falling back to the GameObject name when the lookup throws or
        /// is blank, strips a "(Clone)" suffix and matches it case-insensitively against every
        /// alias in Bosses, so "gd_king" and "TheElder" both give the Elder entry. Returns null for
        /// anything else.
        /// </summary>
        private static BossDefinition FindBoss(Character character)
        {
            string n = "";
            try { n = Utils.GetPrefabName(character.gameObject); } catch { }
            if (string.IsNullOrWhiteSpace(n))
                n = character.gameObject != null ? character.gameObject.name : character.name;
            n = CleanName(n);
            foreach (BossDefinition boss in Bosses)
            foreach (string prefab in boss.Prefabs)
                if (string.Equals(n, prefab, StringComparison.OrdinalIgnoreCase)) return boss;
            return null;
        }

        private sealed class PendingCredit
        {
            internal string Token;
            internal Vector3 Position;
            internal float ExpiresAt;
        }

        private static void EnsureRpc()
        {
            // Registration is keyed to the current ZRoutedRpc instance so a new
            // instance gets the handler again while the same one is not re-registered.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            // A failed earlier attempt, or a new instance, falls through and registers again.
            if (_rpcRegistered && ReferenceEquals(_registeredRpcInstance, rpc)) return;
            // Cleared before the attempt so that a throwing Register leaves the system
            // unregistered and Broadcast sends nothing.
            _rpcRegistered = false;
            try
            {
                rpc.Register<string>(BossCreditRpc, RPC_BossCredit);
                _registeredRpcInstance = rpc;
                _rpcRegistered = true;
            }
            catch { }
        }

        /// <summary>
        /// Sends the boss token and position as one '|'-separated string, for example
        /// "Bonemass|12.5|30|-4.25". Invariant culture keeps '.' as the decimal mark so
        /// RPC_BossCredit can parse it on any locale, and "R" formatting keeps each float
        /// round-trippable.
        /// </summary>
        private static void Broadcast(string token, Vector3 position)
        {
            EnsureRpc();
            if (!_rpcRegistered || _registeredRpcInstance == null) return;
            string pos = position.x.ToString("R", CultureInfo.InvariantCulture) + "|" +
                         position.y.ToString("R", CultureInfo.InvariantCulture) + "|" +
                         position.z.ToString("R", CultureInfo.InvariantCulture);
            string payload = token + "|" + pos;
            // Owner IDs already sent to, so a peer that owns several player objects gets one
            // direct send.
            HashSet<long> sent = new HashSet<long>();
            try
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                    ZDO zdo = p.m_nview.GetZDO();
                    if (zdo == null) continue;
                    long owner = zdo.GetOwner();
                    // A ZDO with no owner falls back to the user ID in its uid; when both are 0
                    // the player is skipped.
                    if (owner == 0) owner = zdo.m_uid.UserID;
                    if (owner == 0 || !sent.Add(owner)) continue;
                    try { _registeredRpcInstance.InvokeRoutedRPC(owner, BossCreditRpc, payload); }
                    catch { }
                }
            }
            catch { }
            // After the per-owner sends, the same payload is also sent with target 0. Duplicate
            // arrivals credit nothing new because GrantLocalCredit stops once HasProgress sees the
            // key.
            try { _registeredRpcInstance.InvokeRoutedRPC(0L, BossCreditRpc, payload); }
            catch { }
        }

        /// <summary>
        /// Accepts only payloads with a token field and three finite floats, and a token that
        /// exactly matches a known boss token. GrantLocalCredit returning false means no local
        /// player exists yet, so the credit is queued instead of being lost.
        /// </summary>
        private static void RPC_BossCredit(long sender, string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return;
            string[] p = payload.Split('|');
            if (p.Length < 4) return;
            float x, y, z;
            // Each coordinate is parsed with invariant culture to match the format written by
            // Broadcast; any failure drops the payload.
            if (!(float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                  float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) ||
                !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return;
            if (!IsFiniteValue(x) || !IsFiniteValue(y) || !IsFiniteValue(z)) return;
            string token = FindBossToken(p[0]);
            if (token == null) return;
            Vector3 position = new Vector3(x, y, z);
            if (!GrantLocalCredit(token, position, true))
            {
                QueuePendingCredit(token, position);
            }
        }

        private static bool IsFiniteValue(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Returns the canonical token from Bosses or null, so an unknown name from the network
        /// never reaches the custom-data key.
        /// </summary>
        private static string FindBossToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            foreach (BossDefinition boss in Bosses)
                if (string.Equals(boss.Token, token, StringComparison.Ordinal)) return boss.Token;
            return null;
        }

        /// <summary>
        /// Returns false only when no local player exists, which callers treat as "retry later". A
        /// dead player, one more than 100 m away, an unmapped race, or existing progress all return
        /// true with nothing written, so the credit counts as handled and is not retried.
        /// </summary>
        private static bool GrantLocalCredit(string token, Vector3 position, bool showMessage)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            if (local.IsDead() ||
                Vector3.Distance(local.transform.position, position) > CreditRange)
                return true;
            string prefab = GetCurrentRacePrefab(local);
            // The race prefab must appear in RacePrefixes; for example "LNE_Minotaur" and
            // "LNE_Tauren" both give prefix "Tauren", so the key becomes "LNE_Tauren_Bonemass".
            if (!RacePrefixes.TryGetValue(prefab ?? "", out string prefix) || string.IsNullOrWhiteSpace(prefix))
                return true;
            string lneKey = "LNE_" + prefix + "_" + token;
            if (HasProgress(local, lneKey, GetVentureKey(token)))
                return true;
            // Custom data is created on demand so the first credit on a player without it still
            // persists.
            if (local.m_customData == null) local.m_customData = new Dictionary<string, string>();
            local.m_customData[lneKey] = "1";
            if (showMessage)
            {
                try
                {
                    local.Message(MessageHud.MessageType.Center,
                        IsSpanish() ? "Progreso compartido: " + token + " vencido." :
                        LNE_Localization.English("Shared progress: ") + token + LNE_Localization.English(" defeated."));
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Skips blank tokens and any pending entry with the same token within 1 m, so repeated
        /// deliveries of one kill queue once. Expired entries met during the backward scan are
        /// removed along the way.
        /// </summary>
        private static void QueuePendingCredit(string token, Vector3 position)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            float now = Time.time;
            for (int i = PendingCredits.Count - 1; i >= 0; i--)
            {
                PendingCredit existing = PendingCredits[i];
                if (existing.ExpiresAt < now) PendingCredits.RemoveAt(i);
                else if (string.Equals(existing.Token, token, StringComparison.Ordinal) &&
                         Vector3.Distance(existing.Position, position) < 1f) return;
            }
            PendingCredits.Add(new PendingCredit
            {
                Token = token,
                Position = position,
                ExpiresAt = now + PendingCreditLifetime
            });
        }

        /// <summary>
        /// Entries are dropped when null, expired, or handled by GrantLocalCredit; entries are kept
        /// only while there is still no local player. The backward loop keeps indexes valid while
        /// removing.
        /// </summary>
        private static void ProcessPendingCredits()
        {
            if (PendingCredits.Count == 0 || Time.time < _nextPendingCreditSweep) return;
            _nextPendingCreditSweep = Time.time + PendingCreditSweepInterval;
            float now = Time.time;
            for (int i = PendingCredits.Count - 1; i >= 0; i--)
            {
                PendingCredit pending = PendingCredits[i];
                if (pending == null || pending.ExpiresAt < now ||
                    GrantLocalCredit(pending.Token, pending.Position, true))
                {
                    PendingCredits.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Counts as progress a race key whose value is not blank, "0" or "false", or, if that
        /// fails, the boss's key in the comma-separated "VV_PrivateKeys" list, trimmed and compared
        /// case-insensitively. A blank ventureKey disables that second check.
        /// </summary>
        private static bool HasProgress(Player player, string lneKey, string ventureKey)
        {
            if (player?.m_customData == null) return false;
            if (!string.IsNullOrWhiteSpace(lneKey) &&
                player.m_customData.TryGetValue(lneKey, out string local) &&
                !string.IsNullOrWhiteSpace(local) &&
                local != "0" &&
                !local.Equals("false", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrWhiteSpace(ventureKey) ||
                !player.m_customData.TryGetValue("VV_PrivateKeys", out string raw) ||
                string.IsNullOrWhiteSpace(raw))
                return false;
            string[] keys = raw.Split(',');
            for (int i = 0; i < keys.Length; i++)
                if (string.Equals(keys[i].Trim(), ventureKey, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Personal boss tier of a race prefix such as "Tauren": one bit per boss credited under
        /// "LNE_&lt;prefix&gt;_&lt;boss&gt;" or its private key, read through TierFromMask.
        /// </summary>
        internal static int RaceBossTier(Player player, string prefix)
        {
            int mask = 0;
            // Bit positions follow the order of Bosses, offset by one: with only Eikthyr and
            // Bonemass credited the mask is MaskBit(1) | MaskBit(3).
            for (int i = 0; i < Bosses.Length; i++)
                if (HasProgress(player, "LNE_" + prefix + "_" + Bosses[i].Token, GetVentureKey(Bosses[i].Token))) mask |= LNE_RaceProgression.MaskBit(i + 1);
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>Credits a boss death to the local player at once, as the credit RPC does.</summary>
        internal static void CreditLocal(Character boss)
        {
            // Unknown characters are ignored; unlike the death postfix this neither deduplicates
            // nor broadcasts.
            BossDefinition def = boss != null ? FindBoss(boss) : null;
            if (def != null) GrantLocalCredit(def.Token, boss.transform.position, true);
        }

        /// <summary>
        /// Maps a boss token to its entry in the private-key list read by HasProgress; unknown
        /// tokens give "", which skips that check.
        /// </summary>
        private static string GetVentureKey(string token)
        {
            switch (token)
            {
                case "Eikthyr": return "defeated_eikthyr";
                case "Elder": return "defeated_gdking";
                case "Bonemass": return "defeated_bonemass";
                case "Moder": return "defeated_dragon";
                case "Yagluth": return "defeated_goblinking";
                case "Queen": return "defeated_queen";
                case "Fader": return "defeated_fader";
                case "DeepNorth": return "defeated_frozenking_p3";
                default: return "";
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first non-blank, cleaned name: the
        /// "LNE_CurrentRacePrefab" custom-data entry, the drop prefab of the equipped race item,
        /// then the race string stored in the player's ZDO. Each source is wrapped separately so a
        /// failure moves on to the next; "" means no race.
        /// </summary>
        private static string GetCurrentRacePrefab(Player player)
        {
            if (player == null) return "";
            try
            {
                if (player.m_customData != null &&
                    player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string confirmed) &&
                    !string.IsNullOrWhiteSpace(confirmed))
                    return CleanName(confirmed);
            }
            catch { }
            try
            {
                LNE_RacialEquipment eq = player.GetComponent<LNE_RacialEquipment>();
                if (eq?.CurrentRaceItem?.m_dropPrefab != null)
                    return CleanName(eq.CurrentRaceItem.m_dropPrefab.name);
            }
            catch { }
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string raw = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (!string.IsNullOrWhiteSpace(raw)) return CleanName(raw);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Trims and removes one trailing "(Clone)", so " Bonemass(Clone) " becomes "Bonemass";
        /// null becomes "".
        /// </summary>
        private static string CleanName(string value)
        {
            string s = (value ?? "").Trim();
            if (s.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - "(Clone)".Length).Trim();
            return s;
        }

        private static bool IsSpanish()
        {
            try
            {
                // Any language name containing "span", in any case, selects the Spanish message; a
                // missing localization instance or an exception selects English.
                string lang = Localization.instance?.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(lang) && lang.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Token is the canonical name used in keys and RPC payloads; Prefabs lists the object
        /// names that FindBoss accepts for it.
        /// </summary>
        private sealed class BossDefinition
        {
            internal readonly string Token;
            internal readonly string[] Prefabs;
            internal BossDefinition(string token, params string[] prefabs)
            {
                Token = token;
                Prefabs = prefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Array order sets each boss's bit in RaceBossTier, so reordering changes stored tiers.
        /// </summary>
        private static readonly BossDefinition[] Bosses =
        {
            new BossDefinition("Eikthyr", "Eikthyr"),
            new BossDefinition("Elder", "gd_king", "TheElder", "Elder"),
            new BossDefinition("Bonemass", "Bonemass"),
            new BossDefinition("Moder", "Dragon", "Moder"),
            new BossDefinition("Yagluth", "GoblinKing", "Yagluth"),
            new BossDefinition("Queen", "SeekerQueen", "Queen"),
            new BossDefinition("Fader", "Fader"),
            new BossDefinition("DeepNorth", "FrozenKing_p3")
        };

        /// <summary>
        /// Race prefab names to the prefix used in "LNE_&lt;prefix&gt;_&lt;token&gt;" keys, matched
        /// case-insensitively; several prefabs share one prefix so their credit lands on the same
        /// key.
        /// </summary>
        private static readonly Dictionary<string, string> RacePrefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LNE_HUMAN", "Human" }, { "LNE_MIDGAR", "Human" },
            { "LNE_Draugr", "Draugr" }, { "LNE_Enano", "Dwarf" }, { "LNE_Dvergr", "Dvergr" },
            { "LNE_Drow", "Drow" }, { "LNE_potionelfdark", "Drow" },
            { "LNE_Tiefling", "Tiefling" }, { "LNE_Draenei", "Draenei" },
            { "LNE_Goblin", "Goblin" }, { "LNE_FulingRace", "Goblin" },
            { "LNE_GoblinHumanoid", "Goblin" }, { "LNE_Orcoverde", "Orcoverde" },
            { "LNE_Orctraditional", "Orctraditional" }, { "LNE_OrcoUrukai", "OrcoUrukai" },
            { "LNE_Troll", "Troll" }, { "LNE_Eternal", "Eternal" },
            { "LNE_HighElf", "HighElf" }, { "LNE_potionelf", "HighElf" },
            { "LNE_Jotun", "Jotun" }, { "LNE_Krigen", "Jotun" },
            { "LNE_Muspelheim", "Muspelheim" }, { "LNE_Niflborn", "Niflborn" },
            { "LNE_Orcovil", "Orcovil" }, { "LNE_Tauren", "Tauren" }, { "LNE_Minotaur", "Tauren" },
            { "LNE_Mirmidon", "Mirmidon" }, { "LNE_Naga", "Mirmidon" },
            { "LNE_potionelfodelbosqueoscuro", "DarkForestElf" }, { "LNE_NightElf", "DarkForestElf" },
            { "LNE_Ulfbjorn", "Ulfbjorn" },
            { "LNE_Undead", "Undead" }, { "LNE_Nomuerto", "Undead" },
            { "LNE_Werewolf", "Werewolf" }
        };

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Registers the credit RPC as soon as a player object is created.
            /// </summary>
            private static void Postfix() => EnsureRpc();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs for every Player instance each frame; EnsureRpc returns at once when already
            /// registered, and ProcessPendingCredits is throttled by its sweep interval.
            /// </summary>
            private static void Postfix()
            {
                EnsureRpc();
                ProcessPendingCredits();
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class CharacterDeathPatch
        {
            /// <summary>
            /// Runs after other postfixes on OnDeath; players are excluded so only boss deaths are
            /// handled.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance is Player) return;
                BossDefinition boss = FindBoss(__instance);
                if (boss == null) return;
                Vector3 position = __instance.transform.position;
                // Position is rounded to half-metre steps, so reports of one death from slightly
                // different positions share a key: x=10.3, y=5, z=-2.74 gives "Bonemass:21:10:-5".
                string key = boss.Token + ":" +
                             Mathf.RoundToInt(position.x * 2f) + ":" +
                             Mathf.RoundToInt(position.y * 2f) + ":" +
                             Mathf.RoundToInt(position.z * 2f);
                if (!MarkNewEvent(key)) return;
                // The killer's own client is credited directly and silently; other clients get
                // credit and the message through the broadcast.
                GrantLocalCredit(boss.Token, position, false);
                Broadcast(boss.Token, position);
            }
        }
    }
}
