/*
 * Provides two groups of helpers for this behaviour. The first reads, bakes and CPU-skins meshes,
 * then writes the results as OBJ text or as summaries in centimetres. The second places held and
 * back-carried items. Per-race dictionaries hold live values that take priority over fitted
 * values, and item hashes are mapped to category strings that are cached by hash. Back-item
 * offsets are added to an original local position kept on a backup component, so applying them
 * again does not stack.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ObleTo.Systems;

internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
{
    /// <summary>
    /// Returns an empty DebugMesh when the mesh is not CPU-readable. Otherwise it gathers the
    /// indices of every triangle-topology submesh into one flat array; submeshes with other
    /// topologies add nothing.
    /// </summary>
    private static DebugMesh ReadDebugMesh(Mesh mesh)
    {
        DebugMesh d = new();
        if (!mesh.isReadable) return d;
        d.Pos = mesh.vertices;
        BoneWeight[] w = mesh.boneWeights;
        // Weights are kept only when there is exactly one per vertex and at least one. Otherwise W
        // is null, and SkinDebug then leaves every skinned position at zero.
        d.W = w.Length == d.Pos.Length && w.Length > 0 ? w : null;
        List<int> idx = new();
        for (int i = 0; i < mesh.subMeshCount; ++i)
            if (mesh.GetTopology(i) == MeshTopology.Triangles)
                idx.AddRange(mesh.GetTriangles(i));
        d.Tris = idx.ToArray();
        return d;
    }

    /// <summary>
    /// Bakes the current pose, optionally with a temporary bone remap, and returns world positions.
    /// The matrix uses the renderer's position and rotation with unit scale. Returns null for an
    /// empty result or any exception; tris stays empty if baking fails before it is assigned.
    /// </summary>
    private static Vector3[] DebugBake(
        SkinnedMeshRenderer smr, Func<Transform, Transform> map, out int[] tris)
    {
        tris = Array.Empty<int>();
        Transform[] savedBones = smr.bones;
        Mesh baked = new();
        try
        {
            if (map != null)
            {
                Transform[] mapped = new Transform[savedBones.Length];
                for (int i = 0; i < savedBones.Length; ++i)
                    mapped[i] = savedBones[i] != null
                        ? map(savedBones[i]) ?? savedBones[i]
                        : savedBones[i];
                smr.bones = mapped;
            }
            smr.BakeMesh(baked);
            Vector3[] local = baked.vertices;
            tris = baked.triangles;
            Matrix4x4 world = Matrix4x4.TRS(
                smr.transform.position, smr.transform.rotation, Vector3.one);
            Vector3[] w = new Vector3[local.Length];
            for (int i = 0; i < local.Length; ++i)
                w[i] = world.MultiplyPoint3x4(local[i]);
            return w.Length > 0 ? w : null;
        }
        catch (Exception) { return null; }
        finally
        {
            // Runs on every path, including exceptions. It puts the renderer's own bone array back
            // so it is not left pointing at mapped transforms, and destroys the temporary mesh.
            if (map != null) smr.bones = savedBones;
            UnityEngine.Object.Destroy(baked);
        }
    }

    /// <summary>
    /// Linear blend skinning on the CPU. Each bone matrix is the mapped bone's localToWorldMatrix
    /// times its bind pose, and each vertex is the weighted sum of its transformed positions
    /// divided by the total valid weight. map is called for every non-null bone, so it must not be
    /// null here.
    /// </summary>
    private static Vector3[] SkinDebug(
        DebugMesh d, Matrix4x4[] bind, Transform[] bones, Func<Transform, Transform> map)
    {
        // Using the shorter length means a bone index past either array is out of range, and
        // SkinPart and SkinWeight treat it as weight zero.
        int n = Mathf.Min(bones.Length, bind.Length);
        Matrix4x4[] m = new Matrix4x4[n];
        for (int i = 0; i < n; ++i)
        {
            Transform b = bones[i] != null ? map(bones[i]) : null;
            // A bone that maps to null gets a zero matrix. It adds the origin to the sum while its
            // weight still counts in the total.
            m[i] = b != null ? b.localToWorldMatrix * bind[i] : Matrix4x4.zero;
        }
        Vector3[] s = new Vector3[d.Pos.Length];
        BoneWeight[] w = d.W ?? Array.Empty<BoneWeight>();
        for (int i = 0; i < s.Length && i < w.Length; ++i)
        {
            Vector3 p = d.Pos[i];
            BoneWeight x = w[i];
            Vector3 sum = SkinPart(m, x.boneIndex0, x.weight0, p)
                + SkinPart(m, x.boneIndex1, x.weight1, p)
                + SkinPart(m, x.boneIndex2, x.weight2, p)
                + SkinPart(m, x.boneIndex3, x.weight3, p);
            float total = SkinWeight(m, x.boneIndex0, x.weight0)
                + SkinWeight(m, x.boneIndex1, x.weight1)
                + SkinWeight(m, x.boneIndex2, x.weight2)
                + SkinWeight(m, x.boneIndex3, x.weight3);
            // Example with four matrices: weight 0.6 on bone 2 and 0.4 on bone 9. Bone 9 is out of
            // range, so total = 0.6 and the result is 0.6·m2·p / 0.6 = m2·p. A total of 0.0001 or
            // less keeps the raw sum, avoiding division by almost zero.
            s[i] = total > 0.0001f ? sum / total : sum;
        }
        return s;
    }

    private static Vector3 SkinPart(Matrix4x4[] m, int i, float w, Vector3 p) =>
        w > 0f && i >= 0 && i < m.Length ? m[i].MultiplyPoint3x4(p) * w : Vector3.zero;

    private static float SkinWeight(Matrix4x4[] m, int i, float w) =>
        w > 0f && i >= 0 && i < m.Length ? w : 0f;

    /// <summary>
    /// Adds up the weights whose bone index is flagged in isHead, skipping out-of-range indices.
    /// Example: 0.7 on a head bone plus 0.3 on a non-head bone gives 0.7.
    /// </summary>
    private static float HeadShare(BoneWeight w, bool[] isHead)
    {
        float s = 0f;
        if (w.boneIndex0 >= 0 && w.boneIndex0 < isHead.Length && isHead[w.boneIndex0]) s += w.weight0;
        if (w.boneIndex1 >= 0 && w.boneIndex1 < isHead.Length && isHead[w.boneIndex1]) s += w.weight1;
        if (w.boneIndex2 >= 0 && w.boneIndex2 < isHead.Length && isHead[w.boneIndex2]) s += w.weight2;
        if (w.boneIndex3 >= 0 && w.boneIndex3 < isHead.Length && isHead[w.boneIndex3]) s += w.weight3;
        return s;
    }

    /// <summary>
    /// Counts and sums one influence per bone and ignores weights of 0.001 or less. It returns the
    /// weight it accepted, or 0, so the caller can add the result to a running total.
    /// </summary>
    private static float DebugAccumulate(int[] count, float[] sum, int index, float weight)
    {
        if (weight <= 0.001f || index < 0 || index >= count.Length) return 0f;
        count[index]++;
        sum[index] += weight;
        return weight;
    }

    /// <summary>
    /// Appends one OBJ object. OBJ face indices are 1-based, so the first call should pass first =
    /// 1 and each later call the value returned before. Example: first = 1, four points and
    /// triangle (0,1,2) give "f 1 2 3" and a return of 5.
    /// </summary>
    private static int DebugObj(
        System.Text.StringBuilder sb, string name, List<Vector3> pts, IList<int> tris,
        int first, System.Globalization.CultureInfo ci)
    {
        sb.Append("o ").Append(name).Append('\n');
        foreach (Vector3 v in pts)
        {
            // The culture sets the decimal separator. "0.#####" writes up to five decimals without
            // trailing zeros.
            sb.Append("v ").Append(v.x.ToString("0.#####", ci)).Append(' ')
              .Append(v.y.ToString("0.#####", ci)).Append(' ')
              .Append(v.z.ToString("0.#####", ci)).Append('\n');
        }
        if (tris != null)
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                // Faces that point outside this object's vertices are skipped, and a trailing
                // incomplete triple is never read.
                if (a < 0 || b < 0 || c < 0 || a >= pts.Count || b >= pts.Count || c >= pts.Count) continue;
                sb.Append("f ").Append(first + a).Append(' ')
                  .Append(first + b).Append(' ')
                  .Append(first + c).Append('\n');
            }
        return first + pts.Count;
    }

    private static void DebugBounds(List<Vector3> pts, out Vector3 min, out Vector3 max)
    {
        // An empty list leaves both min and max at zero.
        min = pts.Count > 0 ? pts[0] : Vector3.zero;
        max = min;
        foreach (Vector3 p in pts)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
    }

    /// <summary>
    /// Reports the bounds in centimetres (metres × 100), with x as right, y as up and z as forward.
    /// Example: x from -0.1 to 0.25 gives "[-10.0 .. 25.0]" and a width of 35.0.
    /// </summary>
    private static string DebugBox(List<Vector3> pts, System.Globalization.CultureInfo ci)
    {
        if (pts.Count == 0) return "sin vértices";
        DebugBounds(pts, out Vector3 min, out Vector3 max);
        Vector3 s = (max - min) * 100f;
        return "derecha " + DebugRange(min.x, max.x, ci)
            + " arriba " + DebugRange(min.y, max.y, ci)
            + " adelante " + DebugRange(min.z, max.z, ci)
            + " cm | ancho " + s.x.ToString("0.0", ci)
            + " x alto " + s.y.ToString("0.0", ci)
            + " x largo " + s.z.ToString("0.0", ci) + " cm";
    }

    /// <summary>
    /// Each value is how far the outer bounds reach past the inner bounds on that side, positive
    /// when outer extends further. Example: outer max x 0.30 and inner max x 0.28 give "+2.0".
    /// </summary>
    private static string DebugMargins(List<Vector3> outer, List<Vector3> inner, System.Globalization.CultureInfo ci)
    {
        DebugBounds(outer, out Vector3 oMin, out Vector3 oMax);
        DebugBounds(inner, out Vector3 iMin, out Vector3 iMax);
        return "derecha " + DebugSigned(oMax.x - iMax.x, ci)
            + " izquierda " + DebugSigned(iMin.x - oMin.x, ci)
            + " arriba " + DebugSigned(oMax.y - iMax.y, ci)
            + " abajo " + DebugSigned(iMin.y - oMin.y, ci)
            + " adelante " + DebugSigned(oMax.z - iMax.z, ci)
            + " atrás " + DebugSigned(iMin.z - oMin.z, ci) + " cm";
    }

    private static string DebugRange(float a, float b, System.Globalization.CultureInfo ci) =>
        "[" + (a * 100f).ToString("0.0", ci) + " .. " + (b * 100f).ToString("0.0", ci) + "]";
    /// <summary>
    /// The three format sections give a leading plus for positive values, a minus for negative
    /// values and a bare "0.0" for zero.
    /// </summary>
    private static string DebugSigned(float meters, System.Globalization.CultureInfo ci) =>
        (meters * 100f).ToString("+0.0;-0.0;0.0", ci);
    private static string DebugCm(Vector3 v, System.Globalization.CultureInfo ci) =>
        "derecha " + DebugSigned(v.x, ci) + " arriba " + DebugSigned(v.y, ci)
        + " adelante " + DebugSigned(v.z, ci) + " cm";
    private static string DebugVec(Vector3 v, System.Globalization.CultureInfo ci, string format) =>
        "(" + v.x.ToString(format, ci) + ", " + v.y.ToString(format, ci)
        + ", " + v.z.ToString(format, ci) + ")";

    /// <summary>
    /// Builds a slash-separated path from t up to and including top, stopping before top's parent.
    /// If top is not an ancestor, the path runs to the root. top must not be null.
    /// </summary>
    private static string DebugPath(Transform t, Transform top)
    {
        string s = t.name;
        for (Transform p = t.parent; p != null && p != top.parent; p = p.parent)
            s = p.name + "/" + s;
        return s;
    }

    private static string DebugMaterials(Renderer r)
    {
        List<string> names = new();
        foreach (Material m in r.sharedMaterials)
            names.Add(m != null ? m.name + " (" + (m.shader != null ? m.shader.name : "?") + ")" : "ninguno");
        return string.Join(", ", names);
    }

    private static string DebugFileName(string s)
    {
        // Every character the platform rejects in file names, and every space, becomes '_'.
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Replace(' ', '_');
    }
    /// <summary>
    /// NaN means no live value. The fallback is the current race's entry, then 0.
    /// </summary>
    private float LiveOrRace(float live, Dictionary<string, float> byRace)
    {
        if (!float.IsNaN(live)) return live;
        return _race != null && byRace.TryGetValue(_race, out float fit) ? fit : 0f;
    }

    /// <summary>
    /// Static counterpart of LiveOrRace. It reads ActiveRace rather than the instance race, and
    /// tags values taken from the race table with " (raza)".
    /// </summary>
    internal static string LiveOrRaceText(
        float live, Dictionary<string, float> byRace, System.Globalization.CultureInfo ci)
    {
        if (!float.IsNaN(live)) return live.ToString("0.###", ci);
        return ActiveRace != null && byRace.TryGetValue(ActiveRace, out float fit)
            ? fit.ToString("0.###", ci) + " (raza)"
            : "0";
    }

    internal static string HelmetForwardText(System.Globalization.CultureInfo ci) =>
        LiveOrRaceText(HelmetForward, HelmetForwardRaces, ci);
    internal static string HelmetUpText(System.Globalization.CultureInfo ci) =>
        LiveOrRaceText(HelmetUp, HelmetUpRaces, ci);

    /// <summary>
    /// Unlike LiveOrRace, the live override counts only when it is positive, and the final default
    /// is 1 instead of 0.
    /// </summary>
    private float ThicknessFor(float liveOverride, Dictionary<string, float> byRace)
    {
        if (liveOverride > 0f) return liveOverride;
        return _race != null && byRace.TryGetValue(_race, out float r) ? r : 1f;
    }

    /// <summary>
    /// Case-insensitive substring test on the attach transform's name, with the right hand checked
    /// first: 0 for right, 1 for left, -1 otherwise.
    /// </summary>
    private static int HandIndex(Transform attach)
    {
        if (attach == null) return -1;
        string name = attach.name;
        if (name.IndexOf("RightHand_Attach", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
        if (name.IndexOf("LeftHand_Attach", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
        return -1;
    }

    /// <summary>
    /// Maps an item hash to a category key. Skill type decides first, and item type only in the
    /// default branch. Empty results (hash 0, no ObjectDB, prefab or shared data) are not cached,
    /// so a later call can try again.
    /// </summary>
    private static string ItemCategory(int itemHash)
    {
        if (itemHash == 0) return "";
        if (ItemCategoryByHash.TryGetValue(itemHash, out string key)) return key;
        if (ObjectDB.instance == null) return "";
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
        if (shared == null) return "";
        bool twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        string category;
        switch (shared.m_skillType)
        {
            case Skills.SkillType.Swords: category = twoHanded ? "mandoble" : "espada"; break;
            case Skills.SkillType.Axes: category = twoHanded ? "hachagrande" : "hacha"; break;
            case Skills.SkillType.Clubs: category = twoHanded ? "mazo" : "maza"; break;
            case Skills.SkillType.Knives: category = "cuchillo"; break;
            case Skills.SkillType.Polearms: category = "atgeir"; break;
            case Skills.SkillType.Spears: category = "lanza"; break;
            case Skills.SkillType.Pickaxes: category = "pico"; break;
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic: category = "baston"; break;
            case Skills.SkillType.Bows:
            // Bows and crossbows share the LeftBow key here. BackItemCategory separates crossbows
            // afterwards.
            case Skills.SkillType.Crossbows: category = LeftBow; break;
            case Skills.SkillType.Fishing: category = "caña"; break;
            default:
                category = shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? LeftGeneral
                    : shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? LeftBow
                    : shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? "antorcha"
                    : shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ? "herramienta" : "otro";
                break;
        }
        ItemCategoryByHash[itemHash] = category;
        return category;
    }

    private int HeldItemHash(int hand)
    {
        // Reads the held-item hash by reflection. A missing vis or field, or a failed read or
        // cast, returns 0, which ItemCategory maps to "".
        FieldInfo field = hand == 0 ? RightItemHashField : LeftItemHashField;
        if (_vis == null || field == null) return 0;
        try { return (int)field.GetValue(_vis); } catch (Exception) { return 0; }
    }

    private string HandOffsetKeyFor(Transform attach)
    {
        int hand = HandIndex(attach);
        if (hand < 0) return "";
        string category = ItemCategory(HeldItemHash(hand));
        // The left hand only ever gets LeftBow or LeftGeneral.
        if (hand == 1) return category == LeftBow ? LeftBow : LeftGeneral;
        // A right-hand category is used only when it is a real right-hand key and the current race
        // has an offset for it. Example: holding a "mazo" with no "mazo" entry falls back to
        // RightGeneral.
        return category.Length > 0 && category != LeftBow && category != LeftGeneral && HasHandOffset(category)
            ? category
            : RightGeneral;
    }

    /// <summary>
    /// Returns one whole table, not a merge. A live table for the race hides the fitted one, and
    /// the defaults are used only when neither exists and they are not empty.
    /// </summary>
    private Dictionary<string, HandOffset> HandOffsets()
    {
        if (_race == null) return null;
        if (HandItemOffsetLive.TryGetValue(_race, out Dictionary<string, HandOffset> live)) return live;
        if (HandItemOffsetRaces.TryGetValue(_race, out Dictionary<string, HandOffset> fit)) return fit;
        return _defaultHandOffsets.Count > 0 ? _defaultHandOffsets : null;
    }

    /// <summary>
    /// Only the DraconianPrefab race gets a default. The intent is 0.02 forward and 0.01 down in
    /// the wielder's frame. It is converted from world to body space, then into the first RightHand
    /// rest space by the inverse rest matrix, where MultiplyVector ignores translation.
    /// </summary>
    private void SetupDefaultHandOffsets(SkinnedMeshRenderer body, Dictionary<Transform, Matrix4x4> rest, string race)
    {
        if (race != DraconianPrefab) return;
        Transform wielder = body.GetComponentInParent<VisEquipment>()?.transform ?? body.transform;
        Vector3 intent = new Vector3(0.02f, -0.01f, 0f);
        Vector3 worldVector = wielder.forward * intent.x + wielder.up * intent.y;
        Vector3 bodyVector = body.transform.InverseTransformVector(worldVector);
        foreach (KeyValuePair<Transform, Matrix4x4> pair in rest)
        {
            if (pair.Key == null || pair.Key.name != "RightHand") continue;
            _defaultHandOffsets[RightGeneral] = new HandOffset(pair.Value.inverse.MultiplyVector(bodyVector), intent);
            break;
        }
    }

    /// <summary>
    /// Picks the rotation-local axis most aligned with forward and multiplies that scale component
    /// by length. A tie between x and y goes to y, and z wins only when strictly larger. Example:
    /// local (0.1, 0.2, 0.9) picks z, so scale.z *= length.
    /// </summary>
    internal static Vector3 HelmetLongScale(Vector3 scale, Quaternion rotation, Vector3 forward, float length)
    {
        Vector3 local = Quaternion.Inverse(rotation) * forward;
        int axis = Mathf.Abs(local.x) > Mathf.Abs(local.y) ? 0 : 1;
        if (Mathf.Abs(local.z) > Mathf.Abs(local[axis])) axis = 2;
        scale[axis] *= length;
        return scale;
    }

    /// <summary>
    /// Returns an error message, or null on success. Reset removes the race-wide live value,
    /// leaving zero. Values here are stored without clamping.
    /// </summary>
    internal static string SetBackItemOffset(Vector3 typed, bool reset = false)
    {
        Player player = Player.m_localPlayer;
        LNE_RaceBonePositions behaviour = player != null ? ForVis(player.m_visEquipment) : null;
        if (behaviour == null || behaviour._race == null || !behaviour._fitReady)
            return "No hay una raza con ajuste LNE activa.";
        if (reset) BackItemOffsetLive.Remove(behaviour._race);
        else BackItemOffsetLive[behaviour._race] = typed;
        return null;
    }

    private static string NormalizeBackItemType(string category)
    {
        // Trims and lowercases with the invariant culture and maps the two alternate spellings
        // onto the stored keys. Anything not in BackItemTypes becomes "".
        string key = (category ?? "").Trim().ToLowerInvariant();
        if (key == "cana") key = "caña";
        if (key == "bastón") key = "baston";
        return BackItemTypes.Contains(key) ? key : "";
    }

    /// <summary>
    /// Uses its own cache so that crossbows can get "ballesta" while ItemCategory keeps LeftBow for
    /// them. An empty category is returned without caching.
    /// </summary>
    private static string BackItemCategory(int itemHash)
    {
        if (BackItemCategoryByHash.TryGetValue(itemHash, out string cached)) return cached;
        string category = ItemCategory(itemHash);
        if (category.Length == 0) return "";
        if (category == LeftBow && ObjectDB.instance?.GetItemPrefab(itemHash)
            ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_skillType == Skills.SkillType.Crossbows)
            category = "ballesta";
        BackItemCategoryByHash[itemHash] = category;
        return category;
    }

    internal static string EquipmentType(int itemHash) => BackItemCategory(itemHash);

    internal static string SetBackTypeItemOffset(
        string category, Vector3 typed, bool reset = false)
    {
        Player player = Player.m_localPlayer;
        LNE_RaceBonePositions behaviour = player != null ? ForVis(player.m_visEquipment) : null;
        if (behaviour == null || behaviour._race == null || !behaviour._fitReady)
            return "No hay una raza con ajuste LNE activa.";
        // A reset with no category clears the race's whole per-type table.
        if (reset && category == null)
        {
            BackItemTypeOffsetLive.Remove(behaviour._race);
            return null;
        }
        string key = NormalizeBackItemType(category);
        if (key.Length == 0) return "Tipo desconocido. Usa lnerace backtypepos list.";
        if (!reset && (float.IsNaN(typed.x) || float.IsNaN(typed.y) || float.IsNaN(typed.z)
            || float.IsInfinity(typed.x) || float.IsInfinity(typed.y) || float.IsInfinity(typed.z)))
            return "Los desplazamientos deben ser numeros finitos.";
        if (reset)
        {
            if (BackItemTypeOffsetLive.TryGetValue(behaviour._race, out Dictionary<string, Vector3> table))
            {
                table.Remove(key);
                // The race's table is dropped once its last entry is removed, so the status text
                // falls back to its empty message.
                if (table.Count == 0) BackItemTypeOffsetLive.Remove(behaviour._race);
            }
            return null;
        }
        if (!BackItemTypeOffsetLive.TryGetValue(behaviour._race, out Dictionary<string, Vector3> adjustments))
            BackItemTypeOffsetLive[behaviour._race] = adjustments = new Dictionary<string, Vector3>();
        // Each axis is clamped to ±0.3. Example: (0.5, -0.1, -0.4) is stored as (0.3, -0.1, -0.3).
        adjustments[key] = new Vector3(
            Mathf.Clamp(typed.x, -0.3f, 0.3f),
            Mathf.Clamp(typed.y, -0.3f, 0.3f),
            Mathf.Clamp(typed.z, -0.3f, 0.3f));
        return null;
    }

    private Vector3 BackItemTypedOffset(string category)
    {
        // A per-type entry replaces the race-wide value rather than adding to it. Without either,
        // the offset is zero.
        if (_race != null && BackItemTypeOffsetLive.TryGetValue(_race, out Dictionary<string, Vector3> adjustments)
            && adjustments.TryGetValue(category, out Vector3 specific)) return specific;
        return _race != null && BackItemOffsetLive.TryGetValue(_race, out Vector3 typed)
            ? typed : Vector3.zero;
    }

    /// <summary>
    /// The typed x, y and z mean forward, up and right in the frame of the vis object, or of the
    /// body when there is no vis. They are converted into the bone's local space.
    /// </summary>
    private Vector3 BackItemOffset(Transform bone, string category = "")
    {
        Vector3 typed = BackItemTypedOffset(category);
        Transform reference = _vis != null ? _vis.transform : _playerBody.transform;
        return bone.InverseTransformVector(
            reference.forward * typed.x + reference.up * typed.y + reference.right * typed.z);
    }

    /// <summary>
    /// The backup is created only for the first non-zero offset and stores the original local
    /// position. Later calls rebuild the position from that backup, so repeated calls do not stack,
    /// and a zero offset then returns the item to its original position.
    /// </summary>
    private void ApplyBackItemOffset(GameObject instance, int itemHash)
    {
        if (instance == null || instance.transform.parent == null) return;
        string category = BackItemCategory(itemHash);
        Vector3 typed = BackItemTypedOffset(category);
        LNE_BackItemOffsetOriginal backup = instance.GetComponent<LNE_BackItemOffsetOriginal>();
        if (backup == null)
        {
            if (typed.sqrMagnitude == 0f) return;
            backup = instance.AddComponent<LNE_BackItemOffsetOriginal>();
            backup.Position = instance.transform.localPosition;
        }
        instance.transform.localPosition = backup.Position + BackItemOffset(
            instance.transform.parent, category);
    }

    private void ApplyBackItemOffsets()
    {
        if (_vis == null) return;
        ApplyBackItemOffset(_vis.m_rightBackItemInstance, _vis.m_currentRightBackItemHash);
        ApplyBackItemOffset(_vis.m_leftBackItemInstance, _vis.m_currentLeftBackItemHash);
    }

    private void RestoreBackItemOffsets()
    {
        if (_vis == null) return;
        RestoreBackItemOffset(_vis.m_rightBackItemInstance);
        RestoreBackItemOffset(_vis.m_leftBackItemInstance);
    }

    internal static string BackItemTypeOffsetStatus(System.Globalization.CultureInfo ci)
    {
        // Reports "sin ajustes por tipo" when there is no active race, no table, or an empty
        // table.
        if (ActiveRace == null || !BackItemTypeOffsetLive.TryGetValue(ActiveRace, out Dictionary<string, Vector3> adjustments)
            || adjustments.Count == 0) return "sin ajustes por tipo";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (KeyValuePair<string, Vector3> item in adjustments)
        {
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(item.Key).Append(' ')
              .Append(item.Value.x.ToString("0.###", ci)).Append(' ')
              .Append(item.Value.y.ToString("0.###", ci)).Append(' ')
              .Append(item.Value.z.ToString("0.###", ci));
        }
        return sb.ToString();
    }

    internal static string BackItemOffsetStatus(System.Globalization.CultureInfo ci)
    {
        // Shows zeros when the active race has no race-wide live value.
        Vector3 o = ActiveRace != null && BackItemOffsetLive.TryGetValue(ActiveRace, out Vector3 typed)
            ? typed : Vector3.zero;
        return o.x.ToString("0.###", ci) + " " + o.y.ToString("0.###", ci) + " "
            + o.z.ToString("0.###", ci);
    }

    private bool HasHandOffset(string key)
    {
        Dictionary<string, HandOffset> offsets = HandOffsets();
        return offsets != null && offsets.ContainsKey(key);
    }

    private Vector3 HandItemOffset(string key)
    {
        // An empty key, or a key missing from the current table, gives no offset. Only the Local
        // part of the stored offset is returned.
        if (key.Length == 0) return Vector3.zero;
        Dictionary<string, HandOffset> offsets = HandOffsets();
        return offsets != null && offsets.TryGetValue(key, out HandOffset offset)
            ? offset.Local : Vector3.zero;
    }

    internal static string SetHandItemOffset(string key, Vector3 typed, bool remove = false)
    {
        Player player = Player.m_localPlayer;
        LNE_RaceBonePositions behaviour = player != null ? ForVis(player.m_visEquipment) : null;
        // Returns an error message when the local player has no behaviour, no race, or no finished
        // fit. Otherwise the result comes from ApplyHandItemOffset, with the player's transform
        // passed in.
        if (behaviour == null || behaviour._race == null || !behaviour._fitReady)
            return "No hay una raza con huesos LNE activa en tu personaje.";
        return behaviour.ApplyHandItemOffset(key, typed, remove, player.transform);
    }
}
