// Stand-in for UnityEngine.Rendering's enums (plain, written from the plugin's calls; not Unity's code).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum TextureDimension { Tex2D = 2 }
}
