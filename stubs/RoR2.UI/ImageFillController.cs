// Stand-in for Risk of Rain 2's ImageFillController (plain, written from the plugin's calls; not the game's code).
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ImageFillController : MonoBehaviour
    {
        public Image[] images = new Image[0];
        public float fillScalar = 1f;

        public void SetTValue(float t)
        {
            foreach (Image image in images)
                if (image) image.fillAmount = t * fillScalar;
        }
    }
}
