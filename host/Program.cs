// The start: loads the plugins as the BepInEx chainloader would, starts a single-player world, then reads typed lines.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new StandInHost(System.Console.Out);
            host.Start();
            string line;
            while ((line = System.Console.ReadLine()) != null) host.Execute(line);
            host.Execute("wait 0.1");
            return 0;
        }
    }
}
