// Stand-in for the host program's core library, written from the plug-in's calls.
using System;

namespace LegionArena.Core.Logging
{
    public static class Logger
    {
        public static void Exception(string message, Exception e)
        {
            Console.Error.WriteLine($"{message}: {e.Message}");
        }
    }
}
