// Stand-in for Risk of Rain 2's Run, CameraRigController, ItemDisplay and EffectComponent (plain, written from the plugin's calls; not the game's code).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public class ItemDisplay : MonoBehaviour
    {
    }

    public class EffectComponent : MonoBehaviour
    {
    }
}
