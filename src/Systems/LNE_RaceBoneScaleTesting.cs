/*
 * Adds a devcommands-only console command, "lnebone", that rescales humanoid bones of the local
 * player's race visual, applies a Dvergr proportion preset, shifts the visual up or down, and
 * shrinks helmets and handheld items, with "reset" undoing all of it. The first time a bone is
 * touched, its scale is saved in OriginalScales, so presets multiply from that saved value and
 * reset can write it back. The vertical shift lives in a driver component on the player. Equipment
 * shrinking happens in a Harmony postfix on VisEquipment.AttachItem, and the equipment refresh
 * clears the cached item hashes before calling UpdateVisuals. A separate component shrinks the
 * player's capsule collider by a race factor, and a transpiler makes Character's capsule queries
 * multiply that factor back in.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Instrumento temporal para encuestar huesos del avatar racial humanoide.
    /// Se activa solo con devcommands.
    /// </summary>
    internal static class LNE_RaceBoneScaleTesting
    {
        /// <summary>
        /// Bone to localScale before its first change by this tool. Entries are only added when
        /// absent, so later edits and presets keep the first value. RestoreAll writes these back
        /// and then clears the map.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> OriginalScales =
            new Dictionary<Transform, Vector3>();

        /// <summary>
        /// Cached so that reset can restore the visual's position and destroy the driver.
        /// ApplyRootOffset looks it up again if it belongs to a different player GameObject.
        /// </summary>
        private static LNE_BoneOffsetTestDriver OffsetDriver;
        /// <summary>
        /// While true, the AttachItem postfix scales helmets and handheld items by EquipmentScale.
        /// Set by "gear" and the preset, cleared by reset.
        /// </summary>
        private static bool DvergrPresetActive;
        /// <summary>
        /// Per-axis multiplier for attached helmet and handheld visuals. Reset does not change it,
        /// so it keeps the last gear or preset value.
        /// </summary>
        private static float EquipmentScale = 0.86f;

        /// <summary>
        /// Case-insensitive shorthand names, checked before the HumanBodyBones enum parse, so
        /// "leftarm" and "LeftUpperArm" resolve to the same bone.
        /// </summary>
        private static readonly Dictionary<string, HumanBodyBones> FriendlyBoneNames =
            new Dictionary<string, HumanBodyBones>(StringComparer.OrdinalIgnoreCase)
            {
                ["hips"] = HumanBodyBones.Hips,
                ["spine"] = HumanBodyBones.Spine,
                ["chest"] = HumanBodyBones.Chest,
                ["upperchest"] = HumanBodyBones.UpperChest,
                ["neck"] = HumanBodyBones.Neck,
                ["head"] = HumanBodyBones.Head,
                ["jaw"] = HumanBodyBones.Jaw,
                ["leftarm"] = HumanBodyBones.LeftUpperArm,
                ["rightarm"] = HumanBodyBones.RightUpperArm,
                ["leftforearm"] = HumanBodyBones.LeftLowerArm,
                ["rightforearm"] = HumanBodyBones.RightLowerArm,
                ["lefthand"] = HumanBodyBones.LeftHand,
                ["righthand"] = HumanBodyBones.RightHand,
                ["leftleg"] = HumanBodyBones.LeftUpperLeg,
                ["rightleg"] = HumanBodyBones.RightUpperLeg,
                ["leftlowerleg"] = HumanBodyBones.LeftLowerLeg,
                ["rightlowerleg"] = HumanBodyBones.RightLowerLeg,
                ["leftfoot"] = HumanBodyBones.LeftFoot,
                ["rightfoot"] = HumanBodyBones.RightFoot,
                ["lefttoes"] = HumanBodyBones.LeftToes,
                ["righttoes"] = HumanBodyBones.RightToes
            };

        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static class DvergrRigidEquipmentScalePatch
        {
            /// <summary>
            /// Looks up the item prefab by hash and reads its shared item type. Only the local
            /// player's VisEquipment qualifies.
            /// </summary>
            private static void Postfix(VisEquipment __instance, int itemHash, ref GameObject __result)
            {
                if (!DvergrPresetActive || __instance == null || __result == null) return;

                Player player = Player.m_localPlayer;
                if (player == null || player.m_visEquipment != __instance) return;

                GameObject prefab = null;
                // Any exception from GetItemPrefab leaves prefab null, so the postfix returns
                // without scaling.
                try { prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null; } catch { }
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return;

                // Items are classified by the text of the item type enum. "Helmet" must match
                // exactly. Handheld means any type name containing "Weapon", or exactly Bow, Tool
                // or Torch.
                string type = item.m_itemData.m_shared.m_itemType.ToString();
                bool isHelmet = type.Equals("Helmet", StringComparison.OrdinalIgnoreCase);
                bool isHandheld = type.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  type.Equals("Bow", StringComparison.OrdinalIgnoreCase) ||
                                  type.Equals("Tool", StringComparison.OrdinalIgnoreCase) ||
                                  type.Equals("Torch", StringComparison.OrdinalIgnoreCase);
                if (!isHelmet && !isHandheld) return;

                Transform visual = __result.transform;
                // Multiplies the returned object's current scale, e.g. (1,1,1) with EquipmentScale
                // 0.86 becomes (0.86,0.86,0.86).
                visual.localScale = Vector3.Scale(visual.localScale, Vector3.one * EquipmentScale);
            }
        }

        /// <summary>
        /// Subcommand order matters. "reset" is handled before the animator lookup, so it works
        /// without a race visual. list, offset, gear and preset are matched before bone resolution,
        /// so those words are never read as bone names.
        /// </summary>
        internal static void RegisterConsoleCommand()
        {
            new Terminal.ConsoleCommand(
                "lnebone",
                "TEST visual: lnebone list | lnebone preset dvergr | lnebone <hueso> <escala> [y z] | lnebone reset",
                args =>
                {
                    if (Player.m_localPlayer == null || !Player.m_debugMode)
                    {
                        args.Context.AddString("Solo disponible con devcommands para pruebas visuales.");
                        return;
                    }

                    // Args[0] is "lnebone" itself, so fewer than two entries means no subcommand
                    // was given.
                    if (args.Args.Length < 2)
                    {
                        PrintHelp(args.Context);
                        return;
                    }

                    string command = args.Args[1];
                    if (command.Equals("reset", StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreAll();
                        args.Context.AddString("LNE Bone Test: escalas restauradas.");
                        return;
                    }

                    // offset and gear come after this check, so they also fail here when no race
                    // visual is found, even though they never use the animator.
                    Animator animator = FindRaceAnimator(Player.m_localPlayer);
                    if (animator == null)
                    {
                        args.Context.AddString("No se encontró un visual racial humanoide activo. Los modelos testing no usan este modo todavía.");
                        return;
                    }

                    if (command.Equals("list", StringComparison.OrdinalIgnoreCase))
                    {
                        List<string> names = GetAvailableBones(animator);
                        args.Context.AddString("Huesos disponibles (" + names.Count + "): " + string.Join(", ", names));
                        return;
                    }

                    if (command.Equals("offset", StringComparison.OrdinalIgnoreCase))
                    {
                        float y;
                        // Needs exactly one number in [-1, 1]. The offset is applied relative to
                        // the visual's recorded original position, so "offset -0.28" after "offset
                        // -0.18" ends at -0.28, not -0.46.
                        if (args.Args.Length != 3 || !TryFloat(args.Args[2], out y) || y < -1f || y > 1f)
                        {
                            args.Context.AddString("Uso: lnebone offset -0.28  (rango -1 a 1)");
                        }
                        else
                        {
                            ApplyRootOffset(Player.m_localPlayer, y);
                            args.Context.AddString("LNE Bone Test: offset vertical = " + y.ToString("0.###", CultureInfo.InvariantCulture));
                        }
                        return;
                    }

                    if (command.Equals("gear", StringComparison.OrdinalIgnoreCase))
                    {
                        float value;
                        // Needs exactly one number in [0.3, 1.5]. Setting gear also turns on the
                        // postfix flag without applying the bone preset, and the refresh
                        // re-attaches items right away.
                        if (args.Args.Length != 3 || !TryFloat(args.Args[2], out value) || value < 0.3f || value > 1.5f)
                        {
                            args.Context.AddString("Uso: lnebone gear 0.86  (rango 0.3 a 1.5)");
                        }
                        else
                        {
                            EquipmentScale = value;
                            DvergrPresetActive = true;
                            RefreshRigidEquipment(Player.m_localPlayer);
                            args.Context.AddString("LNE Bone Test: escala de casco/armas = " + value.ToString("0.###", CultureInfo.InvariantCulture));
                        }
                        return;
                    }

                    if (command.Equals("preset", StringComparison.OrdinalIgnoreCase))
                    {
                        if (args.Args.Length < 3 || !args.Args[2].Equals("dvergr", StringComparison.OrdinalIgnoreCase))
                        {
                            args.Context.AddString("Preset disponible: lnebone preset dvergr");
                            return;
                        }

                        ApplyDvergrProportions(animator, args.Context);
                        return;
                    }

                    HumanBodyBones bone;
                    // Any other word is treated as a bone name.
                    if (!TryResolveBone(command, out bone))
                    {
                        args.Context.AddString("Hueso no reconocido: " + command + ". Usa lnebone list.");
                        return;
                    }

                    Vector3 scale;
                    if (!TryReadScale(args.Args, out scale))
                    {
                        args.Context.AddString("Uso: lnebone <hueso> <escala>  o  lnebone <hueso> <x> <y> <z>");
                        return;
                    }

                    Transform target = FindBone(animator, bone);
                    if (target == null)
                    {
                        args.Context.AddString("El visual racial actual no expone el hueso " + bone + ". Usa lnebone list.");
                        return;
                    }

                    // Direct edits set an absolute scale, e.g. "lnebone Head 1.12" gives
                    // (1.12,1.12,1.12) whatever the original was. The original is saved first, so
                    // a later preset still multiplies the true original.
                    if (!OriginalScales.ContainsKey(target)) OriginalScales[target] = target.localScale;
                    target.localScale = scale;
                    args.Context.AddString("LNE Bone Test: " + bone + " = " + Format(scale));
                });
        }

        private static void PrintHelp(Terminal context)
        {
            context.AddString("lnebone list | lnebone preset dvergr | lnebone offset -0.28 | lnebone gear 0.86 | lnebone <hueso> <escala> [y z] | lnebone reset");
            // The finger example works even though it is not a shorthand name, because
            // TryResolveBone falls back to the enum parse.
            context.AddString("Ejemplos: lnebone Head 1.12 | lnebone Chest 1.1 0.95 1.1 | lnebone LeftHandIndex1 1.2");
        }

        /// <summary>
        /// Every bone is scaled from its saved original, so running the preset twice gives the same
        /// result instead of compounding. Entries with multiplier 1.0 also record originals and
        /// undo earlier manual edits to those bones.
        /// </summary>
        private static void ApplyDvergrProportions(Animator animator, Terminal context)
        {
            int applied = 0;

            // Piernas: 80% al largo, 108% al ancho.
            applied += ApplyRelativeScale(animator, HumanBodyBones.LeftUpperLeg, new Vector3(1.08f, 0.80f, 1.08f)) ? 1 : 0;
            applied += ApplyRelativeScale(animator, HumanBodyBones.RightUpperLeg, new Vector3(1.08f, 0.80f, 1.08f)) ? 1 : 0;

            // Pantorrillas sin cambio.
            applied += ApplyLengthScale(animator, HumanBodyBones.LeftLowerLeg, 1.0f) ? 1 : 0;
            applied += ApplyLengthScale(animator, HumanBodyBones.RightLowerLeg, 1.0f) ? 1 : 0;

            // Brazos: 90% al largo, 108% al ancho.
            applied += ApplyRelativeScale(animator, HumanBodyBones.LeftUpperArm, new Vector3(1.08f, 0.90f, 1.08f)) ? 1 : 0;
            applied += ApplyRelativeScale(animator, HumanBodyBones.RightUpperArm, new Vector3(1.08f, 0.90f, 1.08f)) ? 1 : 0;
            applied += ApplyLengthScale(animator, HumanBodyBones.LeftLowerArm, 1.0f) ? 1 : 0;
            applied += ApplyLengthScale(animator, HumanBodyBones.RightLowerArm, 1.0f) ? 1 : 0;

            // Torso sin deformar.
            applied += ApplyLengthScale(animator, HumanBodyBones.Spine, 1.0f) ? 1 : 0;
            applied += ApplyLengthScale(animator, HumanBodyBones.Chest, 1.0f) ? 1 : 0;
            applied += ApplyLengthScale(animator, HumanBodyBones.UpperChest, 1.0f) ? 1 : 0;

            // The offset, equipment scale and refresh run even when some bones are missing.
            ApplyRootOffset(Player.m_localPlayer, -0.18f);
            DvergrPresetActive = true;
            EquipmentScale = 0.90f;
            RefreshRigidEquipment(Player.m_localPlayer);
            // 11 is the number of ApplyLengthScale and ApplyRelativeScale calls above. Adding or
            // removing a bone means updating this count.
            context.AddString(applied == 11
                ? "LNE Bone Test: Dvergr erguido (piernas 80%/108% ancho, brazos 90%/108% ancho, torso sin deformación, equipo 90%, offset -0.18). Usa lnebone reset."
                : "LNE Bone Test: preset Dvergr aplicado parcialmente (" + applied + "/11 huesos). Usa lnebone list.");
        }

        private static bool ApplyLengthScale(Animator animator, HumanBodyBones bone, float multiplier)
        {
            // Treats local Y as the bone's length axis, e.g. multiplier 0.8 on an original (1,1,1)
            // gives (1,0.8,1).
            return ApplyRelativeScale(animator, bone, new Vector3(1.0f, multiplier, 1.0f));
        }

        /// <summary>
        /// Sets target = saved original × multiplier, per component. Example: original (1,1,1) with
        /// (1.08,0.80,1.08) gives (1.08,0.8,1.08), and a second call still gives 0.8, not 0.64.
        /// Returns false when the bone is not found, so the preset can count hits.
        /// </summary>
        private static bool ApplyRelativeScale(Animator animator, HumanBodyBones bone, Vector3 multiplier)
        {
            Transform target = FindBone(animator, bone);
            if (target == null) return false;
            if (!OriginalScales.ContainsKey(target)) OriginalScales[target] = target.localScale;
            Vector3 baseScale = OriginalScales[target];
            target.localScale = Vector3.Scale(baseScale, multiplier);
            return true;
        }

        /// <summary>
        /// Targets the player's "Visual" child, falling back to VisEquipment.m_visual. Uses the
        /// existing driver if it belongs to the same player GameObject, otherwise gets or adds one
        /// on the player.
        /// </summary>
        private static void ApplyRootOffset(Player player, float offset)
        {
            if (player == null) return;
            Transform target = player.transform.Find("Visual");
            if (target == null && player.m_visEquipment != null && player.m_visEquipment.m_visual != null)
                target = player.m_visEquipment.m_visual.transform;
            if (target == null) return;

            // Unity's overloaded null check also treats a destroyed driver as null, so it gets
            // replaced.
            if (OffsetDriver == null || OffsetDriver.gameObject != player.gameObject)
            {
                OffsetDriver = player.GetComponent<LNE_BoneOffsetTestDriver>();
                if (OffsetDriver == null) OffsetDriver = player.gameObject.AddComponent<LNE_BoneOffsetTestDriver>();
            }
            OffsetDriver.Configure(target, offset);
        }

        private static void RefreshRigidEquipment(Player player)
        {
            // Called after any change to the equipment flag or scale, including reset, so helmet
            // and hand items pass through the AttachItem postfix again with the current settings.
            VisEquipment visEquipment = player != null ? player.m_visEquipment : null;
            if (visEquipment == null) return;
            // Fuerza a VisEquipment a instanciar de nuevo casco y armas con la escala vigente.
            visEquipment.m_currentHelmetItemHash = 0;
            visEquipment.m_currentRightItemHash = 0;
            visEquipment.m_currentLeftItemHash = 0;
            visEquipment.m_currentRightBackItemHash = 0;
            visEquipment.m_currentLeftBackItemHash = 0;
            visEquipment.UpdateVisuals();
        }

        /// <summary>
        /// Looks for the race marker under the body model's parent. Returns the marker's child
        /// Animator, or the player's animator if the marker has none. Returns null when there is no
        /// marker or any step throws.
        /// </summary>
        private static Animator FindRaceAnimator(Player player)
        {
            try
            {
                VisEquipment equipment = player.m_visEquipment;
                if (equipment == null || equipment.m_bodyModel == null) return null;

                Transform raceRoot = equipment.m_bodyModel.transform.parent;
                if (raceRoot == null) return null;

                VisEquipmentPatches.LNE_RaceBodyMarker marker =
                    raceRoot.GetComponentInChildren<VisEquipmentPatches.LNE_RaceBodyMarker>(true);
                if (marker == null) return null;

                Animator animator = marker.GetComponentInChildren<Animator>(true);
                return animator != null ? animator : player.m_animator;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lists every bone FindBone can resolve, including name-based fallbacks, and skips the
        /// LastBone sentinel. Each bone the Animator does not map triggers a full scan of the child
        /// transforms.
        /// </summary>
        private static List<string> GetAvailableBones(Animator animator)
        {
            List<string> names = new List<string>();
            foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
            {
                if (bone == HumanBodyBones.LastBone) continue;
                if (FindBone(animator, bone) != null) names.Add(bone.ToString());
            }
            return names;
        }

        private static bool TryResolveBone(string input, out HumanBodyBones bone)
        {
            // Shorthand names first, then a case-insensitive enum parse. Enum.TryParse also
            // accepts numeric text, so a number resolves to the bone with that value. LastBone is
            // rejected.
            if (FriendlyBoneNames.TryGetValue(input, out bone)) return true;
            return Enum.TryParse(input, true, out bone) && bone != HumanBodyBones.LastBone;
        }

        /// <summary>
        /// Tries the Animator's humanoid mapping first. If that returns null or throws, it searches
        /// descendant transforms, inactive ones included, by name.
        /// </summary>
        private static Transform FindBone(Animator animator, HumanBodyBones bone)
        {
            try
            {
                Transform result = animator.GetBoneTransform(bone);
                if (result != null) return result;
            }
            catch { }

            string[] alternatives;
            switch (bone)
            {
                // Alternative bone names for rigs whose transforms are not mapped by the Animator.
                // Any other bone is looked up by its own enum name.
                case HumanBodyBones.LeftUpperArm: alternatives = new[] { "LeftArm" }; break;
                case HumanBodyBones.RightUpperArm: alternatives = new[] { "RightArm" }; break;
                case HumanBodyBones.LeftLowerArm: alternatives = new[] { "LeftForeArm" }; break;
                case HumanBodyBones.RightLowerArm: alternatives = new[] { "RightForeArm" }; break;
                case HumanBodyBones.LeftUpperLeg: alternatives = new[] { "LeftUpLeg" }; break;
                case HumanBodyBones.RightUpperLeg: alternatives = new[] { "RightUpLeg" }; break;
                case HumanBodyBones.LeftLowerLeg: alternatives = new[] { "LeftLeg" }; break;
                case HumanBodyBones.RightLowerLeg: alternatives = new[] { "RightLeg" }; break;
                case HumanBodyBones.Chest: alternatives = new[] { "Spine1" }; break;
                case HumanBodyBones.UpperChest: alternatives = new[] { "Spine2" }; break;
                default: alternatives = new[] { bone.ToString() }; break;
            }

            // Takes the first transform in hierarchy order whose name matches, ignoring case. The
            // Animator's own transform is included in the search.
            return animator.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => alternatives.Any(name => t.name.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Accepts one uniform value (3 args) or x y z (5 args). Any other count, such as two
        /// numbers, fails. Every axis must pass IsSafe.
        /// </summary>
        private static bool TryReadScale(string[] args, out Vector3 scale)
        {
            scale = Vector3.one;
            float single;
            if (args.Length == 3 && TryFloat(args[2], out single))
            {
                scale = Vector3.one * single;
                return IsSafe(scale);
            }
            float x, y, z;
            if (args.Length == 5 && TryFloat(args[2], out x) && TryFloat(args[3], out y) && TryFloat(args[4], out z))
            {
                scale = new Vector3(x, y, z);
                return IsSafe(scale);
            }
            return false;
        }

        private static bool TryFloat(string text, out float value)
        {
            // Tries the invariant culture first, so "1.2" always parses. NumberStyles.Float does
            // not allow thousands separators, so "1,2" fails here and then parses under the
            // current culture if that culture uses a decimal comma.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private static bool IsSafe(Vector3 value)
        {
            // Inclusive range [0.1, 3] on each axis. NaN fails every comparison, so it is
            // rejected.
            return value.x >= 0.1f && value.x <= 3f &&
                   value.y >= 0.1f && value.y <= 3f &&
                   value.z >= 0.1f && value.z <= 3f;
        }

        private static void RestoreAll()
        {
            // The flag is cleared first, so the final refresh re-attaches equipment without
            // scaling.
            DvergrPresetActive = false;
            // Iterates a snapshot of the map. Bones destroyed since they were recorded compare
            // equal to null under Unity and are skipped.
            foreach (KeyValuePair<Transform, Vector3> item in OriginalScales.ToArray())
            {
                if (item.Key != null) item.Key.localScale = item.Value;
            }
            OriginalScales.Clear();
            // The driver puts the visual back at its original position before it is destroyed.
            // Clearing the field makes the next offset command create a new one.
            if (OffsetDriver != null)
            {
                OffsetDriver.RestoreAndDisable();
                UnityEngine.Object.Destroy(OffsetDriver);
                OffsetDriver = null;
            }
            RefreshRigidEquipment(Player.m_localPlayer);
        }

        private static string Format(Vector3 value)
        {
            // Up to three decimals in invariant culture, e.g. (1.12, 1, 1.1).
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", value.x, value.y, value.z);
        }
    }

    /// <summary>
    /// Stores one target transform and its original local position, and writes the offset relative
    /// to that original. It disables itself right after each write, so the offset is a single
    /// position write, not a per-frame update.
    /// </summary>
    internal sealed class LNE_BoneOffsetTestDriver : MonoBehaviour
    {
        private Transform _target;
        private Vector3 _originalPosition;
        private float _offset;
        private bool _hasOriginal;

        internal void Configure(Transform target, float offset)
        {
            // When switching targets, the old target's position is restored before the new
            // target's original position is recorded.
            if (_target != target)
            {
                RestoreAndDisable();
                _target = target;
                _originalPosition = target.localPosition;
                _hasOriginal = true;
            }
            _offset = offset;
            // Example: original y 0, offset -0.18 gives y -0.18. A later offset of -0.28 gives y
            // -0.28.
            _target.localPosition = _originalPosition + Vector3.up * _offset;
            enabled = false;
        }

        /// <summary>
        /// Calling this again finds no target and only resets the fields.
        /// </summary>
        internal void RestoreAndDisable()
        {
            enabled = false;
            if (_target != null && _hasOriginal) _target.localPosition = _originalPosition;
            _target = null;
            _hasOriginal = false;
        }
    }

    /// <summary>
    /// One instance per player, registered in Shapes under its collider. This lets the static
    /// replacement methods, called in place of the collider property getters, find the factor.
    /// </summary>
    internal sealed class LNE_RaceCollisionSize : MonoBehaviour
    {
        private static readonly Dictionary<CapsuleCollider, LNE_RaceCollisionSize> Shapes =
            new Dictionary<CapsuleCollider, LNE_RaceCollisionSize>();

        [HarmonyPatch]
        private static class CharacterCapsuleQueries
        {
            /// <summary>
            /// Patches six Character methods, each looked up as declared on Character by name.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (string name in new[] { "GetHeight", "GetRadius", "GetTopPoint", "UpdateGroundTilt", "OnCollisionStay", "ApplyLiquidResistance" })
                    yield return AccessTools.DeclaredMethod(typeof(Character), name);
            }

            /// <summary>
            /// Every call to the capsule's height or radius getter becomes a static call that takes
            /// the same collider, so the stack stays unchanged. The center getter is replaced only
            /// in OnCollisionStay. Instruction objects are reused, so labels and blocks are kept.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
            {
                var height = AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.height));
                var radius = AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.radius));
                var center = AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.center));
                foreach (CodeInstruction instruction in instructions)
                {
                    string replacement = null;
                    if (instruction.Calls(height)) replacement = nameof(GameplayHeight);
                    else if (instruction.Calls(radius)) replacement = nameof(GameplayRadius);
                    else if (__originalMethod.Name == "OnCollisionStay" && instruction.Calls(center)) replacement = nameof(GameplayCenter);
                    if (replacement != null)
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.DeclaredMethod(typeof(LNE_RaceCollisionSize), replacement);
                    }
                    yield return instruction;
                }
            }
        }
        private CapsuleCollider _capsule;
        private float _factor = 1f, _height, _radius;
        private Vector3 _center;

        internal static void Apply(Player player, float raceScale)
        {
            // Ignores a missing player or collider, and any NaN, infinite, zero or negative scale.
            if (player == null || player.m_collider == null || float.IsNaN(raceScale) || float.IsInfinity(raceScale) || raceScale <= 0f) return;
            LNE_RaceCollisionSize shape = player.GetComponent<LNE_RaceCollisionSize>();
            // A scale of 1 or less never adds the component. If one already exists, the factor
            // clamps to 1 and the capsule returns to its original size.
            if (shape == null && raceScale <= 1f) return;
            if (shape == null) shape = player.gameObject.AddComponent<LNE_RaceCollisionSize>();
            // Runs on first use or when the collider changes. It restores the old capsule, saves
            // the new one's original sizes and registers it. Later calls divide these saved
            // originals, not the already-shrunk values.
            if (shape._capsule != player.m_collider)
            {
                shape.Restore();
                shape._capsule = player.m_collider;
                shape._height = shape._capsule.height;
                shape._radius = shape._capsule.radius;
                shape._center = shape._capsule.center;
                Shapes[shape._capsule] = shape;
            }
            shape._factor = Mathf.Max(1f, raceScale);
            // La cápsula física se reduce; las queries de Character se reescalan con el mismo factor.
            float height = shape._height / shape._factor, radius = shape._radius / shape._factor;
            // A setter is skipped when the value already matches, so repeated calls with the same
            // factor leave the collider untouched.
            if (!Mathf.Approximately(shape._capsule.height, height)) shape._capsule.height = height;
            if (!Mathf.Approximately(shape._capsule.radius, radius)) shape._capsule.radius = radius;
            Vector3 center = shape._center / shape._factor;
            if (shape._capsule.center != center) shape._capsule.center = center;
        }

        internal static void Restore(Player player)
        {
            // Puts the capsule back and unregisters it, but leaves the component on the player.
            if (player != null) player.GetComponent<LNE_RaceCollisionSize>()?.Restore();
        }
        /// <summary>
        /// Colliders not in Shapes return their real values, so the rewritten Character methods
        /// behave as before for other characters.
        /// </summary>
        internal static float GameplayHeight(CapsuleCollider capsule)
        { return Shapes.TryGetValue(capsule, out var shape) ? capsule.height * shape._factor : capsule.height; }
        internal static float GameplayRadius(CapsuleCollider capsule)
        { return Shapes.TryGetValue(capsule, out var shape) ? capsule.radius * shape._factor : capsule.radius; }
        internal static Vector3 GameplayCenter(CapsuleCollider capsule)
        { return Shapes.TryGetValue(capsule, out var shape) ? capsule.center * shape._factor : capsule.center; }
        private void Restore()
        {
            // Unity's null check skips writes to a destroyed collider. ReferenceEquals still
            // removes the dictionary key in that case, so no stale key is left behind.
            if (_capsule != null)
            {
                _capsule.height = _height;
                _capsule.radius = _radius;
                _capsule.center = _center;
            }
            if (!ReferenceEquals(_capsule, null)) Shapes.Remove(_capsule);
            _capsule = null;
            _factor = 1f;
        }

        /// <summary>
        /// Destroying the component also restores the capsule and unregisters it.
        /// </summary>
        private void OnDestroy() { Restore(); }
    }
}
