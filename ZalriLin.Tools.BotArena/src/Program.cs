/*
 * Runs the bot arena from the command line, where the same executable acts as either parent or
 * worker depending on the parsed options. The parent checks the engine and both decks, loads game
 * data, and starts worker processes. It feeds the workers duel numbers from a shared queue and
 * tallies each returned DuelRecord into one StandaloneArenaResult. Once the result object exists,
 * it is written as a JSON report and summarized on stdout on every exit path. Worker callbacks and
 * the parent loop share the received map under one lock, and the loop checks it after each wait of
 * up to 100 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ZalriLin.Bot;
using ZalriLin.Bots;
using ZalriLin.Services;
using Newtonsoft.Json;

namespace ZalriLin.Tools.BotArena
{
    /// <summary>The multi-seat result the CLI writes: ArenaResult plus the run shape.</summary>
    public class StandaloneArenaResult : ArenaResult
    {
        /// <summary>
        /// workers records opts.parallel and wallClockSeconds repeats totalSeconds, so the report
        /// states how many workers the run was given.
        /// </summary>
        [JsonProperty(Order = 1)] public int workers;
        [JsonProperty(Order = 1)] public float wallClockSeconds;
    }

    internal static class Program
    {
        private const string LogPrefix = "[arena] ";
        private static Stopwatch wall;

        /// <summary>
        /// Exit codes: 2 for arguments that fail to parse (usage goes to stderr), 0 for help, and
        /// otherwise whatever the worker or parent path returns.
        /// </summary>
        private static int Main(string[] args)
        {
            Options opts;
            try
            {
                opts = Options.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                Console.Error.WriteLine();
                Console.Error.WriteLine(Options.Usage);
                return 2;
            }

            if (opts.help)
            {
                Console.WriteLine(Options.Usage);
                return 0;
            }

            if (opts.worker)
                return Worker.Run(opts);

            return RunParent(opts);
        }

        /// <summary>Spawns workers, hands them duels, writes the report. 0 if at least one duel played.</summary>
        private static int RunParent(Options opts)
        {
            wall = Stopwatch.StartNew();
            // The working directory becomes the game root, so relative paths used later resolve
            // against it.
            Directory.SetCurrentDirectory(opts.root);

            try
            {
                // A failure here returns 1 before the result object exists, so no report is
                // written for it.
                YgoServer.Locate(opts.root); // fail fast, before any child is spawned
                Log("engine " + ZalriLin.Engine.EngineBinding.CheckNative() + " (" + YgoServer.DllPath + ")");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(LogPrefix + e.Message);
                return 1;
            }

            var result = new StandaloneArenaResult
            {
                startedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                config = opts.ToConfig(),
                workers = opts.parallel,
                status = "starting"
            };

            var workers = new List<WorkerHandle>();

            try
            {
                // These early returns still pass through the finally block, so a bad deck produces
                // a report with the reason in status and no duels.
                if (!ValidateDeck(opts.deckA, out string whyA))
                {
                    result.status = "bad deck A: " + whyA;
                    return 1;
                }
                if (!ValidateDeck(opts.deckB, out string whyB))
                {
                    result.status = "bad deck B: " + whyB;
                    return 1;
                }

                Setup.LoadGameData(opts);

                BotDef defA = BotRoster.ForDeck(opts.deckA);
                BotDef defB = BotRoster.ForDeck(opts.deckB);
                result.nameA = ArenaReport.SeatName(defA, 0);
                result.nameB = ArenaReport.SeatName(defB, 1);
                result.commandA = ArenaReport.SeatCommand(defA, opts.deckA, opts.execA, result.nameA);
                result.commandB = ArenaReport.SeatCommand(defB, opts.deckB, opts.execB, result.nameB);
                // Appending the decisions setting to the seat command lets runs that use different
                // decision files be told apart in the log and the report.
                if (!string.IsNullOrEmpty(opts.decisionsA)) result.commandA += " Decisions=" + opts.decisionsA;
                if (!string.IsNullOrEmpty(opts.decisionsB)) result.commandB += " Decisions=" + opts.decisionsB;

                Log("run: " + opts.n + " duel(s) on " + opts.parallel + " worker(s), host=" + opts.hostMode +
                    ", A=" + result.commandA + " | B=" + result.commandB);
                if (!string.IsNullOrEmpty(opts.replaysDir))
                {
                    if (opts.hostMode == "local")
                        Log("--replays is server-only: the in-process host has no ygoserver to send STOC_REPLAY, " +
                            "so no .yrp will be written (use --host server)");
                    Directory.CreateDirectory(opts.replaysDir);
                }
                if (!string.IsNullOrEmpty(opts.journalDir))
                {
                    Directory.CreateDirectory(opts.journalDir);
                    // run.json holds the run's config and seat commands, so the per-duel journal
                    // files in the same folder can be matched to the run that wrote them.
                    var runHeader = new
                    {
                        startedAt = result.startedAt, config = result.config, workers = opts.parallel,
                        deckA = result.nameA, deckB = result.nameB, commandA = result.commandA, commandB = result.commandB,
                        files = "duel-<n>-<seat>.jsonl (Smart seats only)"
                    };
                    File.WriteAllText(Path.Combine(opts.journalDir, "run.json"),
                        JsonConvert.SerializeObject(runHeader, Formatting.Indented));
                }

                RunDuels(opts, result, workers);
                result.status = "done";
                // Exit code 0 requires at least one played duel; a run in which every duel errored
                // returns 1 even though it finished.
                return result.Played > 0 ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(LogPrefix + "failed: " + e);
                result.status = "failed: " + e.Message;
                // Even after an exception, duels that were already played make the run count as a
                // success.
                return result.Played > 0 ? 0 : 1;
            }
            finally
            {
                // Every handle in the list, retired ones included, gets Kill on each exit path,
                // even after RunDuels has already sent Quit.
                foreach (WorkerHandle w in workers)
                    w.Kill();

                result.totalSeconds = (float)wall.Elapsed.TotalSeconds;
                result.wallClockSeconds = result.totalSeconds;
                result.done = true;
                result.summary = ArenaReport.Summary(result);
                try
                {
                    // A report failure is only logged, so the summary line below still prints and
                    // the exit code is kept.
                    result.reportPath = WriteReport(result, opts.outPath);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[arena] could not write report: " + e.Message);
                }

                Console.WriteLine(result.summary + (result.reportPath != null ? " -> " + result.reportPath : ""));
            }
        }

        /// <summary>The work loop: every worker that is ready and idle takes the next duel from the global queue.</summary>
        private static void RunDuels(Options opts, StandaloneArenaResult result, List<WorkerHandle> workers)
        {
            // Duels are numbered from 1 because 0 in WorkerHandle.Busy means idle. An n of 0 or
            // less leaves the queue empty, and no worker is started.
            var queue = new Queue<int>();
            for (int i = 1; i <= opts.n; i++)
                queue.Enqueue(i);
            if (queue.Count == 0)
                return;

            // No more workers are started than there are duels; for example, parallel 8 with n 3
            // starts three.
            int workerCount = Math.Min(opts.parallel, opts.n);
            var received = new Dictionary<int, DuelRecord>();
            var redone = new HashSet<int>(); // a duel that died with its worker gets exactly one more attempt

            // A worker that keeps dying before reporting must not loop forever.
            int replacementBudget = opts.parallel * 2;

            object gate = new object();
            for (int i = 0; i < workerCount; i++)
            {
                // Each worker gets a port four above the previous one, starting at portBase; with
                // portBase 7900, worker 2 gets 7908. A replacement reuses its predecessor's port.
                var w = new WorkerHandle(i, opts, result, opts.portBase + i * 4, generation: 0);
                // The callback only stores the record by duel index under the shared lock and
                // pulses, which ends the main loop's wait early.
                w.OnRecord = r =>
                {
                    lock (gate)
                    {
                        received[r.index] = r;
                        Monitor.PulseAll(gate);
                    }
                };
                w.Start();
                workers.Add(w);
            }

            // A duel is at most one timeout-plus-unwind; ready-waits and server wind-down come on top.
            var deadline = DateTime.UtcNow.AddSeconds(
                Math.Max(60, opts.timeoutSeconds + 120) * Math.Max(1, (opts.n + workerCount - 1) / workerCount) + 120);

            int logTick = 0;
            while (true)
            {
                lock (gate)
                {
                    // --- hand out work --------------------------------------------------------
                    foreach (WorkerHandle w in workers)
                    {
                        // A worker takes a duel only when it is alive, reports Ready and has none
                        // assigned, so each worker has at most one duel in flight.
                        if (w.Alive && w.Busy == 0 && w.Ready && queue.Count > 0)
                        {
                            w.Assign(queue.Dequeue());
                        }
                    }

                    // --- collect --------------------------------------------------------------
                    foreach (WorkerHandle w in workers)
                    {
                        // A record is consumed only if its index matches the worker's current
                        // duel; any other record stays in received untouched.
                        if (w.Busy != 0 && received.TryGetValue(w.Busy, out DuelRecord rec))
                        {
                            received.Remove(w.Busy);
                            w.Busy = 0;
                            ArenaReport.Tally(result, rec);
                            result.totalSeconds = (float)wall.Elapsed.TotalSeconds;
                            Log("duel " + rec.index + " [w" + w.Index + "]: " + rec.winner +
                                (rec.winnerName != null ? " (" + rec.winnerName + ")" : "") +
                                " turns=" + rec.turns + " " + rec.durationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s" +
                                (rec.error != null ? " error=" + rec.error : "") +
                                " | " + result.nameA + " " + result.winsA + " - " + result.winsB + " " + result.nameB +
                                "  (" + result.completed + "/" + opts.n + ")");
                        }
                    }

                    // --- a worker died --------------------------------------------------------
                    for (int i = 0; i < workers.Count; i++)
                    {
                        WorkerHandle w = workers[i];
                        // Retired marks a dead handle as dealt with, so its death is processed
                        // only once even though the handle stays in the list.
                        if (w.Alive || w.Retired)
                            continue;
                        w.Retired = true;

                        if (w.Busy != 0)
                        {
                            int duelIndex = w.Busy;
                            w.Busy = 0;
                            // The first time a duel dies with its worker, it goes back in the
                            // queue. A second death of the same duel tallies it as an error
                            // instead of retrying it.
                            if (redone.Add(duelIndex))
                                queue.Enqueue(duelIndex);
                            else
                                ArenaReport.Tally(result, new DuelRecord { index = duelIndex, winner = "error", error = "worker " + w.Index + " died" });
                        }

                        // A replacement needs pending work and budget. The budget starts at twice
                        // parallel (6 for parallel 3) and is shared by all workers, so once it is
                        // spent, dead workers are no longer replaced.
                        if (queue.Count > 0 && replacementBudget > 0)
                        {
                            replacementBudget--;
                            Log("worker " + w.Index + " died (see " + WorkerHandle.LogDir + "); starting a replacement");
                            var fresh = new WorkerHandle(w.Index, opts, result, w.Port, w.Generation + 1) { OnRecord = w.OnRecord };
                            fresh.Start();
                            // The replacement is appended to the list with the same index and
                            // callback, and the old handle stays in the list as a retired entry.
                            workers.Add(fresh);
                        }
                    }

                    // --- done? ----------------------------------------------------------------
                    bool anyAlive = false, anyBusy = false;
                    foreach (WorkerHandle w in workers)
                    {
                        anyAlive |= w.Alive;
                        anyBusy |= w.Busy != 0;
                    }

                    // The loop finishes when the queue is empty and no worker is busy. A dead
                    // worker's duel was already re-queued or tallied above, so it does not keep
                    // the loop open.
                    if (queue.Count == 0 && !anyBusy)
                        break;

                    // With no live worker left, every queued duel is tallied as an error,
                    // including duels just re-queued after a death.
                    if (!anyAlive)
                    {
                        while (queue.Count > 0)
                            ArenaReport.Tally(result, new DuelRecord { index = queue.Dequeue(), winner = "error", error = "no worker alive (see " + WorkerHandle.LogDir + ")" });
                        break;
                    }

                    // The deadline set before the loop is the per-duel allowance times the number
                    // of duel rounds, plus slack. For example, a 300 s timeout with n 10 on 4
                    // workers gives max(60, 420) × 3 + 120 = 1380 s.
                    if (DateTime.UtcNow > deadline)
                    {
                        Log("global deadline hit; abandoning " + queue.Count + " pending duel(s)");
                        while (queue.Count > 0)
                            ArenaReport.Tally(result, new DuelRecord { index = queue.Dequeue(), winner = "error", error = "run deadline" });
                        // Duels still being played are recorded the same way.
                        foreach (WorkerHandle w in workers)
                            if (w.Busy != 0)
                                ArenaReport.Tally(result, new DuelRecord { index = w.Busy, winner = "error", error = "run deadline" });
                        break;
                    }

                    // First-duel wait: the workers are loading the card databases and indexing Expansions/ zips.
                    if (++logTick % 600 == 0 && result.completed == 0)
                        Log("waiting for the first result (workers load the card databases and index Expansions/ first)...");

                    // Each pass waits up to 100 ms, or less if a record pulses the lock. The
                    // progress message above fires on every 600th pass while no duel has
                    // completed.
                    Monitor.Wait(gate, 100);
                }
            }

            // Duels arrive in completion order under --parallel; the report is easier to read and to compare run to run in duel order.
            result.duels.Sort((a, b) => a.index.CompareTo(b.index));

            // Quit is sent to every handle after the sort; RunParent's finally block still calls
            // Kill on each one.
            foreach (WorkerHandle w in workers)
                w.Quit();
        }

        /// <summary>Default Data/BotArena/ (timestamped), plus an extra copy at the given path.</summary>
        private static string WriteReport(ArenaResult result, string extra)
        {
            Directory.CreateDirectory(ArenaReport.OutputDir);
            // The main report's file name comes from ArenaReport using the current time. The same
            // JSON text is also written to the optional extra path, whose directory is created
            // first.
            string path = ArenaReport.ReportFileName(result, DateTime.Now);
            string json = JsonConvert.SerializeObject(result, Formatting.Indented);
            File.WriteAllText(path, json);

            if (!string.IsNullOrWhiteSpace(extra))
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(extra));
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(extra, json);
            }

            // Only the main report path is returned, even when an extra copy was written.
            return path;
        }

        private static bool ValidateDeck(string path, out string why)
        {
            why = null;
            // A null or whitespace path fails as "empty"; any other path is valid only if
            // Setup.ResolveDeckFile finds a file for it.
            if (string.IsNullOrWhiteSpace(path))
            {
                why = "empty";
                return false;
            }
            if (Setup.ResolveDeckFile(path) != null)
                return true;
            why = "not found under Deck/ or Data/Windbot/Decks/: " + path;
            return false;
        }

        /// <summary>
        /// Log writes to stderr with the [arena] prefix, leaving stdout for the usage text and the
        /// final summary line.
        /// </summary>
        internal static void Log(string message)
        {
            Console.Error.WriteLine(LogPrefix + message);
        }
    }
}
