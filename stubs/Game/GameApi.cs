// Stand-in for the 7 Days to Die game API (the game and its Unity engine are not rebuilt here).
// It holds only the members the mod calls, doing just enough for the mod to run in
// DedicatedServer.cs, the stand-in host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

/// <summary>Implemented by a mod; the host creates it and calls InitMod once the mod is loaded.</summary>
public interface IModApi
{
    void InitMod(Mod _modInstance);
}

/// <summary>A loaded mod; Path is its folder under Mods/.</summary>
public class Mod
{
    public string Path { get; set; }
}

/// <summary>The game log: each line with its level, on standard output.</summary>
public static class Log
{
    public static void Out(string _text) { Write("INF", _text); }
    public static void Warning(string _text) { Write("WRN", _text); }
    public static void Error(string _text) { Write("ERR", _text); }

    private static void Write(string level, string text)
    {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " " + level + " " + text);
    }
}

/// <summary>The server console: runs `say "…"` and `shutdown`.</summary>
public class SdtdConsole
{
    public static SdtdConsole Instance { get; } = new SdtdConsole();

    public void ExecuteSync(string _command, object _senderInfo)
    {
        var command = (_command ?? "").Trim();
        if (command.StartsWith("say "))
        {
            Log.Out("Chat (from 'Server', to 'Global'): " + command.Substring(4).Trim().Trim('"'));
        }
        else if (command == "shutdown")
        {
            Log.Out("Shutdown game from console");
            var data = new ModEvents.SGameShutdownData();
            ModEvents.GameShutdown.Invoke(ref data);
        }
        else
        {
            Log.Warning("Unknown command '" + command + "'. Commands: say \"text\", shutdown");
        }
    }
}

public static class ModEvents
{
    public delegate void ModEventHandlerDelegate<T>(ref T _data);

    public struct SGameShutdownData { }

    /// <summary>Fired when the server shuts down cleanly.</summary>
    public static readonly ModEvent<SGameShutdownData> GameShutdown = new ModEvent<SGameShutdownData>();

    public sealed class ModEvent<T>
    {
        private readonly List<ModEventHandlerDelegate<T>> _handlers = new List<ModEventHandlerDelegate<T>>();

        public void RegisterHandler(ModEventHandlerDelegate<T> _handler)
        {
            lock (_handlers) _handlers.Add(_handler);
        }

        public void Invoke(ref T _data)
        {
            ModEventHandlerDelegate<T>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            foreach (var handler in handlers)
            {
                try { handler(ref _data); }
                catch (Exception e) { Log.Error("Mod event handler failed: " + e); }
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// The main thread's SynchronizationContext: Post queues work, and Run executes it on the
    /// thread that calls Run until Complete.
    /// </summary>
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue =
            new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public void Run()
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work.Key(work.Value); }
                catch (Exception e) { Log.Error("Main thread task failed: " + e); }
            }
        }

        public void Complete()
        {
            _queue.CompleteAdding();
        }
    }
}
