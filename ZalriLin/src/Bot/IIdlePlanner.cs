using System;
using WindBot.Game;

namespace ZalriLin.Bot
{
    /// <summary>
    /// An executor that may plan its idle answer itself. The bot library's GameAI asks
    /// YGOL_WantsPlan at each idle prompt and, when true, YGOL_PlanIdle with a walk that re-runs the
    /// ordinary gate walk under a filter; a non-null result is the idle answer.
    /// </summary>
    public interface IIdlePlanner
    {
        bool YGOL_WantsPlan();

        int? YGOL_PlanIdle(MainPhase main, Func<Func<MainPhaseAction, bool>, MainPhaseAction> walk);
    }
}
