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
