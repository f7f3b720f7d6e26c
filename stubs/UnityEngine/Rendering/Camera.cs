// Stand-in for UnityEngine's Camera, Light and LensFlare (plain, written from the plugin's calls; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraType { Game = 1, SceneView = 2 }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
    }

    public sealed class LensFlare : Behaviour { }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float aspectOverride;

        public Camera() { cameras.Add(this); }

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public CameraType cameraType { get; set; } = CameraType.Game;
        [field: SerializeField] public int cullingMask { get; set; } = -1;

        // Width over height of the target (its texture, or the screen) unless set.
        public float aspect
        {
            get => aspectOverride > 0f ? aspectOverride : targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
            set => aspectOverride = value;
        }

        // The enabled cameras of loaded scenes, in creation order.
        public static Camera[] allCameras
        {
            get
            {
                cameras.RemoveAll(c => !c);
                return cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
            }
        }

        // The first enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                foreach (Camera c in all) if (c.gameObject.CompareTag("MainCamera")) return c;
                return all.Length > 0 ? all[0] : null;
            }
        }

        // Perspective projection: x and y in 0..1 across the view, z the distance along the camera's forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tan * aspect), 0.5f + 0.5f * p.y / (p.z * tan), p.z);
        }
    }
}
