using ZalriLin.Bot;

namespace ZalriLin.Tools.BotArena;

/// <summary>
/// One JSON line on a worker's stdout. Which of record and error is filled depends on type.
/// </summary>
public class WorkerMessage
{
    public string type;       // "ready" | "duel" | "fatal"
    public DuelRecord record;  // type == "duel"
    public string error;       // type == "fatal"
}
