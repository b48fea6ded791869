// Stand-in for the game engine (UnityEngine.Camera): a view of the world. main is the player's
// camera (none until one is set). The view is a square 90° perspective along the transform's forward.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
        }

        /// <summary>(0,0)-(1,1) across the view; z is the depth in front of the camera (negative behind it).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (Mathf.Abs(local.z) < 1E-05f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + 0.5f * local.x / local.z, 0.5f + 0.5f * local.y / local.z, local.z);
        }
    }
}
