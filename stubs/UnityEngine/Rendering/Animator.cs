// Stand-in for UnityEngine's Animator (plain, written from the plugin's calls; not Unity's code).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; }
        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // Parameters live while a controller is assigned; without one they read false and are not kept.
        public bool GetBool(int id) => runtimeAnimatorController && bools.TryGetValue(id, out bool v) && v;
        public void SetBool(int id, bool value) { if (runtimeAnimatorController) bools[id] = value; }

        // CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }
    }
}
