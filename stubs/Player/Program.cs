// Stand-in of the Unity player (not Unity's code): loads the VoidTuber scripts, runs the player loop
// until SIGINT/SIGTERM or Application.Quit, then quits the way Unity does.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        PlayerLoop.SetBatchMode(args.Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase)));
        using var cts = new CancellationTokenSource();
        void Stop(PosixSignalContext c) { c.Cancel = true; cts.Cancel(); }
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Debug.LogException(e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Debug.LogException(e.Exception); e.SetObserved(); };
        Debug.Log($"[Player] {Application.productName} {Application.version}, batch mode {Application.isBatchMode}, data {Application.dataPath}");
        PlayerLoop.Initialize(typeof(VTuber.App.AppController).Assembly);
        PlayerLoop.Run(cts.Token);
        Debug.Log("[Player] quit");
        // Like the player, end the process even if a script left a foreground thread running.
        Environment.Exit(PlayerLoop.ExitCode);
        return PlayerLoop.ExitCode;
    }
}
