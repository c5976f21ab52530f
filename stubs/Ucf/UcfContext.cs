// Stand-in for the client framework's context (HSUCF.WPF.Core.UcfContext), which can't be had here: its log calls write
// the line with its level to the standard error stream, and T2 is the link to the trading back end that the host sets.
using HSUCF.Communication;
using System;

namespace HSUCF.WPF.Core
{
    public static class UcfContext
    {
        public static T2Client T2 { get; set; }

        public static void LogInfo(string message)
        {
            Console.Error.WriteLine("INFO  " + message);
        }

        public static void LogError(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }
    }
}
