// Stand-in for UnityEngine.AssetBundle (plain stand-in, not the real engine). A "bundle" here is a plain-text manifest, one asset a line:
//   prefab <Name> [ComponentType ...]   |   prefab <Name>/<child>/... [ComponentType ...] [pos=x,y,z] [turn=x,y,z] [strip=L] (a child
//   object, its local position, its rotation in the prefab's space and, for a SkinnedMeshRenderer, a blank strip mesh hanging L metres;
//   a SkinnedMeshRenderer beside an "Armature" child is skinned to its bones; every renderer gets a blank material)   |   clip <Name>
//   |   audio <Name>   |   texture <Name>   |   bundle <BundleName>
//   A child line may also say: strip=L,z (the strip runs L metres along +z instead of hanging down y), skeleton (an "Armature" beside
//   it holding the game's skeleton at rest, from the bone lines, so its skinned renderers are skinned to that), material=<Name> (its
//   blank material's name), main=<Texture> and emission=<Texture> (a blank main texture or emission map of that name; %20 in a name
//   is a space).
//   bone <Bone>/<Bone>... pos=x,y,z turn=x,y,z: one bone of the game's skeleton (as the game's player has it), in order; not an asset.
// Blank lines and '#' comments are ignored. Prefabs are template GameObjects kept under an inactive holder (so they never wake);
// component types are found by simple name among the loaded assemblies. Clips, sounds and textures are empty objects with that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly List<KeyValuePair<string, Object>> m_assets = new List<KeyValuePair<string, Object>>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            string text;
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            var bundle = new AssetBundle();
            var holder = new GameObject("AssetBundle templates");
            holder.SetActive(false);
            // The game's skeleton from the bone lines (path, local position, turn in the skeleton's space), and the blank textures by name.
            var skeleton = new List<KeyValuePair<string, Vector3[]>>();
            var textures = new Dictionary<string, Texture2D>();
            int lineNumber = 0;
            foreach (string rawLine in text.Split('\n'))
            {
                lineNumber++;
                string line = rawLine.Trim();
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line.Substring(0, comment).Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) throw new FormatException("Asset manifest line " + lineNumber + ": expected '<kind> <name>'.");
                string kind = parts[0];
                string assetName = parts[1];
                switch (kind)
                {
                    case "bundle":
                        bundle.name = assetName;
                        break;
                    case "prefab" when assetName.Contains("/"):
                        // "Prefab/child/grandchild": a child object of a prefab listed above, made on the way down.
                        string[] path = assetName.Split('/');
                        Transform prefabRoot = bundle.LoadAsset<GameObject>(path[0])?.transform, parent = prefabRoot;
                        if (parent == null) throw new FormatException("Asset manifest line " + lineNumber + ": no prefab '" + path[0] + "' above.");
                        for (int i = 1; i < path.Length; i++)
                        {
                            Transform next = parent.Find(path[i]);
                            if (next == null)
                            {
                                next = new GameObject(path[i]).transform;
                                next.SetParent(parent, false);
                            }
                            parent = next;
                        }
                        for (int i = 2; i < parts.Length; i++)
                        {
                            // "pos=x,y,z": local position; "turn=x,y,z": rotation in the prefab's space (Euler degrees).
                            if (parts[i].StartsWith("pos=")) parent.localPosition = ParseVector(parts[i].Substring(4), lineNumber);
                            else if (parts[i].StartsWith("turn=")) parent.rotation = prefabRoot.rotation * Quaternion.Euler(ParseVector(parts[i].Substring(5), lineNumber));
                            else if (parts[i].StartsWith("strip=")) parent.GetComponent<SkinnedMeshRenderer>().sharedMesh = Strip(parent.name, parts[i].Substring(6));
                            else if (parts[i] == "skeleton") BuildSkeleton(parent.parent, skeleton);
                            else if (parts[i].StartsWith("material=")) MaterialOf(parent).name = Uri.UnescapeDataString(parts[i].Substring(9));
                            else if (parts[i].StartsWith("main=")) MaterialOf(parent).mainTexture = BlankTexture(textures, Uri.UnescapeDataString(parts[i].Substring(5)));
                            else if (parts[i].StartsWith("emission=")) MaterialOf(parent).SetTexture("_EmissionMap", BlankTexture(textures, Uri.UnescapeDataString(parts[i].Substring(9))));
                            else parent.gameObject.AddComponent(ResolveComponent(parts[i], lineNumber));
                        }
                        break;
                    case "bone":
                        Vector3 bonePosition = Vector3.zero, boneTurn = Vector3.zero;
                        for (int i = 2; i < parts.Length; i++)
                        {
                            if (parts[i].StartsWith("pos=")) bonePosition = ParseVector(parts[i].Substring(4), lineNumber);
                            else if (parts[i].StartsWith("turn=")) boneTurn = ParseVector(parts[i].Substring(5), lineNumber);
                            else throw new FormatException("Asset manifest line " + lineNumber + ": unknown bone option '" + parts[i] + "'.");
                        }
                        skeleton.Add(new KeyValuePair<string, Vector3[]>(assetName, new[] { bonePosition, boneTurn }));
                        break;
                    case "prefab":
                        var prefab = new GameObject(assetName);
                        prefab.transform.SetParent(holder.transform, false);
                        for (int i = 2; i < parts.Length; i++) prefab.AddComponent(ResolveComponent(parts[i], lineNumber));
                        bundle.Add("assets/" + assetName.ToLowerInvariant() + ".prefab", prefab);
                        break;
                    case "clip":
                        bundle.Add("assets/" + assetName.ToLowerInvariant() + ".anim", new AnimationClip { name = assetName });
                        break;
                    case "audio":
                        bundle.Add("assets/" + assetName.ToLowerInvariant() + ".wav", new AudioClip { name = assetName });
                        break;
                    case "texture":
                        bundle.Add("assets/" + assetName.ToLowerInvariant() + ".png", new Texture2D(2, 2) { name = assetName });
                        break;
                    default:
                        throw new FormatException("Asset manifest line " + lineNumber + ": unknown kind '" + kind + "'.");
                }
            }
            foreach (SkinnedMeshRenderer renderer in holder.GetComponentsInChildren<SkinnedMeshRenderer>(true)) SkinToArmature(renderer);
            // Each renderer carries one blank material of its own name.
            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterial == null) renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = renderer.name };
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        // An "Armature" under the model holding the game's skeleton at rest (once per model, whichever renderer asks first).
        private static void BuildSkeleton(Transform model, List<KeyValuePair<string, Vector3[]>> skeleton)
        {
            if (model.Find("Armature") != null) return;
            Transform armature = new GameObject("Armature").transform;
            armature.SetParent(model, false);
            foreach (KeyValuePair<string, Vector3[]> bone in skeleton)
            {
                Transform parent = armature;
                foreach (string name in bone.Key.Split('/'))
                {
                    Transform next = parent.Find(name);
                    if (next == null)
                    {
                        next = new GameObject(name).transform;
                        next.SetParent(parent, false);
                    }
                    parent = next;
                }
                parent.localPosition = bone.Value[0];
                parent.rotation = armature.rotation * Quaternion.Euler(bone.Value[1]);
            }
        }

        // The renderer's blank material, made here (named after the renderer) when the line names or textures it.
        private static Material MaterialOf(Transform part)
        {
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer.sharedMaterial == null) renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = part.name };
            return renderer.sharedMaterial;
        }

        // One blank 2x2 texture a name, shared by the lines that name it.
        private static Texture2D BlankTexture(Dictionary<string, Texture2D> textures, string name)
        {
            if (!textures.TryGetValue(name, out Texture2D texture)) textures[name] = texture = new Texture2D(2, 2) { name = name };
            return texture;
        }

        // A skinned renderer with an "Armature" object beside it is skinned to those bones in their rest pose (its strip, or a blank
        // mesh that only carries the bind poses); a strip's vertices are weighted wholly to the first bone.
        private static void SkinToArmature(SkinnedMeshRenderer renderer)
        {
            Transform armature = renderer.transform.parent != null ? renderer.transform.parent.Find("Armature") : null;
            if (armature == null) return;
            var bones = new List<Transform>(armature.GetComponentsInChildren<Transform>(true));
            bones.Remove(armature);
            var bindposes = new Matrix4x4[bones.Count];
            for (int i = 0; i < bones.Count; i++) bindposes[i] = bones[i].localToWorldMatrix.inverse * renderer.transform.localToWorldMatrix;
            renderer.bones = bones.ToArray();
            renderer.rootBone = bones.Count > 0 ? bones[0] : null;
            renderer.sharedMesh = renderer.sharedMesh ?? new Mesh { name = renderer.name };
            renderer.sharedMesh.bindposes = bindposes;
            var weights = new BoneWeight[renderer.sharedMesh.vertexCount];
            for (int i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            renderer.sharedMesh.boneWeights = weights;
        }

        // A blank strip 0.05 m wide of 8 vertex pairs, from the origin down to -length ("L"), or along +z to length ("L,z").
        private static Mesh Strip(string name, string size)
        {
            string[] lengthAxis = size.Split(',');
            float length = float.Parse(lengthAxis[0], System.Globalization.CultureInfo.InvariantCulture);
            bool alongZ = lengthAxis.Length > 1 && lengthAxis[1] == "z";
            var vertices = new Vector3[16];
            var triangles = new List<int>();
            for (int i = 0; i < 16; i++) vertices[i] = alongZ ? new Vector3(i % 2 * 0.05f, 0f, length * (i / 2) / 7f) : new Vector3(i % 2 * 0.05f, -length * (i / 2) / 7f, 0f);
            for (int i = 0; i < 14; i += 2) triangles.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
            return new Mesh { name = name, vertices = vertices, triangles = triangles.ToArray() };
        }

        private static Vector3 ParseVector(string text, int lineNumber)
        {
            string[] xyz = text.Split(',');
            if (xyz.Length != 3) throw new FormatException("Asset manifest line " + lineNumber + ": expected x,y,z in '" + text + "'.");
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return new Vector3(float.Parse(xyz[0], c), float.Parse(xyz[1], c), float.Parse(xyz[2], c));
        }

        private void Add(string path, Object asset)
        {
            m_assets.Add(new KeyValuePair<string, Object>(path, asset));
        }

        private static Type ResolveComponent(string typeName, int lineNumber)
        {
            Type fallback = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) continue;
                    if (type.FullName == typeName) return type;
                    if (type.Name != typeName) continue;
                    if (string.IsNullOrEmpty(type.Namespace)) return type;
                    if (fallback == null || type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)) fallback = type;
                }
            }
            if (fallback != null) return fallback;
            throw new FormatException("Asset manifest line " + lineNumber + ": no component type named '" + typeName + "'.");
        }

        // An asset is found by its name or its path, ignoring case, as in the engine.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (KeyValuePair<string, Object> asset in m_assets)
            {
                if (!(asset.Value is T typed) || !typed) continue;
                if (string.Equals(asset.Key, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(asset.Value.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return typed;
                }
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var result = new List<T>();
            foreach (KeyValuePair<string, Object> asset in m_assets)
            {
                if (asset.Value is T typed && typed) result.Add(typed);
            }
            return result.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            var names = new string[m_assets.Count];
            for (int i = 0; i < names.Length; i++) names[i] = m_assets[i].Key;
            return names;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            s_loaded.RemoveAll(b => !b);
            return s_loaded.ToArray();
        }
    }
}
