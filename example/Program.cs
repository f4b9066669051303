using System;
using System.IO;

namespace RatioMod.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the script in the named file, or from standard input when none is named.
        /// </summary>
        public static void Main(string[] args)
        {
            using (TextReader reader = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            {
                new ScenarioRunner(reader, Console.Out).Run();
            }
        }
    }
}
