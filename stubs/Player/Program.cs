// The start: stands in for the Unity player (see README). It does the host's part and no more:
// loads the game, runs its [RuntimeInitializeOnLoadMethod] methods, then runs frames at 60 a second
// until Application.Quit. The command line reaches Environment.GetCommandLineArgs (e.g. -selftest).
// There is no window, so the keyboard, the mouse and the screen are reached through the console:
// each line typed is one input (see Console.cs and the README).
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static int Main()
        {
            Application.SetBuildInfo("ValviRo", "ValviRo", "1.0");
            System.Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
            EngineLoop.Boot(typeof(ValviRo.UI.GameInfo).Assembly);
            ConsoleInput.Start();
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!Application.QuitRequested)
            {
                ConsoleInput.Apply();
                EngineLoop.Frame();
                frames++;
                long wait = (long)(frames * EngineLoop.FrameTime * 1000.0) - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
            return 0;
        }
    }
}
