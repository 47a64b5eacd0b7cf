// The host: what the Unity player does around the program. It sets the project settings the code reads (layers,
// render pipeline), carries the player's bundles and Resources (Scene.cs), runs the [RuntimeInitializeOnLoadMethod]s
// in Unity's order around the loading of the start scene, and runs frames until the program is closed (Ctrl+C,
// Application.Quit) or for the frame count given with -frames N. The rest of the command line is the app's own
// (-server http://127.0.0.1:PORT, brilato://… deep links).
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;

namespace Example
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            int frames = -1;
            for (var i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-frames" && int.TryParse(args[i + 1], out var n)) frames = n;

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Application.Quit(); };
            Start();
            Run(() => Application.quitRequested || (frames >= 0 && Time.frameCount >= frames));
            Player.Quit();
            Environment.Exit(0); // the player's process ends with it, whatever threads the program left running
            return 0;
        }

        // start-up as the player does it: the methods before the scene, the scene, the methods after it
        public static void Start()
        {
            StartScene.Project();
            var program = typeof(WildspaceController).Assembly;
            Player.RunInitializeOnLoadMethods(program, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            StartScene.Load();
            Player.RunInitializeOnLoadMethods(program, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // frames at about 60 a second (wall clock), until the condition holds
        public static void Run(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed.TotalSeconds;
            while (!done())
            {
                var now = clock.Elapsed.TotalSeconds;
                Player.Frame((float)Math.Max(now - last, 1e-4));
                last = now;
                var wait = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }
    }
}
