namespace ZalriLin.Bots.Decisions
{
    /// <summary>Answers a seat's prompts; null leaves the prompt to the seat's own brain.</summary>
    public interface IDecisionMaker
    {
        Decision Decide(DecisionRequest request);
    }
}
