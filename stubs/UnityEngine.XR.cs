// Stand-in for Unity's XR input (UnityEngine.XR.InputDevices, InputDevice, CommonUsages), which only
// runs inside Unity with a headset. Both hand controllers are always connected, and the host presses
// and releases each one's secondary button.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand = 4,
        RightHand = 5
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
    }

    public struct InputDevice
    {
        private readonly XRNode _node;

        internal InputDevice(XRNode node)
        {
            _node = node;
        }

        public bool isValid
        {
            get { return true; }
        }

        /// <summary>
        /// The secondary button is the only feature the stand-in's controllers have.
        /// </summary>
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = InputDevices.Pressed.Contains(_node);
            return true;
        }
    }

    public static class InputDevices
    {
        internal static readonly HashSet<XRNode> Pressed = new HashSet<XRNode>();

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            return new InputDevice(node);
        }

        /// <summary>
        /// For the host: presses or releases the secondary button of the controller at this node.
        /// </summary>
        public static void SetSecondaryButton(XRNode node, bool pressed)
        {
            if (pressed)
            {
                Pressed.Add(node);
            }
            else
            {
                Pressed.Remove(node);
            }
        }
    }
}
