// Stand-in for UnityEngine.Camera and QualitySettings: the main camera, its field of view and projection, the LOD bias.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // The first enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Object o in Gather(typeof(Camera), false))
                {
                    Camera c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        // Perspective projection: x and y in pixels from the bottom left, z the distance in front.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
            if (p.z == 0f) return new Vector3(0f, 0f, 0f);
            float x = p.x / (p.z * tanHalf * aspect);
            float y = p.y / (p.z * tanHalf);
            return new Vector3((x * 0.5f + 0.5f) * pixelWidth, (y * 0.5f + 0.5f) * pixelHeight, p.z);
        }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }
}
