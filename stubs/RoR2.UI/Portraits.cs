// Stand-in for Risk of Rain 2's ScoreboardStrip and AllyCardController (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ScoreboardStrip : MonoBehaviour
    {
        public RawImage classIcon;
        CharacterMaster master;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMaster(CharacterMaster newMaster)
        {
            master = newMaster;
            if (classIcon) classIcon.texture = Portrait(master);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (master && classIcon) classIcon.texture = Portrait(master);
        }

        internal static Texture Portrait(CharacterMaster master)
        {
            if (!master) return null;
            CharacterBody body = master.GetBody();
            if (!body && master.bodyPrefab) body = master.bodyPrefab.GetComponent<CharacterBody>();
            return body ? body.portraitIcon : null;
        }
    }

    public class AllyCardController : MonoBehaviour
    {
        public RawImage portraitIconImage;
        public CharacterMaster sourceMaster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            if (portraitIconImage) portraitIconImage.texture = ScoreboardStrip.Portrait(sourceMaster);
        }
    }
}
