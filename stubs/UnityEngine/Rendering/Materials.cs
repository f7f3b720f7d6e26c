// Stand-in for UnityEngine's Shader and Material (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        // name, type and the value a new material starts with (null: unset)
        internal readonly (string name, ShaderPropertyType type, object value)[] properties;

        Shader(string name, params (string, ShaderPropertyType, object)[] properties)
        {
            this.name = name;
            this.properties = properties;
            shaders[name] = this;
        }

        // The shaders of the stand-in game.
        static Shader()
        {
            new Shader("Hopoo Games/Deferred/Standard",
                ("_Color", ShaderPropertyType.Color, Color.white), ("_MainTex", ShaderPropertyType.Texture, null),
                ("_NormalTex", ShaderPropertyType.Texture, null), ("_EmTex", ShaderPropertyType.Texture, null),
                ("_EmColor", ShaderPropertyType.Color, Color.black), ("_EmPower", ShaderPropertyType.Range, 1f),
                ("_SpecularStrength", ShaderPropertyType.Range, 0f), ("_SpecularExponent", ShaderPropertyType.Range, 1f),
                ("_Cull", ShaderPropertyType.Float, (float)CullMode.Back));
            new Shader("Hopoo Games/FX/Cloud Remap",
                ("_TintColor", ShaderPropertyType.Color, Color.white), ("_MainTex", ShaderPropertyType.Texture, null),
                ("_RemapTex", ShaderPropertyType.Texture, null), ("_AlphaBoost", ShaderPropertyType.Range, 1f));
            new Shader("UI/Default", ("_MainTex", ShaderPropertyType.Texture, null), ("_Color", ShaderPropertyType.Color, Color.white));
        }

        /// <summary>
        /// Only the three shaders registered in the static constructor can be found, and any other
        /// name gives null, whereas Unity finds any shader that is loaded or included in the build.
        /// </summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
        internal bool Has(int nameID) => Array.Exists(properties, p => PropertyToID(p.name) == nameID);
    }

    public class Material : Object
    {
        Dictionary<int, object> values = new Dictionary<int, object>();
        Shader m_Shader;

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            values = new Dictionary<int, object>(source.values);
            name = source.name;
        }

        // A new shader keeps the values of the properties already set and starts the others at its defaults.
        public Shader shader
        {
            get => m_Shader;
            set
            {
                m_Shader = value;
                if (value) foreach (var p in value.properties)
                        if (p.value != null && !values.ContainsKey(Shader.PropertyToID(p.name))) values[Shader.PropertyToID(p.name)] = p.value;
            }
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Shader && m_Shader.Has(nameID);

        /// <summary>
        /// A property that was never set reads as the type's default with no message; Unity logs an
        /// error when the material's shader lacks a property of that name and type.
        /// </summary>
        T Get<T>(int nameID) => values.TryGetValue(nameID, out object v) && v is T t ? t : default;

        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
    }
}
