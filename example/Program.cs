using System;
using System.IO;

// Reads one player action a line until "quit" or the end of input, and prints what is new.
string root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx"));
using (var host = new Example.Host(root))
{
    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    {
        string shown = host.Do(line);
        if (shown != "") Console.WriteLine(shown);
    }
}
