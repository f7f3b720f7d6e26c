// Stand-in for UnityEngine's Canvas, RenderMode, CanvasRenderer and UIVertex (plain, written from the plugin's calls; not Unity's code).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        static Material s_DefaultMaterial;
        [SerializeField] private RenderMode m_RenderMode;
        [SerializeField] private int m_SortingOrder;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public bool isRootCanvas => !transform.parent || !transform.parent.GetComponentInParent<Canvas>();

        public static Material GetDefaultCanvasMaterial()
        {
            if (!s_DefaultMaterial) s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return s_DefaultMaterial;
        }
    }

    /// <summary>
    /// Empty here; Unity's CanvasRenderer holds the mesh and material a UI element draws.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}
