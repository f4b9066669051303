/*
 * Reads a command script line by line and replays it against a mod created by reflection, so the
 * mod's update and scene hooks run as if in the game. Each command either rebuilds the scene, adds
 * scene objects (ground, player rig, enemies, weapons), changes input state, or advances frames.
 * The runner and the mod share state only through scene objects found by name, static fields such
 * as HexaBodyPlayer4.Inputs, and the InputDevices and Time values. Hand moves are queued and take
 * effect only in the next frame. A script needs "scene" first and "player" before any hand,
 * button, look or swing command, or those commands print a "not in the scene" line; all output
 * goes to the writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Il2CppActiveRagdoll;
using Il2CppDinoFracture;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;

namespace RatioMod.Example
{
    /// <summary>
    /// Does the host's part for the mod outside the game: loads RatioMod.dll through its MelonInfo as
    /// MelonLoader does, then plays the game's part from a script, one command a line, building the
    /// scene, moving the player and running frames of 1/90 s.
    /// </summary>
    public class ScenarioRunner
    {
        /// <summary>
        /// Each frame advances time by 1/90 s, and Swing moves the hand SwingSpeed × FrameTime =
        /// 4/90 ≈ 0.044 m per frame.
        /// </summary>
        private const float FrameTime = 1f / 90f;
        private const float SwingSpeed = 4f;
        /// <summary>
        /// Swing aims through this object and PrintStatus reports it, but the runner never creates
        /// it; it only looks it up by name and leaves it out of the effects count.
        /// </summary>
        private const string MarkerName = "Ratio73Marker";
        /// <summary>
        /// Parallel to PartPositions: a name's index here gives its local position there, so "Head"
        /// at index 0 stands at (0, 1.65, 0) above the enemy root. Both arrays must keep the same
        /// order and length.
        /// </summary>
        private static readonly string[] PartNames =
        {
            "Head", "Jaw", "Neck", "UpperChest", "Spine", "Pelvis", "LeftUpperArm", "RightUpperArm",
            "LeftThigh", "RightThigh", "LeftHand", "RightHand", "LeftFoot", "RightFoot"
        };
        private static readonly Vector3[] PartPositions =
        {
            new Vector3(0f, 1.65f, 0f), new Vector3(0f, 1.55f, 0.05f), new Vector3(0f, 1.5f, 0f),
            new Vector3(0f, 1.35f, 0f), new Vector3(0f, 1.15f, 0f), new Vector3(0f, 0.95f, 0f),
            new Vector3(-0.25f, 1.3f, 0f), new Vector3(0.25f, 1.3f, 0f), new Vector3(-0.12f, 0.7f, 0f),
            new Vector3(0.12f, 0.7f, 0f), new Vector3(-0.3f, 0.85f, 0f), new Vector3(0.3f, 0.85f, 0f),
            new Vector3(-0.12f, 0.05f, 0f), new Vector3(0.12f, 0.05f, 0f)
        };

        private readonly TextReader _reader;
        private readonly TextWriter _writer;
        /// <summary>
        /// Keyed "left" and "right"; AddPlayer fills it and LoadScene empties it.
        /// </summary>
        private readonly Dictionary<string, HVRHandGrabber> _hands = new Dictionary<string, HVRHandGrabber>();
        /// <summary>
        /// Stays empty when the player is added with "noinputs", so button commands then report a
        /// missing controller.
        /// </summary>
        private readonly Dictionary<string, HVRController> _controllers = new Dictionary<string, HVRController>();
        /// <summary>
        /// Positions queued by MoveHand; RunFrames applies them at the start of the next frame and
        /// then clears the queue, so the last move queued before a frame wins.
        /// </summary>
        private readonly Dictionary<HVRHandGrabber, Vector3> _handMoves = new Dictionary<HVRHandGrabber, Vector3>();
        private MelonMod _mod;
        /// <summary>
        /// Counts up from 0 with each "scene" command and is passed to OnSceneWasLoaded as the
        /// scene index.
        /// </summary>
        private int _sceneIndex;
        /// <summary>
        /// Null until a player exists; Look and Swing need it.
        /// </summary>
        private Transform _camera;

        public ScenarioRunner(TextReader reader, TextWriter writer)
        {
            _reader = reader;
            _writer = writer;
        }

        public void Run()
        {
            // A fixed seed makes every Random draw, by the runner or the mod, repeat from one run
            // to the next.
            UnityEngine.Random.InitState(73);
            InputDevices.SetSecondaryButton(XRNode.LeftHand, false);
            InputDevices.SetSecondaryButton(XRNode.RightHand, false);
            // The DLL must sit beside the runner. If it has no MelonInfo attribute, info is null
            // and the next line throws.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RatioMod.dll"));
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // The logger is set before OnInitializeMelon, so the mod can log while it initialises.
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _mod.OnInitializeMelon();

            string line;
            // Blank lines and lines starting with "#" are skipped. Words are split on spaces only,
            // and empty entries are dropped, so repeated spaces are harmless.
            while ((line = _reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
            }
        }

        private void Execute(string[] words)
        {
            // A command with too few words throws IndexOutOfRangeException, and a word that is not
            // a number throws FormatException. Either one ends Run.
            switch (words[0])
            {
                case "scene":
                    LoadScene(words[1]);
                    break;
                case "player":
                    // The flags are searched for from index 1 on, so "player 0 -2 noinputs vive"
                    // sets both flags, in either order.
                    AddPlayer(Number(words[1]), Number(words[2]), Array.IndexOf(words, "vive") > 0, Array.IndexOf(words, "noinputs") > 0);
                    break;
                case "enemy":
                    // words[5..] copies all the words after the health, so "enemy A 0 5 100" gives
                    // an empty list, and AddEnemy then builds every part.
                    AddEnemy(words[1], Number(words[2]), Number(words[3]), Number(words[4]), new List<string>(words[5..]));
                    break;
                case "weapon":
                    AddWeapon(words[1], Point(words, 2));
                    break;
                case "grab":
                    Grab(words[1], words[2]);
                    break;
                case "drop":
                    Drop(words[1]);
                    break;
                case "button":
                    // Any word other than "on", including a misspelling, releases the button.
                    PressButton(words[1], words[2], words[3] == "on");
                    break;
                case "xr":
                    // Any side word other than "left" selects the right hand.
                    InputDevices.SetSecondaryButton(words[1] == "left" ? XRNode.LeftHand : XRNode.RightHand, words[2] == "on");
                    break;
                case "look":
                    Look(Point(words, 1));
                    break;
                case "hand":
                    MoveHand(words[1], Point(words, 2));
                    break;
                case "swing":
                    Swing(words[1]);
                    break;
                case "frames":
                    RunFrames(int.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "kill":
                    Kill(words[1]);
                    break;
                case "status":
                    PrintStatus();
                    break;
                case "quit":
                    // The mod is told the application quits, but reading goes on, so lines after
                    // "quit" still run.
                    _mod.OnApplicationQuit();
                    break;
                default:
                    _writer.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Destroys the last scene's objects, tells the mod, and lays a ground whose top is at y = 0.
        /// </summary>
        private void LoadScene(string name)
        {
            // Inactive objects are included, so nothing from the last scene is kept, whether or
            // not it is active.
            foreach (GameObject old in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            {
                UnityEngine.Object.Destroy(old);
            }

            // The static inputs are cleared, so the mod never sees the previous scene's
            // controllers. They are set again only by a later "player".
            HexaBodyPlayer4.Inputs = null;
            _hands.Clear();
            _controllers.Clear();
            _handMoves.Clear();
            _camera = null;
            // The mod is told of the new scene before the ground exists, so its handler runs on an
            // emptied scene.
            _mod.OnSceneWasLoaded(_sceneIndex++, name);

            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        }

        private void AddPlayer(float x, float z, bool vive, bool noInputs)
        {
            GameObject rig = new GameObject("Hexa4Rig26.10.23");
            // The rig stands on the ground top at y = 0. AddChild places its children relative to
            // it, so the camera ends up at (x, 1.6, z).
            rig.transform.position = new Vector3(x, 0f, z);
            HexaBodyPlayer4 body = rig.AddComponent<HexaBodyPlayer4>();
            _camera = AddChild(rig.transform, "Camera", new Vector3(0f, 1.6f, 0f)).transform;
            body.Camera = _camera;
            // Both hands are made even with "noinputs": 0.25 m to each side, 1.2 m up and 0.35 m
            // forward of the rig.
            _hands["left"] = AddChild(rig.transform, "Physics LeftHand", new Vector3(-0.25f, 1.2f, 0.35f)).AddComponent<HVRHandGrabber>();
            _hands["right"] = AddChild(rig.transform, "Physics RightHand", new Vector3(0.25f, 1.2f, 0.35f)).AddComponent<HVRHandGrabber>();
            // With "noinputs", HexaBodyPlayer4.Inputs stays null and _controllers stays empty.
            if (noInputs)
            {
                return;
            }

            HVRHexaBodyInputs inputs = rig.AddComponent<HVRHexaBodyInputs>();
            // Both controllers are components on the rig object itself and get the same controller
            // type.
            inputs.LeftController = rig.AddComponent<HVRController>();
            inputs.RightController = rig.AddComponent<HVRController>();
            _controllers["left"] = inputs.LeftController;
            _controllers["right"] = inputs.RightController;
            foreach (HVRController controller in _controllers.Values)
            {
                controller.ControllerType = vive ? HVRControllerType.Vive : HVRControllerType.Oculus;
            }

            // The static field is set last, after both controllers are typed.
            HexaBodyPlayer4.Inputs = inputs;
        }

        /// <summary>
        /// A stickman whose parts come from the fixed table; a part name not in it stands at 1.2 m.
        /// </summary>
        private void AddEnemy(string name, float x, float z, float health, List<string> parts)
        {
            GameObject root = new GameObject(name);
            root.transform.position = new Vector3(x, 0f, z);
            StickHealth stick = root.AddComponent<StickHealth>();
            // Start health and current health both begin at the given value.
            stick.StickStartHealth = health;
            stick.health = health;
            // PrintStatus reads this root Rigidbody's velocity, so every enemy needs one.
            root.AddComponent<Rigidbody>();
            root.AddComponent<TransferJointsOnFractureCustom>().DistanceTolerance = 0.1f;

            // Remove is true when "noslicer" was present, and it takes that word out of the part
            // list. For example, "enemy A 0 5 100 noslicer" gives all 14 parts with no
            // SliceOnInputCustom.
            bool slicers = !parts.Remove("noslicer");
            if (parts.Count == 0)
            {
                parts.AddRange(PartNames);
            }

            List<GameObject> partObjects = new List<GameObject>();
            List<Collider> colliders = new List<Collider>();
            // A part name given twice makes two children with that name.
            foreach (string partName in parts)
            {
                int index = Array.IndexOf(PartNames, partName);
                // An unknown name has index -1 and gets the default position. Each part is a 0.16
                // m cube with its own Rigidbody and HVRGrabbable.
                GameObject part = AddChild(root.transform, partName, index >= 0 ? PartPositions[index] : new Vector3(0f, 1.2f, 0f));
                BoxCollider collider = part.AddComponent<BoxCollider>();
                collider.size = Vector3.one * 0.16f;
                part.AddComponent<Rigidbody>();
                part.AddComponent<HVRGrabbable>();
                if (slicers)
                {
                    part.AddComponent<SliceOnInputCustom>();
                }

                partObjects.Add(part);
                colliders.Add(collider);
            }

            // Find gives null when the part was not listed, and the first match when a name
            // repeats.
            stick.upperChest = partObjects.Find(part => part.name == "UpperChest");
            stick.pelvisGo = partObjects.Find(part => part.name == "Pelvis");
            stick.jawBone = partObjects.Find(part => part.name == "Jaw");
            // The two arrays are built in the same list order, so bodyColliders[i] belongs to
            // bodyParts[i].
            stick.bodyParts = new Il2CppReferenceArray<GameObject>(partObjects.ToArray());
            stick.bodyColliders = new Il2CppReferenceArray<Collider>(colliders.ToArray());
        }

        private void AddWeapon(string name, Vector3 position)
        {
            GameObject weapon = new GameObject(name);
            weapon.transform.position = position;
            weapon.AddComponent<HVRGrabbable>();
            // A stick 0.9 m long along z and 4 cm across, with no Rigidbody.
            weapon.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.04f, 0.9f);
        }

        /// <summary>
        /// The hand takes the weapon, or the enemy part written ENEMY/PART, into its grip.
        /// </summary>
        private void Grab(string side, string name)
        {
            HVRHandGrabber hand = Hand(side);
            // For "A/Head", the root is found with GameObject.Find and "Head" with transform.Find
            // under it. Words after a second slash are ignored.
            string[] path = name.Split('/');
            GameObject found = GameObject.Find(path[0]);
            Transform target = found == null ? null : path.Length > 1 ? found.transform.Find(path[1]) : found.transform;
            HVRGrabbable grabbable = target == null ? null : target.GetComponent<HVRGrabbable>();
            if (hand == null || grabbable == null)
            {
                _writer.WriteLine("not in the scene: " + side + " hand or " + name);
                return;
            }

            // The object snaps to the hand now, and RunFrames keeps it there every frame until
            // "drop".
            hand.HeldObject = grabbable;
            grabbable.IsBeingHeld = true;
            grabbable.transform.position = hand.transform.position;
        }

        private void Drop(string side)
        {
            HVRHandGrabber hand = Hand(side);
            if (hand == null || hand.HeldObject == null)
            {
                _writer.WriteLine("not in the scene: an object in the " + side + " hand");
                return;
            }

            // The object stays where it was dropped, since RunFrames moves only objects that are
            // still held.
            hand.HeldObject.IsBeingHeld = false;
            hand.HeldObject = null;
        }

        private void PressButton(string side, string button, bool pressed)
        {
            if (!_controllers.TryGetValue(side, out HVRController controller))
            {
                _writer.WriteLine("not in the scene: " + side + " controller");
                return;
            }

            switch (button)
            {
                case "secondary":
                    // The state stays set until another "button" command changes it; frames do not
                    // reset it.
                    controller.SecondaryButtonState.Active = pressed;
                    break;
                case "trackpad":
                    controller.TrackpadButtonState.Active = pressed;
                    break;
                case "menu":
                    controller.MenuButtonState.Active = pressed;
                    break;
                default:
                    _writer.WriteLine("unknown button: " + button);
                    break;
            }
        }

        private void Look(Vector3 target)
        {
            if (_camera == null)
            {
                _writer.WriteLine("not in the scene: player");
                return;
            }

            // From the camera's own position, so a target equal to that position gives a zero
            // direction.
            _camera.rotation = Quaternion.LookRotation(target - _camera.position);
        }

        private void MoveHand(string side, Vector3 position)
        {
            HVRHandGrabber hand = Hand(side);
            if (hand == null)
            {
                _writer.WriteLine("not in the scene: " + side + " hand");
                return;
            }

            // Without a following "frames" or "swing", the move never happens.
            _handMoves[hand] = position;
        }

        /// <summary>
        /// Moves the hand along the line of sight through the marker, from 0.4 m before it to 0.1 m
        /// past it, one step of SwingSpeed a frame.
        /// </summary>
        private void Swing(string side)
        {
            GameObject marker = GameObject.Find(MarkerName);
            if (marker == null || _camera == null)
            {
                _writer.WriteLine("swing: no marker");
                return;
            }

            // The marker is read once, so if it moves during the swing, the hand keeps to the
            // first line.
            Vector3 through = marker.transform.position;
            Vector3 direction = (through - _camera.position).normalized;
            // travelled takes 12 values, from 0 to about 0.489. The hand therefore runs from 0.4 m
            // before the marker to about 0.089 m past it, with one frame after each step.
            for (float travelled = 0f; travelled <= 0.5f; travelled += SwingSpeed * FrameTime)
            {
                MoveHand(side, through + direction * (travelled - 0.4f));
                RunFrames(1);
            }
        }

        private void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame first sets time, then applies the queued hand moves, then moves held
                // objects to their hands, and only then calls OnUpdate. The mod therefore sees the
                // hands and held objects already in place.
                Time.deltaTime = FrameTime;
                Time.unscaledTime += FrameTime;
                foreach (KeyValuePair<HVRHandGrabber, Vector3> move in _handMoves)
                {
                    move.Key.transform.position = move.Value;
                }

                // Cleared so each move applies once; the hand keeps its new position afterwards.
                _handMoves.Clear();
                foreach (HVRHandGrabber hand in _hands.Values)
                {
                    if (hand.HeldObject != null)
                    {
                        hand.HeldObject.transform.position = hand.transform.position;
                    }
                }

                _mod.OnUpdate();
                // Coroutines step after OnUpdate, within the same frame.
                MelonCoroutines.Step();
            }
        }

        private void Kill(string name)
        {
            GameObject enemy = GameObject.Find(name);
            StickHealth stick = enemy == null ? null : enemy.GetComponent<StickHealth>();
            if (stick == null)
            {
                _writer.WriteLine("not in the scene: " + name);
                return;
            }

            // Only the flag changes; health is left as it was.
            stick.isDead = true;
        }

        private void PrintStatus()
        {
            foreach (StickHealth enemy in UnityEngine.Object.FindObjectsOfType<StickHealth>(true))
            {
                // Health is rounded to a whole number ("F0"), so 99.6 prints as 100.
                _writer.WriteLine("enemy " + enemy.name + " health=" + enemy.health.ToString("F0", CultureInfo.InvariantCulture) +
                                  " dead=" + enemy.isDead + " velocity=" + enemy.GetComponent<Rigidbody>().velocity);
            }

            GameObject marker = GameObject.Find(MarkerName);
            _writer.WriteLine(marker == null ? "marker hidden" : "marker shown at " + marker.transform.position);

            int effects = 0;
            // Only active objects are counted, unlike the enemy list above. An active object whose
            // name starts with "Ratio", other than the marker, adds one.
            foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>(false))
            {
                if (gameObject.name.StartsWith("Ratio", StringComparison.Ordinal) && gameObject.name != MarkerName)
                {
                    effects++;
                }
            }

            _writer.WriteLine("effects " + effects);
        }

        private HVRHandGrabber Hand(string side)
        {
            // An unknown side gives null, and each caller prints its own message.
            return _hands.TryGetValue(side, out HVRHandGrabber hand) ? hand : null;
        }

        private static GameObject AddChild(Transform parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            // With worldPositionStays false, the child is placed by local position relative to the
            // parent.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static float Number(string word)
        {
            // The invariant culture makes "0.5" parse under any locale, and "0,5" fail.
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static Vector3 Point(string[] words, int first)
        {
            // Reads x, y and z from three consecutive words, starting at index first.
            return new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));
        }
    }
}
