// Stand-in for the outside updater that the Upgrade Utility's "Check for updates" starts (the file
// its UpdateApplication setting names, beside the program). It updates nothing: it appends the
// arguments it was started with, as one line, to Updater.log beside itself.
using System;
using System.IO;

namespace Updater
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.log"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
