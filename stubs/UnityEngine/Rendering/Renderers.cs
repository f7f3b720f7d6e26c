// Stand-in for UnityEngine's renderers (plain, written from the plugin's calls; not Unity's code).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
    /// <summary>
    /// Only two of the modes Unity's ParticleSystemRenderMode defines; Unity also has
    /// HorizontalBillboard, VerticalBillboard, Mesh and None.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        Material instance;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] slots = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                slots[0] = value;
                m_Materials = slots;
            }
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (!shared) return null;
                if (shared != instance) sharedMaterial = instance = new Material(shared) { name = shared.name + " (Instance)" };
                return instance;
            }
            set => sharedMaterial = value;
        }
    }

    /// <summary>
    /// Adds nothing here, unlike Unity's MeshRenderer, which has members of its own such as
    /// additionalVertexStreams.
    /// </summary>
    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public SkinQuality quality { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])value.Clone(); }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Gradient m_ColorGradient = new Gradient();
        public Gradient colorGradient { get => m_ColorGradient.Copy(); set => m_ColorGradient = value.Copy(); }
    }

    public class TrailRenderer : Renderer
    {
        [SerializeField] Gradient m_ColorGradient = new Gradient();
        public Gradient colorGradient { get => m_ColorGradient.Copy(); set => m_ColorGradient = value.Copy(); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public float velocityScale { get; set; }
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
        [field: SerializeField] public Material trailMaterial { get; set; }
    }
}
