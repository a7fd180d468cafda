/*
 * Gives a player who counts as a dwarf a small HUD radar that points to the nearest copper or
 * silver ore deposit, once the matching boss kill is on record for that player. Harmony postfixes
 * on Player.Awake and Player.OnSpawned attach one DwarfOreRadarController per player, and a
 * Character.OnDeath postfix writes a per-player flag into m_customData and shows a message when
 * Eikthyr or Bonemass dies near the local player. The controller works only for the local player:
 * it rechecks race twice a second, redraws the HUD every frame and rescans physics every
 * ScanInterval seconds. Each scan resolves colliders to deposit transforms by exact prefab name
 * and keeps the closest one.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_DwarfOreRadar
    {
        internal const string Version = "4-DWARF-EXACT-PREFABS-GOBLIN-RADAR-UI";
        private const string RadarIconFileName = "LNE_GoblinGoldCompassIcon.png";
        private const string EikthyrPersonalKey = "LNE_Dwarf_Eikthyr";
        private const string BonemassPersonalKey = "LNE_Dwarf_Bonemass";
        /// <summary>
        /// Maximum distance in meters between the local player and a dying boss for the kill to be
        /// recorded for that player.
        /// </summary>
        private const float BossCreditRange = 100f;
        /// <summary>
        /// Radius in meters of the physics sphere used by each scan, and also the starting cutoff
        /// for the nearest-deposit search.
        /// </summary>
        private const float ScanRadius = 35f;
        private const float ScanInterval = 2f;
        /// <summary>
        /// Size of the shared collider buffer; any hits past this many in one scan are dropped by
        /// OverlapSphereNonAlloc.
        /// </summary>
        private const int ColliderCapacity = 160;

        /// <summary>
        /// Scratch buffer reused by every scan so the query allocates nothing; its contents are
        /// only valid up to the count returned by the latest scan.
        /// </summary>
        private static readonly Collider[] ScanColliders = new Collider[ColliderCapacity];
        /// <summary>
        /// Instance ids of deposits already measured in the current scan; several colliders of one
        /// rock resolve to the same transform, and this set makes each deposit count once. It is
        /// cleared at the start of every scan.
        /// </summary>
        private static readonly HashSet<int> SeenDeposits = new HashSet<int>();

        /// <summary>
        /// None marks "no target"; Copper and Silver select the unlock flag, the message text and
        /// the distance colour.
        /// </summary>
        private enum OreKind
        {
            None = 0,
            Copper = 1,
            Silver = 2
        }

        // No creamos HUD al iniciar: solo aseguramos el runtime ligero al spawnear/awake del jugador.
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_DwarfOreRadarPatch
        {
            /// <summary>
            /// Runs after Player.Awake so the radar controller exists as early as possible;
            /// EnsureController makes a repeat call harmless.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                EnsureController(__instance);
            }
        }

        /// <summary>
        /// A second entry point for when the player spawns; the duplicate check in EnsureController
        /// keeps this from adding a second controller.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_DwarfOreRadarPatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureController(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_DwarfOreProgressPatch
        {
            /// <summary>
            /// Last priority makes this postfix run after other postfixes on OnDeath.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                // Only the local player can earn credit, and only while alive, counted as a dwarf
                // by LNE_DwarfRacialPassive, and within BossCreditRange of the dead character.
                if (__instance == null) return;

                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !LNE_DwarfRacialPassive.IsDwarf(player)) return;

                if (Vector3.Distance(player.transform.position, __instance.transform.position) > BossCreditRange) return;

                // Falls back to the component's own name when gameObject is null; CleanUnityName
                // strips a trailing "(Clone)" so spawned instances match, e.g. "Eikthyr(Clone)"
                // becomes "Eikthyr".
                string bossName = CleanUnityName(__instance.gameObject != null ? __instance.gameObject.name : __instance.name);

                // Matching is by case-insensitive substring, so any dead character whose name
                // contains the boss name takes this branch.
                if (IsEikthyr(bossName))
                {
                    // SetPersonalProgress returns true only on the first recording, so the unlock
                    // message shows once per character and not on every later kill.
                    if (SetPersonalProgress(player, EikthyrPersonalKey))
                    {
                        player.Message(MessageHud.MessageType.Center,
                            IsSpanish()
                                ? "SENTIDO DE LA PIEDRA: ahora percibes yacimientos de cobre."
                                : LNE_Localization.English("STONE SENSE: you can now sense copper deposits."));
                    }
                }
                else if (IsBonemass(bossName))
                {
                    if (SetPersonalProgress(player, BonemassPersonalKey))
                    {
                        player.Message(MessageHud.MessageType.Center,
                            IsSpanish()
                                ? "SENTIDO DE LA PIEDRA: ahora percibes vetas de plata."
                                : LNE_Localization.English("STONE SENSE: you can now sense silver veins."));
                    }
                }
            }
        }

        /// <summary>
        /// Adds the controller to the player's GameObject unless one is already there; null players
        /// are ignored.
        /// </summary>
        private static void EnsureController(Player player)
        {
            if (player == null) return;
            if (player.GetComponent<DwarfOreRadarController>() != null) return;
            player.gameObject.AddComponent<DwarfOreRadarController>();
        }

        /// <summary>
        /// Stores "1" under key in the player's m_customData, creating the dictionary if needed.
        /// Returns false when the key already holds "1" (ordinal compare), when the arguments are
        /// empty, or when anything throws, and true only when the flag was newly written.
        /// </summary>
        private static bool SetPersonalProgress(Player player, string key)
        {
            if (player == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                string current;
                if (player.m_customData.TryGetValue(key, out current) && string.Equals(current, "1", StringComparison.Ordinal)) return false;
                player.m_customData[key] = "1";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlock checks are delegated to LNE_DwarfRacialPassive.HasPersonalBoss with the boss
        /// name.
        /// </summary>
        private static bool CopperUnlocked(Player player)
        {
            return LNE_DwarfRacialPassive.HasPersonalBoss(player, "Eikthyr");
        }

        private static bool SilverUnlocked(Player player)
        {
            return LNE_DwarfRacialPassive.HasPersonalBoss(player, "Bonemass");
        }

        /// <summary>
        /// Returns the closest allowed deposit inside ScanRadius, with its kind and instance id.
        /// Every collider in the sphere, triggers included, on all layers, is resolved to a
        /// deposit; locked kinds and repeats are skipped, and the smallest squared distance from
        /// the player to the deposit's own position wins. The outputs are None/null/0 when nothing
        /// qualifies.
        /// </summary>
        private static bool TryFindNearestDeposit(Player player, bool copperUnlocked, bool silverUnlocked, out Transform nearest, out OreKind nearestKind, out int nearestId)
        {
            nearest = null;
            nearestKind = OreKind.None;
            nearestId = 0;

            if (player == null) return false;

            // Reset per scan so ids from a previous scan do not hide deposits found this time.
            SeenDeposits.Clear();
            int count = 0;
            try
            {
                count = Physics.OverlapSphereNonAlloc(
                    player.transform.position,
                    ScanRadius,
                    ScanColliders,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Collide);
            }
            catch { return false; }

            // No hits, or a failed query, means no target.
            if (count <= 0) return false;

            // Starting from the radius squared (35 * 35 = 1225) drops deposits whose pivot lies
            // outside the sphere even though one of their colliders reached into it; the strict
            // comparison below also drops one at exactly 35 m.
            float bestSqr = ScanRadius * ScanRadius;
            // Defensive cap so the loop never reads past the buffer even if count were larger.
            int capped = Mathf.Min(count, ScanColliders.Length);
            for (int i = 0; i < capped; i++)
            {
                Collider c = ScanColliders[i];
                if (c == null) continue;

                Transform deposit;
                OreKind kind;
                if (!TryResolveNaturalDeposit(c, out deposit, out kind)) continue;
                if (kind == OreKind.Copper && !copperUnlocked) continue;
                if (kind == OreKind.Silver && !silverUnlocked) continue;

                int id = deposit.GetInstanceID();
                if (!SeenDeposits.Add(id)) continue;

                Vector3 delta = deposit.position - player.transform.position;
                float sqr = delta.sqrMagnitude;
                if (sqr >= bestSqr) continue;

                bestSqr = sqr;
                nearest = deposit;
                nearestKind = kind;
                nearestId = id;
            }

            return nearest != null;
        }

        /// <summary>
        /// Turns a collider into the transform of a natural copper or silver deposit. Colliders
        /// under an ItemDrop or a Container are rejected first, so dropped ore and storage never
        /// count. The first pass walks from the collider up through at most 8 transforms (itself
        /// included) looking for an exact deposit prefab name; the second pass, used only when that
        /// fails, looks within the same 8 levels for a transform carrying a MineRock-named
        /// component and checks it plus up to 3 parents by name.
        /// </summary>
        private static bool TryResolveNaturalDeposit(Collider collider, out Transform deposit, out OreKind kind)
        {
            deposit = null;
            kind = OreKind.None;
            if (collider == null) return false;

            try
            {
                // Lookup errors here are swallowed and the collider is still examined by name.
                if (collider.GetComponentInParent<ItemDrop>() != null || collider.GetComponentInParent<Container>() != null) return false;
            }
            catch { }

            // Primero priorizamos el nombre exacto del prefab natural, subiendo por los padres del collider.
            Transform primary = collider.transform;
            for (int depth = 0; primary != null && depth < 8; primary = primary.parent, depth++)
            {
                string primaryName = CleanUnityName(primary.name).ToLowerInvariant();
                bool primaryCopper = IsCopperDepositPrefab(primaryName);
                bool primarySilver = IsSilverDepositPrefab(primaryName);
                if (!primaryCopper && !primarySilver) continue;

                // No seguimos subiendo por encima del prefab natural encontrado.
                deposit = primary;
                // If a name matched both lists copper would win, but the two name lists share no
                // entry.
                kind = primaryCopper ? OreKind.Copper : OreKind.Silver;
                return true;
            }

            // Respaldo para versions/modelos futuros: solo en el prefab exacto que contiene el componente MineRock.
            Transform sibling = collider.transform;
            for (int depth = 0; sibling != null && depth < 8; sibling = sibling.parent, depth++)
            {
                if (!HasMineRockComponent(sibling)) continue;

                // Example: a MineRock node named "rock4_copper_frac(Clone)" under a parent "Root"
                // yields "rock4_copper_frac|root", which the copper check below accepts.
                string names = CollectNames(sibling, 4);
                if (LooksLikeCopperDeposit(names))
                {
                    deposit = sibling;
                    kind = OreKind.Copper;
                    return true;
                }

                if (LooksLikeSilverDeposit(names))
                {
                    deposit = sibling;
                    kind = OreKind.Silver;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches by type name so any component whose class name contains "MineRock", in any case,
        /// qualifies without referencing the type directly; lookup errors yield false.
        /// </summary>
        private static bool HasMineRockComponent(Transform transform)
        {
            if (transform == null) return false;

            try
            {
                Component[] components = transform.GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null) continue;
                    string componentType = component.GetType().Name ?? "";
                    if (componentType.IndexOf("MineRock", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Joins the cleaned, lower-cased names of start and up to maxDepth-1 ancestors with "|",
        /// nearest first; a null start gives an empty string.
        /// </summary>
        private static string CollectNames(Transform start, int maxDepth)
        {
            if (start == null) return "";

            string names = "";
            Transform t = start;
            for (int depth = 0; t != null && depth < maxDepth; t = t.parent, depth++)
            {
                if (names.Length > 0) names += "|";
                names += CleanUnityName(t.name).ToLowerInvariant();
            }

            return names;
        }

        /// <summary>
        /// Exact, case-insensitive match against the two copper rock prefab names; partial names do
        /// not match.
        /// </summary>
        private static bool IsCopperDepositPrefab(string cleanLowerName)
        {
            if (string.IsNullOrWhiteSpace(cleanLowerName)) return false;
            return string.Equals(cleanLowerName, "rock4_copper", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cleanLowerName, "rock4_copper_frac", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact, case-insensitive match against the two silver vein prefab names.
        /// </summary>
        private static bool IsSilverDepositPrefab(string cleanLowerName)
        {
            if (string.IsNullOrWhiteSpace(cleanLowerName)) return false;
            return string.Equals(cleanLowerName, "silvervein", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cleanLowerName, "silvervein_frac", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a CollectNames result on "|" and is true if any single segment is an exact copper
        /// prefab name.
        /// </summary>
        private static bool LooksLikeCopperDeposit(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string[] names = value.Split('|');
            for (int i = 0; i < names.Length; i++)
            {
                if (IsCopperDepositPrefab(names[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the copper check, but against the silver vein names.
        /// </summary>
        private static bool LooksLikeSilverDeposit(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string[] names = value.Split('|');
            for (int i = 0; i < names.Length; i++)
            {
                if (IsSilverDepositPrefab(names[i])) return true;
            }
            return false;
        }

        private static bool IsEikthyr(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf("Eikthyr", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsBonemass(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf("Bonemass", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims the name and removes one trailing "(Clone)", trimming again, so "Rock4_copper
        /// (Clone)" becomes "Rock4_copper"; null or blank input gives "".
        /// </summary>
        private static string CleanUnityName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string result = value.Trim();
            if (result.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(0, result.Length - "(Clone)".Length).Trim();
            }
            return result;
        }

        /// <summary>
        /// True when the selected language name contains "span" in any case; a missing Localization
        /// instance or an exception means English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                string language = Localization.instance?.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language) && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Per-player MonoBehaviour that owns the target and the HUD. All timers use unscaled time,
        /// so they keep running while the game's time scale is changed. _trackedId and _trackedKind
        /// decide whether a new scan result counts as a new target.
        /// </summary>
        private sealed class DwarfOreRadarController : MonoBehaviour
        {
            private Player _player;
            private float _nextRaceCheck;
            private float _nextScan;
            private bool _isDwarf;
            private Transform _trackedDeposit;
            private OreKind _trackedKind;
            private int _trackedId;

            private GameObject _hudRoot;
            private Image _radarIcon;
            private RectTransform _radarMarker;
            private Text _distanceText;
            /// <summary>
            /// int.MinValue is a value no rounded distance can equal, so after a reset the next
            /// UpdateHud always writes the text.
            /// </summary>
            private int _lastRadarDistance = int.MinValue;

            private void Awake()
            {
                _player = GetComponent<Player>();
            }

            private void Update()
            {
                // Controllers sitting on other players' objects do nothing; only the one on
                // Player.m_localPlayer runs.
                if (_player == null || _player != Player.m_localPlayer) return;

                // Race is re-read at most every 0.5 s instead of every frame.
                if (Time.unscaledTime >= _nextRaceCheck)
                {
                    _nextRaceCheck = Time.unscaledTime + 0.50f;
                    _isDwarf = LNE_DwarfRacialPassive.IsDwarf(_player);
                }

                if (!_isDwarf || _player.IsDead())
                {
                    ClearTarget();
                    HideHud();
                    return;
                }

                // Runs every frame so the marker follows the player's turning between scans, which
                // happen only every ScanInterval seconds.
                UpdateHud();

                if (Time.unscaledTime < _nextScan) return;
                _nextScan = Time.unscaledTime + ScanInterval;

                bool copperUnlocked = CopperUnlocked(_player);
                bool silverUnlocked = SilverUnlocked(_player);
                // With neither boss recorded there is nothing to look for, so no physics query is
                // made.
                if (!copperUnlocked && !silverUnlocked)
                {
                    ClearTarget();
                    HideHud();
                    return;
                }

                Transform nearest;
                OreKind nearestKind;
                int nearestId;
                if (!TryFindNearestDeposit(_player, copperUnlocked, silverUnlocked, out nearest, out nearestKind, out nearestId))
                {
                    ClearTarget();
                    HideHud();
                    return;
                }

                // Because ClearTarget resets the id to 0 and the kind to None, the first deposit
                // found after a clear always counts as changed and shows the message again.
                bool targetChanged = nearestId != _trackedId || nearestKind != _trackedKind;
                _trackedDeposit = nearest;
                _trackedKind = nearestKind;
                _trackedId = nearestId;
                ShowHud();

                if (targetChanged)
                {
                    _player.Message(MessageHud.MessageType.Center,
                        IsSpanish()
                            ? nearestKind == OreKind.Copper
                                ? "Percibes un yacimiento de cobre..."
                                : "Percibes una veta de plata..."
                            : nearestKind == OreKind.Copper
                                ? LNE_Localization.English("You sense a copper deposit...")
                                : LNE_Localization.English("You sense a silver vein..."));
                }
            }

            /// <summary>
            /// Removes the HUD objects along with the controller.
            /// </summary>
            private void OnDestroy()
            {
                DestroyHud();
            }

            /// <summary>
            /// Forgets the target and resets the distance sentinel; the HUD objects are kept for
            /// reuse.
            /// </summary>
            private void ClearTarget()
            {
                _trackedDeposit = null;
                _trackedKind = OreKind.None;
                _trackedId = 0;
                _lastRadarDistance = int.MinValue;
            }

            /// <summary>
            /// Builds the HUD once under Hud.instance, which fills its parent, a diamond marker and
            /// a distance label, and leaves it hidden. If Hud.instance does not exist yet it
            /// returns without building, and UpdateHud calls it again next frame.
            /// </summary>
            private void EnsureHud()
            {
                if (_hudRoot != null || Hud.instance == null) return;

                _hudRoot = new GameObject("LNE_DwarfOreRadarHUD");
                _hudRoot.transform.SetParent(Hud.instance.transform, false);

                RectTransform rootRect = _hudRoot.AddComponent<RectTransform>();
                // Anchored and pivoted at the top centre of the HUD, 68x68 pixels, 105 pixels
                // below the top edge.
                rootRect.anchorMin = new Vector2(0.5f, 1f);
                rootRect.anchorMax = new Vector2(0.5f, 1f);
                rootRect.pivot = new Vector2(0.5f, 1f);
                rootRect.sizeDelta = new Vector2(68f, 68f);
                // Debajo del radar de monstruos de Valheim, sin tapar las barras ni el compass central.
                rootRect.anchoredPosition = new Vector2(0f, -105f);

                GameObject compassObject = CreateStretchedHudObject(_hudRoot.transform, "Compass");
                _radarIcon = compassObject.AddComponent<Image>();
                _radarIcon.raycastTarget = false;
                _radarIcon.preserveAspect = true;
                _radarIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(RadarIconFileName);
                // With no sprite loaded the compass area shows as a plain amber tint; UpdateHud
                // later replaces this colour with white at a pulsing alpha.
                _radarIcon.color = _radarIcon.sprite != null
                    ? Color.white
                    : new Color(0.92f, 0.66f, 0.18f, 0.78f);

                GameObject markerObject = new GameObject("DirectionMarker");
                markerObject.transform.SetParent(_hudRoot.transform, false);
                _radarMarker = markerObject.AddComponent<RectTransform>();
                _radarMarker.anchorMin = new Vector2(0.5f, 0.5f);
                _radarMarker.anchorMax = new Vector2(0.5f, 0.5f);
                _radarMarker.pivot = new Vector2(0.5f, 0.5f);
                _radarMarker.sizeDelta = new Vector2(8f, 8f);
                // Rotating the 8x8 square by 45 degrees draws it as a diamond.
                _radarMarker.localRotation = Quaternion.Euler(0f, 0f, 45f);

                Image markerImage = markerObject.AddComponent<Image>();
                markerImage.raycastTarget = false;
                markerImage.color = new Color(1f, 0.72f, 0.16f, 0.96f);
                Outline markerOutline = markerObject.AddComponent<Outline>();
                markerOutline.effectColor = new Color(0.12f, 0.06f, 0f, 0.92f);
                markerOutline.effectDistance = new Vector2(1f, -1f);

                GameObject distanceObject = new GameObject("Distance");
                distanceObject.transform.SetParent(_hudRoot.transform, false);
                RectTransform distanceRect = distanceObject.AddComponent<RectTransform>();
                // Anchors outside 0..1 make the label wider than the root (1.3 x 68, about 88 px)
                // and place it mostly below the root's bottom edge.
                distanceRect.anchorMin = new Vector2(-0.15f, -0.36f);
                distanceRect.anchorMax = new Vector2(1.15f, 0.02f);
                distanceRect.offsetMin = Vector2.zero;
                distanceRect.offsetMax = Vector2.zero;
                _distanceText = distanceObject.AddComponent<Text>();
                ConfigureHudText(_distanceText, 13, TextAnchor.MiddleCenter, new Color(1f, 0.78f, 0.28f, 0.96f));

                _hudRoot.SetActive(false);
            }

            /// <summary>
            /// Per-frame redraw: hides the HUD when there is no target, otherwise places the marker
            /// around the ring by the horizontal direction to the deposit, pulses the marker and
            /// icon, and refreshes the distance label only when the rounded meters change.
            /// </summary>
            private void UpdateHud()
            {
                EnsureHud();
                if (_hudRoot == null) return;

                if (_trackedDeposit == null || _trackedKind == OreKind.None)
                {
                    HideHud();
                    return;
                }

                ShowHud();

                Vector3 delta = _trackedDeposit.position - _player.transform.position;
                // Height is ignored, so both the distance and the direction are horizontal.
                delta.y = 0f;
                float distance = delta.magnitude;

                if (delta.sqrMagnitude > 0.001f && _radarMarker != null)
                {
                    // In the player's local frame x is right and z is forward, mapped to the UI's
                    // x and y. Example: a deposit straight ahead gives local (0, 0, 1), so the
                    // marker sits at (0, 23), the top of the ring; one to the right gives (23, 0).
                    Vector3 local = _player.transform.InverseTransformDirection(delta.normalized);
                    Vector2 markerDirection = new Vector2(local.x, local.z);
                    // When the deposit is almost exactly above or below the player the marker
                    // keeps its last position.
                    if (markerDirection.sqrMagnitude > 0.001f)
                    {
                        _radarMarker.anchoredPosition = markerDirection.normalized * 23f;
                    }
                }

                // Feedback visual muy suave; no ocupa el compass de Valheim.
                if (_radarMarker != null)
                {
                    // Marker scale swings between 0.9 and 1.1; the icon alpha below swings between
                    // 0.84 and 0.96.
                    float markerScale = 1f + Mathf.Sin(Time.unscaledTime * 5f) * 0.10f;
                    _radarMarker.localScale = new Vector3(markerScale, markerScale, 1f);
                }
                if (_radarIcon != null)
                {
                    float alpha = 0.90f + Mathf.Sin(Time.unscaledTime * 3.5f) * 0.06f;
                    _radarIcon.color = new Color(1f, 1f, 1f, alpha);
                }

                // Example: 12.6 m rounds to 13 and shows "13 m"; the label and its kind colour
                // change only when this whole number changes.
                int meters = Mathf.Max(0, Mathf.RoundToInt(distance));
                if (_distanceText != null && meters != _lastRadarDistance)
                {
                    _lastRadarDistance = meters;
                    _distanceText.text = meters + " m";
                    _distanceText.color = _trackedKind == OreKind.Copper
                        ? new Color(0.95f, 0.57f, 0.30f, 0.96f)
                        : new Color(0.86f, 0.91f, 1f, 0.96f);
                }
            }

            /// <summary>
            /// Makes a child whose RectTransform fills its parent exactly.
            /// </summary>
            private static GameObject CreateStretchedHudObject(Transform parent, string name)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                RectTransform rect = go.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                return go;
            }

            /// <summary>
            /// Uses Unity's built-in Arial font, bold, starts with empty text, and adds a dark
            /// outline for contrast.
            /// </summary>
            private static void ConfigureHudText(Text text, int fontSize, TextAnchor alignment, Color color)
            {
                if (text == null) return;
                text.raycastTarget = false;
                text.alignment = alignment;
                text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = fontSize;
                text.fontStyle = FontStyle.Bold;
                text.color = color;
                text.text = string.Empty;

                Outline outline = text.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.82f);
                outline.effectDistance = new Vector2(1f, -1f);
            }

            /// <summary>
            /// activeSelf checks skip redundant SetActive calls, since UpdateHud calls these every
            /// frame.
            /// </summary>
            private void ShowHud()
            {
                if (_hudRoot != null && !_hudRoot.activeSelf)
                {
                    _hudRoot.SetActive(true);
                }
            }

            private void HideHud()
            {
                if (_hudRoot != null && _hudRoot.activeSelf)
                {
                    _hudRoot.SetActive(false);
                }
            }

            /// <summary>
            /// Also resets the distance sentinel so a rebuilt HUD writes its text on the first
            /// update.
            /// </summary>
            private void DestroyHud()
            {
                if (_hudRoot != null) UnityEngine.Object.Destroy(_hudRoot);
                _hudRoot = null;
                _radarIcon = null;
                _radarMarker = null;
                _distanceText = null;
                _lastRadarDistance = int.MinValue;
            }
        }
    }
}
