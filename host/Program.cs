// The start: the loader, the game and the user. Usage: Host WORLD.tsv, then one command a line on standard input.
using System;
using System.IO;

var world = new Host.World(args.Length > 0 ? args[0] : "host/pieces.tsv", Directory.GetCurrentDirectory());
Console.Write(world.Started);
for (string line; (line = Console.ReadLine()) != null;) Console.Write(world.Run(line));
