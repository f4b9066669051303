/*
 * Runs as a MelonLoader mod that lets a controller button toggle a targeting mode: it picks the
 * StickHealth enemy closest to the centre of view, chooses a random body point on it, and keeps a
 * ruler-like marker floating at that point. OnUpdate drives everything in a fixed order:
 * FindPlayer rebinds the body, camera, hands and inputs once a second, UpdateActivation
 * edge-detects the button, UpdateMarker keeps the target and weak point current and places the
 * marker, and UpdateHits measures hand or held-object speed near the weak point. A fast empty hand
 * reaching the point runs DoCrit (damage, impulse, marker detach and several effect coroutines),
 * while a fast held object runs DoFractureCrit, which forces a slicer fracture. Marker meshes,
 * materials, player references and caches live in instance fields that Cleanup wipes on every
 * scene load, so BuildMarker runs lazily again in each scene. Each effect is a coroutine that
 * creates and destroys its own objects and materials.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.XR;
using MelonLoader;
using Il2CppActiveRagdoll;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2Cpp;
using Il2CppDinoFracture;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

[assembly: MelonInfo(typeof(RatioMod.Core), "Ratio 7:3", "0.6.3", "RatioMod")]

namespace RatioMod
{
    public class Core : MelonMod
    {
        /// <summary>
        /// World-unit radius within which an empty hand, or a held collider's closest point, counts
        /// as touching the weak point; HeldTouches compares squared distances against 0.28 × 0.28 =
        /// 0.0784.
        /// </summary>
        private const float WeakRadius = 0.28f;
        /// <summary>
        /// Minimum speed in units per second, as measured by GetSpeed, for a touch to count as a
        /// strike.
        /// </summary>
        private const float MinSwingSpeed = 2f;
        /// <summary>
        /// Seconds that must pass between two crits on the same enemy, tracked per enemy in
        /// _lastCrit.
        /// </summary>
        private const float CritCooldown = 0.55f;
        /// <summary>
        /// Interval between validity checks of the current target in UpdateMarker, and the delay
        /// before the first check after toggling on.
        /// </summary>
        private const float TargetRefresh = 0.35f;
        /// <summary>
        /// Seconds a FindObjectsByType result is reused by FindTarget before the scene is searched
        /// again.
        /// </summary>
        private const float TargetCacheRefresh = 2f;
        /// <summary>
        /// When FindTarget finds nothing, the cache expiry is pulled in to at most this many
        /// seconds so new enemies are picked up sooner.
        /// </summary>
        private const float TargetRetry = 0.4f;
        /// <summary>
        /// FindTarget limits; IsTargetStillValid adds 2 units and 12 degrees of slack (18 units, 52
        /// degrees) so a target at the edge of the cone is not dropped and reacquired every check.
        /// </summary>
        private const float MaxTargetDistance = 16f;
        private const float MaxTargetAngle = 40f;
        /// <summary>
        /// The weak point must be within this distance of the camera before UpdateHits tests either
        /// hand.
        /// </summary>
        private const float MaxHitDistance = 4.5f;
        /// <summary>
        /// Grow times for the marker's line, ticks and ring, measured from _markerAppearStart; the
        /// flash reuses the line time.
        /// </summary>
        private const float MarkerLineGrowTime = 0.18f;
        private const float MarkerTickGrowTime = 0.13f;
        private const float MarkerRingGrowTime = 0.2f;
        /// <summary>
        /// After a crit the detached marker stays fully visible for the hold time, then fades over
        /// the fade time (0.12 + 1.6 = 1.72 s in total).
        /// </summary>
        private const float MarkerDetachHoldTime = 0.12f;
        private const float MarkerDetachFadeTime = 1.6f;
        /// <summary>
        /// Marker scale is distance to camera times the factor, clamped to the min and max: at 8
        /// units 8 × 0.13 = 1.04; at 2 units 0.26 is raised to 0.7; beyond about 12.3 units it
        /// stays at 1.6.
        /// </summary>
        private const float MarkerWidthFactor = 0.13f;
        private const float MarkerWidthMin = 0.7f;
        private const float MarkerWidthMax = 1.6f;
        /// <summary>
        /// Local heights of the marker quads; the mesh is a unit square, so these are the quad's Y
        /// scale in marker space.
        /// </summary>
        private const float MarkerLineCoreHeight = 0.008f;
        private const float MarkerLineOutlineHeight = 0.018f;
        private const float MarkerTickHeight = 0.1f;
        private const float MarkerEndHeight = 0.26f;
        private const float MarkerRingRadius = 0.075f;
        /// <summary>
        /// Base colours for the three shared marker materials; SetMarkerAlpha scales their alpha
        /// during the detached fade.
        /// </summary>
        private static readonly Color MarkerWhiteColor = new Color(1f, 1f, 1f, 1f);
        private static readonly Color MarkerBlackColor = new Color(0.015f, 0.015f, 0.015f, 1f);
        private static readonly Color MarkerRedColor = new Color(0.92f, 0.02f, 0.02f, 1f);

        /// <summary>
        /// Piece counts for the impact burst, blood decals and red streaks spawned by
        /// SpawnBlackFlash.
        /// </summary>
        private const int ImpactSparks = 30;
        private const int ImpactStreaks = 14;
        private const int ImpactSlabs = 9;
        private const int ImpactBloodDecals = 8;
        private const int ImpactRedRain = 6;
        /// <summary>
        /// Keys under which LoadSounds opens each sound in RatioSound and under which the rest of
        /// the class plays them.
        /// </summary>
        private const string BlackFlashSoundKey = "blackflash";
        private const string RatioOnSoundKey = "ratio_on";
        private const string RatioOffSoundKey = "ratio_off";
        private const string FractureSoundKey = "fracture";
        private const int BlackFlashVolume = 100;
        private const int RatioOnVolume = 100;
        private const int RatioOffVolume = 100;
        private const int FractureVolume = 100;

        /// <summary>
        /// Main black-flash branches: count, random length range, and line width at start and end.
        /// </summary>
        private const int BfMainBranches = 14;
        private const float BfMainLengthMin = 3f;
        private const float BfMainLengthMax = 5f;
        private const float BfMainWidthStart = 0.1f;
        private const float BfMainWidthEnd = 0.008f;
        /// <summary>
        /// Black-flash timeline in seconds: branches grow from 0 to 0.7 while collapse runs from
        /// 0.28 to 0.98, so growth and collapse overlap between 0.28 and 0.7.
        /// </summary>
        private const float BfGrowEndTime = 0.7f;
        private const float BfCollapseStartTime = 0.28f;
        private const float BfTotalDuration = 0.98f;
        private static readonly Color BfCoreColor = new Color(0.18f, 0.01f, 0.02f, 1f);
        private static readonly Color BfEdgeColor = new Color(1f, 0.06f, 0.04f, 0.9f);
        private static readonly Color BfInnerGlow = new Color(0.85f, 0.03f, 0.02f, 1f);
        private static readonly Color BfOrbColor = new Color(0.3f, 0.01f, 0.01f, 1f);
        /// <summary>
        /// Starting scale of the sphere spawned at each main branch tip; it shrinks with the
        /// collapse factor.
        /// </summary>
        private const float BfEndOrbSize = 0.015f;
        private static readonly Color BfCubeColor = new Color(0.1f, 0.005f, 0.005f, 1f);
        /// <summary>
        /// Number of small cubes spawned at the contact and the seconds each takes to shrink to
        /// nothing.
        /// </summary>
        private const int BfCubeFragments = 15;
        private const float BfCubeLifetime = 0.5f;

        /// <summary>
        /// Mid branches start at a random point 0.8 to 2 units from the contact instead of at the
        /// contact itself.
        /// </summary>
        private const int BfMidBranches = 8;
        private const float BfMidLengthMin = 1.2f;
        private const float BfMidLengthMax = 2.5f;
        private const float BfMidWidthStart = 0.05f;
        private const float BfMidWidthEnd = 0.004f;
        private const float BfMidScatterMin = 0.8f;
        private const float BfMidScatterMax = 2f;

        /// <summary>
        /// Small branches start 2 to 4 units out; the collapse delay postpones their collapse and
        /// also lengthens the whole routine and the SpawnBlackFlash throttle to 0.98 + 0.3 = 1.28
        /// s.
        /// </summary>
        private const int BfSmallBranches = 12;
        private const float BfSmallLengthMin = 0.5f;
        private const float BfSmallLengthMax = 1.1f;
        private const float BfSmallWidthStart = 0.025f;
        private const float BfSmallWidthEnd = 0.002f;
        private const float BfSmallScatterMin = 2f;
        private const float BfSmallScatterMax = 4f;
        private const float BfSmallCollapseDelay = 0.3f;

        /// <summary>
        /// Player references are looked up lazily by FindPlayer and nulled by Cleanup on each scene
        /// load.
        /// </summary>
        private HexaBodyPlayer4 _body;
        private Transform _rig;
        private Transform _camera;
        private HVRHandGrabber _leftHand;
        private HVRHandGrabber _rightHand;
        private HVRHexaBodyInputs _inputs;
        /// <summary>
        /// Keep the input log line to one per binding and the missing-input warning to one per 5
        /// seconds.
        /// </summary>
        private bool _inputBoundLogged;
        private float _nextInputWarn;
        /// <summary>
        /// Marker hierarchy built by BuildMarker; these fields stay null until the first frame the
        /// mode is on with a body and camera.
        /// </summary>
        private GameObject _marker;
        private Transform _markerTransform;
        private Transform _markerLineCore;
        private Transform _markerLineOutline;
        private Transform _markerRing;
        private Transform _markerFlash;
        private MeshRenderer _markerFlashRenderer;
        private Material _markerWhiteMat;
        private Material _markerBlackMat;
        private Material _markerRedMat;
        private Material _markerFlashMat;
        private Mesh _markerQuadMesh;
        private Mesh _markerRingMesh;
        private Mesh _markerRingOutlineMesh;
        private Texture2D _whiteTex;
        /// <summary>
        /// A negative value means the appear animation restarts on the next frame the marker is
        /// placed.
        /// </summary>
        private float _markerAppearStart = -1f;
        private readonly List<MarkerTick> _markerTicks = new List<MarkerTick>();
        /// <summary>
        /// Snapshot taken by DetachMarker so the marker stays where the crit happened while it
        /// fades, no matter what the target does.
        /// </summary>
        private bool _markerDetached;
        private float _markerDetachStart;
        private Vector3 _markerDetachPosition;
        private Quaternion _markerDetachRotation;
        private Vector3 _markerDetachScale;
        /// <summary>
        /// Set when BuildMarker throws, so it is not retried every frame; cleared on scene load.
        /// </summary>
        private bool _markerFailed;
        private StickHealth _target;
        /// <summary>
        /// Cached enemy array from FindTarget, refreshed when _nextTargetCache passes.
        /// </summary>
        private StickHealth[] _targetCache;
        private float _nextTargetCache;
        /// <summary>
        /// Time of the last crit per enemy, used for CritCooldown; entries are only removed by
        /// Cleanup.
        /// </summary>
        private readonly Dictionary<StickHealth, float> _lastCrit = new Dictionary<StickHealth, float>();
        /// <summary>
        /// Last position and time per Transform instance ID, used by GetSpeed to work out speed
        /// from one frame to the next.
        /// </summary>
        private readonly Dictionary<int, SpeedSample> _samples = new Dictionary<int, SpeedSample>();
        /// <summary>
        /// Collider lists per grabbable instance ID, rebuilt at most every 2 seconds by
        /// GetHeldColliders.
        /// </summary>
        private readonly Dictionary<int, HeldColliderCache> _heldColliders = new Dictionary<int, HeldColliderCache>();
        /// <summary>
        /// The weak point is either a body-part Transform or a Collider (or neither); _weakName is
        /// used in log lines and to spare Head and Pelvis from the joint tweak in DoFractureCrit.
        /// </summary>
        private Transform _weakPart;
        private Collider _weakCollider;
        private string _weakName;
        private bool _ratioActive;
        private bool _buttonHeld;
        private float _nextScan;
        private float _nextTargetScan;
        /// <summary>
        /// Global lockout after any crit, shared by both hands and all enemies.
        /// </summary>
        private float _nextHitAllowed;
        private bool _disabled;

        /// <summary>
        /// Shaders found once by GetBlackLineShader and GetBlackSolidShader and reused for every
        /// black flash.
        /// </summary>
        private Shader _bfLineShader;
        private Shader _bfSolidShader;
        /// <summary>
        /// Earliest time SpawnBlackFlash will start another set of effects.
        /// </summary>
        private float _nextBlackFlashTime;
        private bool _soundReady;

        public override void OnInitializeMelon()
        {
            // Sounds are loaded once per process here, not per scene, because Cleanup does not
            // touch them.
            LoggerInstance.Msg("Ratio 7:3 0.6.3 loaded");
            LoadSounds();
        }

        public override void OnApplicationQuit()
        {
            RatioSound.Close();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Cleanup already resets most fields; the lines after it also zero the scan timers so
            // FindPlayer and target checks run on the first update of the new scene.
            Cleanup();
            // The mod stays idle in these two scenes; OnUpdate returns before doing anything.
            _disabled = sceneName == "MainMenuScene" || sceneName == "IntroScene";
            _nextScan = 0f;
            _nextTargetScan = 0f;
            _markerFailed = false;
            _buttonHeld = false;
            _rig = null;
            _inputBoundLogged = false;
            _nextInputWarn = 0f;
        }

        public override void OnUpdate()
        {
            if (_disabled)
            {
                return;
            }

            // Unscaled time keeps the scan, cooldown and marker timers independent of
            // Time.timeScale.
            float now = Time.unscaledTime;
            if (now >= _nextScan)
            {
                // FindPlayer only searches for references that are still null, so after the first
                // success this is mostly cheap null checks.
                _nextScan = now + 1f;
                FindPlayer();
            }

            // Activation is read before the body and camera check, so the toggle can flip even
            // before the player is found; FindTarget then returns null and the marker waits for a
            // target.
            UpdateActivation();

            if (_body == null || _camera == null)
            {
                return;
            }

            if (!_ratioActive)
            {
                HideMarker();
                return;
            }

            // UpdateMarker runs first because it may change _target and the weak point, and
            // UpdateHits must test against the same point the marker shows.
            UpdateMarker(now);
            UpdateHits(now);
        }

        /// <summary>
        /// Each reference is looked up only while it is null; Unity's == treats destroyed objects
        /// as null, so anything destroyed is found again on a later scan.
        /// </summary>
        private void FindPlayer()
        {
            if (_body == null)
            {
                _body = UnityEngine.Object.FindObjectOfType<HexaBodyPlayer4>();
            }

            if (_rig == null)
            {
                _rig = FindRig();
            }

            if (_camera == null && _body != null)
            {
                _camera = _body.Camera;
            }

            if (_leftHand == null)
            {
                _leftHand = FindHand("Physics LeftHand");
            }

            if (_rightHand == null)
            {
                _rightHand = FindHand("Physics RightHand");
            }

            if (_inputs == null)
            {
                _inputs = FindInputs();
            }

            // Logs once per binding; whether the rig was found is part of the message.
            if (_inputs != null && !_inputBoundLogged)
            {
                _inputBoundLogged = true;
                LoggerInstance.Msg("Ratio: inputs bound, rig=" + (_rig != null));
            }

            // Warns at most every 5 seconds, and only once the body exists, so the log is not
            // spammed before the player spawns.
            if (_inputs == null && _body != null && Time.unscaledTime >= _nextInputWarn)
            {
                _nextInputWarn = Time.unscaledTime + 5f;
                LoggerInstance.Warning("Ratio: HVR input not found yet");
            }
        }

        /// <summary>
        /// Tries an exact object name, then scans active transforms for a case-insensitive name
        /// prefix, then falls back to the body's root transform, or null when no body has been
        /// found yet.
        /// </summary>
        private Transform FindRig()
        {
            GameObject rigObject = GameObject.Find("Hexa4Rig26.10.23");
            if (rigObject == null)
            {
                // The false argument excludes inactive objects, so a disabled rig is never chosen
                // here.
                Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>(false);
                foreach (Transform transform in transforms)
                {
                    if (transform == null)
                    {
                        continue;
                    }

                    if (transform.name.StartsWith("Hexa4Rig", StringComparison.OrdinalIgnoreCase))
                    {
                        rigObject = transform.gameObject;
                        break;
                    }
                }
            }

            if (rigObject != null)
            {
                return rigObject.transform;
            }

            if (_body != null)
            {
                return _body.transform.root;
            }

            return null;
        }

        /// <summary>
        /// Tries four sources in order: under the rig, anywhere in the scene, under the body, and
        /// the player's static Inputs property. Each is wrapped so an interop exception only moves
        /// on to the next source.
        /// </summary>
        private HVRHexaBodyInputs FindInputs()
        {
            if (_rig != null)
            {
                try
                {
                    HVRHexaBodyInputs inputs = _rig.GetComponentInChildren<HVRHexaBodyInputs>();
                    if (inputs != null)
                    {
                        return inputs;
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                HVRHexaBodyInputs inputs = UnityEngine.Object.FindObjectOfType<HVRHexaBodyInputs>();
                if (inputs != null)
                {
                    return inputs;
                }
            }
            catch (Exception)
            {
            }

            if (_body != null)
            {
                try
                {
                    HVRHexaBodyInputs inputs = _body.GetComponentInChildren<HVRHexaBodyInputs>();
                    if (inputs != null)
                    {
                        return inputs;
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                HexaBodyInputsBase inputsBase = HexaBodyPlayer4.Inputs;
                if (inputsBase != null)
                {
                    // The static property is typed as the base class; TryCast yields null unless
                    // the Il2Cpp object really is an HVRHexaBodyInputs.
                    HVRHexaBodyInputs inputs = inputsBase.TryCast<HVRHexaBodyInputs>();
                    if (inputs != null)
                    {
                        return inputs;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Looks for a direct child with this name under the body's root, then for any active
        /// object with the name, and returns its HVRHandGrabber or null.
        /// </summary>
        private HVRHandGrabber FindHand(string name)
        {
            Transform rigRoot = _body != null ? _body.transform.root : null;
            Transform handTransform = null;
            if (rigRoot != null)
            {
                handTransform = rigRoot.Find(name);
            }

            if (handTransform == null)
            {
                GameObject handObject = GameObject.Find(name);
                if (handObject != null)
                {
                    handTransform = handObject.transform;
                }
            }

            if (handTransform == null)
            {
                return null;
            }

            return handTransform.GetComponent<HVRHandGrabber>();
        }

        private void UpdateActivation()
        {
            // Toggles only on the frame the button goes from released to pressed, so holding it
            // does not flip the mode every frame.
            bool pressed = ReadRatioButton();
            if (pressed && !_buttonHeld)
            {
                ToggleRatio();
            }

            _buttonHeld = pressed;
        }

        /// <summary>
        /// Pressed if either HVR controller reports it; the XR device query is a fallback used only
        /// when HVR gives no press or is not bound.
        /// </summary>
        private bool ReadRatioButton()
        {
            bool pressed = false;

            if (_inputs != null)
            {
                pressed = IsButtonPressed(_inputs.RightController) || IsButtonPressed(_inputs.LeftController);
            }

            if (!pressed)
            {
                pressed = ReadXrButton();
            }

            return pressed;
        }

        private bool IsButtonPressed(HVRController controller)
        {
            if (controller == null)
            {
                return false;
            }

            try
            {
                // Vive controllers use the trackpad or menu button; every other controller type
                // uses its secondary button.
                if (controller.ControllerType == HVRControllerType.Vive)
                {
                    return controller.TrackpadButtonState.Active || controller.MenuButtonState.Active;
                }

                return controller.SecondaryButtonState.Active;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool ReadXrButton()
        {
            try
            {
                // The right hand is checked first; the left is only queried when the right reports
                // no press.
                if (ReadXrButton(XRNode.RightHand))
                {
                    return true;
                }

                return ReadXrButton(XRNode.LeftHand);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool ReadXrButton(XRNode node)
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(node);
            // An unconnected node returns an invalid device, which counts as not pressed.
            if (!device.isValid)
            {
                return false;
            }

            // TryGetFeatureValue returns false when the device has no secondary button, which also
            // counts as not pressed.
            return device.TryGetFeatureValue(CommonUsages.secondaryButton, out bool value) && value;
        }

        private void ToggleRatio()
        {
            // Turning on picks a target at once and restarts the marker animation; turning off
            // drops the target and hides the marker. Both play a sound.
            _ratioActive = !_ratioActive;
            if (_ratioActive)
            {
                _target = FindTarget();
                ClearWeakPoint();
                _markerAppearStart = -1f;
                if (_target != null)
                {
                    SelectWeakPoint(_target);
                }

                // Pushes back the first validity check so the target chosen here is kept for at
                // least one refresh interval.
                _nextTargetScan = Time.unscaledTime + TargetRefresh;
                LoggerInstance.Msg("Ratio ON point=" + (_weakName ?? "-") + " target=" + (_target != null));
                RatioSound.Play(RatioOnSoundKey);
            }
            else
            {
                _target = null;
                ClearWeakPoint();
                HideMarker();
                LoggerInstance.Msg("Ratio OFF");
                RatioSound.Play(RatioOffSoundKey);
            }
        }

        /// <summary>
        /// Builds the marker on first use, keeps target and weak point valid, then places, orients,
        /// scales and animates the marker between the weak point and the camera.
        /// </summary>
        private void UpdateMarker(float now)
        {
            if (_marker == null)
            {
                if (!_markerFailed)
                {
                    try
                    {
                        BuildMarker();
                    }
                    catch (Exception exception)
                    {
                        // After a build failure the marker stays absent, and UpdateMarker returns
                        // early on every frame, until the next scene load clears the flag.
                        _markerFailed = true;
                        LoggerInstance.Warning("Marker build failed: " + exception.Message);
                    }
                }

                if (_marker == null)
                {
                    return;
                }
            }

            // While detached after a crit the marker ignores the target entirely until its fade
            // ends.
            if (_markerDetached)
            {
                UpdateDetachedMarker(now);
                return;
            }

            if (now >= _nextTargetScan)
            {
                _nextTargetScan = now + TargetRefresh;
                // A new target is searched for only when the current one fails the looser validity
                // test; if FindTarget returns the same enemy the weak point is kept.
                if (!IsTargetStillValid(_target))
                {
                    StickHealth previous = _target;
                    _target = FindTarget();
                    if (_target != previous)
                    {
                        ClearWeakPoint();
                        _markerAppearStart = -1f;
                        if (_target != null)
                        {
                            SelectWeakPoint(_target);
                        }
                    }
                }
            }

            // Hides without clearing _target, so the marker comes back if the enemy becomes active
            // again before the next check replaces it.
            if (_target == null || _target.isDead || !_target.gameObject.activeInHierarchy)
            {
                HideMarker();
                return;
            }

            // Picks a new weak point when there is none or when the chosen part or collider has
            // been disabled, for example after the enemy's body changes.
            if (_weakPart == null && _weakCollider == null)
            {
                SelectWeakPoint(_target);
            }
            else if (_weakPart != null && !_weakPart.gameObject.activeInHierarchy)
            {
                SelectWeakPoint(_target);
            }
            else if (_weakCollider != null)
            {
                if (!_weakCollider.enabled || !_weakCollider.gameObject.activeInHierarchy)
                {
                    SelectWeakPoint(_target);
                }
            }

            Vector3 weakPoint = GetWeakPoint(_target);
            // The marker is pulled toward the camera by 0.12 + scale × 0.04; at 8 units, scale
            // 1.04 gives an offset of about 0.162 so the marker sits in front of the body part.
            Vector3 away = _camera.position - weakPoint;
            // Guards the normalize below when the camera is practically at the weak point.
            if (away.sqrMagnitude < 0.001f)
            {
                away = Vector3.up;
            }

            float scale = Mathf.Clamp(away.magnitude * MarkerWidthFactor, MarkerWidthMin, MarkerWidthMax);
            Vector3 markerPosition = weakPoint + away.normalized * (0.12f + scale * 0.04f);
            _markerTransform.position = markerPosition;

            Vector3 facing = _camera.position - markerPosition;
            if (facing.sqrMagnitude < 0.0001f)
            {
                facing = _camera.forward;
            }

            // LookRotation is ill-defined when the view direction is almost parallel to the up
            // hint, so world forward is used as the hint when looking almost straight up or down.
            Vector3 up = Mathf.Abs(Vector3.Dot(facing.normalized, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            // LookRotation points the marker's local +Z at the camera, so parts built with larger
            // local Z are drawn nearer the viewer.
            _markerTransform.rotation = Quaternion.LookRotation(facing, up);

            if (_markerAppearStart < 0f)
            {
                _markerAppearStart = now;
            }

            // Two sine waves give a small uneven throb of at most about ±1.9% around the distance
            // scale.
            float pulse = 1f + Mathf.Sin(now * 6f) * 0.015f + Mathf.Sin(now * 13f) * 0.004f;
            float finalScale = scale * pulse;
            // Z scale stays 1 so the small Z offsets that layer the marker quads are not stretched
            // or squashed.
            _markerTransform.localScale = new Vector3(finalScale, finalScale, 1f);

            AnimateMarker(now - _markerAppearStart);

            if (!_marker.activeSelf)
            {
                _marker.SetActive(true);
            }
        }

        /// <summary>
        /// Holds the snapshot pose for MarkerDetachHoldTime, then over MarkerDetachFadeTime shrinks
        /// it by up to 10% and fades it out. For example, 0.92 s after the crit the progress is
        /// 0.5, the scale factor 0.975, white and red alpha 0.5 and black alpha 0.25.
        /// </summary>
        private void UpdateDetachedMarker(float now)
        {
            if (_marker == null || _markerTransform == null)
            {
                _markerDetached = false;
                return;
            }

            float elapsed = Mathf.Clamp01((now - _markerDetachStart - MarkerDetachHoldTime) / MarkerDetachFadeTime);
            _markerTransform.position = _markerDetachPosition;
            _markerTransform.rotation = _markerDetachRotation;
            _markerTransform.localScale = _markerDetachScale * (1f - elapsed * elapsed * 0.10f);
            SetMarkerAlpha(1f - elapsed);

            if (!_marker.activeSelf)
            {
                _marker.SetActive(true);
            }

            // Only once the fade is complete is the marker hidden and the target dropped, so a new
            // target is searched for after TargetRefresh.
            if (elapsed < 1f)
            {
                return;
            }

            HideMarker();
            _target = null;
            ClearWeakPoint();
            _nextTargetScan = now + TargetRefresh;
        }

        /// <summary>
        /// Freezes the marker where it is and starts the detached fade; the appear flash is hidden
        /// so it does not show during the fade.
        /// </summary>
        private void DetachMarker(float now)
        {
            if (_marker == null || _markerTransform == null)
            {
                return;
            }

            _markerDetached = true;
            _markerDetachStart = now;
            _markerDetachPosition = _markerTransform.position;
            _markerDetachRotation = _markerTransform.rotation;
            _markerDetachScale = _markerTransform.localScale;
            _markerAppearStart = -1f;
            if (_markerFlashRenderer != null)
            {
                SetRendererColor(_markerFlashRenderer, new Color(1f, 1f, 1f, 0f));
            }
        }

        /// <summary>
        /// Black alpha is squared, so the dark outline fades ahead of the white and red parts.
        /// </summary>
        private void SetMarkerAlpha(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            SetMarkerMaterialAlpha(_markerWhiteMat, MarkerWhiteColor, alpha);
            SetMarkerMaterialAlpha(_markerBlackMat, MarkerBlackColor, alpha * alpha);
            SetMarkerMaterialAlpha(_markerRedMat, MarkerRedColor, alpha);
        }

        /// <summary>
        /// The colour is a struct copy, so the constant passed in is not changed. These materials
        /// are shared by every marker part, so one call recolours all parts of that colour. Both
        /// property names are set so URP Unlit and built-in shaders both pick it up.
        /// </summary>
        private static void SetMarkerMaterialAlpha(Material material, Color color, float alpha)
        {
            if (material == null)
            {
                return;
            }

            color.a *= alpha;
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
        }

        /// <summary>
        /// Drives the appear animation from seconds since appearance: the line widens, the ring
        /// pops with overshoot, the ticks rise one after another from the centre outward, and a
        /// white flash expands while fading.
        /// </summary>
        private void AnimateMarker(float elapsed)
        {
            float lineProgress = EaseOutCubic(Mathf.Clamp01(elapsed / MarkerLineGrowTime));
            // The line starts at 3.5% of its width; EaseOutCubic makes most of the growth happen
            // early (half the time gives 87.5% progress).
            float lineScale = Mathf.Lerp(0.035f, 1f, lineProgress);
            if (_markerLineCore != null)
            {
                _markerLineCore.localScale = new Vector3(0.98f * lineScale, MarkerLineCoreHeight, 1f);
            }
            if (_markerLineOutline != null)
            {
                _markerLineOutline.localScale = new Vector3(lineScale, MarkerLineOutlineHeight, 1f);
            }

            float ringProgress = Mathf.Clamp01(elapsed / MarkerRingGrowTime);
            // EaseOutBack overshoots past 1 before settling, so the ring briefly grows to about
            // 1.1 × at 60% of its grow time.
            float ringScale = Mathf.Lerp(0.15f, 1f, EaseOutBack(ringProgress));
            if (_markerRing != null)
            {
                _markerRing.localScale = new Vector3(ringScale, ringScale, 1f);
            }

            for (int i = 0; i < _markerTicks.Count; i++)
            {
                MarkerTick tick = _markerTicks[i];
                if (tick == null || tick.Tr == null)
                {
                    continue;
                }

                // Before a tick's delay its progress clamps to 0 and EaseOutBack(0) is 0, so the
                // tick has zero height and is invisible. The end ticks at ±0.5 have delay 0.05 +
                // 0.17 = 0.22 s and finish at 0.35 s.
                float tickProgress = EaseOutBack(Mathf.Clamp01((elapsed - tick.Delay) / MarkerTickGrowTime));
                tick.Tr.localScale = new Vector3(1f, tickProgress, 1f);
            }

            if (_markerFlash != null && _markerFlashRenderer != null)
            {
                float flashProgress = Mathf.Clamp01(elapsed / MarkerLineGrowTime);
                float flashScale = 0.2f + EaseOutCubic(flashProgress) * 0.9f;
                _markerFlash.localScale = new Vector3(flashScale, flashScale, 1f);
                // Alpha falls quadratically from 0.45; halfway through the line grow time it is
                // 0.25 × 0.45 ≈ 0.11.
                float flashAlpha = (1f - flashProgress) * (1f - flashProgress) * 0.45f;
                SetRendererColor(_markerFlashRenderer, new Color(1f, 1f, 1f, flashAlpha));
            }
        }

        /// <summary>
        /// Each frame, checks whether either hand strikes the weak point fast enough, provided the
        /// mode is attached to a live target, the lockout has passed and the point is within reach
        /// of the camera.
        /// </summary>
        private void UpdateHits(float now)
        {
            if (_markerDetached)
            {
                return;
            }

            if (_target == null || _target.isDead)
            {
                return;
            }

            if (now < _nextHitAllowed)
            {
                return;
            }

            Vector3 weakPoint = GetWeakPoint(_target);
            if (Vector3.Distance(weakPoint, _camera.position) > MaxHitDistance)
            {
                return;
            }

            HVRGrabbable leftHeld = GetHeld(_leftHand);
            HVRGrabbable rightHeld = GetHeld(_rightHand);

            // A hand holding part of an enemy is skipped, so dragging a body around cannot trigger
            // a crit. The left hand is tested first and a hit ends the frame, so at most one crit
            // happens per frame.
            if (!IsEnemyPart(leftHeld) && CheckHand(_leftHand, leftHeld, weakPoint, now))
            {
                return;
            }

            if (!IsEnemyPart(rightHeld))
            {
                CheckHand(_rightHand, rightHeld, weakPoint, now);
            }
        }

        private bool IsEnemyPart(HVRGrabbable held)
        {
            if (held == null)
            {
                return false;
            }

            try
            {
                if (held.GetComponentInParent<StickHealth>() != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// An empty hand must be within WeakRadius of the point and moving at MinSwingSpeed. A held
        /// object must move that fast and have a collider touching the point. Returns whether a
        /// crit was triggered.
        /// </summary>
        private bool CheckHand(HVRHandGrabber hand, HVRGrabbable held, Vector3 weak, float now)
        {
            if (hand == null)
            {
                return false;
            }

            if (held == null)
            {
                // Distance is checked before speed, so the hand's speed sample is only updated
                // while it is in range; after more than 0.25 s away, the first in-range frame
                // reads 0 and a hit can only land on a later frame.
                if (Vector3.Distance(hand.transform.position, weak) > WeakRadius)
                {
                    return false;
                }

                if (GetSpeed(hand.transform, now) < MinSwingSpeed)
                {
                    return false;
                }

                DoCrit(_target, weak, hand.transform.position, now);
                return true;
            }

            // For held objects speed is sampled every frame before the touch test, so the sample
            // is always recent when contact happens.
            float speed = GetSpeed(held.transform, now);
            if (speed < MinSwingSpeed)
            {
                return false;
            }

            if (!HeldTouches(held, weak))
            {
                return false;
            }

            DoFractureCrit(_target, weak, held.transform.position, now);
            return true;
        }

        /// <summary>
        /// Prefers HeldObject and falls back to GrabbedTarget; either must be held and active,
        /// otherwise the hand counts as empty.
        /// </summary>
        private HVRGrabbable GetHeld(HVRHandGrabber hand)
        {
            if (hand == null)
            {
                return null;
            }

            try
            {
                HVRGrabbable held = hand.HeldObject;
                if (held != null && held.IsBeingHeld && held.gameObject.activeInHierarchy)
                {
                    return held;
                }

                held = hand.GrabbedTarget;
                if (held != null && held.IsBeingHeld && held.gameObject.activeInHierarchy)
                {
                    return held;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Uses a cheap bounds-distance test before the exact ClosestPoint test on each enabled
        /// non-trigger collider. If the object has no usable collider, it falls back to the
        /// distance from its transform.
        /// </summary>
        private bool HeldTouches(HVRGrabbable held, Vector3 weak)
        {
            if (held == null)
            {
                return false;
            }

            Collider[] colliders = GetHeldColliders(held);
            bool hasCollider = false;

            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }

                    hasCollider = true;
                    if (collider.bounds.SqrDistance(weak) > WeakRadius * WeakRadius)
                    {
                        continue;
                    }

                    if ((collider.ClosestPoint(weak) - weak).sqrMagnitude <= WeakRadius * WeakRadius)
                    {
                        return true;
                    }
                }
            }

            if (!hasCollider)
            {
                return Vector3.Distance(held.transform.position, weak) <= WeakRadius;
            }

            return false;
        }

        /// <summary>
        /// Reuses a collider list for up to 2 seconds per grabbable; a cached entry is also
        /// rejected if the stored grabbable is not the same object, in case the instance ID now
        /// maps to another one. Inactive children are included, and HeldTouches filters them by
        /// enabled state.
        /// </summary>
        private Collider[] GetHeldColliders(HVRGrabbable held)
        {
            int key = held.GetInstanceID();
            float now = Time.unscaledTime;
            if (_heldColliders.TryGetValue(key, out HeldColliderCache cache) &&
                cache.Held == held &&
                cache.Colliders != null &&
                now < cache.NextRefresh)
            {
                return cache.Colliders;
            }

            Collider[] colliders = held.GetComponentsInChildren<Collider>(true);
            _heldColliders[key] = new HeldColliderCache
            {
                Held = held,
                Colliders = colliders,
                NextRefresh = now + 2f
            };
            return colliders;
        }

        /// <summary>
        /// Speed is distance moved since the stored sample divided by the time between them. The
        /// first call for a transform, a sample older than 0.25 s, or a second call at the same
        /// time all return 0; the last case keeps the old sample. For example, 0.05 units in 0.011
        /// s gives about 4.5 units/s, which passes MinSwingSpeed.
        /// </summary>
        private float GetSpeed(Transform t, float now)
        {
            if (t == null)
            {
                return 0f;
            }

            int key = t.GetInstanceID();
            if (!_samples.TryGetValue(key, out SpeedSample sample))
            {
                _samples[key] = new SpeedSample { Position = t.position, Time = now };
                return 0f;
            }

            float elapsed = now - sample.Time;
            if (elapsed <= 0.0001f)
            {
                return 0f;
            }

            if (elapsed > 0.25f)
            {
                _samples[key] = new SpeedSample { Position = t.position, Time = now };
                return 0f;
            }

            float speed = Vector3.Distance(t.position, sample.Position) / elapsed;
            _samples[key] = new SpeedSample { Position = t.position, Time = now };
            return speed;
        }

        /// <summary>
        /// Per-enemy cooldown first, then damage of max(220, 60% of start health), for example 300
        /// for 500 start health or 220 for 200. A push of 90 is aimed away from the camera,
        /// flattened to horizontal and tilted up by 0.35 before normalizing.
        /// </summary>
        private void DoCrit(StickHealth enemy, Vector3 weak, Vector3 hitPoint, float now)
        {
            if (enemy == null || enemy.isDead)
            {
                return;
            }

            if (_lastCrit.TryGetValue(enemy, out float lastCrit) && now - lastCrit < CritCooldown)
            {
                return;
            }

            _lastCrit[enemy] = now;
            // This short lockout is shared by all enemies and both hands.
            _nextHitAllowed = now + 0.12f;

            float startHealth = enemy.StickStartHealth;
            float damage = Mathf.Max(220f, startHealth * 0.6f);

            Vector3 away = enemy.transform.position - _camera.position;
            away.y = 0f;
            // An enemy almost directly above or below the camera has no usable horizontal
            // direction, so the camera's forward is used instead.
            if (away.sqrMagnitude < 0.01f)
            {
                away = _camera.forward;
            }

            Vector3 push = (away.normalized + Vector3.up * 0.35f).normalized * 90f;
            ApplyDamage(enemy, hitPoint, damage, push);
            // The marker detaches before effects start so it stays at the struck point while the
            // target moves away.
            DetachMarker(now);
            SpawnMarkerHitPulse(weak);
            SpawnBlackFlash(hitPoint);
            PlayBlackFlashSound(hitPoint);

            LoggerInstance.Msg("7:3 crit on '" + enemy.gameObject.name + "' point=" + (_weakName ?? "-") + " dmg=" + damage.ToString("F0"));
        }

        /// <summary>
        /// A held-object strike triggers the enemy's slicer at the weak point instead of damage.
        /// When no slicer is found or fracturing throws, it applies the same damage and push as
        /// DoCrit, with neither the marker detach nor the effects.
        /// </summary>
        private void DoFractureCrit(StickHealth enemy, Vector3 weak, Vector3 hitPoint, float now)
        {
            if (enemy == null || enemy.isDead)
            {
                return;
            }

            if (_lastCrit.TryGetValue(enemy, out float lastCrit) && now - lastCrit < CritCooldown)
            {
                return;
            }

            _lastCrit[enemy] = now;
            _nextHitAllowed = now + 0.12f;
            // The sound plays before the slicer search, so it is heard even when the fallback
            // damage path is taken.
            RatioSound.Play(FractureSoundKey);

            SliceOnInputCustom slicer = FindSlicer(enemy, weak);
            if (slicer == null)
            {
                LoggerInstance.Warning("7:3 fracture missing on '" + (_weakName ?? "-") + "'");
                ApplyFractureDamage(enemy, hitPoint);
                return;
            }

            try
            {
                string partName = _weakName ?? "";
                // Head and Pelvis keep their default tolerance; every other part gets
                // DistanceTolerance 0 on the nearest TransferJointsOnFractureCustom above the
                // slicer before the fracture is forced.
                if (partName != "Head" && partName != "Pelvis")
                {
                    TransferJointsOnFractureCustom transfer = slicer.GetComponentInParent<TransferJointsOnFractureCustom>();
                    if (transfer != null)
                    {
                        transfer.DistanceTolerance = 0f;
                    }
                }

                slicer.ForceFracture();
                LoggerInstance.Msg("7:3 fracture on '" + enemy.gameObject.name + "' point=" + partName);
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("7:3 fracture failed: " + exception.Message);
                ApplyFractureDamage(enemy, hitPoint);
            }
        }

        /// <summary>
        /// Looks for a slicer on or around the weak part, then around the weak collider, then takes
        /// the slicer under the enemy (inactive ones included) whose position is closest to the
        /// weak point.
        /// </summary>
        private SliceOnInputCustom FindSlicer(StickHealth enemy, Vector3 weak)
        {
            SliceOnInputCustom slicer = GetSlicer(_weakPart);
            if (slicer != null)
            {
                return slicer;
            }

            if (_weakCollider != null)
            {
                slicer = GetSlicer(_weakCollider.transform);
                if (slicer != null)
                {
                    return slicer;
                }
            }

            if (enemy == null)
            {
                return null;
            }

            SliceOnInputCustom best = null;
            try
            {
                Il2CppArrayBase<SliceOnInputCustom> possible = enemy.GetComponentsInChildren<SliceOnInputCustom>(true);
                float bestDistance = float.MaxValue;
                for (int i = 0; i < possible.Length; i++)
                {
                    SliceOnInputCustom candidate = possible[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    float distance = (candidate.transform.position - weak).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }
            }
            catch (Exception)
            {
            }

            return best;
        }

        /// <summary>
        /// Checks the part itself, then its parents, then its children including inactive ones; an
        /// interop exception counts as no slicer.
        /// </summary>
        private SliceOnInputCustom GetSlicer(Transform part)
        {
            if (part == null)
            {
                return null;
            }

            try
            {
                SliceOnInputCustom slicer = part.GetComponent<SliceOnInputCustom>();
                if (slicer != null)
                {
                    return slicer;
                }

                slicer = part.GetComponentInParent<SliceOnInputCustom>();
                if (slicer != null)
                {
                    return slicer;
                }

                return part.GetComponentInChildren<SliceOnInputCustom>(true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same damage formula and push direction as DoCrit, applied without cooldown bookkeeping
        /// or effects.
        /// </summary>
        private void ApplyFractureDamage(StickHealth enemy, Vector3 hitPoint)
        {
            if (enemy == null || enemy.isDead)
            {
                return;
            }

            float startHealth = enemy.StickStartHealth;
            float damage = Mathf.Max(220f, startHealth * 0.6f);

            Vector3 away = enemy.transform.position - _camera.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = _camera.forward;
            }

            Vector3 push = (away.normalized + Vector3.up * 0.35f).normalized * 90f;
            ApplyDamage(enemy, hitPoint, damage, push);
        }

        /// <summary>
        /// Same checks as FindTarget but with the wider distance and angle limits.
        /// </summary>
        private bool IsTargetStillValid(StickHealth enemy)
        {
            if (enemy == null || enemy.isDead || !enemy.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (_camera == null)
            {
                return false;
            }

            Vector3 toTarget = AimPoint(enemy) - _camera.position;
            float distance = toTarget.magnitude;
            if (distance < 0.5f || distance > MaxTargetDistance + 2f)
            {
                return false;
            }

            return Vector3.Angle(_camera.forward, toTarget) <= MaxTargetAngle + 12f;
        }

        /// <summary>
        /// Targeting measures from the upper chest when there is one, otherwise from one unit above
        /// the enemy's root.
        /// </summary>
        private Vector3 AimPoint(StickHealth enemy)
        {
            if (enemy == null)
            {
                return Vector3.zero;
            }

            if (enemy.upperChest != null)
            {
                return enemy.upperChest.transform.position;
            }

            return enemy.transform.position + Vector3.up;
        }

        /// <summary>
        /// Resolves the current weak point each time it is called: an active part's position, then
        /// an enabled collider's bounds centre, then the same points AimPoint uses. The fallbacks
        /// let the marker and hits carry on while a part is briefly missing.
        /// </summary>
        private Vector3 GetWeakPoint(StickHealth enemy)
        {
            if (enemy == null)
            {
                return Vector3.zero;
            }

            if (_weakPart != null && _weakPart.gameObject.activeInHierarchy)
            {
                return _weakPart.position;
            }

            if (_weakCollider != null && _weakCollider.enabled && _weakCollider.gameObject.activeInHierarchy)
            {
                return _weakCollider.bounds.center;
            }

            if (enemy.upperChest != null)
            {
                return enemy.upperChest.transform.position;
            }

            return enemy.transform.position + Vector3.up;
        }

        /// <summary>
        /// Builds two candidate lists from the enemy's named bones: head and torso-like parts go in
        /// preferred, and limbs go in other. A random pick is made from preferred if it has any
        /// entries, otherwise from other. Body colliders are only used when both lists are empty,
        /// and the upper chest is the last resort.
        /// </summary>
        private void SelectWeakPoint(StickHealth enemy)
        {
            ClearWeakPoint();
            if (enemy == null)
            {
                return;
            }

            List<WeakCandidate> preferred = new List<WeakCandidate>();
            List<WeakCandidate> other = new List<WeakCandidate>();

            AddBodyPart(enemy.upperChest, preferred, other);
            AddBodyPart(enemy.pelvisGo, preferred, other);
            AddBodyPart(enemy.jawBone, preferred, other);

            if (enemy.bodyParts != null)
            {
                for (int i = 0; i < enemy.bodyParts.Length; i++)
                {
                    AddBodyPart(enemy.bodyParts[i], preferred, other);
                }
            }

            if (preferred.Count == 0 && other.Count == 0)
            {
                AddColliders(enemy, other);
            }

            List<WeakCandidate> list = preferred;
            if (list.Count == 0)
            {
                list = other;
            }

            if (list.Count == 0)
            {
                _weakName = "chest";
                _weakPart = enemy.upperChest != null ? enemy.upperChest.transform : null;
                return;
            }

            // Random.Range with integers excludes the upper bound, so any index from 0 to Count −
            // 1 can be picked.
            WeakCandidate picked = list[UnityEngine.Random.Range(0, list.Count)];
            _weakPart = picked.Part;
            _weakCollider = picked.Collider;
            _weakName = picked.Name;
        }

        /// <summary>
        /// Rejects null parts, anything with an extremity word in its name, names that match no
        /// body word, and parts within 1 cm of the world origin. What remains goes to other if it
        /// has a limb word, for example "UpperArm" or "Thigh", and to preferred otherwise, for
        /// example "Spine2".
        /// </summary>
        private void AddBodyPart(GameObject part, List<WeakCandidate> preferred, List<WeakCandidate> other)
        {
            if (part == null)
            {
                return;
            }

            string name = part.name;
            string lower = name.ToLowerInvariant();
            if (lower.Contains("hand") || lower.Contains("finger") || lower.Contains("thumb") ||
                lower.Contains("toe") || lower.Contains("foot"))
            {
                return;
            }

            if (!IsBodyName(lower))
            {
                return;
            }

            // A squared distance under 0.0001 means the part sits within 0.01 units of the origin.
            if (part.transform.position.sqrMagnitude < 0.0001f)
            {
                return;
            }

            bool appendage = lower.Contains("shoulder") || lower.Contains("arm") ||
                             lower.Contains("hip") || lower.Contains("leg") ||
                             lower.Contains("thigh") || lower.Contains("knee") ||
                             lower.Contains("calf") || lower.Contains("shin");
            AddCandidate(appendage ? other : preferred, part.transform, null, name);
        }

        /// <summary>
        /// Substring matches on the lower-cased name, so compound names such as "forearm" or
        /// "neck_01" also count.
        /// </summary>
        private bool IsBodyName(string lower)
        {
            return lower.Contains("head") || lower.Contains("neck") || lower.Contains("chest") ||
                   lower.Contains("spine") || lower.Contains("torso") || lower.Contains("pelvis") ||
                   lower.Contains("hip") || lower.Contains("shoulder") || lower.Contains("arm") ||
                   lower.Contains("leg") || lower.Contains("thigh") || lower.Contains("knee") ||
                   lower.Contains("calf") || lower.Contains("shin") || lower.Contains("jaw");
        }

        /// <summary>
        /// Fallback candidate source: enabled non-trigger body colliders without extremity names,
        /// and only if their bounds are not tiny.
        /// </summary>
        private void AddColliders(StickHealth enemy, List<WeakCandidate> other)
        {
            if (enemy.bodyColliders == null)
            {
                return;
            }

            for (int i = 0; i < enemy.bodyColliders.Length; i++)
            {
                Collider collider = enemy.bodyColliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }

                string lower = collider.name.ToLowerInvariant();
                if (lower.Contains("hand") || lower.Contains("finger") || lower.Contains("thumb") ||
                    lower.Contains("toe") || lower.Contains("foot"))
                {
                    continue;
                }

                // A bounds-size squared magnitude under 0.02 means a box diagonal shorter than
                // about 0.141 units.
                if (collider.bounds.size.sqrMagnitude < 0.02f)
                {
                    continue;
                }

                AddCandidate(other, null, collider, collider.name);
            }
        }

        /// <summary>
        /// Skips a candidate within 0.2 units (0.04 squared) of one already in the list, so bones
        /// stacked at one spot do not make that spot more likely to be picked. Callers always pass
        /// a part or a collider.
        /// </summary>
        private void AddCandidate(List<WeakCandidate> list, Transform part, Collider collider, string name)
        {
            Vector3 position = part != null ? part.position : collider.bounds.center;
            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i].Position - position).sqrMagnitude < 0.04f)
                {
                    return;
                }
            }

            list.Add(new WeakCandidate { Part = part, Collider = collider, Name = name });
        }

        private void ClearWeakPoint()
        {
            _weakPart = null;
            _weakCollider = null;
            _weakName = null;
        }

        /// <summary>
        /// Also ends a detached fade early and restores full alpha so the next appearance starts
        /// opaque.
        /// </summary>
        private void HideMarker()
        {
            if (_marker != null && _marker.activeSelf)
            {
                _marker.SetActive(false);
            }

            _markerAppearStart = -1f;
            if (_markerDetached)
            {
                _markerDetached = false;
                SetMarkerAlpha(1f);
                if (_markerFlashRenderer != null)
                {
                    SetRendererColor(_markerFlashRenderer, new Color(1f, 1f, 1f, 0f));
                }
            }
        }

        private void BuildMarker()
        {
            _markerQuadMesh = CreateMarkerQuadMesh();
            _markerRingMesh = CreateMarkerRingMesh("RatioRing", MarkerRingRadius, 0.006f);
            _markerRingOutlineMesh = CreateMarkerRingMesh("RatioRingOutline", MarkerRingRadius, 0.013f);
            _markerWhiteMat = CreateMarkerColorMaterial(MarkerWhiteColor);
            _markerBlackMat = CreateMarkerColorMaterial(MarkerBlackColor);
            _markerRedMat = CreateMarkerColorMaterial(MarkerRedColor);
            _markerFlashMat = CreateEffectMaterial(new Color(1f, 1f, 1f, 0f), true);

            GameObject root = new GameObject("Ratio73Marker");
            Transform rootTransform = root.transform;
            _markerTicks.Clear();

            // Local Z orders the layers toward the camera: outline at 0.001, core at 0.007, ring
            // parts between them, cross at 0.008 and flash at 0.012.
            _markerLineOutline = CreateMarkerQuad(rootTransform, "LineOutline", _markerBlackMat, 0f, 0f, 0.001f, 1f, MarkerLineOutlineHeight).transform;
            _markerLineCore = CreateMarkerQuad(rootTransform, "LineCore", _markerWhiteMat, 0f, 0f, 0.007f, 0.98f,
                MarkerLineCoreHeight).transform;

            // Tick positions along the line; 0.2 is left out because the ring occupies that spot.
            float[] ticks = new float[] { -0.5f, -0.4f, -0.3f, -0.2f, -0.1f, 0f, 0.1f, 0.3f, 0.4f, 0.5f };
            for (int i = 0; i < ticks.Length; i++)
            {
                float x = ticks[i];
                // Only the two ends at ±0.5 count as end ticks and get the taller, wider shape.
                bool endTick = Mathf.Abs(Mathf.Abs(x) - 0.5f) < 0.001f;
                float tickHeight = endTick ? MarkerEndHeight : MarkerTickHeight;
                float tickWidth = endTick ? 0.008f : 0.005f;

                GameObject tick = new GameObject("Tick" + i);
                tick.transform.SetParent(rootTransform, false);
                tick.transform.localPosition = new Vector3(x, 0f, 0f);

                CreateMarkerQuad(tick.transform, "Outline", _markerBlackMat, 0f, 0f, 0.002f, tickWidth * 2.4f, tickHeight + 0.014f);
                CreateMarkerQuad(tick.transform, "Core", _markerWhiteMat, 0f, 0f, 0.006f, tickWidth, tickHeight);
                // Delay grows with distance from centre: 0.05 s at 0 up to 0.22 s at the ends.
                _markerTicks.Add(new MarkerTick { Tr = tick.transform, Delay = 0.05f + Mathf.Abs(x) * 0.34f });
            }

            GameObject ring = new GameObject("Ring");
            ring.transform.SetParent(rootTransform, false);
            ring.transform.localPosition = new Vector3(0.2f, 0f, 0f);
            CreateMarkerMeshObject(ring.transform, "Outline", _markerRingOutlineMesh, _markerBlackMat, 0.001f);
            CreateMarkerMeshObject(ring.transform, "Core", _markerRingMesh, _markerWhiteMat, 0.005f);
            CreateMarkerQuad(ring.transform, "CrossV", _markerRedMat, 0f, 0f, 0.008f, 0.004f, 0.17f);
            CreateMarkerQuad(ring.transform, "CrossH", _markerRedMat, 0f, 0f, 0.008f, 0.145f, 0.004f);

            GameObject flash = CreateMarkerQuad(rootTransform, "AppearFlash", _markerFlashMat, 0f, 0f, 0.012f, 0.2f, 0.2f);

            // Kept hidden until UpdateMarker has placed it for the first time.
            root.SetActive(false);
            _marker = root;
            _markerTransform = rootTransform;
            _markerRing = ring.transform;
            _markerFlash = flash.transform;
            _markerFlashRenderer = flash.GetComponent<MeshRenderer>();
            _markerAppearStart = -1f;
        }

        /// <summary>
        /// Every quad shares the one unit quad mesh; width and height come from the local scale,
        /// and the given Z sets its layer.
        /// </summary>
        private GameObject CreateMarkerQuad(Transform parent, string name, Material material, float x, float y, float z, float width, float height)
        {
            GameObject quad = new GameObject(name);
            quad.transform.SetParent(parent, false);
            quad.transform.localPosition = new Vector3(x, y, z);
            quad.transform.localScale = new Vector3(width, height, 1f);
            MeshFilter filter = quad.AddComponent<MeshFilter>();
            filter.sharedMesh = _markerQuadMesh;
            MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return quad;
        }

        private GameObject CreateMarkerMeshObject(Transform parent, string name, Mesh mesh, Material material, float z)
        {
            GameObject meshObject = new GameObject(name);
            meshObject.transform.SetParent(parent, false);
            meshObject.transform.localPosition = new Vector3(0f, 0f, z);
            MeshFilter filter = meshObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return meshObject;
        }

        /// <summary>
        /// Prefers URP Unlit set up for alpha-blended transparency with depth writes on and culling
        /// off, so both sides render. Falls back to Unlit/Color, then Standard, colouring through
        /// whichever properties exist; returns null when none is supported.
        /// </summary>
        private Material CreateMarkerColorMaterial(Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader != null && shader.isSupported)
            {
                Material material = new Material(shader);
                Texture2D white = GetWhiteTexture();
                material.SetTexture("_BaseMap", white);
                material.SetTexture("_MainTex", white);
                material.SetColor("_BaseColor", color);
                material.SetColor("_Color", color);
                material.SetFloat("_Surface", 1f);
                material.SetFloat("_Blend", 0f);
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_SrcBlendAlpha", 1f);
                material.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_Cull", 0f);
                material.SetFloat("_ZWrite", 1f);
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                material.SetFloat("_AlphaClip", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                material.renderQueue = 3000;
                return material;
            }

            shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Standard");
            }

            if (shader == null || !shader.isSupported)
            {
                LoggerInstance.Warning("No marker shader found");
                return null;
            }

            Material fallback = new Material(shader);
            SetMaterialColor(fallback, color);
            return fallback;
        }

        /// <summary>
        /// A unit square centred on the origin in the XY plane, two triangles, UVs covering the
        /// whole texture.
        /// </summary>
        private Mesh CreateMarkerQuadMesh()
        {
            Mesh mesh = new Mesh();
            mesh.name = "RatioMarkerQuad";
            mesh.vertices = new Il2CppStructArray<Vector3>(new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            });
            mesh.uv = new Il2CppStructArray<Vector2>(new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            });
            mesh.triangles = new Il2CppStructArray<int>(new int[]
            {
                0, 1, 2,
                2, 1, 3
            });
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flat annulus of 48 segments. There are 49 inner and outer vertex pairs, with the first
        /// and last pair at the same angle so the U coordinate runs from 0 to 1 around it; that
        /// gives 96 triangles and 288 indices. For radius 0.075 and thickness 0.006 the band spans
        /// 0.072 to 0.078.
        /// </summary>
        private Mesh CreateMarkerRingMesh(string name, float radius, float thickness)
        {
            int segments = 48;
            float inner = radius - thickness * 0.5f;
            float outer = radius + thickness * 0.5f;
            Vector3[] vertices = new Vector3[(segments + 1) * 2];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[segments * 6];

            for (int i = 0; i <= segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                vertices[i * 2] = new Vector3(cos * inner, sin * inner, 0f);
                vertices[i * 2 + 1] = new Vector3(cos * outer, sin * outer, 0f);
                uv[i * 2] = new Vector2(i / (float)segments, 0f);
                uv[i * 2 + 1] = new Vector2(i / (float)segments, 1f);
            }

            for (int i = 0; i < segments; i++)
            {
                int v = i * 2;
                int t = i * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 2;
                triangles[t + 4] = v + 1;
                triangles[t + 5] = v + 3;
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = new Il2CppStructArray<Vector3>(vertices);
            mesh.uv = new Il2CppStructArray<Vector2>(uv);
            mesh.triangles = new Il2CppStructArray<int>(triangles);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Transparent URP Unlit with depth writes off. Additive blending uses One as the
        /// destination factor, and additive materials use render queue 3110 instead of 3100, so
        /// they draw after the alpha-blended ones. Falls back to Sprites/Default or
        /// Unlit/Transparent with the same queue.
        /// </summary>
        private Material CreateEffectMaterial(Color color, bool additive)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader != null && shader.isSupported)
            {
                Material material = new Material(shader);
                Texture2D white = GetWhiteTexture();
                material.SetTexture("_BaseMap", white);
                material.SetTexture("_MainTex", white);
                material.SetColor("_BaseColor", color);
                material.SetColor("_Color", color);
                material.SetFloat("_Surface", 1f);
                material.SetFloat("_Blend", additive ? 2f : 0f);
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                material.SetFloat("_Cull", 0f);
                material.SetFloat("_AlphaClip", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                material.renderQueue = additive ? 3110 : 3100;
                return material;
            }

            shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Unlit/Transparent");
            }

            if (shader == null || !shader.isSupported)
            {
                LoggerInstance.Warning("No effect shader found");
                return null;
            }

            Material fallback = new Material(shader);
            fallback.SetTexture("_MainTex", GetWhiteTexture());
            fallback.SetColor("_Color", color);
            if (fallback.HasProperty("_BaseColor"))
            {
                fallback.SetColor("_BaseColor", color);
            }
            fallback.renderQueue = additive ? 3110 : 3100;
            return fallback;
        }

        /// <summary>
        /// One 1×1 white texture is created lazily and shared by all materials; Cleanup destroys
        /// it.
        /// </summary>
        private Texture2D GetWhiteTexture()
        {
            if (_whiteTex != null)
            {
                return _whiteTex;
            }

            _whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _whiteTex.SetPixel(0, 0, Color.white);
            _whiteTex.Apply();
            _whiteTex.wrapMode = TextureWrapMode.Clamp;
            _whiteTex.filterMode = FilterMode.Bilinear;
            return _whiteTex;
        }

        /// <summary>
        /// Uses a property block so each renderer gets its own colour while sharing a material,
        /// which lets the blood decals and effect parts fade one by one.
        /// </summary>
        private void SetRendererColor(Renderer renderer, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_BaseColor", color);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Rotation whose +Z points at the camera, or identity when there is no camera or the point
        /// is on the camera.
        /// </summary>
        private Quaternion GetEffectFacing(Vector3 position)
        {
            if (_camera == null)
            {
                return Quaternion.identity;
            }

            Vector3 toCamera = _camera.position - position;
            if (toCamera.sqrMagnitude < 0.0001f)
            {
                return Quaternion.identity;
            }

            return Quaternion.LookRotation(toCamera);
        }

        /// <summary>
        /// Cubic ease-out: fast start, slow finish; 0.5 maps to 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float oneMinus = 1f - t;
            return 1f - oneMinus * oneMinus * oneMinus;
        }

        /// <summary>
        /// Back ease-out: starts at 0, rises past 1 (about 1.099 at t = 0.6), and ends at exactly
        /// 1.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t);
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            float shifted = t - 1f;
            return 1f + c3 * shifted * shifted * shifted + c1 * shifted * shifted;
        }

        /// <summary>
        /// Two expanding rings at the struck point, pulled 0.15 units toward the camera so they are
        /// not hidden inside the body: a white one growing from 1.2× to 13× over 0.32 s and a red
        /// one from 0.9× to 9× over 0.42 s. With ring radius 0.075, they end about 0.98 and 0.68
        /// units across.
        /// </summary>
        private void SpawnMarkerHitPulse(Vector3 position)
        {
            if (_markerRingMesh == null)
            {
                return;
            }

            if (_camera != null)
            {
                Vector3 towardCamera = _camera.position - position;
                if (towardCamera.sqrMagnitude > 0.0001f)
                {
                    position += towardCamera.normalized * 0.15f;
                }
            }

            MelonCoroutines.Start(ExpandingRingRoutine(position, _markerRingMesh, Color.white, 1.2f, 13f, 0.32f));
            MelonCoroutines.Start(ExpandingRingRoutine(position, _markerRingMesh, new Color(0.95f, 0.02f, 0.02f, 1f), 0.9f, 9f, 0.42f));
        }

        /// <summary>
        /// Creates its own additive material and ring object, grows the ring with ease-out while
        /// its alpha falls linearly, then destroys both. It uses scaled deltaTime, unlike the
        /// marker timers.
        /// </summary>
        private IEnumerator ExpandingRingRoutine(Vector3 position, Mesh mesh, Color color, float startScale, float endScale, float duration)
        {
            Material material = CreateEffectMaterial(color, true);
            if (material == null)
            {
                yield break;
            }

            GameObject ring = new GameObject("RatioHitRing");
            ring.transform.position = position;
            ring.transform.rotation = GetEffectFacing(position);
            MeshFilter filter = ring.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = ring.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            float elapsed = 0f;
            while (elapsed < duration && ring != null)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                float scale = Mathf.Lerp(startScale, endScale, EaseOutCubic(progress));
                ring.transform.localScale = new Vector3(scale, scale, 1f);
                Color fadeColor = color;
                fadeColor.a = 1f - progress;
                SetRendererColor(renderer, fadeColor);
                yield return null;
            }

            if (ring != null)
            {
                UnityEngine.Object.Destroy(ring);
            }
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Sounds live in a RatioSounds folder beside the mod's assembly. The black-flash sound is
        /// extracted from an embedded resource if needed; the other three are opened only if a file
        /// with either accepted name exists. Any failure is logged and the mod carries on silent.
        /// </summary>
        private void LoadSounds()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string location = assembly.Location;
                string directory = System.IO.Path.GetDirectoryName(location);
                string folder = System.IO.Path.Combine(directory, "RatioSounds");
                System.IO.Directory.CreateDirectory(folder);

                string blackFlash = ExtractSound(assembly, folder, "BlackFlash.wav", "RatioBlackFlash.wav");
                if (blackFlash != null)
                {
                    RatioSound.Open(BlackFlashSoundKey, blackFlash, BlackFlashVolume);
                }
                OpenOptionalSound(folder, "RatioOn.wav", "Activate.wav", RatioOnSoundKey, RatioOnVolume);
                OpenOptionalSound(folder, "RatioOff.wav", "Deactivate.wav", RatioOffSoundKey, RatioOffVolume);
                OpenOptionalSound(folder, "Fracture.wav", "Break.wav", FractureSoundKey, FractureVolume);

                _soundReady = RatioSound.IsOpen(BlackFlashSoundKey);
                LoggerInstance.Msg("Sounds: blackflash=" + _soundReady +
                                   " on=" + RatioSound.IsOpen(RatioOnSoundKey) +
                                   " off=" + RatioSound.IsOpen(RatioOffSoundKey) +
                                   " fracture=" + RatioSound.IsOpen(FractureSoundKey));
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Sounds failed: " + exception.Message);
            }
        }

        /// <summary>
        /// An existing non-empty file is used as is, so a replacement on disk wins over the
        /// embedded resource. Otherwise the resource is written out. If the resource is missing, an
        /// existing empty file's path is still returned, else null.
        /// </summary>
        private string ExtractSound(Assembly assembly, string folder, string fileName, string resourceName)
        {
            string path = System.IO.Path.Combine(folder, fileName);
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0L)
            {
                return path;
            }

            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return System.IO.File.Exists(path) ? path : null;
                }

                using (System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    stream.CopyTo(file);
                }
            }

            return path;
        }

        /// <summary>
        /// The first file name is preferred; the alternative name is tried only when the first is
        /// missing, and nothing is opened if both are.
        /// </summary>
        private void OpenOptionalSound(string folder, string fileName, string alternative, string key, int volume)
        {
            string path = System.IO.Path.Combine(folder, fileName);
            if (!System.IO.File.Exists(path))
            {
                path = System.IO.Path.Combine(folder, alternative);
                if (!System.IO.File.Exists(path))
                {
                    return;
                }
            }

            RatioSound.Open(key, path, volume);
        }

        private void PlayBlackFlashSound(Vector3 position)
        {
            RatioSound.Play(BlackFlashSoundKey);
        }

        /// <summary>
        /// Throttled so a new set starts at most once per 1.28 s; the five effect coroutines run
        /// side by side from the same contact point.
        /// </summary>
        private void SpawnBlackFlash(Vector3 position)
        {
            float now = Time.unscaledTime;
            if (now < _nextBlackFlashTime)
            {
                return;
            }

            _nextBlackFlashTime = now + BfTotalDuration + BfSmallCollapseDelay;

            Vector3 forward = _camera != null ? _camera.forward : Vector3.forward;
            MelonCoroutines.Start(BlackFlashRoutine(position, forward));
            MelonCoroutines.Start(ImpactFlareRoutine(position));
            MelonCoroutines.Start(ImpactBurstRoutine(position, forward));
            MelonCoroutines.Start(RedRainRoutine(position));
            MelonCoroutines.Start(GroundBloodRoutine(position));
        }

        /// <summary>
        /// Builds all black-flash pieces at once, animates them frame by frame for 1.28 s and then
        /// destroys every object and material it created. Main branches start at the contact; mid
        /// and small branches start scattered around it. The name indices offset by 100 and 200
        /// only keep object names apart.
        /// </summary>
        private IEnumerator BlackFlashRoutine(Vector3 contact, Vector3 forward)
        {
            Material lineMaterial = CreateBlackLineMaterial();
            Material edgeMaterial = CreateBlackLineMaterial();
            Material originMaterial = CreateBlackSolidMaterial(BfCoreColor);
            Material orbMaterial = CreateBlackSolidMaterial(BfOrbColor);
            Material cubeMaterial = CreateBlackSolidMaterial(BfCubeColor);
            GameObject origin = SpawnBlackOrigin(contact, originMaterial);

            List<LightningBranch> mainBranches = new List<LightningBranch>();
            List<LightningBranch> midBranches = new List<LightningBranch>();
            List<LightningBranch> smallBranches = new List<LightningBranch>();

            for (int i = 0; i < BfMainBranches; i++)
            {
                // Each main branch heads in a random direction blended 15% toward the camera's
                // view direction.
                Vector3 dir = (UnityEngine.Random.onUnitSphere * 0.85f + forward * 0.15f).normalized;
                float length = UnityEngine.Random.Range(BfMainLengthMin, BfMainLengthMax);
                LightningBranch branch = CreateLightningBranch(contact, dir, length, i, lineMaterial, edgeMaterial);
                if (branch != null)
                {
                    mainBranches.Add(branch);
                }
            }

            for (int i = 0; i < BfMidBranches; i++)
            {
                Vector3 start = contact + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(BfMidScatterMin, BfMidScatterMax);
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                float length = UnityEngine.Random.Range(BfMidLengthMin, BfMidLengthMax);
                LightningBranch branch = CreateLightningBranchCustom(start, dir, length, BfMidWidthStart, BfMidWidthEnd, i + 100, lineMaterial, edgeMaterial);
                if (branch != null)
                {
                    midBranches.Add(branch);
                }
            }

            for (int i = 0; i < BfSmallBranches; i++)
            {
                Vector3 start = contact + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(BfSmallScatterMin, BfSmallScatterMax);
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                float length = UnityEngine.Random.Range(BfSmallLengthMin, BfSmallLengthMax);
                LightningBranch branch = CreateLightningBranchCustom(start, dir, length, BfSmallWidthStart, BfSmallWidthEnd, i + 200, lineMaterial, edgeMaterial);
                if (branch != null)
                {
                    smallBranches.Add(branch);
                }
            }

            SpawnBlackFragments(contact, cubeMaterial);

            float duration = BfTotalDuration + BfSmallCollapseDelay;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;

                float growT = Mathf.Clamp01(elapsed / BfGrowEndTime);
                // Smoothstep (3t² − 2t³) eases each phase in and out. Small branches grow over
                // 0.84 s and collapse from 0.58 to 1.28 s, later than main and mid branches.
                float grow = growT * growT * (3f - 2f * growT);
                float collapseT = Mathf.Clamp01((elapsed - BfCollapseStartTime) / (BfTotalDuration - BfCollapseStartTime));
                float collapse = collapseT * collapseT * (3f - 2f * collapseT);
                float smallCollapseT = Mathf.Clamp01((elapsed - BfCollapseStartTime - BfSmallCollapseDelay) / (BfTotalDuration - BfCollapseStartTime));
                float smallCollapse = smallCollapseT * smallCollapseT * (3f - 2f * smallCollapseT);
                float smallGrowT = Mathf.Clamp01(elapsed / (BfGrowEndTime * 1.2f));
                float smallGrow = smallGrowT * smallGrowT * (3f - 2f * smallGrowT);

                AnimateBranches(mainBranches, grow, collapse);
                AnimateBranches(midBranches, grow, collapse);
                AnimateBranches(smallBranches, smallGrow, smallCollapse);

                // Tip spheres appear once per main branch when growth completes at 0.7 s. By then
                // collapse is already 0.6 of the way in (smoothstep 0.648), so in the same frame
                // each new sphere shrinks to about 0.015 × 0.352 ≈ 0.0053.
                if (grow >= 1f)
                {
                    for (int i = 0; i < mainBranches.Count; i++)
                    {
                        LightningBranch branch = mainBranches[i];
                        if (branch != null && !branch.OrbsSpawned)
                        {
                            SpawnEndOrbs(branch, orbMaterial);
                            branch.OrbsSpawned = true;
                        }
                    }
                }

                if (collapse > 0f)
                {
                    for (int i = 0; i < mainBranches.Count; i++)
                    {
                        LightningBranch branch = mainBranches[i];
                        if (branch == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < branch.EndOrbs.Count; j++)
                        {
                            GameObject orb = branch.EndOrbs[j];
                            if (orb == null)
                            {
                                continue;
                            }

                            float size = BfEndOrbSize * (1f - collapse);
                            orb.transform.localScale = Vector3.one * Mathf.Max(0.001f, size);
                        }
                    }
                }

                yield return null;
            }

            // Disabling before Destroy inside DestroyBlackBranch hides the pieces in this frame,
            // because Destroy only takes effect at the end of the frame.
            for (int i = 0; i < mainBranches.Count; i++)
            {
                DestroyBlackBranch(mainBranches[i]);
            }
            for (int i = 0; i < midBranches.Count; i++)
            {
                DestroyBlackBranch(midBranches[i]);
            }
            for (int i = 0; i < smallBranches.Count; i++)
            {
                DestroyBlackBranch(smallBranches[i]);
            }

            if (origin != null)
            {
                origin.SetActive(false);
                UnityEngine.Object.Destroy(origin);
            }

            DestroyBlackMaterial(lineMaterial);
            DestroyBlackMaterial(edgeMaterial);
            DestroyBlackMaterial(originMaterial);
            DestroyBlackMaterial(orbMaterial);
            DestroyBlackMaterial(cubeMaterial);
        }

        /// <summary>
        /// A white additive flash quad, an expanding ring and a point light share one material. The
        /// quad grows from 0.15 to 1.5 and fades out within 0.12 s, while the ring grows from 1 to
        /// 12 and the light falls from 7 to 0 over 0.32 s.
        /// </summary>
        private IEnumerator ImpactFlareRoutine(Vector3 contact)
        {
            Material material = CreateEffectMaterial(Color.white, true);
            if (material == null)
            {
                yield break;
            }

            GameObject quad = new GameObject("RatioImpactFlash");
            quad.transform.position = contact;
            quad.transform.rotation = GetEffectFacing(contact);
            MeshFilter quadFilter = quad.AddComponent<MeshFilter>();
            quadFilter.sharedMesh = _markerQuadMesh;
            MeshRenderer quadRenderer = quad.AddComponent<MeshRenderer>();
            quadRenderer.sharedMaterial = material;
            quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;

            GameObject ring = new GameObject("RatioImpactRing");
            ring.transform.position = contact;
            ring.transform.rotation = GetEffectFacing(contact);
            MeshFilter ringFilter = ring.AddComponent<MeshFilter>();
            ringFilter.sharedMesh = _markerRingMesh;
            MeshRenderer ringRenderer = ring.AddComponent<MeshRenderer>();
            ringRenderer.sharedMaterial = material;
            ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;

            GameObject lightObj = new GameObject("RatioImpactLight");
            lightObj.transform.position = contact;
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.9f, 0.78f);
            light.range = 4.5f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;

            float duration = 0.32f;
            float elapsed = 0f;
            while (elapsed < duration && quad != null)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float quadT = Mathf.Clamp01(elapsed / 0.12f);
                float quadScale = Mathf.Lerp(0.15f, 1.5f, EaseOutCubic(quadT));
                float ringScale = Mathf.Lerp(1f, 12f, EaseOutCubic(t));
                quad.transform.localScale = new Vector3(quadScale, quadScale, 1f);
                ring.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                SetRendererColor(quadRenderer, new Color(1f, 1f, 1f, (1f - quadT) * 0.8f));
                SetRendererColor(ringRenderer, new Color(1f, 1f, 1f, 1f - t));
                if (light != null)
                {
                    light.intensity = (1f - t) * 7f;
                }
                yield return null;
            }

            if (quad != null) UnityEngine.Object.Destroy(quad);
            if (ring != null) UnityEngine.Object.Destroy(ring);
            if (lightObj != null) UnityEngine.Object.Destroy(lightObj);
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Spawns sparks and streaks with an additive white material and slabs with an
        /// alpha-blended red one, then moves them by hand: gravity changes velocity, velocity
        /// changes position, each frame. Each particle is destroyed when its age passes its life,
        /// and the materials are destroyed when none are left.
        /// </summary>
        private IEnumerator ImpactBurstRoutine(Vector3 contact, Vector3 forward)
        {
            Material white = CreateEffectMaterial(Color.white, true);
            Material red = CreateEffectMaterial(new Color(0.85f, 0.015f, 0.015f, 1f), false);
            if (white == null && red == null)
            {
                yield break;
            }

            List<ImpactParticle> particles = new List<ImpactParticle>();
            if (white != null)
            {
                for (int i = 0; i < ImpactSparks; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // Directions are nudged toward the camera's view direction before normalizing,
                    // so more sparks fly the way the player is facing.
                    dir = (dir + forward * 0.22f).normalized;
                    GameObject spark = CreateEffectPrimitive(PrimitiveType.Sphere, "RatioSpark", contact + UnityEngine.Random.insideUnitSphere * 0.12f, white);
                    float sparkScale = UnityEngine.Random.Range(0.009f, 0.022f);
                    spark.transform.localScale = Vector3.one * sparkScale;
                    particles.Add(new ImpactParticle
                    {
                        Obj = spark,
                        Velocity = dir * UnityEngine.Random.Range(3.5f, 8.5f),
                        Gravity = 5f,
                        Life = UnityEngine.Random.Range(0.35f, 0.7f),
                        BaseScale = Vector3.one * sparkScale,
                        Shrink = true
                    });
                }

                for (int i = 0; i < ImpactStreaks; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    dir = (dir + forward * 0.15f).normalized;
                    GameObject streak = CreateEffectPrimitive(PrimitiveType.Cube, "RatioStreak", contact, white);
                    Vector3 baseScale = new Vector3(0.007f, 0.007f, UnityEngine.Random.Range(0.09f, 0.2f));
                    streak.transform.localScale = baseScale;
                    particles.Add(new ImpactParticle
                    {
                        Obj = streak,
                        Velocity = dir * UnityEngine.Random.Range(5f, 10f),
                        Gravity = 2.5f,
                        Life = UnityEngine.Random.Range(0.22f, 0.42f),
                        BaseScale = baseScale,
                        Align = true,
                        Shrink = true
                    });
                }
            }

            if (red != null)
            {
                for (int i = 0; i < ImpactSlabs; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // Slab directions are forced upward: Y becomes 0.35 to 0.85 before
                    // normalizing, so the stronger gravity of 16 makes them arc back down.
                    dir.y = Mathf.Abs(dir.y) * 0.5f + 0.35f;
                    dir.Normalize();
                    GameObject slab = CreateEffectPrimitive(PrimitiveType.Cube, "RatioSlab", contact + UnityEngine.Random.insideUnitSphere * 0.15f, red);
                    Vector3 baseScale = new Vector3(
                        UnityEngine.Random.Range(0.06f, 0.16f),
                        0.012f,
                        UnityEngine.Random.Range(0.03f, 0.09f));
                    slab.transform.localScale = baseScale;
                    slab.transform.rotation = UnityEngine.Random.rotation;
                    particles.Add(new ImpactParticle
                    {
                        Obj = slab,
                        Velocity = dir * UnityEngine.Random.Range(2f, 4.5f),
                        Gravity = 16f,
                        Life = UnityEngine.Random.Range(0.9f, 1.4f),
                        BaseScale = baseScale,
                        Spin = true
                    });
                }
            }

            while (particles.Count > 0)
            {
                float dt = Time.deltaTime;
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = particles.Count - 1; i >= 0; i--)
                {
                    ImpactParticle particle = particles[i];
                    if (particle.Obj == null)
                    {
                        particles.RemoveAt(i);
                        continue;
                    }

                    particle.Age += dt;
                    if (particle.Age >= particle.Life)
                    {
                        UnityEngine.Object.Destroy(particle.Obj);
                        particles.RemoveAt(i);
                        continue;
                    }

                    particle.Velocity += Vector3.down * particle.Gravity * dt;
                    particle.Obj.transform.position += particle.Velocity * dt;
                    if (particle.Align && particle.Velocity.sqrMagnitude > 0.0001f)
                    {
                        particle.Obj.transform.rotation = Quaternion.LookRotation(particle.Velocity);
                    }
                    if (particle.Spin)
                    {
                        // Spin treats the velocity vector as Euler degrees, times 25 per second,
                        // so faster slabs tumble faster.
                        particle.Obj.transform.Rotate(particle.Velocity * (25f * dt), Space.Self);
                    }

                    // Shrinking particles scale down in a straight line over their whole life; the
                    // others keep full size until 78% of life and then shrink to zero, for example
                    // scale 0.5 at 89%.
                    float lifeT = particle.Age / particle.Life;
                    float scale = 1f;
                    if (particle.Shrink)
                    {
                        scale = 1f - lifeT;
                    }
                    else if (lifeT > 0.78f)
                    {
                        scale = 1f - (lifeT - 0.78f) / 0.22f;
                    }

                    particle.Obj.transform.localScale = particle.BaseScale * Mathf.Max(0.001f, scale);
                }
                yield return null;
            }

            if (white != null) UnityEngine.Object.Destroy(white);
            if (red != null) UnityEngine.Object.Destroy(red);
        }

        /// <summary>
        /// Creates a primitive with its collider disabled and queued for destruction; disabling
        /// matters because Destroy only takes effect at the end of the frame, and the piece must
        /// not touch physics before then.
        /// </summary>
        private GameObject CreateEffectPrimitive(PrimitiveType type, string name, Vector3 position, Material material)
        {
            GameObject obj = GameObject.CreatePrimitive(type);
            obj.name = name;
            obj.transform.position = position;
            Collider collider = obj.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }

            Renderer renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return obj;
        }

        /// <summary>
        /// Six static red streaks hang down 0.9 to 1.8 units from points around the contact. Only
        /// the top colour fades over 0.7 s; the bottom colour is already fully transparent.
        /// </summary>
        private IEnumerator RedRainRoutine(Vector3 contact)
        {
            Material material = CreateEffectMaterial(new Color(0.85f, 0.01f, 0.01f, 1f), true);
            if (material == null)
            {
                yield break;
            }

            List<LineRenderer> lines = new List<LineRenderer>();
            Color start = new Color(0.85f, 0.01f, 0.01f, 1f);
            Color end = new Color(0.45f, 0f, 0f, 0f);

            for (int i = 0; i < ImpactRedRain; i++)
            {
                GameObject obj = new GameObject("RatioRedRain");
                LineRenderer line = obj.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.positionCount = 2;
                line.startWidth = 0.012f;
                line.endWidth = 0.002f;
                line.numCapVertices = 2;
                line.alignment = LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.startColor = start;
                line.endColor = end;

                Vector3 top = contact + new Vector3(
                    UnityEngine.Random.Range(-0.35f, 0.35f),
                    UnityEngine.Random.Range(-0.25f, 0.3f),
                    UnityEngine.Random.Range(-0.35f, 0.35f));
                Vector3 bottom = top + Vector3.down * UnityEngine.Random.Range(0.9f, 1.8f) +
                    new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f, UnityEngine.Random.Range(-0.25f, 0.25f));
                line.SetPosition(0, top);
                line.SetPosition(1, bottom);
                lines.Add(line);
            }

            float duration = 0.7f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Color fade = start;
                fade.a = 1f - t;
                for (int i = 0; i < lines.Count; i++)
                {
                    LineRenderer line = lines[i];
                    if (line == null)
                    {
                        continue;
                    }

                    line.startColor = fade;
                    line.endColor = end;
                }
                yield return null;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                LineRenderer line = lines[i];
                if (line != null)
                {
                    UnityEngine.Object.Destroy(line.gameObject);
                }
            }
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Lays eight flat red quads on the ground under the contact within a 1.1-unit disc. They
        /// hold alpha 0.95 for 1 s and then fade linearly to 0 at 1.5 s, for example 0.475 at 1.25
        /// s.
        /// </summary>
        private IEnumerator GroundBloodRoutine(Vector3 contact)
        {
            Vector3 ground = FindGround(contact);
            Material material = CreateEffectMaterial(new Color(0.55f, 0f, 0f, 0.95f), false);
            if (material == null)
            {
                yield break;
            }

            List<MeshRenderer> decals = new List<MeshRenderer>();
            GameObject rootObj = new GameObject("RatioBloodDecals");
            Transform root = rootObj.transform;
            for (int i = 0; i < ImpactBloodDecals; i++)
            {
                GameObject decal = new GameObject("RatioBloodDecal");
                decal.transform.SetParent(root, false);
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.1f;
                // Each decal is raised 0.0008 units above the previous one so overlapping quads do
                // not flicker against each other or the floor.
                decal.transform.position = ground + new Vector3(offset.x, 0.015f + i * 0.0008f, offset.y);
                // A −90 degree X rotation lays the XY quad flat on the ground, and the random Y
                // angle varies its orientation.
                decal.transform.rotation = Quaternion.Euler(-90f, UnityEngine.Random.Range(0f, 360f), 0f);
                float radius = UnityEngine.Random.Range(0.06f, 0.22f);
                decal.transform.localScale = new Vector3(radius, radius * UnityEngine.Random.Range(0.55f, 1.5f), 1f);
                decal.AddComponent<MeshFilter>().sharedMesh = _markerQuadMesh;
                MeshRenderer renderer = decal.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                SetRendererColor(renderer, new Color(0.55f, 0f, 0f, 0f));
                decals.Add(renderer);
            }

            float duration = 1.5f;
            float fadeStart = 1f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float alpha = elapsed < fadeStart ? 0.95f : 0.95f * (1f - (elapsed - fadeStart) / (duration - fadeStart));
                for (int i = 0; i < decals.Count; i++)
                {
                    MeshRenderer decal = decals[i];
                    if (decal == null)
                    {
                        continue;
                    }
                    SetRendererColor(decal, new Color(0.55f, 0f, 0f, alpha));
                }
                yield return null;
            }

            if (rootObj != null) UnityEngine.Object.Destroy(rootObj);
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Casts down from 0.3 units above the contact for 40 units, ignoring triggers, and takes
        /// the highest hit that is not part of an enemy. If nothing qualifies, the point 1.5 units
        /// below the contact is used.
        /// </summary>
        private Vector3 FindGround(Vector3 contact)
        {
            Vector3 fallback = contact + Vector3.down * 1.5f;
            float best = float.MinValue;
            try
            {
                RaycastHit[] hits = Physics.RaycastAll(contact + Vector3.up * 0.3f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null)
                    {
                        continue;
                    }

                    bool hitEnemy = false;
                    try
                    {
                        hitEnemy = collider.GetComponentInParent<StickHealth>() != null;
                    }
                    catch (Exception)
                    {
                    }
                    if (hitEnemy || hits[i].point.y <= best)
                    {
                        continue;
                    }

                    best = hits[i].point.y;
                    fallback = hits[i].point;
                }
            }
            catch (Exception)
            {
            }
            return fallback;
        }

        /// <summary>
        /// Branches use the grow-only path until collapse starts, then the path that also trims the
        /// tail.
        /// </summary>
        private void AnimateBranches(List<LightningBranch> branches, float grow, float collapse)
        {
            for (int i = 0; i < branches.Count; i++)
            {
                LightningBranch branch = branches[i];
                if (branch == null || branch.Obj == null)
                {
                    continue;
                }

                if (collapse <= 0f)
                {
                    AnimateBranchGrowth(branch, grow);
                }
                else
                {
                    AnimateBranchGrowthAndCollapse(branch, grow, collapse);
                }
            }
        }

        /// <summary>
        /// Reveals the polyline up to progress × segment count, adding an interpolated end point.
        /// For a five-point branch at progress 0.6: index 2, t 0.4, so it shows p0, p1, p2 and a
        /// point 40% of the way from p2 to p3.
        /// </summary>
        private void AnimateBranchGrowth(LightningBranch branch, float progress)
        {
            if (branch == null || branch.Points == null || branch.Points.Length < 2)
            {
                return;
            }

            int lastIndex = branch.Points.Length - 1;
            float exactIndex = progress * lastIndex;
            int index = Mathf.FloorToInt(exactIndex);
            float t = exactIndex - index;

            if (index >= lastIndex)
            {
                SetBranchFull(branch.Core, branch.Points);
                SetBranchFull(branch.Edge, branch.Points);
                return;
            }

            Vector3[] visible = new Vector3[index + 2];
            for (int i = 0; i <= index && i < branch.Points.Length; i++)
            {
                visible[i] = branch.Points[i];
            }
            if (index < lastIndex)
            {
                visible[index + 1] = Vector3.Lerp(branch.Points[index], branch.Points[index + 1], t);
            }

            SetBranchFull(branch.Core, visible);
            SetBranchFull(branch.Edge, visible);
        }

        /// <summary>
        /// Shows the part of the polyline between the collapse front and the growth front, with
        /// interpolated end points, and fades alpha to 30% as collapse finishes. For a five-point
        /// branch with grow 1 and collapse 0.5: start index 2, end index 4, visible p2, p3, p4,
        /// alpha 0.65.
        /// </summary>
        private void AnimateBranchGrowthAndCollapse(LightningBranch branch, float growProgress, float collapseProgress)
        {
            if (branch == null || branch.Points == null || branch.Points.Length < 2)
            {
                return;
            }

            int lastIndex = branch.Points.Length - 1;
            float growExact = growProgress * lastIndex;
            int growIndex = Mathf.FloorToInt(growExact);
            float growT = growExact - growIndex;

            float collapseExact = collapseProgress * lastIndex;
            int collapseIndex = Mathf.FloorToInt(collapseExact);
            float collapseT = collapseExact - collapseIndex;

            // Once the collapse front reaches the growth front's segment, the branch is drawn with
            // no points at all.
            if (collapseIndex >= growIndex)
            {
                if (branch.Core != null)
                {
                    branch.Core.positionCount = 0;
                }
                if (branch.Edge != null)
                {
                    branch.Edge.positionCount = 0;
                }
                return;
            }

            int startIndex = collapseIndex;
            int endIndex = Mathf.Min(growIndex + 1, branch.Points.Length - 1);
            int visibleCount = endIndex - startIndex + 1;
            if (visibleCount < 2)
            {
                if (branch.Core != null)
                {
                    branch.Core.positionCount = 0;
                }
                if (branch.Edge != null)
                {
                    branch.Edge.positionCount = 0;
                }
                return;
            }

            Vector3[] visible = new Vector3[visibleCount];
            if (startIndex < branch.Points.Length - 1)
            {
                visible[0] = Vector3.Lerp(branch.Points[startIndex], branch.Points[startIndex + 1], collapseT);
            }
            else
            {
                visible[0] = branch.Points[startIndex];
            }

            for (int i = 1; i < visibleCount - 1; i++)
            {
                visible[i] = branch.Points[startIndex + i];
            }

            if (growIndex < lastIndex && growT > 0f)
            {
                visible[visibleCount - 1] = Vector3.Lerp(branch.Points[growIndex], branch.Points[growIndex + 1], growT);
            }
            else
            {
                visible[visibleCount - 1] = branch.Points[endIndex];
            }

            float alpha = 1f - collapseProgress * 0.7f;
            if (branch.Core != null)
            {
                branch.Core.positionCount = visibleCount;
                branch.Core.SetPositions(visible);
                Color c = branch.Core.startColor;
                c.a = alpha;
                branch.Core.startColor = c;
                Color e = branch.Core.endColor;
                e.a = alpha * 0.5f;
                branch.Core.endColor = e;
            }
            if (branch.Edge != null)
            {
                branch.Edge.positionCount = visibleCount;
                branch.Edge.SetPositions(visible);
                Color c = branch.Edge.startColor;
                c.a = alpha * 0.6f;
                branch.Edge.startColor = c;
                Color e = branch.Edge.endColor;
                // The edge line's end alpha is forced to 0 every frame so its tip always fades
                // out.
                e.a = 0f;
                branch.Edge.endColor = e;
            }
        }

        private void SetBranchFull(LineRenderer line, Vector3[] points)
        {
            if (line == null || points == null)
            {
                return;
            }

            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        /// <summary>
        /// A small dark sphere at the contact with a child red point light of intensity 3.5 and
        /// range 2; the light is destroyed with its parent.
        /// </summary>
        private GameObject SpawnBlackOrigin(Vector3 position, Material material)
        {
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            obj.name = "RatioBlackFlashOrigin";
            obj.transform.position = position;
            obj.transform.localScale = Vector3.one * 0.1f;
            Collider collider = obj.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            Renderer renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                if (material != null)
                {
                    renderer.sharedMaterial = material;
                }
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            GameObject haloObj = new GameObject("RatioBlackFlashHalo");
            haloObj.transform.SetParent(obj.transform);
            haloObj.transform.localPosition = Vector3.zero;
            Light halo = haloObj.AddComponent<Light>();
            if (halo != null)
            {
                halo.type = LightType.Point;
                halo.color = BfInnerGlow;
                halo.intensity = 3.5f;
                halo.range = 2f;
                halo.shadows = LightShadows.None;
            }
            return obj;
        }

        /// <summary>
        /// Main branches have 4 segments and the main widths; the custom variant below uses 3
        /// segments and caller-given widths. Both lines start empty and show nothing until
        /// animated.
        /// </summary>
        private LightningBranch CreateLightningBranch(Vector3 start, Vector3 direction, float length, int index, Material coreMaterial, Material edgeMaterial)
        {
            GameObject obj = new GameObject("RatioBlackBranch" + index);
            Vector3[] points = GenerateLightningPoints(start, direction, length, 4);
            LineRenderer core = CreateBlackLine(obj.transform, "Core", coreMaterial, BfCoreColor, BfMainWidthStart, BfMainWidthEnd, true);
            LineRenderer edge = CreateBlackLine(obj.transform, "Edge", edgeMaterial, BfEdgeColor, BfMainWidthStart, BfMainWidthEnd, false);
            return new LightningBranch
            {
                Obj = obj,
                Core = core,
                Edge = edge,
                Points = points
            };
        }

        private LightningBranch CreateLightningBranchCustom(Vector3 start, Vector3 direction, float length, float widthStart, float widthEnd, int index, Material coreMaterial, Material edgeMaterial)
        {
            GameObject obj = new GameObject("RatioBlackBranchSmall" + index);
            Vector3[] points = GenerateLightningPoints(start, direction, length, 3);
            LineRenderer core = CreateBlackLine(obj.transform, "Core", coreMaterial, BfCoreColor, widthStart, widthEnd, true);
            LineRenderer edge = CreateBlackLine(obj.transform, "Edge", edgeMaterial, BfEdgeColor, widthStart, widthEnd, false);
            return new LightningBranch
            {
                Obj = obj,
                Core = core,
                Edge = edge,
                Points = points
            };
        }

        /// <summary>
        /// The core line keeps the given widths and fades to 0.7 alpha at its end. The edge line is
        /// 1.4 to 1.6 times wider and fades from 0.7 to 0, making a soft outline around the core.
        /// Points are placed in world space by the animation, so the parent only groups the lines.
        /// </summary>
        private LineRenderer CreateBlackLine(Transform parent, string name, Material material, Color color, float widthStart, float widthEnd, bool core)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent);
            LineRenderer line = obj.AddComponent<LineRenderer>();
            if (material != null)
            {
                line.sharedMaterial = material;
            }
            if (core)
            {
                line.startWidth = widthStart;
                line.endWidth = widthEnd;
                line.startColor = color;
                line.endColor = new Color(color.r, color.g, color.b, 0.7f);
            }
            else
            {
                line.startWidth = widthStart * 1.4f;
                line.endWidth = widthEnd * 1.6f;
                line.startColor = new Color(color.r, color.g, color.b, 0.7f);
                line.endColor = new Color(color.r, color.g, color.b, 0f);
            }
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            line.alignment = LineAlignment.View;
            line.positionCount = 0;
            return line;
        }

        /// <summary>
        /// Walks the length in equal segments, turning the direction 45 degrees one way or the
        /// other about a random axis at every joint except the last. For example, length 4 with 4
        /// segments gives 1-unit steps.
        /// </summary>
        private Vector3[] GenerateLightningPoints(Vector3 start, Vector3 direction, float length, int segments)
        {
            Vector3[] points = new Vector3[segments + 1];
            points[0] = start;
            Vector3 current = start;
            Vector3 dir = direction;
            float segLength = length / segments;
            for (int i = 0; i < segments; i++)
            {
                current += dir * segLength;
                points[i + 1] = current;
                if (i < segments - 1)
                {
                    Vector3 axis = UnityEngine.Random.onUnitSphere;
                    float angle = 45f * (UnityEngine.Random.value > 0.5f ? 1f : -1f);
                    dir = Quaternion.AngleAxis(angle, axis) * dir;
                    dir.Normalize();
                }
            }
            return points;
        }

        /// <summary>
        /// Places a collider-free sphere at the branch's last point and records it so the collapse
        /// can shrink it and DestroyBlackBranch can remove it.
        /// </summary>
        private void SpawnEndOrbs(LightningBranch branch, Material material)
        {
            if (branch == null || branch.Points == null || branch.Points.Length == 0)
            {
                return;
            }

            Vector3 tip = branch.Points[branch.Points.Length - 1];
            GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "RatioBlackOrb";
            orb.transform.position = tip;
            orb.transform.localScale = Vector3.one * BfEndOrbSize;
            Collider collider = orb.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            Renderer renderer = orb.GetComponent<Renderer>();
            if (renderer != null)
            {
                if (material != null)
                {
                    renderer.sharedMaterial = material;
                }
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            branch.EndOrbs.Add(orb);
        }

        /// <summary>
        /// Fifteen tiny randomly rotated cubes within 0.3 units of the contact, each shrunk to
        /// nothing over 0.5 s by its own coroutine.
        /// </summary>
        private void SpawnBlackFragments(Vector3 position, Material material)
        {
            for (int i = 0; i < BfCubeFragments; i++)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "RatioBlackCube";
                cube.transform.position = position + UnityEngine.Random.insideUnitSphere * 0.3f;
                cube.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.01f, 0.03f);
                cube.transform.rotation = UnityEngine.Random.rotation;
                Collider collider = cube.GetComponent<Collider>();
                if (collider != null)
                {
                    collider.enabled = false;
                    UnityEngine.Object.Destroy(collider);
                }
                Renderer renderer = cube.GetComponent<Renderer>();
                if (renderer != null)
                {
                    if (material != null)
                    {
                        renderer.sharedMaterial = material;
                    }
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                MelonCoroutines.Start(DissolveBlackCube(cube));
            }
        }

        private IEnumerator DissolveBlackCube(GameObject cube)
        {
            float elapsed = 0f;
            Vector3 scale = cube.transform.localScale;
            while (elapsed < BfCubeLifetime && cube != null)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / BfCubeLifetime;
                float size = 1f - t;
                cube.transform.localScale = scale * Mathf.Max(0.001f, size);
                yield return null;
            }
            if (cube != null)
            {
                UnityEngine.Object.Destroy(cube);
            }
        }

        /// <summary>
        /// Each orb and branch root is disabled first so it disappears in this frame, because
        /// Destroy only removes it at the end of the frame.
        /// </summary>
        private void DestroyBlackBranch(LightningBranch branch)
        {
            if (branch == null)
            {
                return;
            }
            for (int i = 0; i < branch.EndOrbs.Count; i++)
            {
                GameObject orb = branch.EndOrbs[i];
                if (orb == null)
                {
                    continue;
                }
                orb.SetActive(false);
                UnityEngine.Object.Destroy(orb);
            }
            if (branch.Obj != null)
            {
                branch.Obj.SetActive(false);
                UnityEngine.Object.Destroy(branch.Obj);
            }
        }

        /// <summary>
        /// Line materials try Sprites/Default first; that shader multiplies by vertex colour, which
        /// is how the LineRenderer start and end colours and their alpha changes are shown.
        /// </summary>
        private Material CreateBlackLineMaterial()
        {
            Shader shader = GetBlackLineShader();
            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            SetupTransparent(material);
            return material;
        }

        private Material CreateBlackSolidMaterial(Color color)
        {
            Shader shader = GetBlackSolidShader();
            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            SetMaterialColor(material, color);
            return material;
        }

        private Shader GetBlackLineShader()
        {
            if (_bfLineShader != null)
            {
                return _bfLineShader;
            }

            // Found once and cached in a field; Cleanup clears the cache on scene load.
            _bfLineShader = FindBlackShader("Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color", "Standard");
            return _bfLineShader;
        }

        private Shader GetBlackSolidShader()
        {
            if (_bfSolidShader != null)
            {
                return _bfSolidShader;
            }

            _bfSolidShader = FindBlackShader("Universal Render Pipeline/Unlit", "Unlit/Color", "Sprites/Default", "Standard");
            return _bfSolidShader;
        }

        /// <summary>
        /// Returns the first shader in the given order that exists and is supported, logging a
        /// warning and returning null when none is.
        /// </summary>
        private Shader FindBlackShader(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader shader = Shader.Find(names[i]);
                if (shader != null && shader.isSupported)
                {
                    return shader;
                }
            }

            LoggerInstance.Warning("No black flash shader found");
            return null;
        }

        private void DestroyBlackMaterial(Material material)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }

        /// <summary>
        /// Sets blending and depth-write properties only where the shader has them, and always puts
        /// the material in the transparent queue.
        /// </summary>
        private void SetupTransparent(Material material)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", 3f);
            }
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 0f);
            }
            material.renderQueue = 3000;
        }

        /// <summary>
        /// Writes the colour to whichever of the three common colour properties the shader has, so
        /// one call works across the fallback shaders.
        /// </summary>
        private void SetMaterialColor(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
        }

        /// <summary>
        /// Picks the live, active enemy with the lowest score of angle × 2 + distance among those
        /// 0.5 to 16 units away and within 40 degrees of view. For example, one at 10 degrees and
        /// 12 units scores 32 and loses to one at 5 degrees and 15 units scoring 25.
        /// </summary>
        private StickHealth FindTarget()
        {
            if (_camera == null)
            {
                return null;
            }

            float now = Time.unscaledTime;
            if (_targetCache == null || now >= _nextTargetCache)
            {
                _targetCache = UnityEngine.Object.FindObjectsByType<StickHealth>(FindObjectsSortMode.None);
                _nextTargetCache = now + TargetCacheRefresh;
            }

            StickHealth[] all = _targetCache;
            if (all == null)
            {
                return null;
            }

            Vector3 cameraPosition = _camera.position;
            Vector3 forward = _camera.forward;
            StickHealth best = null;
            float bestScore = float.MaxValue;

            for (int i = 0; i < all.Length; i++)
            {
                StickHealth enemy = all[i];
                if (enemy == null || enemy.isDead || !enemy.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 toEnemy = AimPoint(enemy) - cameraPosition;
                float distance = toEnemy.magnitude;
                if (distance < 0.5f || distance > MaxTargetDistance)
                {
                    continue;
                }

                float angle = Vector3.Angle(forward, toEnemy);
                if (angle > MaxTargetAngle)
                {
                    continue;
                }

                float score = angle * 2f + distance;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = enemy;
                }
            }

            if (best == null)
            {
                // With no target found, the cache expires within 0.4 s so enemies that appear
                // shortly after are found sooner.
                _nextTargetCache = Mathf.Min(_nextTargetCache, now + TargetRetry);
            }

            return best;
        }

        /// <summary>
        /// Calls the enemy's damage methods by reflection, each in its own try so a missing or
        /// failing one does not stop the other or the push, then applies the same impulse and a
        /// random torque to every active Rigidbody under the enemy.
        /// </summary>
        private void ApplyDamage(StickHealth enemy, Vector3 point, float damage, Vector3 push)
        {
            Type type = enemy.GetType();

            try
            {
                MethodInfo bullet = type.GetMethod("HitByBullet");
                if (bullet != null)
                {
                    // Bullet-style damage gets the full amount at the hit point.
                    bullet.Invoke(enemy, new object[] { point, damage, false });
                }
            }
            catch (Exception)
            {
            }

            try
            {
                MethodInfo general = type.GetMethod("ReceivedGeneralDamage");
                if (general != null)
                {
                    Type damageType = type.GetNestedType("DamageType");
                    // The general damage call gets half the amount; its kind is the "Blunt" member
                    // of the nested DamageType enum if it parses, otherwise the member with value
                    // 4, or a plain 4 when no such enum is found.
                    object kind = 4;
                    if (damageType != null && damageType.IsEnum)
                    {
                        try
                        {
                            kind = Enum.Parse(damageType, "Blunt");
                        }
                        catch (Exception)
                        {
                            kind = Enum.ToObject(damageType, 4);
                        }
                    }
                    general.Invoke(enemy, new object[] { damage * 0.5f, kind, "torso", null });
                }
            }
            catch (Exception)
            {
            }

            Rigidbody[] bodies = enemy.GetComponentsInChildren<Rigidbody>();
            if (bodies == null)
            {
                return;
            }

            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }

                body.AddForce(push, ForceMode.Impulse);
                body.AddTorque(UnityEngine.Random.onUnitSphere * 8f, ForceMode.Impulse);
            }
        }

        private void DestroyMarkerResource(UnityEngine.Object resource)
        {
            if (resource != null)
            {
                UnityEngine.Object.Destroy(resource);
            }
        }

        /// <summary>
        /// Destroys the marker and every mesh, material and texture the marker owns, then resets
        /// the player references, target, timers, flags and caches so the next scene starts fresh.
        /// </summary>
        private void Cleanup()
        {
            if (_marker != null)
            {
                UnityEngine.Object.Destroy(_marker);
                _marker = null;
            }

            DestroyMarkerResource(_markerWhiteMat);
            DestroyMarkerResource(_markerBlackMat);
            DestroyMarkerResource(_markerRedMat);
            DestroyMarkerResource(_markerFlashMat);
            DestroyMarkerResource(_markerQuadMesh);
            DestroyMarkerResource(_markerRingMesh);
            DestroyMarkerResource(_markerRingOutlineMesh);
            DestroyMarkerResource(_whiteTex);
            _markerWhiteMat = null;
            _markerBlackMat = null;
            _markerRedMat = null;
            _markerFlashMat = null;
            _markerQuadMesh = null;
            _markerRingMesh = null;
            _markerRingOutlineMesh = null;
            _whiteTex = null;
            _markerTicks.Clear();
            _bfLineShader = null;
            _bfSolidShader = null;
            _nextBlackFlashTime = 0f;
            _target = null;
            _targetCache = null;
            _nextTargetCache = 0f;
            _markerTransform = null;
            _markerLineCore = null;
            _markerLineOutline = null;
            _markerRing = null;
            _markerFlash = null;
            _markerFlashRenderer = null;
            _markerAppearStart = -1f;
            _markerDetached = false;
            _body = null;
            _rig = null;
            _camera = null;
            _leftHand = null;
            _rightHand = null;
            _inputs = null;
            _inputBoundLogged = false;
            _nextInputWarn = 0f;
            _ratioActive = false;
            _buttonHeld = false;
            _nextHitAllowed = 0f;
            ClearWeakPoint();
            _lastCrit.Clear();
            _samples.Clear();
            _heldColliders.Clear();
        }

        /// <summary>
        /// One cached collider list per grabbable, with the grabbable kept so a reused instance ID
        /// can be detected.
        /// </summary>
        private class HeldColliderCache
        {
            public HVRGrabbable Held;
            public Collider[] Colliders;
            public float NextRefresh;
        }

        /// <summary>
        /// A struct stored by value, so GetSpeed replaces the dictionary entry instead of changing
        /// it in place.
        /// </summary>
        private struct SpeedSample
        {
            public Vector3 Position;
            public float Time;
        }

        /// <summary>
        /// One lightning branch: its root object, core and edge lines, the fixed polyline they
        /// reveal, and the tip orbs spawned once growth completes.
        /// </summary>
        private class LightningBranch
        {
            public GameObject Obj;
            public LineRenderer Core;
            public LineRenderer Edge;
            public Vector3[] Points;
            public bool OrbsSpawned;
            public List<GameObject> EndOrbs = new List<GameObject>();
        }

        /// <summary>
        /// A tick's transform and the seconds it waits after the marker appears before growing.
        /// </summary>
        private class MarkerTick
        {
            public Transform Tr;
            public float Delay;
        }

        /// <summary>
        /// A class, not a struct, so the changes made to age and velocity in the update loop
        /// persist between frames.
        /// </summary>
        private class ImpactParticle
        {
            public GameObject Obj;
            public Vector3 Velocity;
            public Vector3 BaseScale;
            public float Gravity;
            public float Life;
            public float Age;
            public bool Align;
            public bool Spin;
            public bool Shrink;
        }

        private class WeakCandidate
        {
            public Transform Part;
            public Collider Collider;
            public string Name;

            /// <summary>
            /// Used by AddCandidate for de-duplication; prefers the part's position, then the
            /// collider's bounds centre, else the origin.
            /// </summary>
            public Vector3 Position
            {
                get
                {
                    if (Part != null)
                    {
                        return Part.position;
                    }

                    if (Collider != null)
                    {
                        return Collider.bounds.center;
                    }

                    return Vector3.zero;
                }
            }
        }
    }
}
