/*
 * Registers a buildable mirror piece through PieceManager, built from the LNE_MIRRORRACE prefab.
 * It attaches the race-mirror interaction, then sets English, German, French and Spanish names and
 * descriptions. It also sets a Wood cost, the furniture category, the hammer tool and the
 * workbench.
 */
using UnityEngine;

namespace ObleTo
{
    internal class Piecelinajes
    {
        public static void Register()
        {
            PieceManager.BuildPiece.ConfigurationEnabled = true;
            PieceManager.BuildPiece espejo = new PieceManager.BuildPiece("obleto", "LNE_MIRRORRACE", "assets");
            // The interaction component is added to the prefab itself, so every placed copy
            // carries it.
            ObleTo.UI.LNE_RaceMirrorInteract.AddToPrefab(espejo.Prefab);

            // German and French texts come from the embedded translation tables and fall back to
            // the English string when no entry exists.
            espejo.Name.English("Lineage Mirror").German(LNE_Localization.German("Lineage Mirror")).French(LNE_Localization.French("Lineage Mirror"));
            espejo.Name.Spanish("Espejo de Linaje");

            espejo.Description.English("A mysterious mirror used to choose your lineage.").German(LNE_Localization.German("A mysterious mirror used to choose your lineage.")).French(LNE_Localization.French("A mysterious mirror used to choose your lineage."));
            espejo.Description.Spanish("Un espejo misterioso utilizado para elegir tu linaje.");

            espejo.RequiredItems.Add("Wood", 10, true);
            espejo.Category.Set(PieceManager.BuildPieceCategory.Furniture);

            espejo.Tool.Add("Hammer");
            espejo.Crafting.Set(PieceManager.CraftingTable.Workbench);
            espejo.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
                NoConfig = false
            };
            espejo.Snapshot(1.3f);
        }
    }
}
