// Stand-in for the processor: runs the program in a slot (the first argument, default 1), then
// hands each line typed on standard input to the console command named by its first word, until
// input ends.
using System;
using System.IO;
using Crestron.SimplSharp;
using RenvoLin;

InitialParametersClass.ApplicationNumber = args.Length > 0 ? uint.Parse(args[0]) : 1;
Directory.CreateDirectory("/user");
new ControlSystem().InitializeSystem();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
        CrestronConsole.RunCommand(line);
}
