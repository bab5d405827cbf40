// The example host: plays the part of BepInEx inside the game with the stand-ins, and runs the
// commands read from standard input, one a line, until the input ends.
using System;
using System.IO;

namespace Anomalies.Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            int seed = args.Length > 0 ? int.Parse(args[0]) : 1;
            Day.TestShape = args.Length > 1 ? args[1] : null;   // straight or corner: the halls a Long Way Back may take
            var session = new Session(Directory.GetCurrentDirectory(), seed);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var answer = session.Run(line);
                if (!string.IsNullOrEmpty(answer)) Console.WriteLine(answer);
            }
        }
    }
}
