// Stand-in for Risk of Rain 2's HurtBox (plain, written from the stand-in game's needs; not the game's code).
using UnityEngine;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        public bool isSniperTarget;
    }
}
