// The start: dotnet run --project example -- <game folder> [--client]
// Loads the plug-in into the stand-in world and reads the player's commands from standard input.
using System;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> [--client]");
    return 2;
}
var world = new World(args[0], Array.IndexOf(args, "--client") > 0);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.WriteLine("> " + line.Trim());
    world.Run(line);
}
if (line != null) Console.WriteLine("> quit");
world.Quit();
return 0;
