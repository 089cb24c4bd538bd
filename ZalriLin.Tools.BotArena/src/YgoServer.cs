/*
 * Hosts the engine's server on a background thread so it can be started and stopped once per duel.
 * FreePort picks a port that can be bound, and Start launches the engine's start_server on a new
 * thread, then polls the port until it accepts a loopback connection. Stop ends that thread. The
 * serverThread field is the only shared state: Running reads it, Stop clears it, and Start calls
 * Stop before replacing it.
 */
using System.Net;
using System.Net.Sockets;

using ZalriLin.Engine;
using System;
using System.Threading;

namespace ZalriLin.Tools.BotArena
{
    /// <summary>
    /// Runs the engine's server in-process, on a dedicated thread, so it can
    /// be started and stopped per duel. Starting a server stops the previous
    /// one first, so one process never hosts two.
    /// </summary>
    internal static class YgoServer
    {
        public const int DefaultTime = 180;

        /// <summary>
        /// Null before the first Start and after each Stop.
        /// </summary>
        private static Thread serverThread;

        public static bool Running
        {
            get { return serverThread != null && serverThread.IsAlive; }
        }

        public static string DllPath
        {
            get { return EngineLibrary.Path; }
        }

        public static void Locate(string root)
        {
            EngineLibrary.Locate(root);
        }

        /// <summary>First port from <paramref name="from"/> that we can bind.</summary>
        public static int FreePort(int from)
        {
            // Tries at most 200 ports and stays below 65535. For example, if the search starts at
            // 7911 and 7911 is already bound, it returns 7912. The probe listener is stopped in
            // finally before the return value reaches the caller, so the port is free again for
            // the server.
            for (int p = from; p < from + 200 && p < 65535; p++)
            {
                TcpListener probe = null;
                try
                {
                    probe = new TcpListener(IPAddress.Any, p);
                    probe.Start();
                    return p;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    try
                    {
                        probe?.Stop();
                    }
                    catch
                    {
                    }
                }
            }
            throw new Exception("no free port from " + from + " on");
        }

        public static bool Start(int port, int readySeconds, out string why)
        {
            why = null;
            // Stopping first ensures the previous thread is ended before its reference in
            // serverThread is overwritten.
            Stop();

            string args = string.Format(
                "{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}",
                port,                // server port
                -1,
                5,
                0,
                "F",
                "T",
                "F",
                8000,
                5,
                1,
                DefaultTime,
                "0");

            // Engine exceptions are written to stderr instead of escaping, so the thread simply
            // ends and the polling loop below reports the failure.
            serverThread = new Thread(() =>
            {
                try
                {
                    EngineApi.start_server(args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[ygoserver] " + e);
                }
            })
            { IsBackground = true, Name = "ygoserver" };
            serverThread.Start();

            DateTime ready = DateTime.UtcNow.AddSeconds(readySeconds);
            while (DateTime.UtcNow < ready)
            {
                // A thread that has already ended means startup failed. This is checked before
                // probing so a dead server fails at once instead of waiting out readySeconds.
                if (!serverThread.IsAlive)
                {
                    why = "server thread ended before it accepted connections (port " + port + " taken?)";
                    return false;
                }
                if (Accepting(port))
                    return true;
                Thread.Sleep(50);
            }

            why = "server did not accept connections on port " + port + " within " + readySeconds + "s";
            return false;
        }

        private static bool Accepting(int port)
        {
            try
            {
                using (var probe = new TcpClient())
                {
                    // Each probe waits up to 300ms. A refused connection surfaces as an exception
                    // and reaches the catch below as false.
                    if (!probe.ConnectAsync(IPAddress.Loopback, port).Wait(300))
                        return false;
                    return probe.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Give the server thread a grace period to end, then stop the server.</summary>
        public static void Stop(int graceMs = 3000, int waitMs = 10000)
        {
            if (serverThread == null)
                return;

            if (serverThread.IsAlive)
            {
                // A thread that ends within graceMs on its own never needs stop_server.
                if (!serverThread.Join(graceMs))
                {
                    try
                    {
                        EngineApi.stop_server();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[ygoserver] stop: " + e.Message);
                    }
                    if (!serverThread.Join(waitMs))
                        Console.Error.WriteLine("[ygoserver] thread still alive " + waitMs + "ms after stop_server");
                }
            }
            // Cleared even if the thread outlived waitMs, so Running reports false afterwards
            // either way.
            serverThread = null;
        }
    }
}
