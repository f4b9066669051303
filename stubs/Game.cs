// Stand-ins for the game's own classes and for the VR and fracture libraries it is built on (the
// HexaBody player rig, HurricaneVR's controllers and grabbing, DinoFracture's fracture hooks), in the
// namespaces Il2CppInterop gives them. None of them can be had outside the game: each holds the
// state RatioMod reads and a host sets a scene up with, and does the work RatioMod calls it for.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;

namespace Il2CppHexabodyVR.PlayerController
{
    public class HexaBodyPlayer4 : MonoBehaviour
    {
        public static HexaBodyInputsBase Inputs;
        public Transform Camera;
    }

    public class HexaBodyInputsBase : MonoBehaviour
    {
    }

    public class HVRHexaBodyInputs : HexaBodyInputsBase
    {
        public HVRController LeftController;
        public HVRController RightController;
    }
}

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType
    {
        Oculus,
        Vive
    }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType;
        public HVRButtonState SecondaryButtonState;
        public HVRButtonState TrackpadButtonState;
        public HVRButtonState MenuButtonState;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        public bool IsBeingHeld;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public Il2CppHurricaneVR.Framework.Core.HVRGrabbable HeldObject;
        public Il2CppHurricaneVR.Framework.Core.HVRGrabbable GrabbedTarget;
    }
}

namespace Il2CppActiveRagdoll
{
    /// <summary>
    /// An enemy's health and body. Both kinds of damage take the amount off its health, and at zero
    /// it is dead.
    /// </summary>
    public class StickHealth : MonoBehaviour
    {
        public enum DamageType
        {
            Blunt = 4
        }

        public float health;
        public float StickStartHealth;
        public bool isDead;
        public GameObject upperChest;
        public GameObject pelvisGo;
        public GameObject jawBone;
        public Il2CppReferenceArray<GameObject> bodyParts;
        public Il2CppReferenceArray<Collider> bodyColliders;

        public void HitByBullet(Vector3 hitPoint, float damage, bool headshot)
        {
            TakeDamage(damage);
        }

        public void ReceivedGeneralDamage(float damage, DamageType damageType, string bodyPart, GameObject source)
        {
            TakeDamage(damage);
        }

        private void TakeDamage(float damage)
        {
            if (isDead)
            {
                return;
            }

            health = Mathf.Max(0f, health - damage);
            isDead = health <= 0f;
        }
    }
}

namespace Il2Cpp
{
    public class SliceOnInputCustom : MonoBehaviour
    {
        /// <summary>
        /// The part breaks off the body, so its object goes inactive.
        /// </summary>
        public void ForceFracture()
        {
            gameObject.SetActive(false);
        }
    }
}

namespace Il2CppDinoFracture
{
    public class TransferJointsOnFractureCustom : MonoBehaviour
    {
        public float DistanceTolerance;
    }
}
