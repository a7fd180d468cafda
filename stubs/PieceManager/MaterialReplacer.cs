// Stand-in for PieceManager's MaterialReplacer (swaps placeholder materials of a model to the game's character shader); a small replacement written from the plug-in's callers, not the real library.
using UnityEngine;

namespace PieceManager
{
    public static class MaterialReplacer
    {
        // Materials with no shader, or named "_REPLACE_…", get the game's character shader at once.
        public static void ApplyCharacterMaterialFixNow(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            Shader characterShader = Shader.Find("Custom/Player");
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    if (material.shader == null || material.name.StartsWith("_REPLACE_", System.StringComparison.Ordinal))
                    {
                        material.shader = characterShader;
                    }
                }
            }
        }
    }
}
