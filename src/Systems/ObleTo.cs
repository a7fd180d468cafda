/*
 * Declares the project-wide global usings. It also holds the static data of LNE_RaceBonePositions.
 * These are lookup tables keyed by race-name strings, mutable tuning fields, reflection handles
 * into private VisEquipment fields, and per-race fit profiles built during type initialization. A
 * Harmony postfix on Player.LateUpdate finds the component bound to the player's VisEquipment
 * through ForVis and calls UpdateCapeRig on it each frame. Small MonoBehaviours store original
 * transform values so they can be put back later. LNE_RaceSmallBody scales a player's collider
 * capsule, swim depth and eye height by a clamped factor: Apply captures the originals once, and
 * Restore writes them back and removes the component.
 */
global using System;
global using System.IO;
global using System.Diagnostics;
global using System.Text;
global using System.Text.RegularExpressions;
global using System.IO.Compression;
global using System.Globalization;
global using System.Collections;
global using System.Linq;
global using System.Reflection;
global using System.Collections.Generic;
global using BepInEx;
global using BepInEx.Bootstrap;
global using BepInEx.Configuration;
global using HarmonyLib;
global using UnityEngine;
global using Debug = UnityEngine.Debug;
global using Object = UnityEngine.Object;
global using Random = UnityEngine.Random;

namespace ObleTo.Systems;

internal sealed partial class LNE_RaceBonePositions : MonoBehaviour {
  /// <summary>
  /// Race names this class treats as its own; internal so other code can test membership.
  /// </summary>
  internal static readonly HashSet<string> Races = new HashSet<string> {
    "LNE_Tauren", "LNE_Orcoverde", "LNE_Orcovil", "LNE_Enano",
    "LNE_FulingRace", "LNE_Goblin", "LNE_Naturaltroll", "LNE_Troll",
    "LNE_Naga", "LNE_Krigen", "LNE_Krigenrace", "LNE_TrollRace", "LNE_Draconian"
  };

  /// <summary>
  /// Maps one race name to another, and both sides of each pair are members of Races: Krigenrace to
  /// Krigen and TrollRace to Naturaltroll.
  /// </summary>
  private static readonly Dictionary<string, string> BoneSources = new Dictionary<string, string> {
    { "LNE_Krigenrace", "LNE_Krigen" },
    { "LNE_TrollRace", "LNE_Naturaltroll" }
  };

  /// <summary>
  /// Holds only "Hips", which has its own per-race handling in HipsExtraDrop and HipsExtraOverride.
  /// </summary>
  private static readonly HashSet<string> IgnoredBones = new HashSet<string> { "Hips" };
  /// <summary>
  /// Seven race names; Tauren, Naturaltroll, Troll and the Krigen variants are not in this set.
  /// </summary>
  private static readonly HashSet<string> GroundedRaces = new HashSet<string> {
    "LNE_FulingRace", "LNE_Goblin", "LNE_Orcoverde", "LNE_Orcovil", "LNE_Naga", "LNE_Draconian", "LNE_Enano"
  };
  /// <summary>
  /// Only Enano is listed, and Enano is also one of the two races with an entry in FemaleProfiles.
  /// </summary>
  private static readonly HashSet<string> OldFemaleModelRaces = new HashSet<string> { "LNE_Enano" };
  /// <summary>
  /// Starts empty, so a membership test on it fails until something adds a race.
  /// </summary>
  private static readonly HashSet<string> ArmorOnlyRaces = new HashSet<string>();
  /// <summary>
  /// Every factor here lies inside the 0.3 to 1 range that LNE_RaceSmallBody.SetFactor clamps to,
  /// so any of them passes there unchanged. For example, Goblin's 0.71 turns a capsule height of 2
  /// into 1.42.
  /// </summary>
  private static readonly Dictionary<string, float> SmallBodyRaces = new Dictionary<string, float> {
    { "LNE_FulingRace", 0.76f }, { "LNE_Goblin", 0.71f }, { "LNE_Enano", 0.83f }
  };
  /// <summary>
  /// Per-race torso factors paired with the spine and shoulder bones in TorsoArmorBones; Enano's
  /// 0.99 is close to neutral and Fuling's 0.75 is the smallest.
  /// </summary>
  private static readonly Dictionary<string, float> TorsoArmorRaces = new Dictionary<string, float> {
    { "LNE_FulingRace", 0.75f }, { "LNE_Enano", 0.99f },
    { "LNE_Orcoverde", 0.95f }, { "LNE_Orcovil", 0.95f }, { "LNE_Draconian", 0.95f }
  };
  private static readonly HashSet<string> TorsoArmorBones = new HashSet<string> {
    "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder"
  };
  /// <summary>
  /// Leg factors for the four upper and lower leg bones in LegArmorBones; Naturaltroll is the only
  /// value above 1.
  /// </summary>
  private static readonly Dictionary<string, float> LegArmorRaces = new Dictionary<string, float> {
    { "LNE_Orcoverde", 0.9f }, { "LNE_Orcovil", 0.9f }, { "LNE_Naturaltroll", 1.3f }
  };
  private static readonly HashSet<string> LegArmorBones = new HashSet<string> {
    "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg"
  };
  /// <summary>
  /// Starts empty, even though FeetArmorBones lists four foot and toe bones.
  /// </summary>
  private static readonly Dictionary<string, float> FeetArmorRaces = new Dictionary<string, float>();
  /// <summary>
  /// Both entries are exactly 1, paired with the three spine bones in SpineFlexBones.
  /// </summary>
  private static readonly Dictionary<string, float> SpineFlexRaces = new Dictionary<string, float> {
    { "LNE_Orcoverde", 1f }, { "LNE_Orcovil", 1f }
  };
  private static readonly HashSet<string> SpineFlexBones = new HashSet<string> {
    "Spine", "Spine1", "Spine2"
  };
  private static readonly HashSet<string> FeetArmorBones = new HashSet<string> {
    "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase"
  };
  /// <summary>
  /// Nested lookup: race, then item-type string, then a HandOffset. Orcoverde and Orcovil carry
  /// identical eight-entry tables, and Tauren has only "hachagrande" and "escudo". The Local
  /// vectors are tiny (under 0.001 per axis for the orc entries, larger for Tauren), and the Typed
  /// vectors are in the hundredths.
  /// </summary>
  private static readonly Dictionary<string, Dictionary<string, HandOffset>> HandItemOffsetRaces =
    new Dictionary<string, Dictionary<string, HandOffset>> {
      { "LNE_Orcoverde", new Dictionary<string, HandOffset> {
          { "arma", new HandOffset(new Vector3(-0.00036f, 0.00081f, 0.00015f), new Vector3(0.05f, -0.05f, 0f)) },
          { "escudo", new HandOffset(new Vector3(-0.00043f, 0.00051f, -0.00039f), new Vector3(0.05f, -0.05f, 0.05f)) },
          { "atgeir", new HandOffset(new Vector3(-0.00034f, 0.00044f, 0.00014f), new Vector3(0.03f, -0.02f, 0f)) },
          { "mandoble", new HandOffset(new Vector3(-0.00035f, 0f, 0.00047f), new Vector3(0.002f, -0.1f, -0.05f)) },
          { "baston", new HandOffset(new Vector3(-0.0004f, 0.00043f, 0.00022f), new Vector3(0.03f, -0.02f, 0f)) },
          { "hachagrande", new HandOffset(new Vector3(-0.00077f, 0.00019f, -0.0001f), new Vector3(0.002f, 0.01f, -0.01f)) },
          { "cuchillo", new HandOffset(new Vector3(-0.00085f, 0.00042f, -0.0002f), new Vector3(0.08f, 0.01f, 0.04f)) },
          { "arco", new HandOffset(new Vector3(-0.00019f, 0.00034f, 0.00033f), new Vector3(0f, -0.05f, 0f)) }
        } },
      { "LNE_Orcovil", new Dictionary<string, HandOffset> {
          { "arma", new HandOffset(new Vector3(-0.00036f, 0.00081f, 0.00015f), new Vector3(0.05f, -0.05f, 0f)) },
          { "escudo", new HandOffset(new Vector3(-0.00043f, 0.00051f, -0.00039f), new Vector3(0.05f, -0.05f, 0.05f)) },
          { "atgeir", new HandOffset(new Vector3(-0.00034f, 0.00044f, 0.00014f), new Vector3(0.03f, -0.02f, 0f)) },
          { "mandoble", new HandOffset(new Vector3(-0.00035f, 0f, 0.00047f), new Vector3(0.002f, -0.1f, -0.05f)) },
          { "baston", new HandOffset(new Vector3(-0.0004f, 0.00043f, 0.00022f), new Vector3(0.03f, -0.02f, 0f)) },
          { "hachagrande", new HandOffset(new Vector3(-0.00077f, 0.00019f, -0.0001f), new Vector3(0.002f, 0.01f, -0.01f)) },
          { "cuchillo", new HandOffset(new Vector3(-0.00085f, 0.00042f, -0.0002f), new Vector3(0.08f, 0.01f, 0.04f)) },
          { "arco", new HandOffset(new Vector3(-0.00019f, 0.00034f, 0.00033f), new Vector3(0f, -0.05f, 0f)) }
        } },
      { "LNE_Tauren", new Dictionary<string, HandOffset> {
          { "hachagrande", new HandOffset(new Vector3(-0.00209f, -0.001f, 0.00033f), new Vector3(-0.15f, 0.1f, -0.2f)) },
          { "escudo", new HandOffset(new Vector3(0.00015f, -0.00042f, -0.00141f), new Vector3(0.043f, 0.15f, 0.059f)) }
        } }
    };
  /// <summary>
  /// Same shape as HandItemOffsetRaces but starts empty; entries can be added at runtime.
  /// </summary>
  private static readonly Dictionary<string, Dictionary<string, HandOffset>> HandItemOffsetLive =
    new Dictionary<string, Dictionary<string, HandOffset>>();
  /// <summary>
  /// Runtime back-item offsets per key, then per key and item type; both start empty.
  /// </summary>
  private static readonly Dictionary<string, Vector3> BackItemOffsetLive = new Dictionary<string, Vector3>();
  private static readonly Dictionary<string, Dictionary<string, Vector3>> BackItemTypeOffsetLive =
    new Dictionary<string, Dictionary<string, Vector3>>();
  /// <summary>
  /// Caches an item hash to its back-item category so the category need not be worked out again for
  /// the same hash.
  /// </summary>
  private static readonly Dictionary<int, string> BackItemCategoryByHash = new Dictionary<int, string>();
  /// <summary>
  /// Ordinal comparer, so lookups are case-sensitive and must match these lower-case Spanish type
  /// names exactly; "otro" is the catch-all entry.
  /// </summary>
  private static readonly HashSet<string> BackItemTypes = new HashSet<string>(StringComparer.Ordinal) {
    "espada", "mandoble", "hacha", "hachagrande", "maza", "mazo", "cuchillo",
    "atgeir", "lanza", "pico", "baston", "arco", "ballesta", "escudo", "antorcha", "herramienta", "caña", "otro"
  };
  /// <summary>
  /// Harmony's AccessTools.Field returns null when the named private field does not exist, so any
  /// use of these handles needs a null check.
  /// </summary>
  private static readonly FieldInfo LeftItemHashField = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
  private static readonly FieldInfo RightItemHashField = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
  /// <summary>
  /// Caches an item hash to its item category, separate from the back-item cache above.
  /// </summary>
  private static readonly Dictionary<int, string> ItemCategoryByHash = new Dictionary<int, string>();

  /// <summary>
  /// Immutable pair of vectors per hand item: Local at sub-millimetre scale and Typed at a larger
  /// scale.
  /// </summary>
  internal readonly struct HandOffset {
    internal readonly Vector3 Local;
    internal readonly Vector3 Typed;
    internal HandOffset(Vector3 local, Vector3 typed) { Local = local; Typed = typed; }
  }

  /// <summary>
  /// Postfix on Player.LateUpdate. Priority.Last and HarmonyAfter order it behind other postfixes,
  /// including the one with the listed Harmony id, so it sees their final pose changes.
  /// </summary>
  [HarmonyPatch(typeof(Player), "LateUpdate")]
  private static class Player_LateUpdate_CapeRigResync {
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("ishid4.mods.betterarchery")]
    private static void Postfix(Player __instance) {
      // Guards against a null player before its VisEquipment is read.
      if (__instance == null) return;
      // ForVis resolves the component bound to this VisEquipment; a null result means the player
      // has none, and the cape update is skipped.
      LNE_RaceBonePositions owner = ForVis(__instance.m_visEquipment);
      if (owner != null) owner.UpdateCapeRig();
    }
  }
  /// <summary>
  /// Eleven races; Troll, TrollRace and Naga are not all included (Naga is, Troll and TrollRace are
  /// not).
  /// </summary>
  private static readonly HashSet<string> CapeRaces = new HashSet<string> {
    "LNE_FulingRace", "LNE_Goblin", "LNE_Tauren", "LNE_Orcoverde", "LNE_Orcovil",
    "LNE_Naturaltroll", "LNE_Naga", "LNE_Draconian", "LNE_Krigen", "LNE_Krigenrace",
    "LNE_Enano"
  };
  /// <summary>
  /// These eight races are exactly the keys of CapeRaceShapeScale.
  /// </summary>
  private static readonly HashSet<string> CapeRigRaceShape = new HashSet<string> {
    "LNE_Tauren", "LNE_Orcoverde", "LNE_Orcovil", "LNE_Naturaltroll",
    "LNE_Draconian", "LNE_Krigen", "LNE_Krigenrace", "LNE_Enano"
  };
  /// <summary>
  /// Tauren and Naturaltroll use 1.5, the orcs and Enano 1.1, and Draconian and both Krigen entries
  /// 1.
  /// </summary>
  private static readonly Dictionary<string, float> CapeRaceShapeScale = new Dictionary<string, float> {
    { "LNE_Tauren", 1.5f }, { "LNE_Orcoverde", 1.1f }, { "LNE_Orcovil", 1.1f }, { "LNE_Naturaltroll", 1.5f },
    { "LNE_Draconian", 1f },
    { "LNE_Krigen", 1f }, { "LNE_Krigenrace", 1f },
    { "LNE_Enano", 1.1f }
  };
  /// <summary>
  /// Eight factors per race for six races. Krigen and Krigenrace are in CapeRigRaceShape but have
  /// no row here. Draconian is the only row with values below 1.
  /// </summary>
  private static readonly Dictionary<string, float[]> CapeColliderFactors = new Dictionary<string, float[]> {
    { "LNE_Tauren", new float[] { 1.370000f, 1.370000f, 1.550000f, 1.600000f, 2.130000f, 2.410000f, 1.740000f, 1.900000f } },
    { "LNE_Orcoverde", new float[] { 1.070000f, 1.070000f, 1.120000f, 1.000000f, 1.340000f, 1.160000f, 1.110000f, 1.280000f } },
    { "LNE_Orcovil", new float[] { 1.070000f, 1.070000f, 1.120000f, 1.000000f, 1.340000f, 1.160000f, 1.110000f, 1.280000f } },
    { "LNE_Naturaltroll", new float[] { 1.600000f, 1.300000f, 1.200000f, 1.250000f, 1.400000f, 1.400000f, 1.300000f, 1.150000f } },
    { "LNE_Enano", new float[] { 1.430000f, 1.200000f, 1.180000f, 1.260000f, 1.380000f, 1.370000f, 1.430000f, 1.410000f } },
    { "LNE_Draconian", new float[] { 0.980000f, 0.78f, 1.080000f, 1.180000f, 0.81f, 0.77f, 0.89f, 0.82f } }
  };
  /// <summary>
  /// Integer mode switch; its default is 1.
  /// </summary>
  internal static int CapeMode = 1;
  /// <summary>
  /// Fuling, Goblin and Enano, the same three races that appear in SmallBodyRaces.
  /// </summary>
  internal static readonly HashSet<string> NoHairClothRaces = new HashSet<string> { "LNE_FulingRace", "LNE_Goblin", "LNE_Enano" };

  /// <summary>
  /// Mutable global tuning values: ArmorInflate defaults to a 4% enlargement, and the Rig helmet
  /// and hood settings default to identity (scales 1, offsets and tilts 0).
  /// </summary>
  internal static bool ArmorFitEnabled = true;
  internal static float ArmorInflate = 1.040000f;
  internal static float ArmorHelmetMultiplier = 1f;
  internal static float RigHelmetScale = 1f;
  internal static float RigHelmetForward = 0f;
  internal static float RigHelmetUp = 0f;
  internal static float RigHoodScale = 1f;
  internal static float RigHoodForward = 0f;
  internal static float RigHoodUp = 0f;
  internal static float RigHelmetLength = 1f;
  internal static float RigHelmetHeight = 1f;
  internal static float RigHelmetWidth = 1f;
  internal static float RigHelmetTilt = 0f;
  internal static float RigHoodLength = 1f;
  internal static float RigHoodHeight = 1f;
  internal static float RigHoodWidth = 1f;
  internal static float RigHoodTilt = 0f;
  /// <summary>
  /// Fixed reference point for a human head, slightly forward and up from the origin.
  /// </summary>
  private static readonly Vector3 HumanHeadCenter = new Vector3(0.03f, 0.15f, 0f);

  /// <summary>
  /// Case-insensitive item names, so "armormagechest" also matches.
  /// </summary>
  internal static readonly HashSet<string> SoftHipsItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ArmorMageChest" };
  internal static float SoftHipsStretch = 1f;
  /// <summary>
  /// Global weapon scale of 1.25. WeaponScaleRaces gives Troll a separate 0.8 value.
  /// </summary>
  internal static float WeaponScale = 1.25f;
  private static readonly Dictionary<string, float> WeaponScaleRaces = new Dictionary<string, float> {
    { "LNE_Troll", 0.8f }
  };
  /// <summary>
  /// Only Draconian is listed.
  /// </summary>
  private static readonly HashSet<string> BackItemsUniformRaces = new HashSet<string> { "LNE_Draconian" };
  /// <summary>
  /// Goblin heads get 1.15 and Draconian 1.04; Draconian also gets a 1.1 helmet length below.
  /// </summary>
  private static readonly Dictionary<string, float> HelmetMultiplierRaces = new Dictionary<string, float> {
    { "LNE_Goblin", 1.150000f }, { "LNE_Draconian", 1.040000f }
  };
  private static readonly Dictionary<string, float> HelmetLengthRaces = new Dictionary<string, float> {
    { "LNE_Draconian", 1.100000f }
  };
  /// <summary>
  /// NaN marks an unset override. NaN compares unequal to everything, itself included, so these
  /// must be tested with float.IsNaN and not with ==.
  /// </summary>
  internal static float HelmetMultiplier = float.NaN;
  internal static float HelmetLength = float.NaN;
  internal static float HelmetForward = float.NaN;
  internal static float HelmetUp = float.NaN;
  internal static float HelmetRight = float.NaN;
  /// <summary>
  /// Per-race helmet offsets; Draconian has the largest forward value (0.059) and is the only race
  /// with up and right values.
  /// </summary>
  private static readonly Dictionary<string, float> HelmetForwardRaces = new Dictionary<string, float> {
    { "LNE_Orcoverde", 0.020000f }, { "LNE_Orcovil", 0.020000f },
    { "LNE_Draconian", 0.059000f }, { "LNE_Goblin", 0.010000f }
  };
  private static readonly Dictionary<string, float> HelmetUpRaces = new Dictionary<string, float> {
    { "LNE_Draconian", 0.010000f }
  };
  private static readonly Dictionary<string, float> HelmetRightRaces = new Dictionary<string, float> {
    { "LNE_Draconian", -0.008000f }
  };
  /// <summary>
  /// Starts empty, so no race has a built-in sideways hood offset.
  /// </summary>
  private static readonly Dictionary<string, float> HoodRightRaces = new Dictionary<string, float>();
  /// <summary>
  /// Hood forward offsets match the helmet ones for the orcs, but Draconian's is 0.02 here against
  /// 0.059 for helmets.
  /// </summary>
  private static readonly Dictionary<string, float> HoodForwardRaces = new Dictionary<string, float> {
    { "LNE_Orcoverde", 0.020000f }, { "LNE_Orcovil", 0.020000f },
    { "LNE_Draconian", 0.020000f }
  };
  private static readonly Dictionary<string, float> HoodUpRaces = new Dictionary<string, float> {
    { "LNE_Draconian", -0.020000f }
  };
  /// <summary>
  /// Hood overrides use the same NaN-means-unset convention as the helmet overrides.
  /// </summary>
  internal static float HoodMultiplier = float.NaN;
  internal static float HoodLength = float.NaN;
  internal static float HoodForward = float.NaN;
  internal static float HoodUp = float.NaN;
  internal static float HoodRight = float.NaN;

  /// <summary>
  /// Immutable bundle of one headwear placement: uniform scale, length stretch, and forward, up and
  /// right offsets.
  /// </summary>
  internal readonly struct HeadwearFit {
    internal readonly float Scale;
    internal readonly float Length;
    internal readonly float Forward;
    internal readonly float Up;
    internal readonly float Right;

    internal HeadwearFit(float scale, float length, float forward, float up, float right) {
      Scale = scale;
      Length = length;
      Forward = forward;
      Up = up;
      Right = right;
    }
  }

  /// <summary>
  /// Case-insensitive keys, so item names match regardless of casing.
  /// </summary>
  private static readonly Dictionary<string, string> HeadwearTypeOverrides =
    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  private static readonly Dictionary<int, string> HeadwearTypeByHash = new Dictionary<int, string>();
  /// <summary>
  /// Both orc races use the same vectors. The z component is 1 in every entry, while x and y hold
  /// small offsets (hair: y -0.03; beard: x 0.04, y -0.06).
  /// </summary>
  private static readonly Dictionary<string, Vector3> HairAdjustRaces = new Dictionary<string, Vector3> {
    { "LNE_Orcoverde", new Vector3(0f, -0.03f, 1f) },
    { "LNE_Orcovil", new Vector3(0f, -0.03f, 1f) }
  };
  private static readonly Dictionary<string, Vector3> BeardAdjustRaces = new Dictionary<string, Vector3> {
    { "LNE_Orcoverde", new Vector3(0.04f, -0.06f, 1f) },
    { "LNE_Orcovil", new Vector3(0.04f, -0.06f, 1f) }
  };
  /// <summary>
  /// Reflection handles for the spawned hair, beard and shoulder item instances; each is null if
  /// the field name is absent.
  /// </summary>
  private static readonly FieldInfo HairField = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance");
  private static readonly FieldInfo BeardField = AccessTools.Field(typeof(VisEquipment), "m_beardItemInstance");
  private static readonly FieldInfo ShoulderField = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
  /// <summary>
  /// Probe order runs from the upper spine to the jaw.
  /// </summary>
  private static readonly string[] NativeHairProbeBones = { "Spine2", "Neck", "Head", "Jaw" };
  /// <summary>
  /// Maps each VisEquipment to its bound component so the Harmony postfix can find it; entries stay
  /// until removed.
  /// </summary>
  private static readonly Dictionary<VisEquipment, LNE_RaceBonePositions> ByVis =
    new Dictionary<VisEquipment, LNE_RaceBonePositions>();
  private static readonly FieldInfo ShoulderHashField = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");

  // Bajada extra del hueso Hips por raza:
  //  · Orcoverde/Orcovil: 0.012
  //  · Naga: -0.035
  private static readonly Dictionary<string, float> HipsExtraDrop = new Dictionary<string, float> {
    { "LNE_Orcoverde", 0.012f }, { "LNE_Orcovil", 0.012f }, { "LNE_Naga", -0.035f }
  };

  /// <summary>
  /// Snapshot of one attached transform: the bone it hangs from, its local position, rotation and
  /// scale, and an integer Kind tag.
  /// </summary>
  private sealed class AttachEntry {
    public Transform T;
    public Transform Bone;
    public Vector3 P;
    public Quaternion R;
    public Vector3 S;
    public int Kind;
  }

  /// <summary>
  /// NaN means no override of the per-race HipsExtraDrop value.
  /// </summary>
  internal static float HipsExtraOverride = float.NaN;
  private static readonly Dictionary<string, FieldInfo> SlotFields = new Dictionary<string, FieldInfo>();

  /// <summary>
  /// Holds the three CapsuleCollider dimensions so a modified collider can be put back.
  /// </summary>
  private sealed class ColliderOriginal {
    public float Radius;
    public float Height;
    public Vector3 Center;
  }
  /// <summary>
  /// Null-safe. When no LNE_BackItemOffsetOriginal is present, the position is left as it is; only
  /// the local position is restored, not the rotation or scale.
  /// </summary>
  internal static void RestoreBackItemOffset(GameObject item) {
    if (item == null) return;
    var stored = item.GetComponent<LNE_BackItemOffsetOriginal>();
    if (stored != null) item.transform.localPosition = stored.Position;
  }

  /// <summary>
  /// Immutable per-bone fit: scale, translation and rotation.
  /// </summary>
  private sealed class BoneFit {
    public readonly Vector3 S;
    public readonly Vector3 T;
    public readonly Quaternion R;
    public BoneFit(Vector3 s, Vector3 t, Quaternion r) { S = s; T = t; R = r; }
  }
  /// <summary>
  /// Mutable value-type form of the same scale, translation and rotation triple.
  /// </summary>
  private struct UFit { public Vector3 S; public Vector3 T; public Quaternion R; }
  /// <summary>
  /// The position and triangle arrays start empty rather than null, but the weights array starts
  /// null.
  /// </summary>
  private sealed class DebugMesh { public Vector3[] Pos = Array.Empty<Vector3>(); public int[] Tris = Array.Empty<int>(); public BoneWeight[] W; }
  /// <summary>
  /// Per-race fit data: per-bone fits, per-bone pairs of calibration vectors, and helmet placement
  /// values.
  /// </summary>
  private sealed class RaceFitProfile { public readonly Dictionary<string, BoneFit> Fit = new Dictionary<string, BoneFit>(); public readonly Dictionary<string, ValueTuple<Vector3, Vector3>> Calibration = new Dictionary<string, ValueTuple<Vector3, Vector3>>(); public Vector3 HelmetOffset = Vector3.zero; public BoneFit RiggedHeadwear = null; public float HelmetScale = 1f; public Vector3 HelmetForwardAxis; public Vector3 HelmetUpAxis; }

  private static readonly Dictionary<int, string> ItemNameByHash = new Dictionary<int, string>();
  /// <summary>
  /// Each row gives a slot label, the VisEquipment instance field, the current-hash field, then
  /// alternative names for the same slot.
  /// </summary>
  private static readonly string[][] DebugSlots = {
    new string[] { "casco", "m_helmetItemInstance", "m_currentHelmetItemHash", "helmet", "capucha" },
    new string[] { "pecho", "m_chestItemInstances", "m_currentChestItemHash", "chest" },
    new string[] { "piernas", "m_legItemInstances", "m_currentLegItemHash", "legs" },
    new string[] { "capa", "m_shoulderItemInstances", "m_currentShoulderItemHash", "hombros", "cape", "shoulder" },
    new string[] { "cinturon", "m_utilityItemInstances", "m_currentUtilityItemHash", "cinturón", "utility" }
  };
  /// <summary>
  /// Every builder runs during type initialization, so an exception inside one surfaces as a
  /// TypeInitializationException. LNE_Dvergr has a profile but is not in Races, while Krigenrace
  /// and TrollRace have none.
  /// </summary>
  private static readonly Dictionary<string, RaceFitProfile> Profiles = new Dictionary<string, RaceFitProfile> {
    { "LNE_Tauren", BuildTaurenProfile() },
    { "LNE_Orcoverde", BuildOrcoverdeProfile() },
    { "LNE_Orcovil", BuildOrcoverdeProfile() },
    { "LNE_Enano", BuildEnanoProfile() },
    { "LNE_FulingRace", BuildFulingProfile() },
    { "LNE_Goblin", BuildGoblinProfile() },
    { "LNE_Naga", BuildMirmidonProfile() },
    { "LNE_Dvergr", BuildDvergrProfile() },
    { "LNE_Naturaltroll", BuildNaturalTrollProfile() },
    { "LNE_Troll", BuildTrollProfile() },
    { "LNE_Krigen", BuildKrigenProfile() },
    { "LNE_Draconian", BuildDraconianProfile() }
  };
  /// <summary>
  /// Female profiles exist only for Krigen and Enano.
  /// </summary>
  private static readonly Dictionary<string, RaceFitProfile> FemaleProfiles = new Dictionary<string, RaceFitProfile> {
    { "LNE_Krigen", BuildKrigenFemaleProfile() },
    { "LNE_Enano", BuildEnanoFemaleProfile() }
  };
}

/// <summary>
/// Holds the original local position that RestoreBackItemOffset writes back.
/// </summary>
internal sealed class LNE_BackItemOffsetOriginal : MonoBehaviour {
  internal Vector3 Position;
}

/// <summary>
/// Stores an attached object's original local position, rotation and scale.
/// </summary>
internal sealed class LNE_AttachOriginal : MonoBehaviour {
  public Vector3 Position;
  public Quaternion Rotation;
  public Vector3 Scale;
}

/// <summary>
/// Shrinks a player's collision capsule, swim depth and eye height by one factor and can undo it.
/// </summary>
internal sealed class LNE_RaceSmallBody : MonoBehaviour {
  internal UnityEngine.Object Owner;
  private Player _player;
  private CapsuleCollider _capsule;
  private float _height;
  private float _radius;
  private Vector3 _center;
  private Transform _eye;
  private Vector3 _eyeBase;
  private Vector3 _eyeLast;
  private bool _eyeSet;
  private float _swimDepth;
  private bool _hasSwim;
  private bool _captured;
  private float _factor = 1f;

  /// <summary>
  /// Only used when the field exists and is a float, as checked in Capture.
  /// </summary>
  private static readonly FieldInfo SwimDepthField = AccessTools.Field(typeof(Character), "m_swimDepth");

  internal float Factor => _factor;

  /// <summary>
  /// Reuses an existing component on the player. Because Capture runs only while nothing has been
  /// captured, a second Apply rescales from the first originals instead of compounding. For
  /// example, applying 0.8 and then 0.5 leaves a height-2 capsule at 1, not 0.8.
  /// </summary>
  internal static LNE_RaceSmallBody Apply(Player player, float factor, UnityEngine.Object owner) {
    var body = player.GetComponent<LNE_RaceSmallBody>();
    if (body == null) body = player.gameObject.AddComponent<LNE_RaceSmallBody>();
    body._player = player;
    body.Owner = owner;
    if (!body._captured) body.Capture();
    body.SetFactor(factor);
    return body;
  }

  /// <summary>
  /// Records the unscaled collider, eye and swim values that SetFactor scales from and Restore
  /// writes back.
  /// </summary>
  private void Capture() {
    _capsule = _player.m_collider;
    if (_capsule != null) { _height = _capsule.height; _radius = _capsule.radius; _center = _capsule.center; }
    _eye = _player.m_eye;
    if (_eye != null) _eyeBase = _eye.localPosition;
    _eyeSet = false;
    // Reads the swim depth only when the field is a float, so the unboxing cast cannot fail.
    if (SwimDepthField != null && SwimDepthField.FieldType == typeof(float)) {
      _swimDepth = (float)SwimDepthField.GetValue(_player);
      _hasSwim = true;
    }
    _captured = true;
  }

  /// <summary>
  /// Clamps the factor to the 0.3 to 1 range, so 0.2 becomes 0.3 and 1.5 becomes 1. With factor
  /// 0.71, height 2, radius 0.5 and center y 1, the result is height 1.42, radius 0.5 and center y
  /// 0.71.
  /// </summary>
  internal void SetFactor(float factor) {
    _factor = Mathf.Clamp(factor, 0.3f, 1f);
    if (_capsule != null) {
      _capsule.height = _height * _factor;
      // Caps the radius at half the new height.
      _capsule.radius = Mathf.Min(_radius, _capsule.height * 0.5f);
      _capsule.center = new Vector3(_center.x, _center.y * _factor, _center.z);
    }
    if (_hasSwim && _player != null) SwimDepthField.SetValue(_player, _swimDepth * _factor);
    // Clearing the flag makes Tick rescale from _eyeBase instead of treating the last scaled
    // position as a new base.
    _eyeSet = false;
    Tick();
  }

  // Encoge la altura de la mirada y la reafirma si algo la ha movido.
  internal void Tick() {
    if (_eye == null) return;
    Vector3 current = _eye.localPosition;
    // Returns early when the eye has not moved more than about 1e-6 since the last write, which is
    // the square root of the 1e-12 squared threshold.
    if (_eyeSet && (current - _eyeLast).sqrMagnitude <= 0.000000000001f) return;
    // When something else has moved the eye, its new position becomes the base. For example, with
    // factor 0.75 a base y of 1.6 is written as 1.2; if the eye is then moved to 1.7, the next
    // Tick writes 1.275.
    if (_eyeSet) _eyeBase = current;
    _eyeLast = new Vector3(_eyeBase.x, _eyeBase.y * _factor, _eyeBase.z);
    _eye.localPosition = _eyeLast;
    _eyeSet = true;
  }

  /// <summary>
  /// Writes back the captured capsule and swim depth. The eye is reset only if nothing else has
  /// moved it since the last Tick, and Unity's Destroy removes the component at the end of the
  /// frame.
  /// </summary>
  internal void Restore() {
    if (_capsule != null) { _capsule.height = _height; _capsule.radius = _radius; _capsule.center = _center; }
    if (_hasSwim && _player != null) SwimDepthField.SetValue(_player, _swimDepth);
    if (_eye != null && (!_eyeSet || (_eye.localPosition - _eyeLast).sqrMagnitude <= 0.000000000001f))
      _eye.localPosition = _eyeBase;
    Owner = null;
    _captured = false;
    _eyeSet = false;
    Destroy(this);
  }
}

/// <summary>
/// Has no members, so any effect it has comes from its presence on a GameObject.
/// </summary>
public sealed class LNE_OrcNativeArmor : MonoBehaviour {
}
