using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;

using Newtonsoft.Json;

using ZalriLin.Bot;

using YGOSharp.Network;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalriLin.Tools.BotArena
{
    /// <summary>
    /// One arena process. The parent spawns one of these per worker, gives
    /// it a JSON job on stdin and reads the verdict from its stdout. Because
    /// ygoserver and every bot live in this process, a wedged or corrupted
    /// worker can only ever take down its own duel.
    ///
    /// stdout is reserved for the protocol - everything that would normally
    /// reach the console (engine errors, bot logs) is routed to stderr so the
    /// two never interleave inside a message.
    /// </summary>
    internal static class Worker
    {
        /// <summary>
        /// Bot packet-drain sleep in milliseconds; BOTARENA_TICKMS overrides
        /// it (minimum 1).
        /// </summary>
        private static readonly int TickMs =
            int.TryParse(Environment.GetEnvironmentVariable("BOTARENA_TICKMS"), out var t) ? Math.Max(1, t) : 1;
        /// <summary>
        /// When on, a bot skips its per-tick sleep while packets are pending.
        /// BOTARENA_FIXEDTICK=1 restores the fixed per-tick sleep.
        /// </summary>
        private static readonly bool AdaptiveTick =
            Environment.GetEnvironmentVariable("BOTARENA_FIXEDTICK") != "1";
        /// <summary>
        /// Log runs before Run sets the worker index, so early lines carry this placeholder instead
        /// of a number.
        /// </summary>
        private static string prefix = "[w?] ";
        private static TextWriter proto = Console.Out;

        /// <summary>
        /// Filled by OnVerdict from bot threads and read by the duel thread, keyed by bot username.
        /// It is cleared at the start of every duel, so an entry always belongs to the current one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BotVerdict> verdicts =
            new ConcurrentDictionary<string, BotVerdict>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte[]> replays =
            new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>Run jobs until stdin says quit or the pipe closes.</summary>
        public static int Run(Options o)
        {
            prefix = "[w" + o.workerIndex + "] ";
            // The protocol owns stdout. Everything else that would have
            // reached the console goes to stderr instead, so the parent can
            // never mistake a log line for a verdict and nothing interleaves.
            proto = Console.Out;
            // This must come after proto is captured. Swapped, proto would point at stderr and no
            // message would ever reach the parent.
            Console.SetOut(Console.Error);
            // ArenaHost diagnostics are forwarded into the parent's worker
            // log rather than discarded.
            ArenaHost.Sink = s => Console.Error.WriteLine(s);

            try
            {
                // Set before any loading, so relative paths in game data, bot config and decks
                // resolve against the arena root.
                Environment.CurrentDirectory = o.root;
                Setup.LoadGameData(o);
                Setup.InitWindBot(o);

                if (o.hostMode == "local")
                    LocalHost.Install(o.root);
                else
                    YgoServer.Locate(o.root);
            }
            catch (Exception e)
            {
                // A failed setup sends "fatal" in place of "ready" and exits with code 3, so the
                // parent never sees both.
                Send(new WorkerMessage { type = "fatal", error = e.GetType().Name + ": " + e.Message });
                Console.Error.WriteLine(prefix + e);
                return 3;
            }

            SmartExecutor.Muted = !o.verbose;
            SmartExecutor.Verbose = o.verbose;
            DuelStateBus.SetOverride(o.nameA, o.insightA);
            DuelStateBus.SetOverride(o.nameB, o.insightB);
            // Subscribed once per process and kept for all duels. Per-duel isolation comes from
            // clearing the dictionaries, not from unsubscribing.
            WindBot.Game.GameBehavior.YGOL_DuelResult += OnVerdict;
            WindBot.Game.GameBehavior.YGOL_Replay += OnReplay;

            Log("ready: host=" + o.hostMode + (o.hostMode == "server"
                ? " ygoserver=" + YgoServer.DllPath + " port>=" + o.port : string.Empty));
            Send(new WorkerMessage { type = "ready" });

            try
            {
                string line;
                // A closed pipe (null) ends the loop the same way "quit" does, and the finally
                // block still stops the server.
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;
                    if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                        break;
                    // Non-numeric lines get no reply on stdout, so the parent must not wait for
                    // one.
                    if (!int.TryParse(line, out int index))
                    {
                        Log("ignoring '" + line + "'");
                        continue;
                    }

                    DuelRecord record = RunOne(o, index);
                    // Exactly one "duel" message per accepted index, sent only after the duel has
                    // fully ended.
                    Send(new WorkerMessage { type = "duel", record = record });
                }
            }
            finally
            {
                if (o.hostMode == "server")
                    YgoServer.Stop();
            }
            return 0;
        }

        // ---------------------------------------------------------------
        // one duel

        private static DuelRecord RunOne(Options o, int index)
        {
            return o.hostMode == "local" ? RunOneLocal(o, index) : RunOneServer(o, index);
        }

        /// <summary>
        /// The default path: both seats are driven by an in-process host.
        /// </summary>
        private static DuelRecord RunOneLocal(Options o, int index)
        {
            Stopwatch clock = Stopwatch.StartNew();
            ArenaConfig cfg = new ArenaConfig { seed = o.seed, timeoutSeconds = o.timeoutSeconds };
            // Seeds come from the zero-based position index - 1 and the seat number (0 for A, 1
            // for B).
            DuelRecord record = new DuelRecord
            {
                index = index,
                seedA = ArenaReport.SeedFor(cfg, index - 1, 0),
                seedB = ArenaReport.SeedFor(cfg, index - 1, 1),
            };
            ArenaResult mapping = new ArenaResult { nameA = o.nameA, nameB = o.nameB };

            // Verdicts, replays and bus state from the previous duel would otherwise be read as
            // this duel's results.
            verdicts.Clear();
            replays.Clear();
            DuelStateBus.Reset();
            SmartExecutor.JournalDuel = index;

            int coreSeed = ArenaReport.CoreSeedFor(cfg, index - 1);
            // A core seed of 0 leaves WindBot.Program.Rand as it was.
            if (coreSeed != 0)
                WindBot.Program.Rand = new Random(coreSeed);

            ReplayOracle oracleA = o.LookaheadOn(o.knobsA) ? new ReplayOracle(0,
                s => Console.Error.WriteLine(prefix + s)) : null;
            ReplayOracle oracleB = o.LookaheadOn(o.knobsB) ? new ReplayOracle(1,
                s => Console.Error.WriteLine(prefix + s)) : null;
            // Rollouts replay the live duel from its seed, so a duel left to chance still gets one
            // they can repeat.
            int hostSeed = coreSeed == 0 && (oracleA != null || oracleB != null) ? new Random().Next(1, int.MaxValue) : coreSeed;

            try
            {
                // The knobs and Oracle are process-global, so each seat's are
                // live only around its own Prepare*Info(). Clear them again
                // afterwards: between duels and between seats the defaults
                // must hold, or the next Prepare would inherit a stale set.
                SmartExecutor.KnobOverrides = o.knobsA;
                SmartExecutor.Oracle = oracleA;
                WindBot.WindBotInfo infoA = Bot.PrepareInfo(o.commandA, 0,
                    record.seedA, o.seed != 0, JournalFile(o, index, "A"));
                // The seat is built while seat A's overrides are still set. Keep it ahead of the
                // resets below.
                var seatA = new LoopbackBotSeat(new WindBot.Game.GameClient(infoA), o.nameA);
                SmartExecutor.JournalPath = null;

                SmartExecutor.KnobOverrides = o.knobsB;
                SmartExecutor.Oracle = oracleB;
                WindBot.WindBotInfo infoB = Bot.PrepareInfo(o.commandB, 0,
                    record.seedB, o.seed != 0, JournalFile(o, index, "B"));
                var seatB = new LoopbackBotSeat(new WindBot.Game.GameClient(infoB), o.nameB);
                SmartExecutor.JournalPath = null;
                SmartExecutor.KnobOverrides = null;
                SmartExecutor.Oracle = null;

                // A missing deck throws here and is caught below, so the duel is recorded as
                // "error" and the worker keeps running.
                WindBot.Game.Deck deckA = LoadDeck(infoA), deckB = LoadDeck(infoB);
                List<int> mainA = Ids(deckA.Cards), extraA = Ids(deckA.ExtraCards);
                List<int> mainB = Ids(deckB.Cards), extraB = Ids(deckB.ExtraCards);

                var host = new LocalDuelHost(new LocalDuelHost.Options
                {
                    SeatA = seatA,
                    SeatB = seatB,
                    MainA = mainA,
                    ExtraA = extraA,
                    MainB = mainB,
                    ExtraB = extraB,
                    Seed = hostSeed,
                    // Only record responses when somebody will read them.
                    RecordResponses = oracleA != null || oracleB != null,
                    Log = o.verbose ? s => Console.Error.WriteLine(prefix + s) : null,
                });

                if (oracleA != null || oracleB != null)
                {
                    // Rollout seats are built from the template of the seat
                    // they stand in for.
                    ReplayOracle.SeatFactory rollout =
                        (username, seat) => RolloutSeat(username, seat == 0 ? infoA : infoB);

                    // Both oracles get the same deck lists and core seed as the host, so their
                    // rollouts start from the same duel.
                    oracleA?.Attach(host, rollout, mainA, extraA, mainB, extraB, hostSeed);
                    oracleB?.Attach(host, rollout, mainA, extraA, mainB, extraB, hostSeed);
                }

                LocalDuelOutcome outcome = host.Run();

                record.coreMs = outcome.Milliseconds;
                // An outcome error skips verdict resolution below, because winner is no longer
                // null.
                if (outcome.Error != null)
                {
                    record.winner = "error";
                    record.error = outcome.Error;
                }
            }
            catch (Exception e)
            {
                record.winner = "error";
                record.error = e.GetType().Name + ": " + e.Message;
                Log("duel " + index + " failed: " + e);
            }
            finally
            {
                // Cleared here too, so a throw between the seat setups cannot leak one seat's
                // knobs or oracle into the next duel.
                SmartExecutor.KnobOverrides = null;
                SmartExecutor.Oracle = null;
                // The duration covers setup and teardown, not just the engine time in coreMs.
                record.durationSeconds = (float)clock.Elapsed.TotalSeconds;
                oracleA?.LogSummary(index);
                oracleB?.LogSummary(index);
            }

            if (record.winner == null)
            {
                // A seat that never reported leaves its verdict null. Resolve receives 0 turns on
                // this path.
                verdicts.TryGetValue(o.nameA, out record.verdictA);
                verdicts.TryGetValue(o.nameB, out record.verdictB);
                ArenaReport.Resolve(record, mapping, 0, "in-process host");
            }

            Log("duel " + index + ": " + record.winner + " turns=" + record.turns
                + " " + record.coreMs + "ms"
                + (record.error != null ? " error=" + record.error : string.Empty));
            return record;
        }

        /// <summary>
        /// A throwaway seat for the oracle's rollouts. Server and port from
        /// the seat's own template.
        /// </summary>
        private static ILoopbackSeat RolloutSeat(string username, WindBot.WindBotInfo template)
        {
            // Only these fields are copied from the template. The rest keep WindBotInfo defaults.
            var info = new WindBot.WindBotInfo
            {
                Name = username,
                Deck = "Lucky",
                DeckFile = template.DeckFile,
                Host = template.Host,
                Port = template.Port,
                HostInfo = template.HostInfo,
                Version = template.Version,
                Hand = template.Hand,
                Debug = false,
            };
            // Pristine by construction: no record, no seed, no knobs and -
            // the whole point - no oracle, so a rollout can never spawn one
            // of its own.
            SmartExecutor.Oracle = null;
            SmartExecutor.JournalPath = null;
            SmartExecutor.SeedOverride = null;
            SmartExecutor.KnobOverrides = null;

            return new LoopbackBotSeat(new WindBot.Game.GameClient(info), username);
        }

        /// <summary>
        /// Loads the seat's deck from its DeckFile, or from its Deck name
        /// when no file is set.
        /// </summary>
        private static WindBot.Game.Deck LoadDeck(WindBot.WindBotInfo info)
        {
            // An empty DeckFile falls back to the Deck name.
            string deck = string.IsNullOrEmpty(info.DeckFile) ? info.Deck : info.DeckFile;
            var loaded = WindBot.Game.Deck.Load(deck);
            if (loaded == null)
                throw new Exception("could not load deck '" + deck + "'");
            return loaded;
        }

        private static List<int> Ids(IList<YGOSharp.OCGWrapper.NamedCard> cards)
        {
            var ids = new List<int>(cards.Count);
            foreach (var c in cards)
                ids.Add(c.Id);
            return ids;
        }

        private static DuelRecord RunOneServer(Options o, int index)
        {
            Stopwatch clock = Stopwatch.StartNew();
            ArenaConfig cfg = new ArenaConfig { seed = o.seed, timeoutSeconds = o.timeoutSeconds };
            DuelRecord record = new DuelRecord
            {
                index = index,
                seedA = ArenaReport.SeedFor(cfg, index - 1, 0),
                seedB = ArenaReport.SeedFor(cfg, index - 1, 1),
            };
            ArenaResult mapping = new ArenaResult
            {
                nameA = o.nameA,
                nameB = o.nameB,
            };

            verdicts.Clear();
            replays.Clear();
            DuelStateBus.Reset();
            // Journal records carry the duel index only once it is known, so
            // each one can be joined with the verdict and the log line.
            SmartExecutor.JournalDuel = index;

            // A fresh Random per duel, so a replayed duel never inherits the
            // previous one's stream. 0 keeps the shared one.
            int coreSeed = ArenaReport.CoreSeedFor(cfg, index - 1);
            if (coreSeed != 0)
                WindBot.Program.Rand = new Random(coreSeed);

            Bot botA = null, botB = null;
            string note = string.Empty;

            try
            {
                // The port is free only at probe time. If another process binds it first, Start
                // reports the failure.
                int port = YgoServer.FreePort(o.port);

                // Start the server first and spawn the bots once it accepts
                // connections.
                if (!YgoServer.Start(port, readySeconds: 60, out string why))
                    throw new Exception(why);

                // Spawn sets process-global seed and journal state and then calls Config.Load.
                // Bots are therefore spawned one at a time, and B only after A has connected, so
                // the two never mix.
                botA = Bot.Spawn(o.commandA, port, record.seedA, o.seed != 0, JournalFile(o, index, "A"));
                if (!WaitFor(() => botA.Connected || botA.Dead, 15000))
                    throw new Exception("bot A never connected");
                if (botA.Dead)
                    throw new Exception("bot A dropped before joining (" + (botA.Error ?? "see log") + ")");

                botB = Bot.Spawn(o.commandB, port, record.seedB, o.seed != 0, JournalFile(o, index, "B"));
                if (!WaitFor(() => botB.Connected || botB.Dead, 15000))
                    throw new Exception("bot B never connected");
                if (botB.Dead)
                    throw new Exception("bot B dropped before joining (" + (botB.Error ?? "see log") + ")");

                // After a verdict arrives, give the engine a short while to
                // finish the single-player replay recording.
                TimeSpan deadline = TimeSpan.FromSeconds(Math.Max(30, o.timeoutSeconds));
                TimeSpan? verdictSeenAt = null;
                TimeSpan? deathSeenAt = null;

                while (true)
                {
                    TimeSpan elapsed = clock.Elapsed;

                    bool haveA = verdicts.ContainsKey(o.nameA);
                    bool haveB = verdicts.ContainsKey(o.nameB);
                    if (haveA && haveB)
                        break;
                    if ((haveA || haveB) && verdictSeenAt == null)
                        verdictSeenAt = elapsed;
                    if (verdictSeenAt != null && elapsed - verdictSeenAt.Value > TimeSpan.FromSeconds(5))
                        break;

                    // A server that has quit (engine error mid-duel) can no
                    // longer drive either bot, so do not wait out the timeout.
                    if ((botA.Dead && botB.Dead || !YgoServer.Running)
                        && elapsed - (deathSeenAt ?? (deathSeenAt = elapsed)).Value > TimeSpan.FromSeconds(3))
                        break;

                    // Returning here still runs the finally block (server stop, bot joins,
                    // duration). It skips verdict resolution, SaveReplay and the summary log line.
                    if (elapsed > deadline)
                    {
                        record.winner = "error";
                        record.error = "timeout after " + o.timeoutSeconds + "s (turns seen: A=" + botA.Turn + " B=" + botB.Turn + ")";
                        record.turns = Math.Max(botA.Turn, botB.Turn);
                        return record;
                    }

                    Thread.Sleep(50);
                }

                // This state snapshot is handed to Resolve as context for the outcome.
                note = "server running=" + YgoServer.Running + ", bot A alive=" + !botA.Dead + (botA.Error != null ? " (" + botA.Error + ")" : "")
                    + ", bot B alive=" + !botB.Dead + (botB.Error != null ? " (" + botB.Error + ")" : "");
            }
            catch (Exception e)
            {
                record.winner = "error";
                record.error = e.GetType().Name + ": " + e.Message;
                Log("duel " + index + " failed: " + e);
            }
            finally
            {
                try
                {
                    // Stop gives the server thread a grace period before shutting it down. Only
                    // then are the bots joined, so their connections can drop and their loops end.
                    YgoServer.Stop();
                }
                catch (Exception e)
                {
                    Log("stop server: " + e.Message);
                }
                // Each join may take 10 s, plus 2 s after a forced close.
                botA?.Join(10000);
                botB?.Join(10000);
                record.durationSeconds = (float)clock.Elapsed.TotalSeconds;
            }

            if (record.winner == null)
            {
                verdicts.TryGetValue(o.nameA, out record.verdictA);
                verdicts.TryGetValue(o.nameB, out record.verdictB);
                ArenaReport.Resolve(record, mapping, Math.Max(botA?.Turn ?? 0, botB?.Turn ?? 0), note);
            }

            // This runs even for errored duels, as long as a replay was captured.
            SaveReplay(o, index);

            Log("duel " + index + ": " + record.winner + " turns=" + record.turns
                + " " + record.durationSeconds.ToString("0.0") + "s"
                + (record.error != null ? " error=" + record.error : string.Empty));
            return record;
        }

        // ---------------------------------------------------------------
        // results

        private static string JournalFile(Options o, int index, string seat)
        {
            // Null disables journaling. Index 7, seat A gives "duel-0007-A.jsonl".
            return string.IsNullOrEmpty(o.journalDir)
                ? null
                : Path.Combine(o.journalDir, "duel-" + index.ToString("D4") + "-" + seat + ".jsonl");
        }

        private static void SaveReplay(Options o, int index)
        {
            if (string.IsNullOrEmpty(o.replaysDir) || replays.IsEmpty)
                return;
            try
            {
                // Seat A's replay is preferred; seat B's is the fallback.
                byte[] data = null;
                // A failed TryGetValue sets data to null, so the second lookup starts clean.
                if (!replays.TryGetValue(o.nameA, out data))
                    replays.TryGetValue(o.nameB, out data);
                if (data == null || data.Length == 0)
                    return;

                Directory.CreateDirectory(o.replaysDir);
                // Overwrites any earlier file for the same index.
                File.WriteAllBytes(Path.Combine(o.replaysDir, "duel-" + index.ToString("D4") + ".yrp"), data);
            }
            catch (Exception e)
            {
                Log("replay " + index + ": " + e.Message);
            }
        }

        /// <summary>
        /// Called on bot threads. A repeated report for the same username replaces the earlier one,
        /// and reports without a name are dropped.
        /// </summary>
        private static void OnVerdict(string username, int result, int turn)
        {
            if (string.IsNullOrEmpty(username))
                return;
            verdicts[username] = ArenaReport.Verdict(username, result, turn);
        }

        private static void OnReplay(string username, byte[] data)
        {
            if (string.IsNullOrEmpty(username) || data == null)
                return;
            replays[username] = data;
        }

        /// <summary>
        /// Polls every 20 ms. The condition is checked before the deadline, so a late success still
        /// returns true.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            long deadline = Environment.TickCount64 + timeoutMs;
            while (!condition())
            {
                if (Environment.TickCount64 > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        // ---------------------------------------------------------------
        // protocol

        private static void Send(WorkerMessage msg)
        {
            string line = JsonConvert.SerializeObject(msg, Formatting.None);
            // Send may be called from several threads. The lock keeps each JSON line whole, and
            // serialization stays outside it.
            lock (proto)
            {
                proto.WriteLine(line);
                // The parent reads line by line over a pipe, so each message is flushed at once.
                proto.Flush();
            }
        }

        internal static void Log(string message)
        {
            Console.Error.WriteLine(prefix + message);
        }

        // One bot = one GameClient = its own connection, driven by its own
        // thread.
        private sealed class Bot
        {
            public WindBot.Game.GameClient Client;
            public Thread Thread;
            /// <summary>
            /// Written by the bot thread and read by the duel thread. It holds only the latest
            /// error.
            /// </summary>
            public volatile string Error;

            public bool Connected
            {
                get { return Client?.Connection != null && Client.Connection.IsConnected; }
            }

            public bool Dead
            {
                // A bot whose thread was never created or has ended counts as dead.
                get { return Thread == null || !Thread.IsAlive; }
            }

            public int Turn
            {
                get { return 0; }
            }

            /// <summary>
            /// Reads the seat's WindBot config WITHOUT connecting. Pairs the
            /// LoopbackBotSeat that drives the in-process host.
            /// </summary>
            public static WindBot.WindBotInfo PrepareInfo(
                string command, int port, int seed, bool applySeed, string journalFile)
            {
                string[] args = BuildArgs(command, port);
                // Set before Config.Load, as with Spawn.
                SmartExecutor.SeedOverride = applySeed ? seed : null;
                SmartExecutor.JournalPath = journalFile;
                // Config is process-global. Load and ReadInfo must run back to back with no other
                // seat's Load in between.
                WindBot.Config.Load(args);
                Worker.Log("seat: " + string.Join(" ", args)
                    + (applySeed ? " (seed " + seed + ")" : string.Empty));
                return ReadInfo();
            }

            public static Bot Spawn(string command, int port, int seed, bool applySeed, string journalFile)
            {
                string[] args = BuildArgs(command, port);

                SmartExecutor.SeedOverride = applySeed ? seed : null;
                SmartExecutor.JournalPath = journalFile;

                WindBot.Config.Load(args);
                WindBot.WindBotInfo info = ReadInfo();

                var bot = new Bot();
                Worker.Log("spawning: " + string.Join(" ", args)
                    + (applySeed ? " (seed " + seed + ")" : string.Empty));
                bot.Client = new WindBot.Game.GameClient(info);
                // Loop ends on its first check if the connection is not up, so the thread starts
                // only after Start().
                bot.Client.Start();

                SmartExecutor.JournalPath = null;

                // Background, so a wedged bot thread cannot keep the process alive after Run
                // returns.
                bot.Thread = new Thread(bot.Loop) { IsBackground = true, Name = "bot " + info.Name };
                bot.Thread.Start();
                return bot;
            }

            private static string[] BuildArgs(string command, int port)
            {
                // Single quotes become double quotes: Name='My Bot' yields the single token
                // Name=My Bot.
                command = command.Replace("'", "\"");
                // Pin the endpoint and force the standby path (HostInfo empty)
                // so the bot connects straight to ours.
                command += " Host=127.0.0.1";
                command += " Port=" + port;
                command += " HostInfo=";

                return SplitWithPreservedQuotes(command);
            }

            private static WindBot.WindBotInfo ReadInfo()
            {
                var info = new WindBot.WindBotInfo();
                // Each key falls back to the fresh WindBotInfo default when the config does not
                // set it.
                info.Name = WindBot.Config.GetString("Name", info.Name);
                info.Deck = WindBot.Config.GetString("Deck", info.Deck);
                info.DeckFile = WindBot.Config.GetString("DeckFile", info.DeckFile);
                info.Host = WindBot.Config.GetString("Host", info.Host);
                info.Port = WindBot.Config.GetInt("Port", info.Port);
                info.HostInfo = WindBot.Config.GetString("HostInfo", info.HostInfo);
                info.Version = WindBot.Config.GetInt("Version", info.Version);
                info.Hand = WindBot.Config.GetInt("Hand", info.Hand);
                info.Debug = WindBot.Config.GetBool("Debug", info.Debug);
                info.Character = WindBot.Config.GetString("Character", info.Character);
                info.Group = WindBot.Config.GetString("Group", info.Group);
                info.Decisions = WindBot.Config.GetString("Decisions", info.Decisions);
                return info;
            }

            private void Loop()
            {
                try
                {
                    while (Client.Connection.IsConnected)
                    {
                        try
                        {
                            // A failing tick is recorded and the loop keeps going. Only a dropped
                            // connection or an outer exception ends the thread.
                            Client.Tick();
                        }
                        catch (Exception e)
                        {
                            Error = "tick: " + e.Message;
                            WindBot.Logger.WriteErrorLine("Tick Error: " + e);
                        }
                        // The sleep is skipped only in adaptive mode with packets waiting.
                        if (!AdaptiveTick || !Client.Connection.HasPendingPackets)
                            Thread.Sleep(TickMs);
                    }
                }
                catch (Exception e)
                {
                    Error = e.Message;
                    WindBot.Logger.WriteErrorLine("Run Error: " + e);
                }
            }

            public void Join(int ms)
            {
                if (Thread == null)
                    return;
                // Two-stage join: at most ms plus 2000 ms in total.
                if (!Thread.Join(ms))
                {
                    // Wedged bot: sever its talk with the server anyway and
                    // give it one more grace period to notice.
                    try
                    {
                        // Closing may throw on an already-broken connection. Teardown continues
                        // regardless.
                        Client?.Connection?.Close(null);
                    }
                    catch
                    {
                    }
                    if (!Thread.Join(2000))
                        Log("bot thread '" + Thread.Name + "' still alive after teardown");
                }
            }

            /// <summary>
            /// Splits on spaces outside double quotes, then strips the quotes: a "b c" d gives a, b
            /// c, d. Repeated spaces yield empty tokens, and an unclosed quote runs to the end.
            /// </summary>
            private static string[] SplitWithPreservedQuotes(string input)
            {
                var list = new List<string>();
                int start = 0;
                bool inQuotes = false;

                for (int i = 0; i < input.Length; ++i)
                {
                    if (input[i] == '"')
                    {
                        inQuotes = !inQuotes;
                    }
                    else if (input[i] == ' ' && !inQuotes)
                    {
                        list.Add(input.Substring(start, i - start));
                        start = i + 1;
                    }
                }

                // The final token is always added, even when empty after a trailing space.
                list.Add(input.Substring(start));

                for (int i = 0; i < list.Count; ++i)
                    list[i] = list[i].Replace("\"", string.Empty);

                return list.ToArray();
            }
        }
    }
}
