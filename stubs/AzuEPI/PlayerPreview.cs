// Stand-in for the optional inventory plug-in's character preview (AzuEPI.Game.PlayerPreview), which the plug-in reaches by
// reflection; a plain stand-in, not the real plug-in. The panel keeps a copy of the player body (with no network object) that
// the manager shows and refreshes.
using UnityEngine;

namespace AzuEPI.Game.PlayerPreview
{
    public class AzuEPICharacterPanel : MonoBehaviour
    {
        public static AzuEPICharacterPanel instance;
        public static GameObject playerPreview;
        public static Player playerPreviewComp;

        public Camera cam;

        public void Awake()
        {
            instance = this;
            cam = gameObject.AddComponent<Camera>();
            ZNetView.m_forceDisableInit = true;
            try
            {
                playerPreview = Instantiate(ZNetScene.instance.GetPrefab("Player"), transform.position + Vector3.forward * 2f, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            playerPreview.name = "PlayerPreview";
            playerPreview.SetActive(false);
            playerPreviewComp = playerPreview.GetComponent<Player>();
        }
    }

    public static class PlayerPreviewManager
    {
        // The inventory opens: the preview is shown with the local player's body.
        public static void ShowPlayerPreview()
        {
            if (AzuEPICharacterPanel.playerPreview == null)
            {
                return;
            }
            AzuEPICharacterPanel.playerPreview.SetActive(true);
            TryRefresh();
        }

        // The local player's body model goes onto the preview.
        public static void TryRefresh()
        {
            Player local = Player.m_localPlayer;
            Player preview = AzuEPICharacterPanel.playerPreviewComp;
            if (local == null || preview == null || local.m_visEquipment == null || preview.m_visEquipment == null)
            {
                return;
            }
            preview.m_visEquipment.SetModel(local.m_visEquipment.GetModelIndex());
        }
    }
}
