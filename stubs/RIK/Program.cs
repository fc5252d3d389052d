// Stand-in for the game RIK, which can't be had: a console program built as RIK.exe that prints the
// arguments DaldaRen started it with (so the rik:// hand-over can be seen) and waits for Enter.
using System;

namespace RIK
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("RIK stand-in started in '{0}' with {1} argument(s):", Environment.CurrentDirectory, args.Length);
            foreach (string arg in args)
            {
                Console.WriteLine("[{0}]", arg);
            }

            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
        }
    }
}
