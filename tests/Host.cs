using System;
using System.IO;
using Il2CppActiveRagdoll;
using RatioMod.Example;
using UnityEngine;
using Xunit;

// The stand-ins keep global state (the scene, Time, XR buttons, MCI aliases), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RatioMod.Tests
{
    /// <summary>
    /// Runs scripts through the example host, which loads the mod through its MelonInfo, and reads
    /// the scene the script leaves behind.
    /// </summary>
    internal static class Host
    {
        public const string Level = "scene Level\nplayer 0 0\n";
        public const string Press = "button right secondary on\nframes 2\nbutton right secondary off\nframes 2\n";

        public static string SoundFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "RatioSounds"); }
        }

        public static string Run(string script)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                new ScenarioRunner(new StringReader(script), output).Run();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        public static StickHealth Enemy(string name)
        {
            return GameObject.Find(name).GetComponent<StickHealth>();
        }

        public static GameObject Marker()
        {
            return GameObject.Find("Ratio73Marker");
        }

        public static int Count(string text, string part)
        {
            return text.Split(part).Length - 1;
        }
    }
}
