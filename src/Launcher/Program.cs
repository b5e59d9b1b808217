/*
 * Passes the command line to StandaloneProgram.Main on an STA thread and returns its result as the
 * exit code.
 */
using System;
using UBVS.App.Standalone;

namespace UBVS.Launcher
{
    public static class Program
    {
        [STAThread]
        static int Main(string[] args) => StandaloneProgram.Main(args);
    }
}
