/*
 * Parent-side handle for one worker process. Start opens the worker's log and launches the same
 * executable with --worker and the arguments a worker needs, taken from Options and ArenaResult.
 * It then reads stdout and stderr asynchronously. OnLine parses stdout as JSON messages: "ready"
 * sets Ready, "duel" hands the record to OnRecord, and "fatal" is logged. Assign sends a duel
 * index down stdin. Quit asks the worker to stop and kills it after a grace period, while Kill
 * ends it at once and releases the log and the process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using ZalriLin.Bot;

namespace ZalriLin.Tools.BotArena;

/// <summary>
/// One spawned <c>--worker</c> process: duel indices go down its stdin, JSON messages come back on its
/// stdout, and its stderr goes to a per-worker log file.
/// </summary>
internal sealed class WorkerHandle
{
    /// <summary>
    /// Computed once per process, so every handle in a run shares one directory, stamped with local
    /// start time and the parent's process id.
    /// </summary>
    public static string LogDir = Path.Combine(ArenaReport.OutputDir, "logs",
        $"run-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}");

    private readonly Options opts;
    private readonly ArenaResult result;
    private readonly int port;

    public WorkerHandle(int index, Options opts, ArenaResult result, int port, int generation)
    {
        Index = index;
        Port = port;
        // Above 0, the log file gets a suffix: worker 2 at generation 1 logs to worker-2-r1.log.
        Generation = generation;
        this.opts = opts;
        this.result = result;
        this.port = port;
    }

    public int Index { get; }

    public int Port { get; }

    public int Generation { get; }

    /// <summary>
    /// Duel index of the last Assign. Nothing in this class clears it.
    /// </summary>
    public int Busy;

    /// <summary>
    /// Volatile because the stdout reader thread writes it while other threads read it.
    /// </summary>
    public volatile bool Ready;

    /// <summary>
    /// Never read or written in this class.
    /// </summary>
    public bool Retired;

    /// <summary>
    /// Invoked on the stdout reader thread, once per "duel" message that carries a record.
    /// </summary>
    public Action<DuelRecord> OnRecord;

    private Process process;

    private StreamWriter log;

    /// <summary>Both stream readers and the parent write the log, and Kill closes it, under this lock.</summary>
    private readonly object logGate = new();

    /// <summary>
    /// False before Start (process is null) and after the process exits.
    /// </summary>
    public bool Alive => process is { HasExited: false };

    public void Start()
    {
        Directory.CreateDirectory(LogDir);
        var logPath = Path.Combine(
            LogDir,
            $"worker-{Index}{(Generation > 0 ? $"-r{Generation}" : string.Empty)}.log");
        // AutoFlush keeps the log complete up to the moment a worker is killed. append: false
        // replaces any earlier log of the same name.
        log = new StreamWriter(logPath, append: false, new UTF8Encoding(false)) { AutoFlush = true };

        // WorkingDirectory is the game root, so the worker's relative Data/ and Expansions/ paths
        // in Setup resolve there.
        var psi = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule.FileName,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = opts.root,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        // Passing arguments as a list keeps paths and bot commands with spaces as single
        // arguments.
        var args = psi.ArgumentList;                     // quoting/escaping is the CLR's job
        args.Add("--worker");
        args.Add(Index.ToString());
        args.Add("--root");
        args.Add(opts.root);
        args.Add("--port");
        args.Add(port.ToString());
        args.Add("--nameA");
        args.Add(result.nameA);
        args.Add("--nameB");
        args.Add(result.nameB);
        args.Add("--commandA");
        args.Add(result.commandA);
        args.Add("--commandB");
        // The worker's Parse requires --commandA and --commandB in worker mode.
        args.Add(result.commandB);
        args.Add("--seed");
        args.Add(opts.seed.ToString());
        args.Add("--timeout");
        args.Add(opts.timeoutSeconds.ToString());
        args.Add("--locale");
        args.Add(opts.locale);
        args.Add("--host");
        args.Add(opts.hostMode);
        if (opts.verbose)
            args.Add("--verbose");
        if (!string.IsNullOrEmpty(opts.replaysDir))
        {
            args.Add("--replays");
            args.Add(opts.replaysDir);
        }
        if (!string.IsNullOrEmpty(opts.journalDir))
        {
            args.Add("--journal");
            args.Add(opts.journalDir);        // workers write their duel-<n>-<A|B>.jsonl there directly
        }
        if (opts.insightA.HasValue)
        {
            args.Add("--insightA");
            args.Add(Insight.LevelName(opts.insightA.Value));
        }
        if (opts.insightB.HasValue)
        {
            args.Add("--insightB");
            args.Add(Insight.LevelName(opts.insightB.Value));
        }
        // Only non-null knob sets are passed. ParseKnobs never returns an empty dictionary, so the
        // formatted list is never blank.
        if (opts.knobsA != null)
        {
            args.Add("--knobsA");
            args.Add(Options.FormatKnobs(opts.knobsA));
        }
        if (opts.knobsB != null)
        {
            args.Add("--knobsB");
            args.Add(Options.FormatKnobs(opts.knobsB));
        }

        // EnableRaisingEvents is set before Start.
        process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                OnLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
                WriteLog(e.Data);
        };
        process.Start();
        // The async readers can only begin once Start has run. Both handlers are already attached.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    // Reader thread. Worker messages are JSON lines; any stray stdout line (a WindBot Debug.WriteLine that
    // escaped routing, native noise) goes to the log file, never the terminal.
    private void OnLine(string line)
    {
        // Every JSON message starts with '{'. Anything else goes to the log as raw output.
        if (line.Length == 0 || line[0] != '{')
        {
            WriteLog("[stdout] " + line);
            return;
        }
        WorkerMessage msg;
        try
        {
            msg = JsonConvert.DeserializeObject<WorkerMessage>(line);
        }
        catch (Exception e)
        {
            WriteLog($"[stdout?] {line} ({e.Message})");
            return;
        }
        // A literal JSON null deserialises to null and is dropped.
        if (msg == null)
            return;
        switch (msg.type)
        {
            case "ready":
                Ready = true;
                break;
            case "duel":
                if (msg.record != null)
                    OnRecord?.Invoke(msg.record);
                break;
            case "fatal":
                WriteLog("[fatal] " + msg.error);
                Program.Log($"worker {Index} failed: {msg.error}");
                break;
            // An unknown message type is kept in the log verbatim.
            default:
                WriteLog("[stdout] " + line);
                break;
        }
    }

    /// <summary>
    /// After Kill, log is null and the line is dropped.
    /// </summary>
    private void WriteLog(string line)
    {
        lock (logGate)
            log?.WriteLine(line);
    }

    /// <summary>Hand this worker a duel index over its stdin.</summary>
    public void Assign(int duelIndex)
    {
        // Busy is set before the write, so it holds the index even when the write fails.
        Busy = duelIndex;
        try
        {
            // One duel index per line.
            process.StandardInput.WriteLine(duelIndex.ToString());
            process.StandardInput.Flush();
        }
        catch (Exception e)
        {
            WriteLog($"[parent] could not assign duel {duelIndex}: {e.Message}");
        }
    }

    /// <summary>Ask the worker to finish; if it wedges past the grace period, it is killed.</summary>
    public void Quit()
    {
        try
        {
            // Skips the write when the process has already exited. Write errors are ignored so the
            // wait below still runs.
            if (Alive)
            {
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Flush();
            }
        }
        catch
        {
        }

        try
        {
            // Waits up to 5000 ms for a clean exit, then kills the whole tree. process is null if
            // Start never ran.
            if (process != null && !process.WaitForExit(5000))
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike Quit, this also closes the log and releases the process; lines arriving afterwards
    /// are dropped.
    /// </summary>
    public void Kill()
    {
        try
        {
            if (Alive)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }

        try
        {
            // Disposing under the lock keeps a reader thread from writing to a closed writer.
            lock (logGate)
            {
                log?.Dispose();
                log = null;
            }
            process?.Dispose();
        }
        catch
        {
        }
    }
}
