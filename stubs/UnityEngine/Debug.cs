// Stand-in for UnityEngine.Debug: errors go to stderr.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
