// Stand-in for the game's Marrow rig classes (Il2CppSLZ.Marrow): the physics rig with its feet,
// the hands with their controllers, and the controller rig that drives locomotion.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class PhysicsRig : MonoBehaviour
    {
        public GameObject feet;
    }

    public class Hand : MonoBehaviour
    {
        public BaseController Controller;
    }

    /// <summary>A controller's state this frame; the host presses its buttons and holds its stick.</summary>
    public class BaseController
    {
        public bool _aButtonDown;
        public bool _bButtonDown;
        public Vector2 _thumbstickAxis;
    }

    public class ControllerRig : MonoBehaviour
    {
    }
}
