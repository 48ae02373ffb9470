// The host: does Unity's part for Brarinix. It registers the scenes built in code,
// starts in "Boot", runs the frame loop and reads typed commands from standard input.
using System;
using UnityEngine;

namespace Brarinix.Host
{
    public static class Program
    {
        public static int Main()
        {
            Scenes.RegisterAll();
            PlayerLoop.LoadScene("Boot");
            Commands.RunFrames(2);

            string line;
            while (!PlayerLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!Commands.Execute(line)) break;
            }
            return 0;
        }
    }
}
