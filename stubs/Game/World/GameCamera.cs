// Stands in for the game's GameCamera (plain stand-in, not the real thing): each frame it places the camera behind the local
// player's eye at m_distance along the look direction, pulled in where the ray hits something; shakes are kept, not shown.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public float m_distance = 4f;
    public float m_minWaterDistance = 0.3f;
    public int m_blockCameraMask;
    public bool m_freeFly;
    public Vector3 m_shakePoint;
    public float m_shakeIntensity;
    public bool m_shakeContinous;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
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

    public static bool InFreeFly()
    {
        return instance != null && instance.m_freeFly;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range)
        {
            return;
        }
        float intensity = strength * (1f - distance / Mathf.Max(range, 0.0001f));
        if (intensity > m_shakeIntensity)
        {
            m_shakePoint = point;
            m_shakeIntensity = intensity;
            m_shakeContinous = continous;
        }
    }

    public void UpdateMouseCapture()
    {
        // This stub only ever unlocks the cursor while the menu or inventory shows and never locks
        // it again, unlike the game's camera, which locks it during play.
        Cursor.lockState = Menu.IsVisible() || InventoryGui.IsVisible() ? CursorLockMode.None : Cursor.lockState;
    }

    public void UpdateCamera(float dt)
    {
        UpdateMouseCapture();
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        if (m_freeFly || Player.m_localPlayer == null)
        {
            return;
        }
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Vector3 eye = GetOffsetedEyePos();
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 0.0001f)
        {
            look = player.transform.forward;
        }
        // No smoothing or zoom as in the game's camera: the camera jumps straight to m_distance
        // behind the eye each frame.
        Vector3 end = eye - look * m_distance;
        CollideRay2(eye, eye, ref end);
        pos = end;
        rot = Quaternion.LookRotation(look, Vector3.up);
    }

    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.GetEyePoint() : transform.position;
    }

    public bool CollideRay2(Vector3 eyePos, Vector3 offsetedEyePos, ref Vector3 end)
    {
        Vector3 ray = end - eyePos;
        float length = ray.magnitude;
        if (length < 0.0001f || !Physics.Raycast(eyePos, ray / length, out RaycastHit hit, length, m_blockCameraMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        end = eyePos + ray / length * Mathf.Max(0f, hit.distance - 0.2f);
        return true;
    }
}
