// Stand-in for the host runtime's process: loads the project file into the runtime stand-in,
// starts the Everywhere service, calls RemoveExpiredSessions every 2 seconds on the main thread
// and feeds stdin commands (set, alarm, reload, quit) to the runtime on that thread.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Everywhere.Service;
using Everywhere.Service.Interop;
using RuntimeStandIn;

namespace Host
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            ushort port = 8443;
            string cert = "EverywhereTest", levels = "Error,Warning,Success,Failed,Msg";
            string project = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.xml");
            bool write = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port": port = ushort.Parse(args[++i]); break;
                        case "--cert": cert = args[++i]; break;
                        case "--write": write = true; break;
                        case "--project": project = args[++i]; break;
                        case "--log": levels = args[++i]; break;
                        case "--session-timeout":
                            Everywhere.Service.Service.ZenonDataServiceSession.TimeoutSeconds = int.Parse(args[++i]);
                            break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
                HostRuntime.LogMask = levels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Aggregate(0, (m, s) => m | (int)(LogLevel)Enum.Parse(typeof(LogLevel), s.Trim(), true));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Host [--port N] [--cert NAME] [--write] [--project FILE] [--log LEVELS] [--session-timeout SECONDS]");
                return 2;
            }

            HostRuntime.Load(project);
            Console.WriteLine("Loaded " + project + ".");
            if (!ZenonServiceControl.Start(port, cert, write))
            {
                return 1;
            }
            Console.WriteLine("Service started on port " + port + (write ? " with write access" : "") + ".");

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            while (true)
            {
                int wait = (int)Math.Max(0, 2000 - clock.ElapsedMilliseconds);
                if (lines.TryTake(out string line, wait))
                {
                    if (!Execute(line.Trim())) break;
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
                if (clock.ElapsedMilliseconds >= 2000)
                {
                    ZenonServiceControl.RemoveExpiredSessions();
                    clock.Restart();
                }
            }
            ZenonServiceControl.Stop();
            HostRuntime.Unload();
            Console.WriteLine("Stopped.");
            return 0;
        }

        /// <summary>Runs one command on the main thread; false to quit.</summary>
        static bool Execute(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
            try
            {
                switch (command)
                {
                    case "":
                        break;
                    case "quit":
                        return false;
                    case "set":
                        if (parts.Length < 3) { Console.WriteLine("usage: set VARIABLE VALUE"); break; }
                        Console.WriteLine(HostRuntime.SetValue(parts[1], parts[2]) ? "set " + parts[1] + " = " + HostRuntime.GetValue(parts[1]) : "set failed: unknown variable or bad value");
                        break;
                    case "alarm":
                        if (parts.Length < 2) { Console.WriteLine("usage: alarm VARIABLE TEXT"); break; }
                        int id = HostRuntime.RaiseAlarm(parts[1], parts.Length > 2 ? parts[2] : parts[1] + " alarm");
                        Console.WriteLine(id != 0 ? "alarm " + id + " raised" : "alarm failed: unknown variable");
                        break;
                    case "reload":
                        HostRuntime.ReloadAll(ZenonServiceControl.OnPreProjectReload, ZenonServiceControl.OnPostProjectReload);
                        Console.WriteLine("reloaded");
                        break;
                    default:
                        Console.WriteLine("commands: set VARIABLE VALUE | alarm VARIABLE TEXT | reload | quit");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(command + " failed: " + e.Message);
            }
            return true;
        }
    }
}
