// Stands in for the engine's Camera: a plain stand-in, not the real thing (a simple perspective model; rendering only clears the target).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        // The main camera is the first camera created that is still alive, enabled and active.
        public static Camera main
        {
            get
            {
                List<Camera> cameras = LiveObjects<Camera>();
                foreach (Camera camera in cameras)
                {
                    if (camera.enabled && camera.gameObject != null && camera.gameObject.activeInHierarchy)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        private int PixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int PixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        public float aspect
        {
            get { return m_Aspect ?? (PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f); }
            set { m_Aspect = value; }
        }

        public void ResetAspect()
        {
            m_Aspect = null;
        }

        // Pixel coordinates from the bottom-left of the screen (or target texture); z is the distance along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfHeight = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float ndcX = local.x / (z * halfHeight * aspect);
            float ndcY = local.y / (z * halfHeight);
            return new Vector3((ndcX * 0.5f + 0.5f) * PixelWidth, (ndcY * 0.5f + 0.5f) * PixelHeight, local.z);
        }

        // Nothing is drawn; a solid-colour clear still fills the target texture with the background colour.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                targetTexture.Fill(backgroundColor);
            }
        }
    }
}
