// Stands in for the game's FejdStartup (the start screen; plain stand-in, not the real thing): it holds the player prefab and the
// character preview, and places the menu camera.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_playerPrefab;
    public GameObject m_mainCamera;
    public GameObject m_newCharacterPanel;
    public GameObject m_playerInstance;
    public Transform m_cameraMarkerMain;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // New character: the creator panel opens on a preview body made from the player prefab (with no network object, as in the menu).
    public void OnNewCharacter()
    {
        if (m_newCharacterPanel != null)
        {
            m_newCharacterPanel.SetActive(true);
        }
        SetupCharacterPreview();
    }

    public void SetupCharacterPreview()
    {
        if (m_playerInstance != null)
        {
            Destroy(m_playerInstance);
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_playerInstance = Instantiate(m_playerPrefab, transform.position, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
    }

    // The creator's Done: the new character is made from the preview, the panel closes and the preview goes.
    public void OnNewCharacterDone()
    {
        if (m_newCharacterPanel != null)
        {
            m_newCharacterPanel.SetActive(false);
        }
        if (m_playerInstance != null)
        {
            Destroy(m_playerInstance);
            m_playerInstance = null;
        }
    }

    public void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    public void UpdateCamera(float dt)
    {
        if (m_mainCamera == null || m_cameraMarkerMain == null)
        {
            return;
        }
        float t = Mathf.Clamp01(dt * 5f);
        m_mainCamera.transform.position = Vector3.Lerp(m_mainCamera.transform.position, m_cameraMarkerMain.position, t);
        m_mainCamera.transform.rotation = Quaternion.Slerp(m_mainCamera.transform.rotation, m_cameraMarkerMain.rotation, t);
    }
}
