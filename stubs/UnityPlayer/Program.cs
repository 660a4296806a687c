// The player: a stand-in for Unity's player executable. It hands the game assemblies and the command line to the
// Unity stand-in's loop (UnityEngine.PlayerLoopHost.Run) and returns its exit code; nothing else.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

static class Program
{
    static readonly string[] GameAssemblies = { "BrateNo", "VelraLia.Net.Ugs" };

    static int Main(string[] args)
    {
        var found = new List<Assembly>();
        foreach (var name in GameAssemblies)
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".dll")))
                found.Add(Assembly.Load(new AssemblyName(name)));
        return UnityEngine.PlayerLoopHost.Run(found.ToArray(), args);
    }
}
