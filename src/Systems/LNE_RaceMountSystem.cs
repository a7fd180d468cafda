/*
 * Lets one player ride on another player's back. The pairing is stored as the carrier's player ID
 * in the rider's ZDO under CarrierKey, so every client that sees the rider can read it. Tick
 * handles the mount key, checks the local pairing each frame and, every NetworkRefresh seconds,
 * rebuilds the collision-ignore pairs and per-carrier speed factors. FixedTick pins the local
 * rider's rigidbody to the seat, and LateTick moves each rider's transform onto its carrier and
 * bends the rider's legs into a seated pose. Seat positions come from the carrier's skeleton or
 * animal-form mesh bounds, cached per carrier, plus offsets from config and from the lnemount
 * console command. Harmony patches scale the carrier's movement speed by passenger weight, block
 * the local rider's jump and movement, and register lnemount; Init must run before the tick
 * methods do anything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.UI;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Every member is static, so all mount state below is shared across the process, and at most
    /// one local pairing is cached at a time.
    /// </summary>
    internal static class LNE_RaceMountSystem
    {
        /// <summary>
        /// ZDO long key on the rider holding the carrier's player ID; 0 means not mounted, and
        /// every read falls back to 0 when the view or ZDO is missing.
        /// </summary>
        private const string CarrierKey = "LNE_MountCarrierID";
        /// <summary>
        /// Config section name shared by every entry bound in Init.
        /// </summary>
        private const string Group = "66 - Gameplay - Player Mounts";
        /// <summary>
        /// Seconds between RefreshNetworkPairs calls from Tick, so collision pairs and speed
        /// factors lag pairing changes by at most this long.
        /// </summary>
        private const float NetworkRefresh = 0.15f;
        /// <summary>
        /// Seconds before GetSeatWorld rescans a carrier's transforms for bones or an animal
        /// visual; between rescans the cached transforms are reused.
        /// </summary>
        private const float AnchorRefresh = 0.65f;

        /// <summary>
        /// Assigned once in Init. Most entries are server-synced through SyncedConfig; only
        /// MountKey and ShowMountMessages are plain local Config.Bind entries.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyCode> _mountKey;
        private static ConfigEntry<float> _mountRange;
        private static ConfigEntry<float> _verticalOffset;
        private static ConfigEntry<float> _backOffset;
        private static ConfigEntry<float> _animalHeightFactor;
        private static ConfigEntry<bool> _allowCombat;
        private static ConfigEntry<bool> _proceduralSit;
        private static ConfigEntry<bool> _groundedRiderVisual;
        private static ConfigEntry<bool> _sizeRestrictions;
        private static ConfigEntry<bool> _weightSlowdownEnabled;
        private static ConfigEntry<float> _weightPenaltyAtCapacity;
        private static ConfigEntry<float> _maxWeightPenalty;
        private static ConfigEntry<string> _racePassengerWeights;
        private static ConfigEntry<string> _raceCarryingStrengths;
        private static ConfigEntry<bool> _showMessages;
        private static ConfigEntry<string> _seatProfiles;
        /// <summary>
        /// Raw passenger-weight text last parsed into WeightOverrides. It starts null, so the first
        /// RefreshWeightConfiguration parses even an empty string, and later calls reparse only
        /// when the text changes.
        /// </summary>
        private static string _parsedPassengerWeights;
        /// <summary>
        /// Raw carrying-strength text last parsed into StrengthOverrides, compared the same way as
        /// _parsedPassengerWeights.
        /// </summary>
        private static string _parsedCarryingStrengths;
        /// <summary>
        /// Passenger weights from config, keyed by profile key and matched case-insensitively; an
        /// entry here wins over DefaultPassengerWeights.
        /// </summary>
        private static readonly Dictionary<string, float> WeightOverrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Carrying strengths from config; an entry here wins over DefaultCarryingStrengths.
        /// </summary>
        private static readonly Dictionary<string, float> StrengthOverrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built-in passenger weights keyed by the strings GetProfileKey returns, including the
        /// "LNE_Ulfbjorn:form" and "LNE_Werewolf:Transformed" form keys; keys not listed fall back
        /// to 75 in GetRiderWeight.
        /// </summary>
        private static readonly Dictionary<string, float> DefaultPassengerWeights = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            // Passenger weightsupport both humanoid and skinwalker forms. Carrying strength supports both humanoid and beast forms.
            {"LNE_Goblin", 35f}, {"LNE_GoblinHumanoid", 35f}, {"LNE_FulingRace", 35f}, {"LNE_Fuling", 35f},
            {"LNE_Dvergr", 55f}, {"LNE_DvergrEspecial", 55f}, {"LNE_Enano", 65f}, {"LNE_Human", 75f}, {"LNE_Humans", 75f}, {"LNE_potionelf", 70f}, {"LNE_potionelfodelbosqueoscuro", 70f}, {"LNE_potionelfnoche", 70f}, {"LNE_potionelfdark", 70f},
            {"LNE_Orcoverde", 110f}, {"LNE_Orcovil", 110f}, {"LNE_OrcoUrukai", 115f}, {"LNE_Tiefling", 85f}, {"LNE_Mirmidon", 90f}, {"LNE_Naga", 90f},
            {"LNE_Draenei", 120f}, {"LNE_Tauren", 185f}, {"LNE_Minotaur", 185f}, {"LNE_Troll", 210f}, {"LNE_Naturaltroll", 250f},
            {"LNE_Jotun", 350f}, {"LNE_Muspelheim", 330f}, {"LNE_Niflborn", 330f}, {"LNE_Ulfbjorn:Bjorn", 260f}, {"LNE_Ulfbjorn:Ulv", 165f}, {"LNE_Werewolf:Transformed", 185f}
        };
        /// <summary>
        /// Built-in carrying strengths with the same keys; keys not listed fall back to 100 in
        /// GetCarrierStrength.
        /// </summary>
        private static readonly Dictionary<string, float> DefaultCarryingStrengths = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            {"LNE_Goblin", 45f}, {"LNE_GoblinHumanoid", 45f}, {"LNE_FulingRace", 45f}, {"LNE_Fuling", 45f},
            {"LNE_Dvergr", 70f}, {"LNE_DvergrEspecial", 70f}, {"LNE_Enano", 85f}, {"LNE_Human", 100f}, {"LNE_Humans", 100f}, {"LNE_potionelf", 100f}, {"LNE_potionelfodelbosqueoscuro", 100f}, {"LNE_potionelfnoche", 100f}, {"LNE_potionelfdark", 100f},
            {"LNE_Orcoverde", 155f}, {"LNE_Orcovil", 155f}, {"LNE_OrcoUrukai", 165f}, {"LNE_Tiefling", 125f}, {"LNE_Mirmidon", 130f}, {"LNE_Naga", 130f},
            {"LNE_Draenei", 175f}, {"LNE_Tauren", 260f}, {"LNE_Minotaur", 260f}, {"LNE_Troll", 290f}, {"LNE_Naturaltroll", 340f},
            {"LNE_Jotun", 500f}, {"LNE_Muspelheim", 470f}, {"LNE_Niflborn", 470f}, {"LNE_Ulfbjorn:Bjorn", 360f}, {"LNE_Ulfbjorn:Ulv", 235f}, {"LNE_Werewolf:Transformed", 260f}
        };
        /// <summary>
        /// Speed multiplier per carrier player ID, read by the speed postfix. It is rebuilt on each
        /// network refresh and cleared whenever collisions are cleared, so a carrier with no entry
        /// moves at full speed.
        /// </summary>
        private static readonly Dictionary<long, float> CarrierSpeedFactors = new Dictionary<long, float>();
        /// <summary>
        /// Seat offsets parsed from RaceSeatOffsets. Keys are a single profile or
        /// "Carrier|Passenger", and values are local X, Y, Z in metres.
        /// </summary>
        private static readonly Dictionary<string, Vector3> ProfileOffsets = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built-in pair offsets, used only after calibration previews and configured offsets have
        /// no match for the key.
        /// </summary>
        private static readonly Dictionary<string, Vector3> DefaultSeatOffsets = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
        {
            {"LNE_Tauren|LNE_Goblin", new Vector3(-0.050f, 0.880f, 0.090f)}
        };
        // Runtime-only overrides used by lnemount. No file is written and no bundle is needed.
        private static readonly Dictionary<string, Vector3> CalibrationOffsets = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raw RaceSeatOffsets text last parsed; UpdateProfileOffsets returns early while it is
        /// unchanged.
        /// </summary>
        private static string _parsedProfiles;
        /// <summary>
        /// Time.time at which Tick next runs RefreshNetworkPairs.
        /// </summary>
        private static float _nextNetworkRefresh;
        /// <summary>
        /// Carrier ID the local rider is currently attached to. It is treated as valid only while
        /// it equals the ID in the local player's ZDO, and RestoreLocal resets it to 0.
        /// </summary>
        private static long _localCarrierId;
        /// <summary>
        /// Cached carrier object matching _localCarrierId; Dismount reads it to place the rider
        /// beside the carrier.
        /// </summary>
        private static Player _localCarrier;
        /// <summary>
        /// Rigidbody gravity flag saved when the local rider attaches, so RestoreLocal can put it
        /// back.
        /// </summary>
        private static bool _savedGravity;
        /// <summary>
        /// Tells whether _savedGravity holds a real saved value; without it RestoreLocal leaves
        /// gravity alone.
        /// </summary>
        private static bool _hasSavedGravity;
        /// <summary>
        /// Set by Init; Tick, LateTick and IsMountedLocally do nothing useful until it is true.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Bone and animal-mesh lookups per carrier player ID, refreshed every AnchorRefresh
        /// seconds and dropped when the local player is gone or on Shutdown.
        /// </summary>
        private static readonly Dictionary<long, AnchorCache> Anchors = new Dictionary<long, AnchorCache>();
        /// <summary>
        /// Collider pairs whose collisions are currently ignored, keyed by rider player ID, so they
        /// can be compared on refresh and re-enabled later.
        /// </summary>
        private static readonly Dictionary<long, CollisionPair> Ignored = new Dictionary<long, CollisionPair>();
        /// <summary>
        /// Rider IDs seen in the current refresh; any Ignored entry missing from this set gets its
        /// collision restored.
        /// </summary>
        private static readonly HashSet<long> CurrentRiders = new HashSet<long>();
        /// <summary>
        /// Scratch list of stale Ignored keys, needed because a dictionary cannot be changed while
        /// it is enumerated.
        /// </summary>
        private static readonly List<long> Stale = new List<long>();
        /// <summary>
        /// Seated-pose data per rider player ID, holding the bones plus the leg rotations to
        /// restore.
        /// </summary>
        private static readonly Dictionary<long, SeatPose> SeatPoses = new Dictionary<long, SeatPose>();
        /// <summary>
        /// Rider IDs posed during the current LateTick; poses not in this set are restored
        /// afterwards.
        /// </summary>
        private static readonly HashSet<long> ActivePoseIds = new HashSet<long>();
        /// <summary>
        /// Scratch list of SeatPoses keys to restore and remove, gathered first for the same
        /// enumeration reason as Stale.
        /// </summary>
        private static readonly List<long> StalePoses = new List<long>();

        /// <summary>
        /// Binds every config entry and marks the system ready. A second call, or a call with a
        /// null plugin, changes nothing.
        /// </summary>
        internal static void Init(ObleToPlugin plugin)
        {
            // A null plugin leaves _initialized false, so the config fields stay null and the tick
            // methods stay idle.
            if (_initialized || plugin == null) return;
            _initialized = true;
            _enabled = plugin.SyncedConfig(Group, "Enabled", true, "Enable player-on-player riding. Both players must have ObleTo installed.");
            _mountKey = plugin.Config.Bind(Group, "MountKey", KeyCode.U, "Look at a player and press this key to mount. Press again to dismount (local setting).");
            _mountRange = plugin.SyncedConfig(Group, "MaxMountDistance", 4.5f, "Maximum distance in metres for mounting another player.");
            _verticalOffset = plugin.SyncedConfig(Group, "SeatVerticalOffset", 0f, "Additional seat height in metres for all lineages (+ up / - down).");
            _backOffset = plugin.SyncedConfig(Group, "SeatBackOffset", 0f, "Additional seat displacement backwards in metres (+ back / - forward).");
            _animalHeightFactor = plugin.SyncedConfig(Group, "AnimalBackHeightFactor", 0.62f, "Animal forms: normalized seat height between their skinned-mesh minimum and maximum Y.");
            _allowCombat = plugin.SyncedConfig(Group, "AllowPassengerCombat", true, "Rider can use weapons, bows and abilities without dismounting.");
            _proceduralSit = plugin.SyncedConfig(Group, "ProceduralSeatedLegs", true, "Bend the rider's leg bones to make a seated pose while preserving attacks (no asset bundle needed).");
            _groundedRiderVisual = plugin.SyncedConfig(Group, "GroundedRiderAnimation", true, "Force the animator's onGround bool while mounted to avoid falling/floating arm poses. Does not alter physics or player controls.");
            _sizeRestrictions = plugin.SyncedConfig(Group, "RespectRaceMountSizes", true, "Small riders mount all sizes, medium riders medium+, large riders large+, giants only giants.");
            _weightSlowdownEnabled = plugin.SyncedConfig(Group, "EnableWeightSlowdown", true, "A passenger slows the carrier down. Weight never blocks riding; size restrictions are separate.");
            // Used as penalty = riderWeight / carrierStrength × this value; for example 75 / 100 ×
            // 0.2 = 0.15, so the carrier moves at 85%.
            _weightPenaltyAtCapacity = plugin.SyncedConfig(Group, "SpeedPenaltyAtEqualWeightStrength", 0.2f, "When rider weight equals carrier strength, movement is 20% slower. Fraction 0..1.");
            // Caps the penalty from the ratio above and is clamped to 0..0.95 at use, so a carrier
            // never drops below 5% speed.
            _maxWeightPenalty = plugin.SyncedConfig(Group, "MaximumWeightSpeedPenalty", 0.4f, "Maximum mounted movement speed reduction, including overload. Fraction 0..0.95.");
            _racePassengerWeights = plugin.SyncedConfig(Group, "RacePassengerWeights", "", "Optional kg-equivalent passenger weights per race/form, e.g. LNE_Goblin:35;LNE_Enano:65;LNE_Orcovil:110;LNE_Ulfbjorn:Bjorn:260. These DO NOT alter inventory carry weight.");
            _raceCarryingStrengths = plugin.SyncedConfig(Group, "RaceCarryingStrengths", "", "Optional carrying strengths per carrier race/form, e.g. LNE_Goblin:45;LNE_Enano:85;LNE_Orcovil:155;LNE_Jotun:500.");
            _showMessages = plugin.Config.Bind(Group, "ShowMountMessages", true, "Show mounting and dismounting feedback (local setting).");
            // Entries are separated by ';'. The last ':' splits key from value, so form keys that
            // contain ':' still parse, and the value must be exactly three comma-separated
            // numbers.
            _seatProfiles = plugin.SyncedConfig(Group, "RaceSeatOffsets", "", "Optional per-race/form extra seat offset X,Y,Z in local metres. Example: LNE_Goblin:0,0.05,0;LNE_Orcovil:0,0.1,-0.03;LNE_Ulfbjorn:Bjorn:0,0.2,0;LNE_Werewolf:Transformed:0,0.08,0. Carrier|Passenger overrides built-in pair calibration (not added twice). Tauren|Goblin defaults to -0.050,0.880,0.090. Fuling inherits Goblin seat profiles unless explicitly configured. Other pairs use automatic skeleton geometry.");
        }

        /// <summary>
        /// Per-frame driver. It reacts to the mount key, revalidates the local pairing, and
        /// refreshes network pairs on a throttle.
        /// </summary>
        internal static void Tick()
        {
            // Before Init, _enabled and the other config fields are null, so nothing below may
            // run.
            if (!_initialized) return;
            Player local = Player.m_localPlayer;
            // Without a local player, every effect this system applied is undone: saved gravity,
            // ignored collisions, leg poses and anchor caches.
            if (local == null)
            {
                RestoreLocal(null, false);
                ClearIgnored();
                RestoreAllSeatPoses();
                Anchors.Clear();
                return;
            }

            // The key toggles: if the local ZDO already names a carrier it dismounts, otherwise it
            // tries the hovered player. When the feature is disabled, a mounted player is
            // dismounted silently instead.
            if (_enabled.Value && InputAllowed(local) && Input.GetKeyDown(_mountKey.Value))
            {
                long current = ReadCarrierId(local);
                if (current != 0L)
                    Dismount(local, true);
                else
                {
                    // GetHoverCreature may return a non-player or nothing; the cast gives null and
                    // TryMount then returns without a message.
                    Player target = local.GetHoverCreature() as Player;
                    TryMount(local, target);
                }
            }
            else if (!_enabled.Value && ReadCarrierId(local) != 0L)
                Dismount(local, false);

            // Runs every frame, not only on key presses, so a carrier that dies, teleports or
            // becomes too small makes the local rider dismount on the next frame.
            RefreshLocalCarrier(local);
            // While disabled, collisions and poses are restored every frame, so no pairing effect
            // outlives the setting.
            if (!_enabled.Value)
            {
                ClearIgnored();
                RestoreAllSeatPoses();
            }
            else if (Time.time >= _nextNetworkRefresh)
            {
                // Schedule the next refresh before running this one, so refreshes run at most once
                // per NetworkRefresh.
                _nextNetworkRefresh = Time.time + NetworkRefresh;
                RefreshNetworkPairs();
            }
        }

        /// <summary>
        /// Physics-step part of riding, for the local rider only: keeps the rigidbody on the seat
        /// so gravity and velocity cannot pull it off between frames.
        /// </summary>
        internal static void FixedTick()
        {
            Player local = Player.m_localPlayer;
            // Acts only while the cached carrier still matches the ZDO value; RefreshLocalCarrier
            // in Tick keeps these in step.
            if (local == null || _localCarrier == null || _localCarrierId == 0L || ReadCarrierId(local) != _localCarrierId) return;
            // GetSeatWorld gives the point where the rider's hips should be, and
            // RootPositionForSeat turns that into the transform root position that puts them
            // there.
            Vector3 seat = RootPositionForSeat(local, GetSeatWorld(_localCarrier, local));
            Rigidbody body = local.m_body;
            if (body != null)
            {
                // Gravity and velocity are reset on every physics step, not only at mount time, so
                // nothing else turning gravity back on can make the rider sink or drift.
                body.useGravity = false;
                body.velocity = Vector3.zero;
                body.position = seat;
            }
            // The transform is set as well as the body, so reads made before the physics sync
            // already see the seat position.
            local.transform.position = seat;
        }

        /// <summary>
        /// Places every mounted rider in view onto its carrier and applies the seated leg pose.
        /// Poses that were not applied this call are restored and forgotten.
        /// </summary>
        internal static void LateTick()
        {
            // _enabled is checked for null because this can be called before Init.
            if (!_initialized || _enabled == null || !_enabled.Value)
            {
                RestoreAllSeatPoses();
                return;
            }
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return;
            // Rebuilt on every call; ApplySeatedPose adds each rider it poses.
            ActivePoseIds.Clear();
            foreach (Player rider in players)
            {
                if (rider == null || rider.IsDead()) continue;
                long carrierId = ReadCarrierId(rider);
                if (carrierId == 0L) continue;
                Player carrier = Player.GetPlayer(carrierId);
                if (carrier == null || carrier == rider || carrier.IsDead()) continue;
                // Remote riders are always moved to their seat. The local rider is moved only when
                // the cached pairing matches, and otherwise it is skipped so its old pose is
                // restored as stale below.
                if (rider != Player.m_localPlayer)
                    rider.transform.position = RootPositionForSeat(rider, GetSeatWorld(carrier, rider));
                else if (_localCarrier == carrier && _localCarrierId == carrierId)
                    rider.transform.position = RootPositionForSeat(rider, GetSeatWorld(carrier, rider));
                else
                    continue;
                // Runs after the position change because the leg bones are aimed in world space
                // from the rider's current orientation.
                ApplySeatedPose(rider);
            }
            // For example, a rider who dismounted since the last call is not in ActivePoseIds, so
            // their thigh, shin and foot rotations go back to the captured rest values.
            StalePoses.Clear();
            foreach (long key in SeatPoses.Keys) if (!ActivePoseIds.Contains(key)) StalePoses.Add(key);
            foreach (long key in StalePoses) { RestoreSeatPose(SeatPoses[key]); SeatPoses.Remove(key); }
        }

        /// <summary>
        /// Undoes everything: clears the local pairing in the ZDO, restores gravity, collisions and
        /// leg poses, and drops the caches.
        /// </summary>
        internal static void Shutdown()
        {
            Player local = Player.m_localPlayer;
            // Writing 0 to the local ZDO makes other clients stop seating this player too.
            if (local != null && ReadCarrierId(local) != 0L) WriteCarrierId(local, 0L);
            RestoreLocal(local, false);
            ClearIgnored();
            RestoreAllSeatPoses();
            Anchors.Clear();
            CarrierSpeedFactors.Clear();
        }

        /// <summary>
        /// Mount-key input is accepted only while the player is alive, not teleporting or in a
        /// cutscene, no race panel blocks gameplay, and console, menu, inventory, map and chat are
        /// not in use.
        /// </summary>
        private static bool InputAllowed(Player player)
        {
            if (player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
            if (LNE_RacePanelGameplayInputBlock.BlocksGameplay) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return true;
        }

        /// <summary>
        /// Returns the carrier ID stored on the player's ZDO, or 0 when the player, view or ZDO is
        /// missing or invalid.
        /// </summary>
        private static long ReadCarrierId(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) return 0L;
            ZDO zdo = player.m_nview.GetZDO();
            return zdo != null ? zdo.GetLong(CarrierKey, 0L) : 0L;
        }

        /// <summary>
        /// Only the owner of the player's network view writes, so this has an effect only on the
        /// locally owned player; in any other case it silently does nothing.
        /// </summary>
        private static void WriteCarrierId(Player player, long id)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            ZDO zdo = player.m_nview.GetZDO();
            if (zdo != null) zdo.Set(CarrierKey, id);
        }

        /// <summary>
        /// Checks in a fixed order (range, then size, then existing riding or carrying) and reports
        /// the first failure. On success it records the pairing and applies it at once.
        /// </summary>
        private static void TryMount(Player rider, Player carrier)
        {
            // Also rejects mounting oneself.
            if (rider == null || carrier == null || rider == carrier) return;
            if (rider.IsDead() || carrier.IsDead() || rider.IsTeleporting() || carrier.IsTeleporting() ||
                rider.IsAttached() || carrier.IsAttached() || rider.InCutscene()) return;
            // Configured range is clamped to 1.5–12 m; a setting of 20 acts as 12 and 0.5 acts as
            // 1.5.
            float range = Mathf.Clamp(_mountRange.Value, 1.5f, 12f);
            // Size check compares MountSize order: a Small rider may mount any size, while a
            // Medium rider (the fallback for unknown races) cannot mount a Small carrier. Chains
            // are refused: the carrier may not be riding, and neither player may already carry a
            // passenger.
            if (Vector3.Distance(rider.transform.position, carrier.transform.position) > range)
                Say(rider, "Estás demasiado lejos para subirte.", "Too far away to mount.");
            else if (_sizeRestrictions != null && _sizeRestrictions.Value && GetMountSize(rider) > GetMountSize(carrier))
                Say(rider, "Esa raza o transformación es demasiado pequeña para llevarte.", "That race or form is too small to carry you.");
            else if (ReadCarrierId(carrier) != 0L || HasPassenger(rider.GetPlayerID()) || HasPassenger(carrier.GetPlayerID()))
                Say(rider, "No puedes montar a alguien que ya lleva un pasajero o está montando.", "A player cannot carry a rider while riding or already carrying someone.");
            else
            {
                // A carrier without a positive ID cannot be stored as a pairing, so nothing is
                // written.
                long id = carrier.GetPlayerID();
                if (id <= 0L) return;
                // The refresh calls right after the write apply gravity, cached carrier and
                // collision ignoring in the same frame instead of waiting for the next throttled
                // refresh.
                WriteCarrierId(rider, id);
                RefreshLocalCarrier(rider);
                RefreshNetworkPairs();
                Say(rider, "Montaste a " + carrier.GetPlayerName() + ". U para bajar. Puedes atacar, pero no saltar.",
                    "Mounted " + carrier.GetPlayerName() + ". U to dismount. You may attack, but cannot jump.");
            }
        }

        /// <summary>
        /// Scans every player and reports whether any of them has this ID stored as its carrier; ID
        /// 0 always gives false.
        /// </summary>
        private static bool HasPassenger(long playerId)
        {
            if (playerId == 0L) return false;
            foreach (Player player in Player.GetAllPlayers()) if (player != null && ReadCarrierId(player) == playerId) return true;
            return false;
        }

        /// <summary>
        /// Reconciles the cached local pairing with the ZDO value. It dismounts when the pairing
        /// became invalid and saves and disables gravity when a new carrier is taken.
        /// </summary>
        private static void RefreshLocalCarrier(Player rider)
        {
            long id = ReadCarrierId(rider);
            if (id == 0L)
            {
                RestoreLocal(rider, false);
                return;
            }
            Player carrier = Player.GetPlayer(id);
            // The same rules TryMount applies are checked again every frame, so a state change
            // after mounting also ends the ride.
            if (carrier == null || carrier == rider || rider.IsDead() || carrier.IsDead()
                || rider.IsTeleporting() || carrier.IsTeleporting() || rider.IsAttached() || carrier.IsAttached()
                || ReadCarrierId(carrier) != 0L
                || (_sizeRestrictions != null && _sizeRestrictions.Value && GetMountSize(rider) > GetMountSize(carrier)))
            {
                Dismount(rider, false);
                return;
            }
            // Same carrier as before: the gravity value was already saved, and saving again would
            // capture the disabled value.
            if (_localCarrierId == id && _localCarrier == carrier) return;
            // Any previous pairing is released first, so gravity goes back to its real value
            // before it is saved again for the new carrier.
            RestoreLocal(rider, false);
            _localCarrierId = id;
            _localCarrier = carrier;
            if (rider.m_body != null)
            {
                _savedGravity = rider.m_body.useGravity;
                _hasSavedGravity = true;
                rider.m_body.useGravity = false;
                rider.m_body.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Clears the rider's ZDO pairing and restores gravity, then places the rider beside the
        /// carrier and optionally shows a message.
        /// </summary>
        private static void Dismount(Player rider, bool notify)
        {
            // Captured before RestoreLocal, which sets _localCarrier to null.
            Player carrier = _localCarrier;
            if (rider != null) WriteCarrierId(rider, 0L);
            RestoreLocal(rider, true);
            if (rider != null && carrier != null && !rider.IsDead())
            {
                // Beside the carrier on its right: at scale 1 that is 1.5 m right and 0.25 m up,
                // and since scale is clamped to 0.7–2, a scale of 3 gives 3 m.
                float scale = Mathf.Clamp(carrier.transform.lossyScale.y, 0.7f, 2f);
                Vector3 side = carrier.transform.right * (1.5f * scale);
                Vector3 place = carrier.transform.position + side + Vector3.up * 0.25f;
                if (rider.m_body != null) rider.m_body.position = place;
                rider.transform.position = place;
            }
            if (notify && rider != null) Say(rider, "Te bajaste.", "Dismounted.");
        }

        /// <summary>
        /// Restores saved gravity and clears the cached pairing. If nothing is cached or saved it
        /// returns at once.
        /// </summary>
        private static void RestoreLocal(Player local, bool restoreVelocity)
        {
            if (_localCarrierId == 0L && !_hasSavedGravity) return;
            // With a null player the fields are still cleared, so the saved gravity value is
            // dropped rather than applied.
            if (local != null && local.m_body != null && _hasSavedGravity)
            {
                local.m_body.useGravity = _savedGravity;
                // When requested, velocity is zeroed so the rider does not keep motion from the
                // moment of release.
                if (restoreVelocity) local.m_body.velocity = Vector3.zero;
            }
            _hasSavedGravity = false;
            _localCarrierId = 0L;
            _localCarrier = null;
        }

        /// <summary>
        /// Rebuilds, for every visible pairing, the ignored collision between rider and carrier and
        /// the carrier's speed factor, then re-enables collisions for pairings that no longer
        /// exist.
        /// </summary>
        private static void RefreshNetworkPairs()
        {
            CurrentRiders.Clear();
            CarrierSpeedFactors.Clear();
            // Config overrides are reparsed here only if their text changed, before any weight or
            // strength lookup.
            RefreshWeightConfiguration();
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                foreach (Player rider in players)
                {
                    if (rider == null || rider.IsDead()) continue;
                    long carrierId = ReadCarrierId(rider);
                    if (carrierId == 0L) continue;
                    Player carrier = Player.GetPlayer(carrierId);
                    if (carrier == null || carrier == rider || carrier.IsDead()) continue;
                    long riderId = rider.GetPlayerID();
                    if (riderId == 0L) continue;
                    CurrentRiders.Add(riderId);
                    if (_weightSlowdownEnabled != null && _weightSlowdownEnabled.Value)
                    {
                        float factor = CalculateCarrierSpeedFactor(carrier, rider);
                        float existing;
                        // The smallest factor wins when several riders name the same carrier;
                        // factors 0.85 and 0.7 leave 0.7.
                        if (!CarrierSpeedFactors.TryGetValue(carrierId, out existing) || factor < existing) CarrierSpeedFactors[carrierId] = factor;
                    }
                    CollisionPair current;
                    // Unchanged pair with the same players and colliders: the collision is already
                    // ignored, so nothing is redone.
                    if (Ignored.TryGetValue(riderId, out current) && current.Rider == rider && current.Carrier == carrier && current.RiderCollider == rider.m_collider && current.CarrierCollider == carrier.m_collider) continue;
                    // The pairing or a collider changed, so the old pair's collision is turned
                    // back on before the new pair is ignored.
                    if (current != null) { RestoreCollision(current); Ignored.Remove(riderId); }
                    CollisionPair pair = new CollisionPair { Rider = rider, Carrier = carrier, RiderCollider = rider.m_collider, CarrierCollider = carrier.m_collider };
                    // Missing colliders are still recorded, so the next refresh can detect when
                    // they appear.
                    if (pair.RiderCollider != null && pair.CarrierCollider != null) Physics.IgnoreCollision(pair.RiderCollider, pair.CarrierCollider, true);
                    Ignored[riderId] = pair;
                }
            }
            // Pairs whose rider was not seen in this pass, because they dismounted, died or left,
            // get their collisions restored.
            Stale.Clear();
            foreach (KeyValuePair<long, CollisionPair> pair in Ignored) if (!CurrentRiders.Contains(pair.Key)) Stale.Add(pair.Key);
            foreach (long key in Stale) { RestoreCollision(Ignored[key]); Ignored.Remove(key); }
        }

        /// <summary>
        /// Re-enables collisions between the exact colliders stored in the pair; pairs with a
        /// missing collider are skipped.
        /// </summary>
        private static void RestoreCollision(CollisionPair pair)
        {
            if (pair != null && pair.RiderCollider != null && pair.CarrierCollider != null)
                Physics.IgnoreCollision(pair.RiderCollider, pair.CarrierCollider, false);
        }

        /// <summary>
        /// Turns every ignored collision back on and empties the rider set and speed factors, so
        /// the speed postfix stops slowing anyone.
        /// </summary>
        private static void ClearIgnored()
        {
            foreach (CollisionPair pair in Ignored.Values) RestoreCollision(pair);
            Ignored.Clear();
            CurrentRiders.Clear();
            CarrierSpeedFactors.Clear();
        }

        /// <summary>
        /// Returns the carrier's speed multiplier: 1 minus min(maxPenalty, weight/strength ×
        /// penaltyAtCapacity). A 35 rider on a 260 carrier at 0.2 gives a penalty of about 0.027
        /// (factor ≈ 0.973); a 350 rider on a 100 carrier gives 0.7, capped to 0.4, so the factor
        /// is 0.6.
        /// </summary>
        private static float CalculateCarrierSpeedFactor(Player carrier, Player rider)
        {
            if (carrier == null || rider == null || _weightSlowdownEnabled == null || !_weightSlowdownEnabled.Value) return 1f;
            float rideWeight = GetRiderWeight(rider);
            // At least 1, so the ratio never divides by zero; parsed overrides are already at
            // least 1.
            float strength = Mathf.Max(1f, GetCarrierStrength(carrier));
            // Fallback values are used if the config entries were never bound.
            float atCapacity = Mathf.Clamp01(_weightPenaltyAtCapacity != null ? _weightPenaltyAtCapacity.Value : 0.2f);
            float maxPenalty = Mathf.Clamp(_maxWeightPenalty != null ? _maxWeightPenalty.Value : 0.4f, 0f, 0.95f);
            float penalty = Mathf.Min(maxPenalty, (rideWeight / strength) * atCapacity);
            return 1f - penalty;
        }

        /// <summary>
        /// Passenger weight comes from the config override first, then the built-in table, then 75.
        /// </summary>
        private static float GetRiderWeight(Player rider)
        {
            // Only compares strings when nothing changed, so calling it on every lookup costs
            // little.
            RefreshWeightConfiguration();
            string key = GetProfileKey(rider) ?? "";
            float value;
            if (WeightOverrides.TryGetValue(key, out value)) return value;
            return DefaultPassengerWeights.TryGetValue(key, out value) ? value : 75f;
        }

        /// <summary>
        /// Carrier strength comes from the config override first, then the built-in table, then
        /// 100.
        /// </summary>
        private static float GetCarrierStrength(Player carrier)
        {
            RefreshWeightConfiguration();
            string key = GetProfileKey(carrier) ?? "";
            float value;
            if (StrengthOverrides.TryGetValue(key, out value)) return value;
            return DefaultCarryingStrengths.TryGetValue(key, out value) ? value : 100f;
        }

        /// <summary>
        /// Reparses each override table only when its raw config text differs ordinally from the
        /// last parsed text.
        /// </summary>
        private static void RefreshWeightConfiguration()
        {
            string passengerConfig = _racePassengerWeights?.Value ?? "";
            if (!string.Equals(_parsedPassengerWeights, passengerConfig, StringComparison.Ordinal))
            {
                _parsedPassengerWeights = passengerConfig;
                ParseWeightProfiles(passengerConfig, WeightOverrides);
            }
            string strengthConfig = _raceCarryingStrengths?.Value ?? "";
            if (!string.Equals(_parsedCarryingStrengths, strengthConfig, StringComparison.Ordinal))
            {
                _parsedCarryingStrengths = strengthConfig;
                ParseWeightProfiles(strengthConfig, StrengthOverrides);
            }
        }

        /// <summary>
        /// Parses "key:value;key:value" into the result, replacing its contents. Entries without a
        /// ':' or a key, and values that are not numbers or fall outside 1–5000, are dropped; for a
        /// repeated key the last entry wins.
        /// </summary>
        private static void ParseWeightProfiles(string config, Dictionary<string, float> result)
        {
            result.Clear();
            foreach (string raw in config.Split(';'))
            {
                // Split at the last ':', so "LNE_Ulfbjorn:Bjorn:260" gives key
                // "LNE_Ulfbjorn:Bjorn" and value 260.
                int separator = raw.LastIndexOf(':');
                if (separator <= 0) continue;
                string key = raw.Substring(0, separator).Trim();
                string value = raw.Substring(separator + 1).Trim();
                float weight;
                if (key.Length > 0 && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out weight) && !float.IsNaN(weight) && !float.IsInfinity(weight) && weight >= 1f && weight <= 5000f) result[key] = weight;
            }
        }

        /// <summary>
        /// Finds an instance method with this name that returns float and takes no parameters,
        /// including non-public ones. Any reflection exception gives null.
        /// </summary>
        private static MethodBase FindMovementMethod(Type type, string name)
        {
            try
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.Name == name && method.ReturnType == typeof(float) && method.GetParameters().Length == 0) return method;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// World-space point where the rider's hips should rest. It tries an animal-form mesh
        /// first, then the hip and spine bones, then the head bone, then a fixed height, and
        /// afterwards adds the global, per-profile and per-pair offsets.
        /// </summary>
        private static Vector3 GetSeatWorld(Player carrier, Player rider = null)
        {
            if (carrier == null) return Vector3.zero;
            long key = carrier.GetPlayerID();
            AnchorCache cache;
            // A cache is created on first use; because its NextRefresh is 0, the first call
            // rebuilds it at once.
            if (!Anchors.TryGetValue(key, out cache)) { cache = new AnchorCache(); Anchors[key] = cache; }
            if (Time.time >= cache.NextRefresh) { cache.NextRefresh = Time.time + AnchorRefresh; RebuildAnchor(carrier, cache); }

            Vector3 root = carrier.transform.position;
            Vector3 up = carrier.transform.up;
            Vector3 back = -carrier.transform.forward;
            // Carrier height scale is clamped to 0.45–2.5 for the fallback distances below.
            float scale = Mathf.Clamp(carrier.transform.lossyScale.y, 0.45f, 2.5f);
            Vector3 seat;
            string profile;

            // Animal forms: the active skinned meshes are merged into one box in the carrier's
            // local space, and the seat is placed on top of the box, slightly back.
            if (cache.AnimalVisual != null && cache.AnimalRenderers != null && cache.AnimalRenderers.Length > 0)
            {
                bool any = false;
                Bounds local = new Bounds();
                foreach (Renderer renderer in cache.AnimalRenderers)
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    Bounds bounds = renderer.localBounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i choose the sign per axis, so the eight values
                        // give the eight box corners; i = 5 gives (+1, −1, +1).
                        Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // Each corner goes from the renderer's local space to world, then into the
                        // carrier's local space, so the merged box follows the carrier's axes.
                        point = carrier.transform.InverseTransformPoint(renderer.transform.TransformPoint(point));
                        if (!any) { local = new Bounds(point, Vector3.zero); any = true; } else local.Encapsulate(point);
                    }
                }
                if (any)
                {
                    // Height is interpolated between the box bottom and top by the factor clamped
                    // to 0.35–0.85; with min 0, max 2 and 0.62 the seat sits at 1.24.
                    float y = Mathf.Lerp(local.min.y, local.max.y, Mathf.Clamp(_animalHeightFactor.Value, 0.35f, 0.85f));
                    // Pushed back by 10% of the scaled box depth, clamped to 0.05–0.45 m; a 2 m
                    // deep box at scale 1 gives 0.2 m.
                    seat = carrier.transform.TransformPoint(new Vector3(local.center.x, y, local.center.z)) + back * Mathf.Clamp(local.size.z * Mathf.Abs(carrier.transform.lossyScale.z) * 0.1f, 0.05f, 0.45f);
                }
                else seat = root + up * (0.70f * scale) + back * (0.22f * scale);
            }
            else if (cache.Hips != null && cache.Spine != null)
            {
                // Hips-to-Spine2 distance measured along the carrier's up axis, at least 0.2, used
                // as a length unit for the seat height.
                float lengthWidth = Mathf.Max(0.2f, Vector3.Dot(cache.Spine.position - cache.Hips.position, up));
                float width = 0f;
                if (cache.LeftShoulder != null && cache.RightShoulder != null) width = Vector3.Distance(cache.LeftShoulder.position, cache.RightShoulder.position);
                // Back offset is 45% of shoulder width, clamped to 0.13–1.20 m (0.5 m width gives
                // 0.225 m); without both shoulders it falls back to 0.22 × scale.
                float backOffset = width > 0.10f ? Mathf.Clamp(width * 0.45f, 0.13f, 1.20f) : 0.22f * scale;
                // Match the shorter rider's pelvic height above the back anchor. Do not attach
                // the back to the rider's chest: that creates an unnatural floating/clipped seat.
                int sizeDelta = rider != null ? (int)GetMountSize(carrier) - (int)GetMountSize(rider) : 0;
                // Size gap to multiplier: 3 or more gives 0.90, 2 gives 0.76, 1 gives 0.62, and 0
                // or less gives 0.48. A Large carrier with a Small rider lifts the seat 0.76 × the
                // hips-to-spine length above the hips.
                float riderPelvisHeight = sizeDelta >= 3 ? 0.90f : (sizeDelta == 2 ? 0.76f : (sizeDelta == 1 ? 0.62f : 0.48f));
                seat = cache.Hips.position + up * (lengthWidth * riderPelvisHeight) + back * backOffset;
            }
            else if (cache.Head != null)
            {
                // Head height above the root, clamped to 0.6–4.5 m, decides the seat height; a
                // head at 1.8 m puts the seat 0.774 m up.
                float neckHeight = Mathf.Clamp(Vector3.Dot(cache.Head.position - root, up), 0.6f, 4.5f);
                seat = root + up * (neckHeight * 0.43f) + back * (0.22f * scale);
            }
            else
            {
                // No usable skeleton: a fixed height and back distance scaled by the carrier's
                // size.
                seat = root + up * (0.70f * scale) + back * (0.225f * scale);
            }

            // Global offsets from config are added along the carrier's up and back directions
            // before the profile offsets.
            seat += up * _verticalOffset.Value + back * _backOffset.Value;
            UpdateProfileOffsets();
            profile = GetProfileKey(carrier);
            if (!string.IsNullOrEmpty(profile))
            {
                // Profile offsets are in the carrier's local axes; TransformDirection rotates them
                // but does not scale them.
                seat += carrier.transform.TransformDirection(GetEffectiveOffset(profile));
                if (rider != null && rider != carrier)
                {
                    string riderKey = GetProfileKey(rider);
                    // When a rider is known, the offset for "Carrier|Passenger" is added on top of
                    // the carrier's own profile offset.
                    if (!string.IsNullOrEmpty(riderKey)) seat += carrier.transform.TransformDirection(GetEffectiveOffset(profile + "|" + riderKey));
                }
            }
            return seat;
        }

        /// <summary>
        /// Key used for weights, sizes and seat offsets. An Ulfbjorn form other than "None" comes
        /// first, then the werewolf flag, then the race prefab from the ZDO, then the player's
        /// custom data, then the race lock; returns null if none is set.
        /// </summary>
        private static string GetProfileKey(Player carrier)
        {
            if (carrier == null) return null;
            ZDO zdo = carrier.m_nview != null && carrier.m_nview.IsValid() ? carrier.m_nview.GetZDO() : null;
            if (zdo != null)
            {
                string form = zdo.GetString("LNE_UlfbjornForm", "");
                if (!string.IsNullOrEmpty(form) && !form.Equals("None", StringComparison.OrdinalIgnoreCase)) return "LNE_Ulfbjorn:" + form;
                if (zdo.GetBool("LNE_IsWerewolf", false)) return "LNE_Werewolf:Transformed";
                string racePrefab = zdo.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "");
                if (!string.IsNullOrWhiteSpace(racePrefab)) return racePrefab.Trim();
            }
            string localKey;
            if (carrier.m_customData != null && carrier.m_customData.TryGetValue("LNE_CurrentRacePrefab", out localKey) && !string.IsNullOrWhiteSpace(localKey)) return localKey.Trim();
            string locked = LNE_RaceLockSystem.GetLockedRace(carrier);
            return !string.IsNullOrWhiteSpace(locked) ? locked.Trim() : null;
        }

        /// <summary>
        /// Looks up the offset in a fixed order: calibration preview, then configured offset, then
        /// both again under the Fuling-to-Goblin alias, and last the built-in table under the
        /// alias. "LNE_Tauren|LNE_Fuling" thus falls through to the Tauren|Goblin default unless
        /// something else matches first.
        /// </summary>
        private static Vector3 GetEffectiveOffset(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return Vector3.zero;
            Vector3 calibration;
            if (CalibrationOffsets.TryGetValue(profile, out calibration)) return calibration;
            Vector3 configured;
            if (ProfileOffsets.TryGetValue(profile, out configured)) return configured;
            string shared = SharedSeatProfile(profile);
            if (shared != profile)
            {
                if (CalibrationOffsets.TryGetValue(shared, out calibration)) return calibration;
                if (ProfileOffsets.TryGetValue(shared, out configured)) return configured;
            }
            return DefaultSeatOffsets.TryGetValue(shared, out configured) ? configured : Vector3.zero;
        }

        /// <summary>
        /// Replaces each "LNE_Fuling" or "LNE_FulingRace" part of a key with "LNE_Goblin"; other
        /// parts and the '|' separators stay as they are.
        /// </summary>
        private static string SharedSeatProfile(string profile)
        {
            string[] parts = profile.Split('|');
            for (int i = 0; i < parts.Length; i++) if (parts[i].Equals("LNE_Fuling", StringComparison.OrdinalIgnoreCase) || parts[i].Equals("LNE_FulingRace", StringComparison.OrdinalIgnoreCase)) parts[i] = "LNE_Goblin";
            return string.Join("|", parts);
        }

        /// <summary>
        /// Parses RaceSeatOffsets into ProfileOffsets when its text changed. Each entry needs a key
        /// and exactly three invariant-culture numbers, e.g. "LNE_Orcovil:0,0.1,-0.03"; entries
        /// that don't parse are skipped.
        /// </summary>
        private static void UpdateProfileOffsets()
        {
            string raw = _seatProfiles != null ? _seatProfiles.Value : "";
            if (raw == _parsedProfiles) return;
            _parsedProfiles = raw;
            ProfileOffsets.Clear();
            foreach (string entry in raw.Split(';'))
            {
                int separator = entry.LastIndexOf(':');
                if (separator <= 0) continue;
                string key = entry.Substring(0, separator).Trim();
                string[] parts = entry.Substring(separator + 1).Split(',');
                if (parts.Length != 3) continue;
                float x, y, z;
                if (float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                    && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)
                    && !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y) && !float.IsNaN(z) && !float.IsInfinity(z))
                    ProfileOffsets[key] = new Vector3(x, y, z);
            }
        }

        /// <summary>
        /// Clears the cache and searches the carrier's hierarchy again. An active animal visual
        /// with skinned meshes wins; otherwise the named bones of the body skeleton are looked up.
        /// </summary>
        private static void RebuildAnchor(Player carrier, AnchorCache cache)
        {
            cache.Head = null;
            cache.Spine = null;
            cache.Hips = null;
            cache.LeftShoulder = null;
            cache.RightShoulder = null;
            cache.AnimalVisual = null;
            cache.AnimalRenderers = null;
            Transform[] all = carrier.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // The first active transform with either visual name is used.
                if (t.name == "LNE_UlfbjornFormVisual" || t.name == "LNE_RaceVisual_LNE_Werewolf") { cache.AnimalVisual = t; break; }
            }
            if (cache.AnimalVisual != null)
            {
                cache.AnimalRenderers = cache.AnimalVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // A visual without skinned meshes is dropped, so the carrier falls back to
                // bone-based placement.
                if (cache.AnimalRenderers.Length > 0) return;
                cache.AnimalVisual = null;
            }
            GameObject visual = carrier.GetVisual();
            if (visual == null) return;
            // The body model's root bone is searched first; the visual's transform is used when no
            // root bone is available.
            Transform skeleton = carrier.m_visEquipment != null && carrier.m_visEquipment.m_bodyModel != null ? carrier.m_visEquipment.m_bodyModel.rootBone : null;
            if (skeleton == null) skeleton = visual.transform;
            Transform[] transforms = skeleton.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in transforms)
            {
                if (t == null) continue;
                // Only the first transform with each name is kept, and the loop stops once all
                // five are found.
                if (cache.Head == null && t.name == "Head") cache.Head = t;
                else if (cache.Spine == null && t.name == "Spine2") cache.Spine = t;
                else if (cache.Hips == null && t.name == "Hips") cache.Hips = t;
                else if (cache.LeftShoulder == null && t.name == "LeftShoulder") cache.LeftShoulder = t;
                else if (cache.RightShoulder == null && t.name == "RightShoulder") cache.RightShoulder = t;
                if (cache.Head != null && cache.Spine != null && cache.Hips != null && cache.LeftShoulder != null && cache.RightShoulder != null) break;
            }
        }

        /// <summary>
        /// Race size used for the mount rule and the seat height. Exact keys are compared
        /// case-sensitively, except the "LNE_Ulfbjorn:" prefix; any unlisted or missing key is
        /// Medium.
        /// </summary>
        private static MountSize GetMountSize(Player player)
        {
            string key = GetProfileKey(player) ?? "";
            if (key == "LNE_Goblin" || key == "LNE_GoblinHumanoid" || key == "LNE_Fuling" || key == "LNE_FulingRace" || key == "LNE_Enano" || key == "LNE_Dvergr" || key == "LNE_DvergrEspecial") return MountSize.Small;
            if (key == "LNE_Jotun" || key == "LNE_Muspelheim" || key == "LNE_Niflborn") return MountSize.Giant;
            if (key == "LNE_Tauren" || key == "LNE_Minotaur" || key == "LNE_Troll" || key == "LNE_Naturaltroll" || key == "LNE_Draenei" || key.StartsWith("LNE_Ulfbjorn:", StringComparison.OrdinalIgnoreCase) || key == "LNE_Werewolf:Transformed") return MountSize.Large;
            return MountSize.Medium;
        }

        /// <summary>
        /// Order matters: sizes are compared and subtracted as integers, Small = 0 up to Giant = 3.
        /// </summary>
        private enum MountSize { Small, Medium, Large, Giant }

        /// <summary>
        /// Seat anchors found by RebuildAnchor for one carrier; NextRefresh is the Time.time of the
        /// next rebuild.
        /// </summary>
        private sealed class AnchorCache
        {
            internal Transform Head, Spine, Hips, LeftShoulder, RightShoulder, AnimalVisual;
            internal Renderer[] AnimalRenderers;
            internal float NextRefresh;
        }

        // Temporary pose applied after the body position is known.
        private sealed class SeatPose
        {
            internal Player Rider;
            internal Transform Skeleton, Hips, LeftThigh, RightThigh, LeftShin, RightShin, LeftFoot, RightFoot, LeftToe, RightToe;
            /// <summary>
            /// Local leg rotations captured when the pose was created; RestoreSeatPose writes them
            /// back.
            /// </summary>
            internal Quaternion LeftThighRest, RightThighRest, LeftShinRest, RightShinRest, LeftFootRest, RightFootRest;
            internal Animator Animator;
            /// <summary>
            /// True when the animator has a bool parameter named onGround, so SetBool is only
            /// called when it exists.
            /// </summary>
            internal bool HasOnGroundBool;
        }

        /// <summary>
        /// The colliders are stored as well as the players, so a changed collider is detected and
        /// the exact colliders that were ignored are the ones restored.
        /// </summary>
        private sealed class CollisionPair
        {
            internal Player Rider, Carrier;
            internal Collider RiderCollider, CarrierCollider;
        }

        /// <summary>
        /// Patches the run, jog and walk speed getters found by reflection so that a carrier's
        /// speed is multiplied by its factor in CarrierSpeedFactors.
        /// </summary>
        [HarmonyPatch]
        private static class CarrierWeightSpeedPatch
        {
            /// <summary>
            /// If no getter matches, Harmony skips this patch instead of failing.
            /// </summary>
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) return true; // One live movement getter must bind.
                return false;
            }

            /// <summary>
            /// For each group, the first name that resolves on Player, or else on Character, is
            /// yielded, so there is at most one method per group and no method is yielded twice.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                HashSet<MethodBase> seen = new HashSet<MethodBase>();
                string[][] groups = new string[][] {
                    new string[] { "GetRunSpeedFactor", "GetRunSpeed" },
                    new string[] { "GetJogSpeedFactor", "GetJogSpeed" },
                    new string[] { "GetWalkSpeedFactor", "GetWalkSpeed" }
                };
                foreach (string[] names in groups)
                {
                    foreach (string name in names)
                    {
                        MethodBase method = FindMovementMethod(typeof(Player), name) ?? FindMovementMethod(typeof(Character), name);
                        if (method != null)
                        {
                            // Two groups resolving to the same method would wrap it twice and
                            // apply the factor twice.
                            if (!seen.Add(method)) break; // Never wrap the same movement core twice.
                            yield return method;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Multiplies the getter's result for players with an entry; a factor of 0.85 turns a
            /// speed of 7 into 5.95.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                Player player = __instance as Player;
                if (player == null || _weightSlowdownEnabled == null || !_weightSlowdownEnabled.Value) return;
                float factor;
                if (CarrierSpeedFactors.TryGetValue(player.GetPlayerID(), out factor)) __result *= factor;
            }
        }

        /// <summary>
        /// Adds the lnemount console command once the game's terminal is initialized.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class MountCalibrationCommandPatch
        {
            /// <summary>
            /// InitTerminal can run more than once, and the command is created only on the first
            /// call.
            /// </summary>
            private static bool _registered;
            /// <summary>
            /// The patch applies only if Terminal has an InitTerminal method.
            /// </summary>
            private static bool Prepare() => AccessTools.Method(typeof(Terminal), "InitTerminal") != null;
            private static void Postfix()
            {
                if (_registered) return;
                _registered = true;
                Terminal.ConsoleEvent mountCommand = RunCalibrationCommand;
                new Terminal.ConsoleCommand("lnemount", "Calibrar montura: lnemount [info|pos X Y Z|move X Y Z|up/down/back/forward/left/right N|reset|save|help]", mountCommand);
            }
        }

        /// <summary>
        /// Handles lnemount. Args[0] is the command itself, so Args[1] is the action, and "info" is
        /// used when none is given. Changes go only into CalibrationOffsets and show up in the
        /// local seat at once.
        /// </summary>
        private static void RunCalibrationCommand(Terminal.ConsoleEventArgs args)
        {
            string action = args.Args.Length >= 2 ? args.Args[1].ToLowerInvariant() : "info";
            if (action == "help" || action == "ayuda") {
                MountLog(args, "[LNE MountCal] SUBETE a un jugador o mira al transportador al abrir la consola F5.");
                MountLog(args, "[LNE MountCal] lnemount info -> prefab, forma, posicion automatica, offset y posicion final.");
                MountLog(args, "[LNE MountCal] lnemount pos X Y Z -> offset LOCAL exacto: admite negativos, ej. 0 -0.10 -0.05.");
                MountLog(args, "[LNE MountCal] Montado calibra Transportador|Pasajero; solo calibra la raza base.");
                MountLog(args, "[LNE MountCal] lnemount move X Y Z -> suma esos metros al offset actual.");
                MountLog(args, "[LNE MountCal] lnemount up/down/back/forward/left/right 0.05 -> mueve 5 cm.");
                MountLog(args, "[LNE MountCal] lnemount reset -> recupera offset del cfg para esta raza, sin tocar el cfg.");
                MountLog(args, "[LNE MountCal] lnemount save -> linea lista para RaceSeatOffsets y para compartir en el log.");
                MountLog(args, "[LNE MountCal] lnemount info -> también muestra peso, fuerza y reducción de velocidad de la pareja.");
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null) {
                MountLog(args, "[LNE MountCal] Entra al mundo antes de calibrar.");
                return;
            }
            // Use the current mount. If not mounted, use the player under the crosshair, else yourself.
            Player carrier = _localCarrierId != 0L ? Player.GetPlayer(_localCarrierId) : null;
            if (carrier == null) carrier = local.GetHoverCreature() as Player;
            if (carrier == null) carrier = local;
            string profile = GetProfileKey(carrier);
            // The local player counts as passenger unless it is its own carrier, in which case
            // only the carrier's own profile is calibrated.
            Player passenger = carrier == local ? null : local;
            string passengerKey = passenger != null ? GetProfileKey(passenger) : null;
            // With both keys known, the pair key "Carrier|Passenger" is used; otherwise the
            // carrier's key alone.
            string calibrationProfile = !string.IsNullOrEmpty(profile) && !string.IsNullOrEmpty(passengerKey)
                ? profile + "|" + passengerKey : profile;
            UpdateProfileOffsets();
            if (string.IsNullOrWhiteSpace(calibrationProfile)) {
                MountLog(args, "[LNE MountCal] Jugador=" + carrier.GetPlayerName() + " | Prefab racial no detectado en ZDO. Comprueba que la raza esté equipada.");
                return;
            }
            // "pos" sets the offset directly; "move" and "add" add the numbers to the current
            // effective offset, so (0, 0.88, 0) plus move 0 0.1 0 becomes (0, 0.98, 0).
            if (action == "pos" || action == "move" || action == "add") {
                float x, y, z;
                if (args.Args.Length != 5 || !TryMountNumber(args.Args[2], out x) || !TryMountNumber(args.Args[3], out y) || !TryMountNumber(args.Args[4], out z)) {
                    MountLog(args, "[LNE MountCal] Uso: lnemount " + action + " 0 0.10 -0.03");
                    return;
                }
                Vector3 value = new Vector3(x, y, z);
                if (action != "pos") value += GetEffectiveOffset(calibrationProfile); // relative to current offset
                SetCalibrationOffset(args, calibrationProfile, value);
            }
            else if (action == "up" || action == "down" || action == "back" || action == "forward" || action == "left" || action == "right") {
                float amount;
                // Step size must be 0–2 m; the direction comes from the action, not the sign.
                if (args.Args.Length != 3 || !TryMountNumber(args.Args[2], out amount) || amount < 0f || amount > 2f) {
                    MountLog(args, "[LNE MountCal] Uso: lnemount " + action + " 0.05  (metros positivos)");
                    return;
                }
                Vector3 delta = Vector3.zero;
                switch (action) {
                    case "up": delta.y = amount; break;
                    case "down": delta.y = -amount; break;
                    // Local Z is forward, so "back" lowers Z and "left" lowers X.
                    case "back": delta.z = -amount; break;
                    case "forward": delta.z = amount; break;
                    case "left": delta.x = -amount; break;
                    case "right": delta.x = amount; break;
                }
                SetCalibrationOffset(args, calibrationProfile, GetEffectiveOffset(calibrationProfile) + delta);
            }
            else if (action == "reset") {
                // Only the local preview is removed; the configured or built-in offset applies
                // again.
                CalibrationOffsets.Remove(calibrationProfile);
                MountLog(args, "[LNE MountCal] Previsualizacion restaurada para " + calibrationProfile + ".");
            }
            else if (action != "info" && action != "log" && action != "save") {
                MountLog(args, "[LNE MountCal] Comando desconocido. Usa: lnemount help");
                return;
            }
            PrintMountCalibration(args, carrier, passenger, calibrationProfile, action == "save");
        }

        /// <summary>
        /// Stores a preview offset only if every axis is within ±5 m; otherwise nothing changes and
        /// an error is printed.
        /// </summary>
        private static void SetCalibrationOffset(Terminal.ConsoleEventArgs args, string profile, Vector3 offset)
        {
            if (Mathf.Abs(offset.x) > 5f || Mathf.Abs(offset.y) > 5f || Mathf.Abs(offset.z) > 5f) {
                MountLog(args, "[LNE MountCal] Error: offset fuera del rango de -5 a +5 metros.");
                return;
            }
            CalibrationOffsets[profile] = offset;
            MountLog(args, "[LNE MountCal] Vista previa LOCAL aplicada a " + profile + ": " + FormatMountVector(offset));
        }

        /// <summary>
        /// Commas are turned into dots before parsing, so "0,05" reads as 0.05; NaN and infinity
        /// are refused.
        /// </summary>
        private static bool TryMountNumber(string input, out float number)
        {
            bool ok = float.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
            return ok && !float.IsNaN(number) && !float.IsInfinity(number);
        }

        /// <summary>
        /// Three decimals in invariant culture, so printed values can be pasted back into config or
        /// commands.
        /// </summary>
        private static string FormatMountNumber(float value) => value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        private static string FormatMountVector(Vector3 value) => "(" + FormatMountNumber(value.x) + ", " + FormatMountNumber(value.y) + ", " + FormatMountNumber(value.z) + ")";
        private static string FormatMountConfig(Vector3 value) => FormatMountNumber(value.x) + "," + FormatMountNumber(value.y) + "," + FormatMountNumber(value.z);

        /// <summary>
        /// Prints the profile, sizes, weight penalty and seat positions for the pairing. The
        /// automatic seat is recovered by subtracting the offset for the given profile key only.
        /// With includeConfig, it also prints a complete RaceSeatOffsets line.
        /// </summary>
        private static void PrintMountCalibration(Terminal.ConsoleEventArgs args, Player carrier, Player passenger, string profile, bool includeConfig)
        {
            Vector3 finalSeat = GetSeatWorld(carrier, passenger);
            Vector3 offset = GetEffectiveOffset(profile);
            Vector3 automaticSeat = finalSeat - carrier.transform.TransformDirection(offset);
            Vector3 localSeat = carrier.transform.InverseTransformPoint(finalSeat);
            bool preview = CalibrationOffsets.ContainsKey(profile);
            MountLog(args, "[LNE MountCal] Jugador=" + carrier.GetPlayerName() + " | Prefab/Forma=" + profile + " | " + (preview ? "PRUEBA LOCAL" : "CONFIG SERVIDOR"));
            MountLog(args, "[LNE MountCal] Transportador=" + GetProfileKey(carrier) + " (" + GetMountSize(carrier) + ")" + (passenger != null ? " | Pasajero=" + GetProfileKey(passenger) + " (" + GetMountSize(passenger) + ")" : ""));
            if (passenger != null)
            {
                float rideWeight = GetRiderWeight(passenger);
                float strength = GetCarrierStrength(carrier);
                // The percentage comes from the same factor the speed patch uses; a factor of 0.85
                // prints 85% speed and a 15% penalty.
                float penaltyPercent = (1f - CalculateCarrierSpeedFactor(carrier, passenger)) * 100f;
                MountLog(args, "[LNE MountPeso] Pasajero=" + GetProfileKey(passenger) + " | Peso=" + FormatMountNumber(rideWeight)
                    + " | Transportador=" + GetProfileKey(carrier) + " | Fuerza=" + FormatMountNumber(strength)
                    + " | Velocidad=" + FormatMountNumber(100f - penaltyPercent) + "% (penalizacion=" + FormatMountNumber(penaltyPercent) + "%)" + (_weightSlowdownEnabled != null && _weightSlowdownEnabled.Value ? "" : " [DESACTIVADO]"));
                MountLog(args, "[LNE MountCal] Posicion raiz del pasajero (calculada con Hips) = " + FormatMountVector(RootPositionForSeat(passenger, finalSeat)));
            }
            MountLog(args, "[LNE MountCal] Offset local X(derecha), Y(arriba), Z(delante) = " + FormatMountVector(offset) + " metros");
            MountLog(args, "[LNE MountCal] Asiento automatico (mundo) = " + FormatMountVector(automaticSeat) + " | Asiento final (mundo) = " + FormatMountVector(finalSeat));
            MountLog(args, "[LNE MountCal] Asiento final relativo a la raiz del transportador = " + FormatMountVector(localSeat) + " | escala=" + FormatMountVector(carrier.transform.lossyScale));
            MountLog(args, "[LNE MountCal] PARA ENVIARME: " + profile + ":" + FormatMountConfig(offset));
            if (!includeConfig) return;
            // The configured offsets are merged with the previews, previews win for the same key,
            // and the keys are sorted so the printed line is stable.
            Dictionary<string, Vector3> effective = new Dictionary<string, Vector3>(ProfileOffsets, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Vector3> pair in CalibrationOffsets) effective[pair.Key] = pair.Value;
            List<string> keys = new List<string>(effective.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> entries = new List<string>();
            foreach (string key in keys) entries.Add(key + ":" + FormatMountConfig(effective[key]));
            MountLog(args, "[LNE MountCal] RaceSeatOffsets = " + string.Join(";", entries.ToArray()));
            MountLog(args, "[LNE MountCal] Esta es una previsualizacion local. Para sincronizar a todos,");
            MountLog(args, "[LNE MountCal] copia la linea al cfg del servidor o incorporala como perfil definitivo.");
        }

        /// <summary>
        /// Each message goes both to the terminal that ran the command and to the plugin log.
        /// </summary>
        private static void MountLog(Terminal.ConsoleEventArgs args, string message)
        {
            args.Context.AddString(message);
            ObleToPlugin.ObleToLogger.LogInfo(message);
        }

        /// <summary>
        /// Returning false skips the game's Jump for the locally mounted player; any other
        /// character jumps normally.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Jump")]
        private static class Character_Jump_NoPassengerJumpPatch
        {
            // Only block the local controlled player. Remote jumps still use Valheim behavior.
            private static bool Prefix(Character __instance)
            {
                Player player = __instance as Player;
                return player == null || !IsMountedLocally(player);
            }
        }

        // Stop controls before MovementController consumes move/jump/dodge input.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_MountCombatPatch
        {
            /// <summary>
            /// First priority, so later patches and the game's own code see the cleared inputs.
            /// Movement, jump, dodge, crouch and run are always cleared; attack and block inputs
            /// only when passenger combat is disabled.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool dodge, ref bool crouch,
                ref bool run, ref bool autoRun, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
            {
                if (!IsMountedLocally(__instance)) return;
                movedir = Vector3.zero;
                jump = dodge = crouch = run = autoRun = false;
                if (_allowCombat != null && !_allowCombat.Value) { attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false; }
            }
        }

        /// <summary>
        /// True only for the local player, after Init, and while the cached carrier ID matches the
        /// one in its ZDO.
        /// </summary>
        private static bool IsMountedLocally(Player p) => _initialized && p != null && p == Player.m_localPlayer && _localCarrierId != 0L && ReadCarrierId(p) == _localCarrierId;

        /// <summary>
        /// Root position that puts the rider's hips on the seat: seat minus the current
        /// hips-to-root offset. With hips 1.0 m above the root and a seat at y = 3, the root goes
        /// to y = 2. Without hips the root is placed on the seat.
        /// </summary>
        private static Vector3 RootPositionForSeat(Player rider, Vector3 seatWorld)
        {
            SeatPose pose = FindOrCreatePose(rider);
            if (pose == null || pose.Hips == null) return seatWorld;
            return seatWorld - (pose.Hips.position - rider.transform.position);
        }

        /// <summary>
        /// Returns the cached pose while the rider, hips and skeleton root are unchanged. Otherwise
        /// it restores the old rotations and builds a new pose from the rider's current skeleton.
        /// </summary>
        private static SeatPose FindOrCreatePose(Player rider)
        {
            if (rider == null) return null;
            long id = rider.GetPlayerID();
            if (id <= 0L) return null;
            Transform skeleton = rider.m_visEquipment != null && rider.m_visEquipment.m_bodyModel != null ? rider.m_visEquipment.m_bodyModel.rootBone : null;
            SeatPose current;
            if (SeatPoses.TryGetValue(id, out current) && current.Rider == rider && current.Hips != null && current.Skeleton == skeleton && skeleton != null) return current;
            // A stale pose is restored before it is replaced, so its bones do not keep the bent
            // rotations.
            if (current != null) RestoreSeatPose(current);
            // Without a skeleton no pose can be built, and any old entry is removed.
            if (skeleton == null) { SeatPoses.Remove(id); return null; }
            SeatPose pose = new SeatPose { Rider = rider, Skeleton = skeleton };
            foreach (Transform t in skeleton.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                // Bones are matched by exact name; if a name occurs more than once, the last one
                // found is kept.
                switch (t.name) {
                    case "Hips": pose.Hips = t; break;
                    case "LeftUpLeg": pose.LeftThigh = t; break;
                    case "RightUpLeg": pose.RightThigh = t; break;
                    case "LeftLeg": pose.LeftShin = t; break;
                    case "RightLeg": pose.RightShin = t; break;
                    case "LeftFoot": pose.LeftFoot = t; break;
                    case "RightFoot": pose.RightFoot = t; break;
                    case "LeftToeBase": pose.LeftToe = t; break;
                    case "RightToeBase": pose.RightToe = t; break;
                }
            }
            pose.Animator = rider.m_zanim != null ? rider.m_zanim.m_animator : null;
            if (pose.Animator != null)
                foreach (AnimatorControllerParameter p in pose.Animator.parameters)
                    if (p.name == "onGround" && p.type == AnimatorControllerParameterType.Bool) { pose.HasOnGroundBool = true; break; }
            // Rest rotations are whatever the animator had set when the pose was created; missing
            // bones get identity, which RestoreSeatPose never writes.
            pose.LeftThighRest = pose.LeftThigh != null ? pose.LeftThigh.localRotation : Quaternion.identity;
            pose.RightThighRest = pose.RightThigh != null ? pose.RightThigh.localRotation : Quaternion.identity;
            pose.LeftShinRest = pose.LeftShin != null ? pose.LeftShin.localRotation : Quaternion.identity;
            pose.RightShinRest = pose.RightShin != null ? pose.RightShin.localRotation : Quaternion.identity;
            pose.LeftFootRest = pose.LeftFoot != null ? pose.LeftFoot.localRotation : Quaternion.identity;
            pose.RightFootRest = pose.RightFoot != null ? pose.RightFoot.localRotation : Quaternion.identity;
            SeatPoses[id] = pose;
            return pose;
        }

        /// <summary>
        /// Rotates the parent bone in world space so the parent-to-child direction points along
        /// desired. Near-zero vectors are ignored to avoid an undefined rotation.
        /// </summary>
        private static void AimBone(Transform parent, Transform child, Vector3 desired)
        {
            if (parent == null || child == null || desired.sqrMagnitude < 0.0001f) return;
            Vector3 current = child.position - parent.position;
            if (current.sqrMagnitude < 0.0001f) return;
            parent.rotation = Quaternion.FromToRotation(current, desired) * parent.rotation;
        }

        /// <summary>
        /// Marks the rider as posed this frame, optionally forces the animator's onGround bool, and
        /// bends the legs into a seat unless procedural sitting is off.
        /// </summary>
        private static void ApplySeatedPose(Player rider)
        {
            SeatPose pose = FindOrCreatePose(rider);
            if (pose == null) return;
            long poseId = rider.GetPlayerID();
            // Added even when procedural sitting is off, so LateTick does not treat the pose as
            // stale.
            ActivePoseIds.Add(poseId);
            if (_groundedRiderVisual != null && _groundedRiderVisual.Value && pose.Animator != null && pose.HasOnGroundBool)
                pose.Animator.SetBool("onGround", true);
            // With procedural sitting off, the rest rotations are written back and the legs are
            // left unchanged.
            if (_proceduralSit == null || !_proceduralSit.Value) { RestoreSeatPose(pose); return; }
            Vector3 forward = rider.transform.forward;
            Vector3 up = rider.transform.up;
            Vector3 right = rider.transform.right;
            // Thighs point forward, slightly down and outward: for the left leg forward − 0.17 up
            // − 0.17 right. Thighs are aimed before shins because the shin and foot positions
            // depend on them.
            AimBone(pose.LeftThigh, pose.LeftShin, forward - up * 0.17f - right * 0.17f);
            AimBone(pose.RightThigh, pose.RightShin, forward - up * 0.17f + right * 0.17f);
            // Shins point down and slightly forward, and feet then point straight forward toward
            // the toes.
            AimBone(pose.LeftShin, pose.LeftFoot, -up + forward * 0.08f);
            AimBone(pose.RightShin, pose.RightFoot, -up + forward * 0.08f);
            AimBone(pose.LeftFoot, pose.LeftToe, forward);
            AimBone(pose.RightFoot, pose.RightToe, forward);
        }

        /// <summary>
        /// Writes back the captured local rotations of thighs, shins and feet; toes and hips are
        /// never changed, so they are not restored.
        /// </summary>
        private static void RestoreSeatPose(SeatPose pose)
        {
            if (pose == null) return;
            if (pose.LeftThigh != null) pose.LeftThigh.localRotation = pose.LeftThighRest;
            if (pose.RightThigh != null) pose.RightThigh.localRotation = pose.RightThighRest;
            if (pose.LeftShin != null) pose.LeftShin.localRotation = pose.LeftShinRest;
            if (pose.RightShin != null) pose.RightShin.localRotation = pose.RightShinRest;
            if (pose.LeftFoot != null) pose.LeftFoot.localRotation = pose.LeftFootRest;
            if (pose.RightFoot != null) pose.RightFoot.localRotation = pose.RightFootRest;
        }

        /// <summary>
        /// Restores every known pose and forgets them, so the next LateTick builds fresh poses.
        /// </summary>
        private static void RestoreAllSeatPoses()
        {
            foreach (SeatPose pose in SeatPoses.Values) RestoreSeatPose(pose);
            SeatPoses.Clear();
            ActivePoseIds.Clear();
        }

        /// <summary>
        /// Shows a centered message on this player's screen in the language LNE_Localization.Select
        /// picks, unless ShowMountMessages is off.
        /// </summary>
        private static void Say(Player player, string spanish, string english)
        {
            if (_showMessages != null && !_showMessages.Value) return;
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center, LNE_Localization.Select(spanish, english));
        }
    }
}
