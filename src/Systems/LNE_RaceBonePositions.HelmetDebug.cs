/*
 * Builds a diagnostic report for whatever is worn in one equipment slot and compares the fitted
 * geometry with the same geometry on the unfitted race bones. The report goes to the Unity log and
 * to a .txt, .obj and .csv file set. WriteHelmetDebug collects the slot's objects by reflection on
 * VisEquipment and takes the Head bone as origin. It then reads or bakes each renderer's mesh,
 * skinning it twice: once through its current bones and once through RealBone, which maps fitting
 * proxies back to the real bones. Every point is expressed in the character's frame relative to
 * Head. DebugHeadPart adds the race head or body, and for headwear the human head, into the same
 * text lines, OBJ builder and running OBJ vertex index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems {
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour {
        /// <summary>
        /// slot[0] is the display name, and the value "casco" switches to headwear mode. slot[1]
        /// names the VisEquipment field holding the worn instance or instances, and slot[2] names
        /// the int field holding the item hash. The returned string is the message shown to the
        /// user.
        /// </summary>
        private string WriteHelmetDebug(Transform root, string[] slot) {
            bool head = slot[0] == "casco";
            var armor = new List<GameObject>();
            // If _vis is null or the field name does not exist, raw stays null and neither branch
            // below adds anything, so the empty-slot message is returned.
            object raw = _vis != null ? AccessTools.Field(typeof(VisEquipment), slot[1])?.GetValue(_vis) : null;
            if (raw is GameObject single) {
                // The explicit null test uses Unity's overloaded equality, so destroyed objects
                // are dropped.
                if (single != null) armor.Add(single);
            } else if (raw is IEnumerable several) {
                foreach (object entry in several) {
                    if (entry is GameObject part && part != null) armor.Add(part);
                }
            }
            // Nothing worn means nothing is logged and no file is written.
            if (armor.Count == 0) {
                return head ? "No tienes casco ni capucha puesta." : "No tienes nada puesto en " + slot[0] + ".";
            }
            // Mismo hueso que rigea el casco; si no lo hay, el Head del cuerpo del jugador.
            Transform origin = _headwearHeadBone;
            // Only used when no headwear bone is set: the first bone named exactly "Head" in the
            // player body wins.
            if (origin == null && _playerBody != null) {
                foreach (Transform bone in _playerBody.bones) {
                    if (bone != null && bone.name == "Head") { origin = bone; break; }
                }
            }
            if (origin == null) return "No encontré el hueso Head del personaje.";
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Todo a metros y ejes "entendibles": x = derecha, y = arriba, z = adelante del personaje.
            Quaternion toChar = Quaternion.Inverse(root.rotation);
            Vector3 origin2 = origin.position;
            // Translates each point so the Head bone is the origin, then rotates it into the
            // character frame. Example: with an unrotated root, a world point 0.1 m straight above
            // Head becomes (0, 0.1, 0).
            List<Vector3> DebugFrame(Vector3[] world) {
                List<Vector3> framed = new List<Vector3>(world.Length);
                foreach (Vector3 p in world) framed.Add(toChar * (p - origin2));
                return framed;
            }
            List<string> lines = new List<string>();
            StringBuilder obj = new StringBuilder("# LNE helmetdebug: metros, origen en el hueso Head; x = derecha, y = arriba, z = adelante del personaje (Unity)\n");
            StringBuilder csv = new StringBuilder("pieza,vertice,hueso,peso,hueso,peso,hueso,peso,hueso,peso\n");
            // OBJ vertex indices are 1-based. Each DebugObj call appends a group and returns the
            // next free index, so oi must be threaded through every call in order.
            int oi = 1;
            int vanilla = 0;
            // A hash of 0 means no prefab lookup; the piece name then falls back to the first worn
            // instance.
            if (_vis != null && AccessTools.Field(typeof(VisEquipment), slot[2])?.GetValue(_vis) is int idx) vanilla = idx;
            GameObject vanillaPrefab = ObjectDB.instance != null && vanilla != 0 ? ObjectDB.instance.GetItemPrefab(vanilla) : null;
            string piece = vanillaPrefab != null ? vanillaPrefab.name : armor[0].name;
            lines.Add("===== " + piece + " (" + (head ? HeadwearType(vanilla) : slot[0]) + ") en " + _race + " | ajuste de armaduras " + (ArmorFitEnabled ? "on" : "off") + (_fitReady ? "" : " (no está listo)") + " =====");
            if (head) {
                if (_headwearHeadProxy != null) lines.Add("Hueso propio de cascos/capuchas rigeados: " + _headwearHeadProxy.name + " (" + (_profile != null && _profile.RiggedHeadwear != null ? "ajuste propio de la raza" : "copia el de la armadura") + ") | pos " + DebugVec(_headwearHeadProxy.localPosition, ci, "0.####") + " rot " + DebugVec(_headwearHeadProxy.localEulerAngles, ci, "0.#") + " escala " + DebugVec(_headwearHeadProxy.localScale, ci, "0.###"));
                else lines.Add("Sin hueso propio para cascos rigeados: van al de la armadura.");
                // _proxyByBone maps the real Head bone to the armor proxy that rigged armor is
                // bound to.
                if (_proxyByBone.TryGetValue(origin, out Transform proxy) && proxy != null) lines.Add("Hueso de la armadura para Head: " + proxy.name + " | pos " + DebugVec(proxy.localPosition, ci, "0.####") + " rot " + DebugVec(proxy.localEulerAngles, ci, "0.#") + " escala " + DebugVec(proxy.localScale, ci, "0.###"));
                lines.Add("En vivo: righelmet " + RigHelmetScale.ToString("0.###", ci) + " fwd " + RigHelmetForward.ToString("0.###", ci) + " up " + RigHelmetUp.ToString("0.###", ci) + " | righood " + RigHoodScale.ToString("0.###", ci) + " fwd " + RigHoodForward.ToString("0.###", ci) + " up " + RigHoodUp.ToString("0.###", ci) + " | forma casco (largo/alto/ancho) " + RigShapeText(false, ci) + " | forma capucha " + RigShapeText(true, ci) + " | armor " + ArmorInflate.ToString("0.###", ci) + " | armorhelmet " + ArmorHelmetMultiplier.ToString("0.###", ci) + " | escala de la raíz del casco " + DebugVec(armor[0].transform.localScale, ci, "0.###"));
            } else {
                lines.Add("En vivo: armor " + ArmorInflate.ToString("0.###", ci) + " | chest " + (TorsoArmorOverride > 0f ? TorsoArmorOverride.ToString("0.##", ci) : "raza") + " | legs " + (LegArmorOverride > 0f ? LegArmorOverride.ToString("0.##", ci) : "raza") + " | cape " + CapeMode + " | objetos en esta parte: " + armor.Count);
            }
            // Reports the Head bone's own axes in the character frame, which shows how the race
            // skeleton is oriented. It also reports the stored Blender-to-Unity axis permutation,
            // signs and k.
            lines.Add("Hueso Head en el marco del personaje (derecha, arriba, adelante): x " + DebugVec(toChar * origin.right, ci, "0.###") + " y " + DebugVec(toChar * origin.up, ci, "0.###") + " z " + DebugVec(toChar * origin.forward, ci, "0.###") + " | escala " + DebugVec(origin.lossyScale, ci, "0.####") + " | Blender->Unity: ejes " + _perm[0] + "," + _perm[1] + "," + _perm[2] + " signos " + _sign[0].ToString("0", ci) + "," + _sign[1].ToString("0", ci) + "," + _sign[2].ToString("0", ci) + " k " + _k.ToString("0.#####", ci));
            // Toda la pieza y, en el casco, la parte de cabeza (la mitad o más del peso en Head
            // y sus hijos: mandíbula, ojos, orejas).
            List<Vector3> headwearAfter = null;
            List<Vector3> raceHead = null;
            foreach (GameObject item in armor) {
                // Passing true includes inactive children, so hidden pieces are still listed with
                // the state "oculta".
                foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) {
                    if (renderer == null) continue;
                    SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                    // Only non-skinned renderers look for a MeshFilter; a skinned renderer always
                    // uses its sharedMesh.
                    MeshFilter filter = skin == null ? renderer.GetComponent<MeshFilter>() : null;
                    Mesh mesh = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
                    string path = DebugPath(renderer.transform, item.transform);
                    // Slashes become underscores so the hierarchy path can serve as one OBJ group
                    // and CSV name.
                    string baseName = DebugFileName(path.Replace('/', '_'));
                    string state = (renderer.enabled && renderer.gameObject.activeInHierarchy ? "visible" : "oculta") + (HasCloth(renderer.transform) ? ", con tela" : "") + (skin != null && _rebound.Contains(skin) ? ", re-enlazada a los huesos de ajuste" : "") + (skin != null && _capes.Contains(skin) ? ", tratada como capa" : "");
                    if (mesh == null) {
                        lines.Add("Pieza '" + path + "' (" + renderer.GetType().Name + "): sin malla | " + state);
                        continue;
                    }
                    DebugMesh read = ReadDebugMesh(mesh);
                    lines.Add("Pieza '" + path + "' " + (skin != null ? "rigeada" : "rígida (" + renderer.GetType().Name + ")") + " | malla '" + mesh.name + "' " + mesh.vertexCount + " vértices, " + mesh.subMeshCount + " submallas, " + (mesh.isReadable ? "legible" : "no legible") + " | materiales: " + DebugMaterials(renderer) + " | " + state);
                    if (skin == null) {
                        // An empty position array means the vertex data could not be read. A rigid
                        // piece then gets only its summary line.
                        if (read.Pos.Length == 0) {
                            lines.Add("  No se puede leer la malla.");
                        } else {
                            Matrix4x4 m = renderer.transform.localToWorldMatrix;
                            Vector3[] world = new Vector3[read.Pos.Length];
                            // Rigid meshes are placed directly with the renderer's local-to-world
                            // matrix. There is no skinning, so there is no before/after pair.
                            for (int v = 0; v < world.Length; v++) world[v] = m.MultiplyPoint3x4(read.Pos[v]);
                            List<Vector3> box = DebugFrame(world);
                            lines.Add("  Colgada de " + (renderer.transform.parent != null ? renderer.transform.parent.name : "-") + " | caja (desde el hueso Head): " + DebugBox(box, ci));
                            // Rigid pieces are exported once, under the slot name plus the path.
                            oi = DebugObj(obj, slot[0] + "_" + baseName, box, read.Tris, oi, ci);
                        }
                        continue;
                    }
                    Transform[] bones = skin.bones;
                    Matrix4x4[] poses = mesh.bindposes;
                    lines.Add("  Raíz: " + (skin.rootBone != null ? skin.rootBone.name : "ninguna") + " | " + bones.Length + " huesos, " + poses.Length + " bindposes");
                    // Without readable weights or bindposes the manual skinning below is
                    // impossible, so the mesh is baked instead.
                    if (read.Pos.Length == 0 || read.W == null || poses.Length == 0) {
                        // Sin pesos no hay "parte de la cabeza" posible: se muestra la pieza tal cual y
                        // de cada hueso se dice a qué va.
                        Vector3[] after = DebugBake(skin, null, out int[] afterTris);
                        Vector3[] before = DebugBake(skin, transform => RealBone(transform), out _);
                        List<string> moved = new List<string>();
                        foreach (Transform bone in bones) {
                            Transform real = RealBone(bone);
                            // Lists only bones that RealBone resolves to a different transform,
                            // i.e. the fitting proxies actually in use.
                            if (bone != null && real != null && real != bone) moved.Add(real.name + " -> " + bone.name);
                        }
                        lines.Add("  Sin pesos (malla no legible). Huesos que van a huesos de ajuste: " + (moved.Count > 0 ? string.Join(", ", moved) : "ninguno"));
                        if (after == null || before == null) {
                            lines.Add("  No se pudo hornear la pieza.");
                        } else {
                            List<Vector3> boxAfter = DebugFrame(after);
                            List<Vector3> boxBefore = DebugFrame(before);
                            lines.Add("  Toda la pieza, ahora: " + DebugBox(boxAfter, ci));
                            lines.Add("  Toda la pieza, sin ajuste (en los huesos de la raza tal cual): " + DebugBox(boxBefore, ci));
                            // For headwear, the fitted points feed raceHead (compared with the
                            // race head) and the unfitted points feed headwearAfter (compared with
                            // the human head).
                            if (head) {
                                (raceHead ??= new List<Vector3>()).AddRange(boxAfter);
                                (headwearAfter ??= new List<Vector3>()).AddRange(boxBefore);
                            } else {
                                int above = 0;
                                float top = float.MinValue;
                                // A positive y in this frame means above the Head bone's position.
                                // When boxAfter is empty, top stays at float.MinValue.
                                foreach (Vector3 v in boxAfter) { if (v.y > 0f) above++; top = Mathf.Max(top, v.y); }
                                lines.Add("  Por encima del hueso Head: " + above + " vértices, lo más alto a " + DebugSigned(top, ci) + " cm (sin pesos no se sabe de qué huesos cuelgan).");
                            }
                            // Both exports reuse the baked triangle list, because both bakes come
                            // from the same mesh topology.
                            oi = DebugObj(obj, slot[0] + "_ahora_" + baseName, boxAfter, afterTris, oi, ci);
                            oi = DebugObj(obj, slot[0] + "_sin_ajuste_" + baseName, boxBefore, afterTris, oi, ci);
                        }
                        continue;
                    }
                    bool[] isHeadBone = new bool[bones.Length];
                    for (int b = 0; b < bones.Length; b++) {
                        // IsChildOf is also true for origin itself, so Head counts as well as
                        // every descendant of it.
                        Transform real = RealBone(bones[b]);
                        isHeadBone[b] = real != null && real.IsChildOf(origin);
                    }
                    // Qué huesos manda la malla, de reparto ancho a estrecho, para reconocer
                    // orejas, mandíbula, ojos, etc. por dónde cuelgan.
                    int[] touch = new int[bones.Length];
                    float[] sum = new float[bones.Length];
                    float totalWeight = 0f;
                    foreach (BoneWeight w in read.W) {
                        // Each of the four influences is added per bone. DebugAccumulate returns
                        // the weight it added, so totalWeight becomes the sum over all influences
                        // taken.
                        totalWeight += DebugAccumulate(touch, sum, w.boneIndex0, w.weight0) + DebugAccumulate(touch, sum, w.boneIndex1, w.weight1) + DebugAccumulate(touch, sum, w.boneIndex2, w.weight2) + DebugAccumulate(touch, sum, w.boneIndex3, w.weight3);
                    }
                    List<int> list = new List<int>();
                    for (int b = 0; b < bones.Length; b++) { if (touch[b] > 0) list.Add(b); }
                    // Descending by summed weight, so the bones that carry most of the mesh are
                    // listed first.
                    list.Sort((x, y) => sum[y].CompareTo(sum[x]));
                    foreach (int b in list) {
                        Transform bone = bones[b];
                        Transform real = RealBone(bone);
                        // A null bone, an unproxied bone and a proxy are described differently.
                        // Only a proxy shows its local fit transform.
                        string fit = bone == null ? "ningún hueso" : bone == real ? "el hueso real, sin ajuste" : bone.name + " (pos " + DebugVec(bone.localPosition, ci, "0.####") + " rot " + DebugVec(bone.localEulerAngles, ci, "0.#") + " escala " + DebugVec(bone.localScale, ci, "0.###") + ")";
                        string offset = "";
                        // The race-minus-human local joint offset is taken to world space through
                        // the parent, then rotated into the character frame. It is only shown when
                        // both rest positions are recorded.
                        if (real != null && real.parent != null && _humanLocal.TryGetValue(real, out Vector3 humanLocal) && _raceLocal.TryGetValue(real, out Vector3 raceLocal)) offset = " | articulación de la raza vs la humana: " + DebugCm(toChar * real.parent.TransformVector(raceLocal - humanLocal), ci);
                        // The Max guard avoids dividing by zero when all weights are zero.
                        // Example: a bone summing 30 out of a total of 120 prints 25.0%.
                        lines.Add("  " + (real != null ? real.name : "hueso " + b) + ": " + touch[b] + " vértices, " + (100f * sum[b] / Mathf.Max(totalWeight, 1e-06f)).ToString("0.0", ci) + "% del peso -> va a " + fit + offset);
                    }
                    // The same weights and bindposes are skinned twice, first with the bones as
                    // they are and then with each bone swapped for its real bone. Vertex v
                    // therefore matches in both lists.
                    Vector3[] baked = SkinDebug(read, poses, bones, t => t);
                    List<Vector3> withFit = DebugFrame(baked);
                    Vector3[] native = SkinDebug(read, poses, bones, RealBone);
                    List<Vector3> withoutFit = DebugFrame(native);
                    List<Vector3> atHead = new List<Vector3>();
                    List<Vector3> atHeadNative = new List<Vector3>();
                    int[] outside = new int[bones.Length];
                    float[] outsideSum = new float[bones.Length];
                    int outsideCount = 0;
                    float outsideTotal = 0f;
                    float outsideTop = float.MinValue, outsideAdded = float.MinValue;
                    // The loop is bounded by both lengths, in case the weight and position arrays
                    // differ in size.
                    for (int v = 0; v < read.W.Length && v < withFit.Count; v++) {
                        BoneWeight w = read.W[v];
                        // One CSV row per vertex: the piece name, the vertex index, then four
                        // name/weight pairs.
                        csv.Append(baseName).Append(',').Append(v);
                        DebugCsvBone(csv, bones, w.boneIndex0, w.weight0, ci);
                        DebugCsvBone(csv, bones, w.boneIndex1, w.weight1, ci);
                        DebugCsvBone(csv, bones, w.boneIndex2, w.weight2, ci);
                        DebugCsvBone(csv, bones, w.boneIndex3, w.weight3, ci);
                        csv.Append('\n');
                        // Selection uses the fitted height. outsideAdded is the highest unfitted
                        // height among those same vertices, not among the whole mesh.
                        if (withFit[v].y > 0f) {
                            outsideCount++;
                            outsideTop = Mathf.Max(outsideTop, withFit[v].y);
                            outsideAdded = Mathf.Max(outsideAdded, withoutFit[v].y);
                            // Builds the same per-bone tally as above, but only over the vertices
                            // above Head. This shows which bones hold the parts that stick out.
                            outsideTotal += DebugAccumulate(outside, outsideSum, w.boneIndex0, w.weight0) + DebugAccumulate(outside, outsideSum, w.boneIndex1, w.weight1) + DebugAccumulate(outside, outsideSum, w.boneIndex2, w.weight2) + DebugAccumulate(outside, outsideSum, w.boneIndex3, w.weight3);
                        }
                        // De la cabeza: la mitad o más del peso en Head y sus hijos (mandíbula, orejas, ojos).
                        if (HeadShare(w, isHeadBone) < 0.5f) continue;
                        atHead.Add(withFit[v]);
                        atHeadNative.Add(withoutFit[v]);
                    }
                    lines.Add("  Toda la pieza, ahora: " + DebugBox(withFit, ci));
                    lines.Add("  Toda la pieza, sin ajuste (en los huesos de la raza tal cual): " + DebugBox(withoutFit, ci));
                    if (head) {
                        // Only the vertices passing the 50% head-share test are in these boxes, so
                        // a hood's cape or collar is excluded.
                        lines.Add("  Parte de la cabeza (50% o más en Head y sus hijos, " + atHead.Count + " vértices), ahora: " + DebugBox(atHead, ci));
                        lines.Add("  Parte de la cabeza, sin ajuste: " + DebugBox(atHeadNative, ci));
                        (raceHead ??= new List<Vector3>()).AddRange(atHead);
                        (headwearAfter ??= new List<Vector3>()).AddRange(atHeadNative);
                    } else if (outsideCount > 0) {
                        List<int> over = new List<int>();
                        for (int b = 0; b < bones.Length; b++) { if (outside[b] > 0) over.Add(b); }
                        // Heaviest bones first, so the main culprit for parts above Head is named
                        // first.
                        over.Sort((x, y) => outsideSum[y].CompareTo(outsideSum[x]));
                        List<string> cloth = new List<string>();
                        foreach (int b in over) {
                            Transform real = RealBone(bones[b]);
                            // Shares are relative to outsideTotal. Example: 40 out of a total of
                            // 160 prints 25%.
                            cloth.Add((real != null ? real.name : "hueso " + b) + " " + (100f * outsideSum[b] / Mathf.Max(outsideTotal, 1e-06f)).ToString("0", ci) + "%");
                        }
                        lines.Add("  Por encima del hueso Head: " + outsideCount + " vértices, lo más alto a " + DebugSigned(outsideTop, ci) + " cm (sin ajuste " + DebugSigned(outsideAdded, ci) + " cm); cuelgan de: " + string.Join(", ", cloth));
                    } else {
                        lines.Add("  Nada queda por encima del hueso Head.");
                    }
                    // Fitted and unfitted copies share the mesh's triangle list and are written as
                    // two OBJ groups.
                    oi = DebugObj(obj, slot[0] + "_ahora_" + baseName, withFit, read.Tris, oi, ci);
                    oi = DebugObj(obj, slot[0] + "_sin_ajuste_" + baseName, withoutFit, read.Tris, oi, ci);
                }
            }
            // Cuerpo de la raza y, para el casco, la cabeza humana (el molde de los cascos)
            // puesta en el hueso Head de la raza.
            List<Vector3> raceBody = new List<Vector3>();
            List<int> raceBodyTris = new List<int>();
            lines.Add(head ? "Cabeza de la raza:" : "Cuerpo de la raza (hasta 90 cm del hueso Head):");
            // Inactive race skins are skipped, so only what is actually shown is measured.
            foreach (SkinnedMeshRenderer skin in _raceSkins) {
                if (skin == null || skin.sharedMesh == null || !skin.gameObject.activeInHierarchy) continue;
                // In head mode DebugHeadPart keeps only head-weighted vertices; otherwise it keeps
                // everything within 90 cm of Head.
                DebugHeadPart(skin, origin, DebugFrame, raceBody, raceBodyTris, lines, head);
            }
            lines.Add("  Caja" + (head ? " (Head y sus hijos: mandíbula, ojos...)" : "") + ": " + DebugBox(raceBody, ci));
            oi = DebugObj(obj, head ? "cabeza_raza" : "cuerpo_raza", raceBody, raceBodyTris, oi, ci);
            if (head) {
                List<Vector3> humanBody = new List<Vector3>();
                List<int> humanTris = new List<int>();
                lines.Add("Cabeza humana (el molde de los cascos), puesta en el hueso Head de la raza:");
                if (_playerBody != null && _playerBody.sharedMesh != null) {
                    // The human body is measured against the same origin, the race's Head bone.
                    DebugHeadPart(_playerBody, origin, DebugFrame, humanBody, humanTris, lines, true);
                }
                lines.Add("  Caja: " + DebugBox(humanBody, ci));
                oi = DebugObj(obj, "cabeza_humana", humanBody, humanTris, oi, ci);
                // Distances from the unfitted helmet to the human head show the helmet's built-in
                // thickness.
                if (headwearAfter != null && headwearAfter.Count > 0 && humanBody.Count > 0) lines.Add("Grosor del casco sobre la cabeza humana (sin ajuste): " + DebugMargins(headwearAfter, humanBody, ci));
                // Distances from the fitted helmet to the race head; negative values mean the head
                // pokes through.
                if (raceHead != null && raceHead.Count > 0 && raceBody.Count > 0) lines.Add("Casco ahora sobre la cabeza de la raza (incluye hocico/mandíbula; - = la cabeza se sale): " + DebugMargins(raceHead, raceBody, ci));
            }
            // The log gets the full report even if writing the files fails below.
            foreach (string line in lines) Debug.Log(HelmetDebugTag + line);
            try {
                // Directory.CreateDirectory does nothing if the folder already exists.
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "LNE_debug");
                Directory.CreateDirectory(dir);
                // The local timestamp goes down to seconds, so two reports of the same piece and
                // race in the same second share one base name.
                string baseName = Path.Combine(dir, DebugFileName(piece + "_" + _race) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
                File.WriteAllText(baseName + ".txt", string.Join("\n", lines) + "\n");
                File.WriteAllText(baseName + ".obj", obj.ToString());
                File.WriteAllText(baseName + ".csv", csv.ToString());
                Debug.Log("[LNE CascoDebug] Archivos: " + baseName + ".txt / .obj / .csv");
                return "Informe de " + piece + " en el log (" + HelmetDebugTag.Trim() + ") y en " + baseName + ".txt (con .obj y .csv al lado).";
            } catch (Exception e) {
                Debug.LogWarning("[LNE CascoDebug] no se pudieron escribir los archivos: " + e.Message);
                return "Informe de " + piece + " en el log (" + HelmetDebugTag.Trim() + "); los archivos no se pudieron escribir: " + e.Message;
            }
        } // WriteHelmetDebug

        /// <summary>
        /// Appends to pts and tris the vertices of one skinned mesh near the given Head bone, in
        /// the character frame, with triangles re-indexed into pts. Because pts and tris are shared
        /// accumulators across calls, new indices start at pts.Count.
        /// </summary>
        private void DebugHeadPart(SkinnedMeshRenderer skin, Transform head, System.Func<Vector3[], List<Vector3>> toFrame, List<Vector3> pts, List<int> tris, List<string> lines, bool headOnly) {
            Mesh mesh = skin.sharedMesh;
            Transform[] bones = skin.bones;
            DebugMesh read = ReadDebugMesh(mesh);
            Matrix4x4[] poses = mesh.bindposes;
            string desc = "  " + skin.name + ": malla '" + mesh.name + "' " + mesh.vertexCount + " vértices, " + (mesh.isReadable ? "legible" : "no legible");
            Vector3[] world;
            int[] faces = read.Tris;
            bool[] reachesHead = null;
            // The weighted path skins manually and marks the vertices whose weight is at least
            // half on Head or its descendants. Unlike the worn pieces, these bones are tested
            // directly, without RealBone.
            if (read.Pos.Length != 0 && read.W != null && poses.Length != 0) {
                bool[] isHeadBone = new bool[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    isHeadBone[b] = bones[b] != null && bones[b].IsChildOf(head);
                world = SkinDebug(read, poses, bones, t => t);
                reachesHead = new bool[world.Length];
                for (int v = 0; v < world.Length && v < read.W.Length; v++)
                    reachesHead[v] = HeadShare(read.W[v], isHeadBone) >= 0.5f;
            } else {
                // The bake replaces the face list, and reachesHead stays null, which selects the
                // 25 cm radius below.
                world = DebugBake(skin, null, out faces);
                desc += headOnly ? ", horneada sin pesos (lo que está a menos de 25 cm del hueso Head)" : ", horneada sin pesos";
            }
            if (world == null) { lines.Add(desc + ", sin datos"); return; }
            // En una pieza de cabeza con pesos manda la mitad del peso en Head o sus hijos, hasta
            // 60 cm; sin pesos, lo que queda a 25 cm del hueso Head; en el cuerpo de la raza, 90 cm.
            float radiusMin = headOnly ? (reachesHead != null ? 0.6f * 0.6f : 0.25f * 0.25f) : 0.9f * 0.9f;
            // Distance is measured in world space from the Head bone's position, before toFrame is
            // applied.
            Vector3 origin = head.position;
            int[] remap = new int[world.Length];
            List<Vector3> kept = new List<Vector3>();
            int offset = pts.Count;
            for (int v = 0; v < world.Length; v++) {
                remap[v] = -1;
                // With weights, a head part must pass both the head-share test and the radius
                // test.
                if (headOnly && reachesHead != null && !reachesHead[v]) continue;
                if ((world[v] - origin).sqrMagnitude > radiusMin) continue;
                // remap holds each kept vertex's final index in pts, or -1 if it was dropped.
                remap[v] = offset + kept.Count;
                kept.Add(world[v]);
            }
            pts.AddRange(toFrame(kept.ToArray()));
            for (int t = 0; t + 2 < faces.Length; t += 3) {
                int ia = faces[t], ib = faces[t + 1], ic = faces[t + 2];
                // Skips index triples outside the vertex range.
                if (ia < 0 || ib < 0 || ic < 0 || ia >= remap.Length || ib >= remap.Length || ic >= remap.Length) continue;
                // A triangle is kept only if all three corners were kept. Example: with vertex 9
                // dropped, the face (4, 5, 9) is omitted.
                if (remap[ia] < 0 || remap[ib] < 0 || remap[ic] < 0) continue;
                tris.Add(remap[ia]); tris.Add(remap[ib]); tris.Add(remap[ic]);
            }
            lines.Add(desc + ", " + kept.Count + (headOnly ? " vértices de la cabeza" : " vértices cerca de la cabeza"));
        } // DebugHeadPart

        // El hueso real detrás de un proxy de armadura, de capa o de pelo; si no es proxy, el mismo.
        private Transform RealBone(Transform t) {
            if (t == null) return null;
            // The proxy maps are checked in order and the first non-null match wins.
            if (_boneByProxy.TryGetValue(t, out Transform real) && real != null) return real;
            if (_boneByCapeProxy.TryGetValue(t, out real) && real != null) return real;
            if (_realByCapeRig.TryGetValue(t, out real) && real != null) return real;
            // Hair proxies are keyed by real bone, so this is a reverse search over the values.
            // The first real bone whose proxy is t is returned.
            foreach (KeyValuePair<Transform, Transform> kv in _hairProxyByBone) {
                if (kv.Value == t) return kv.Key;
            }
            return t;
        } // RealBone

        /// <summary>
        /// Weights of 0.001 or less and out-of-range indices write two empty cells. This keeps
        /// every row at the header's ten columns.
        /// </summary>
        private void DebugCsvBone(StringBuilder csv, Transform[] bones, int index, float weight, CultureInfo ci) {
            if (weight <= 0.001f || index < 0 || index >= bones.Length) { csv.Append(",,"); return; }
            Transform real = RealBone(bones[index]);
            csv.Append(',').Append(real != null ? real.name : "?").Append(',').Append(weight.ToString("0.###", ci));
        } // DebugCsvBone
    }
}
