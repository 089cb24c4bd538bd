/*
 * Turns the command line into an Options object and checks it. Parse makes one pass over args, and
 * each recognised flag reads its value through local helpers. Validation then runs in three tiers.
 * Help returns before any checks. Worker mode (the parent's hidden re-invocation) checks only
 * root, host and the two commands. A normal run also requires both decks, checks numeric ranges
 * and makes every path absolute. Every failure is an ArgumentException. FormatKnobs and ParseKnobs
 * convert knob dictionaries to and from text so the parent can pass them on a worker's command
 * line, and ToConfig copies the settings into the report config.
 */
using System.Globalization;
using ZalriLin.Bot;

namespace ZalriLin.Tools.BotArena;

/// <summary>Hand-rolled argv parsing; no System.CommandLine (not referenced anywhere in the repo).</summary>
internal sealed class Options
{
    /// <summary>
    /// Set by -h, --help or /?. When true, Parse returns before any validation, so the other fields
    /// may be unset or out of range.
    /// </summary>
    public bool help;

    /// <summary>
    /// Starts as the current directory at construction. Unless help is set, Parse turns it into a
    /// full path and throws if the directory does not exist.
    /// </summary>
    public string root = Directory.GetCurrentDirectory();

    /// <summary>
    /// Null when not given. Parse requires both decks except in help and worker modes.
    /// </summary>
    public string deckA;
    public string deckB;
    /// <summary>
    /// Null when not given. ToConfig records an absent executor as an empty string.
    /// </summary>
    public string execA;
    public string execB;

    /// <summary>
    /// Parse rejects negatives but accepts 0.
    /// </summary>
    public int n = 10;
    /// <summary>
    /// Must be at least 1 in a normal run.
    /// </summary>
    public int parallel = 1;
    public int seed;
    /// <summary>
    /// Must be at least 10 in a normal run. Worker mode takes it unchecked.
    /// </summary>
    public int timeoutSeconds = 300;
    /// <summary>
    /// These three paths become absolute when non-empty (the journal also in worker mode). Null
    /// means the feature is off.
    /// </summary>
    public string outPath;
    public string replaysDir;
    public string journalDir;
    /// <summary>
    /// Range-checked to 1024..60000 only in a normal run. In worker mode it is copied into port
    /// without checks.
    /// </summary>
    public int portBase = 7920;
    public string locale = "en-US";
    /// <summary>
    /// Parse trims and lowercases this, and only "local" or "server" pass. "server" is refused off
    /// Windows.
    /// </summary>
    public string hostMode = "local";
    public bool verbose;                 // keep [YGOL bot] decision logging (off by default: a batch is thousands of lines)

    /// <summary>--insightA/--insightB: duel state bus insight per seat — none/hand/full. Overrides the deck
    /// brain's knob for that seat; unset, the brain decides (the knob defaults to none).</summary>
    public InsightLevel? insightA;
    /// <summary>
    /// Null means the flag was absent. A value comes from ParseInsight, so it is always a level
    /// Insight.TryParseLevel accepted.
    /// </summary>
    public InsightLevel? insightB;

    /// <summary>--knobsA/--knobsB: per-seat SmartExecutor knob overrides applied ON TOP of the deck
    /// brain's own knobs — comma-separated name=value pairs, names being the executor's knob names (lookahead,
    /// lookaheadTurns, ...). With lookahead above 0 the arena also installs its perfect-information rollout oracle
    /// for that seat — local host only.</summary>
    public Dictionary<string, float> knobsA;
    /// <summary>
    /// Null both when the flag is absent and when its list is blank or holds only separators (see
    /// ParseKnobs), so null always means "no overrides".
    /// </summary>
    public Dictionary<string, float> knobsB;

    /// <summary>--decisionsA/--decisionsB (the decision seam): the decision maker that answers that seat's prompts
    /// instead of its executor — "random" for the built-in random maker, or the name a plug-in registered.
    /// Unset, the executor decides.</summary>
    public string decisionsA;
    /// <summary>
    /// Trimmed but not checked against any registry here.
    /// </summary>
    public string decisionsB;

    // ---------------- harness internals: hidden worker mode ----------------

    public bool worker;
    /// <summary>
    /// Read from the value after --worker.
    /// </summary>
    public int workerIndex;
    /// <summary>
    /// Set only in worker mode, where it equals portBase as passed by the parent.
    /// </summary>
    public int port;
    public string nameA;
    public string nameB;
    /// <summary>
    /// Both are required in worker mode.
    /// </summary>
    public string commandA;
    public string commandB;

    /// <summary>
    /// Help text. Its exit codes and defaults describe the program around this parser, not anything
    /// Parse itself enforces.
    /// </summary>
    public const string Usage = @"BotArena — headless, parallel bot-vs-bot duels (no Unity).

  BotArena --deckA ""group/name"" --deckB ""group/name"" [options]

Decks are Deck/ paths without .ydk (root-group decks are just ""name"");
Data/Windbot/Decks/ names work too. The DECK decides the brain (the owning
character in Data/Characters/); --execA/--execB force a WindBot executor.

Options:
  --root <dir>        game/repo root (Deck/, Data/, Expansions/ live here). Default: cwd
  --execA <name>      WindBot Deck= override for seat A (Smart, Lucky, ...). Default: the deck's own
  --execB <name>      same for seat B
  --n <count>         duels to play. Default 10
  --parallel <k>      worker processes (one server + two bots each). Default 1
  --seed <int>        base of the per-duel SmartExecutor noise seed (0 = brains seed themselves)
  --timeout <sec>     per-duel timeout. Default 300
  --out <file>        extra copy of the JSON report (canonical copy: Data/BotArena/)
  --replays <dir>     save every duel's .yrp there
  --journal <dir>     SmartExecutor decision journal: <dir>/duel-<n>-<A|B>.jsonl per Smart seat + run.json
                      (feed the dir to .claude/skills/bot-brain/blunders.py)
  --port <base>       first server port (workers take base, base+4, ...). Default 7920
  --locale <lang>     Data/locales/<lang>/ for cards.cdb + bot.conf. Default en-US
  --verbose           keep [YGOL bot] decision logging (goes to Data/BotArena/logs/run-<stamp>-<pid>/worker-N.log)
  --insightA <lvl>    duel state bus insight for seat A: none | hand | full (TICKET-042).
                      Overrides that deck brain's `insight` knob. Default: the knob (none)
  --insightB <lvl>    same for seat B
  --host local|server in-process core (default) or the engine's server over TCP (TICKET-045; Windows only)
  --knobsA <list>     per-seat SmartExecutor knob overrides for seat A, applied ON TOP of the
                      deck brain's knobs: ""name=value,name=value"" (e.g. ""lookahead=8,lookaheadTurns=6"").
                      Setting `lookahead` above 0 also installs the arena's perfect-information
                      rollout oracle for that seat (TICKET-050, --host local only)
  --knobsB <list>     same for seat B
  --decisionsA <name> the decision maker that answers seat A's prompts instead of its executor (the
                      decision seam): ""random"" or a name a plug-in registered. Default: the executor
  --decisionsB <name> same for seat B
  -h, --help

Exit codes: 0 = at least one duel played, 1 = none played, 2 = bad arguments.";

    /// <summary>
    /// Throws ArgumentException for an unknown flag, a missing or non-integer value, or a failed
    /// check. Flags may repeat, and the last value wins.
    /// </summary>
    public static Options Parse(string[] args)
    {
        var o = new Options();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // Captures the loop variable and advances it past the value, so the loop skips it. For
            // ["--n","5"]: at i=0 this returns "5" and leaves i=1, then the loop's i++ moves on to
            // 2.
            string Next()
            {
                if (i + 1 >= args.Length)
                    throw new ArgumentException($"{arg} needs a value");
                return args[++i];
            }

            // Invariant culture with NumberStyles.Integer: "-3" parses, but "1,000" and "5.0"
            // throw.
            int NextInt()
            {
                var raw = Next();
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                    throw new ArgumentException($"{arg} expects an integer, got '{raw}'");
                return v;
            }

            // Matching is exact and case-sensitive, so "--N" is reported as an unknown argument.
            switch (args[i])
            {
                // Help does not end the loop, so an unknown flag later on the line still throws.
                case "-h" or "--help" or "/?":
                    o.help = true;
                    break;
                case "--root": o.root = Next(); break;
                case "--deckA": o.deckA = Next(); break;
                case "--deckB": o.deckB = Next(); break;
                case "--execA": o.execA = Next(); break;
                case "--execB": o.execB = Next(); break;
                case "--n": o.n = NextInt(); break;
                case "--parallel": o.parallel = NextInt(); break;
                case "--seed": o.seed = NextInt(); break;
                case "--timeout": o.timeoutSeconds = NextInt(); break;
                case "--out": o.outPath = Next(); break;
                case "--replays": o.replaysDir = Next(); break;
                case "--journal": o.journalDir = Next(); break;
                case "--port": o.portBase = NextInt(); break;
                case "--locale": o.locale = Next(); break;
                case "--verbose": o.verbose = true; break;
                case "--host": o.hostMode = Next().Trim().ToLowerInvariant(); break;
                // C# evaluates arguments left to right, so args[i] is still the flag name when it
                // is read, before Next() moves i to the value.
                case "--insightA": o.insightA = ParseInsight(args[i], Next()); break;
                case "--insightB": o.insightB = ParseInsight(args[i], Next()); break;
                case "--knobsA": o.knobsA = ParseKnobs("--knobsA", Next()); break;
                case "--knobsB": o.knobsB = ParseKnobs("--knobsB", Next()); break;
                case "--decisionsA": o.decisionsA = Next().Trim(); break;
                case "--decisionsB": o.decisionsB = Next().Trim(); break;
                // --worker takes the worker index as its own value.
                case "--worker": o.worker = true; o.workerIndex = NextInt(); break;
                case "--nameA": o.nameA = Next(); break;
                case "--nameB": o.nameB = Next(); break;
                case "--commandA": o.commandA = Next(); break;
                case "--commandB": o.commandB = Next(); break;
                default:
                    throw new ArgumentException($"unknown argument '{args[i]}'");
            }
        }

        // Returning before validation lets help work even with a bad --root or missing decks.
        if (o.help)
            return o;

        // A relative root resolves against the process's current directory.
        o.root = Path.GetFullPath(o.root);
        if (!Directory.Exists(o.root))
            throw new ArgumentException($"--root does not exist: {o.root}");
        // This check runs before the worker branch, so workers are validated too.
        if (o.hostMode != "local" && o.hostMode != "server")
            throw new ArgumentException($"--host expects local|server, got '{o.hostMode}'");
        if (o.hostMode == "server" && !OperatingSystem.IsWindows())
            throw new ArgumentException("--host server runs on Windows only; use --host local");

        // The parent passes every value already checked, so worker mode only verifies what a
        // worker cannot run without.
        if (o.worker)
        {
            // Hidden re-invocation by the parent; minimal validation only.
            o.port = o.portBase;
            if (string.IsNullOrEmpty(o.commandA) || string.IsNullOrEmpty(o.commandB))
                throw new ArgumentException("worker needs --commandA/--commandB");
            // The journal directory is made absolute so relative paths behave the same in the
            // parent and in the worker.
            if (!string.IsNullOrEmpty(o.journalDir))
                o.journalDir = Path.GetFullPath(o.journalDir);
            return o;
        }

        if (string.IsNullOrEmpty(o.deckA))
            throw new ArgumentException("--deckA is required");
        if (string.IsNullOrEmpty(o.deckB))
            throw new ArgumentException("--deckB is required");
        // n = 0 passes, so a run may be asked to play no duels.
        if (o.n < 0)
            throw new ArgumentException("--n must be >= 0");
        if (o.parallel < 1)
            throw new ArgumentException("--parallel must be >= 1");
        if (o.timeoutSeconds < 10)
            throw new ArgumentException("--timeout must be >= 10");
        // Inclusive on both ends: 1024 and 60000 pass, 60001 fails.
        if (o.portBase is < 1024 or > 60000)
            throw new ArgumentException("--port must be in 1024..60000");
        if (o.hostMode != "local" && o.hostMode != "server")
            throw new ArgumentException($"--host expects local|server, got '{o.hostMode}'");
        if (!string.IsNullOrEmpty(o.replaysDir))
            o.replaysDir = Path.GetFullPath(o.replaysDir);
        if (!string.IsNullOrEmpty(o.journalDir))
            o.journalDir = Path.GetFullPath(o.journalDir);
        if (!string.IsNullOrEmpty(o.outPath))
            o.outPath = Path.GetFullPath(o.outPath);

        return o;
    }

    /// <summary>Would this run rollout-evaluate a seat (knob lookahead above 0)? Local host only.</summary>
    public bool LookaheadOn(Dictionary<string, float> knobs)
        => knobs != null && knobs.TryGetValue("lookahead", out var n) && n > 0f && hostMode == "local";

    /// <summary>Parse a "name=value,name=value" knob list (comma or semicolon separated, whitespace tolerated).</summary>
    public static Dictionary<string, float> ParseKnobs(string flag, string value)
    {
        // A blank value is treated like an absent flag and returns null rather than an empty
        // dictionary.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Ordinal comparison makes names case-sensitive: "Lookahead" and "lookahead" are separate
        // keys.
        var dict = new Dictionary<string, float>(StringComparer.Ordinal);
        // Commas and semicolons both separate, and empty pieces are dropped, so "a=1,,b=2;" yields
        // two entries.
        foreach (var tok in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // eq <= 0 rejects both "lookahead" (no '=') and "=3" (nothing before it).
            var eq = tok.IndexOf('=');
            if (eq <= 0)
                throw new ArgumentException($"{flag} expects name=value pairs, got '{tok.Trim()}'");
            // Only the first '=' splits, so "a=b=1" gives the value "b=1", which then fails to
            // parse.
            var name = tok[..eq].Trim();
            // Invariant culture, so "0.5" parses. A decimal comma cannot arrive here anyway,
            // because the comma already split the list.
            if (!float.TryParse(tok[(eq + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                throw new ArgumentException($"{flag}: '{tok.Trim()}' is not a number");
            // A repeated name overwrites the earlier one: "lookahead=4,lookahead=8" stores 8.
            dict[name] = v;
        }
        // Input made only of separators, such as ",;", leaves the dictionary empty and returns
        // null.
        return dict.Count == 0 ? null : dict;
    }

    /// <summary>
    /// Inverse of ParseKnobs for the worker command line: {lookahead=8, lookaheadTurns=6} becomes
    /// "lookahead=8,lookaheadTurns=6". It uses invariant culture so the worker's ParseKnobs reads
    /// the numbers back unchanged. Null or empty gives "".
    /// </summary>
    public static string FormatKnobs(Dictionary<string, float> knobs)
    {
        if (knobs == null || knobs.Count == 0)
            return string.Empty;
        var parts = new List<string>(knobs.Count);
        foreach (var kv in knobs)
            parts.Add($"{kv.Key}={kv.Value.ToString(CultureInfo.InvariantCulture)}");
        return string.Join(",", parts);
    }

    /// <summary>The config the parent records in the report.</summary>
    public ArenaConfig ToConfig() => new()
    {
        deckA = deckA,
        deckB = deckB,
        executorA = execA ?? string.Empty,
        executorB = execB ?? string.Empty,
        n = n,
        seed = seed,
        timeoutSeconds = timeoutSeconds,
        verboseBots = verbose,
        outPath = outPath ?? string.Empty,
        journalDir = journalDir ?? string.Empty,
        insightA = insightA.HasValue ? Insight.LevelName(insightA.Value) : string.Empty,
        insightB = insightB.HasValue ? Insight.LevelName(insightB.Value) : string.Empty,
        hostMode = hostMode,
    };

    /// <summary>
    /// Takes the flag name only to put it in the error message.
    /// </summary>
    private static InsightLevel ParseInsight(string flag, string value)
    {
        if (!Insight.TryParseLevel(value, out var level))
            throw new ArgumentException($"{flag} expects none|hand|full, got '{value}'");
        return level;
    }
}
