// Stand-in for MelonLoader, which only runs inside the game: the MelonInfo attribute it loads a mod
// by, the MelonMod callbacks, a logger writing to standard output, and coroutines that the host steps
// once a frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }

        public string DownloadLink { get; }
    }

    public abstract class MelonMod
    {
        /// <summary>
        /// Set by the host before OnInitializeMelon, under the name in the mod's MelonInfo.
        /// </summary>
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnApplicationQuit()
        {
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string txt)
            {
                Console.Out.WriteLine("[" + _name + "] " + txt);
            }

            public void Warning(string txt)
            {
                Console.Out.WriteLine("[" + _name + "] [WARNING] " + txt);
            }
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            Running.Add(routine);
            return routine;
        }

        /// <summary>
        /// For the host: steps every running routine once and drops those that end. A routine started
        /// during the step takes its first step on the next one.
        /// </summary>
        public static void Step()
        {
            foreach (IEnumerator routine in Running.ToArray())
            {
                if (!routine.MoveNext())
                {
                    Running.Remove(routine);
                }
            }
        }
    }
}
