// The console host, the start: reads one command a line from standard input (typed or piped)
// until "quit" or the end of input, and plays the game (Game.cs) for the mod.
using System;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            Game game = new Game();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                if (!game.Execute(line)) return;
            }
            game.Quit();
        }
    }
}
