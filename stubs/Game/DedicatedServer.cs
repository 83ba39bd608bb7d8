// Stand-in for the 7 Days to Die dedicated server's host: loads each Mods/<name>/ folder that holds
// a ModInfo.xml, calls InitMod on its IModApi types, runs posted work on the main thread, and runs
// each line typed on standard input as a console command until `shutdown`.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class DedicatedServer
{
    public static void Main()
    {
        var mainThread = new UnitySynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(mainThread);
        ModEvents.GameShutdown.RegisterHandler((ref ModEvents.SGameShutdownData data) => mainThread.Complete());

        Log.Out("Dedicated server stand-in starting");
        var modsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods");
        if (Directory.Exists(modsDir))
        {
            foreach (var dir in Directory.GetDirectories(modsDir))
                if (File.Exists(Path.Combine(dir, "ModInfo.xml"))) LoadMod(dir);
        }

        new Thread(ReadConsole) { IsBackground = true }.Start(mainThread);
        Log.Out("Server ready. Console commands: say \"text\", shutdown");
        mainThread.Run();
        Log.Out("Server stopped");
    }

    private static void LoadMod(string dir)
    {
        Log.Out("Loading mod from " + dir);
        foreach (var dll in Directory.GetFiles(dir, "*.dll"))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (Exception e) { Log.Error("Could not load " + dll + ": " + e.Message); continue; }
            foreach (var type in types)
            {
                if (type.IsClass && !type.IsAbstract && typeof(IModApi).IsAssignableFrom(type))
                    ((IModApi)Activator.CreateInstance(type)).InitMod(new Mod { Path = dir });
            }
        }
    }

    private static void ReadConsole(object mainThread)
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var command = line.Trim();
            if (command.Length > 0)
                ((SynchronizationContext)mainThread).Post(_ => SdtdConsole.Instance.ExecuteSync(command, null), null);
        }
    }
}
