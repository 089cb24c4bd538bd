namespace ZalriLin.Protocol.Routing;

/// <summary>The outcome of routing one message.</summary>
public enum RouteOutcome
{
    Handled,
    Ignored,
    Unknown,
    Empty,
}
