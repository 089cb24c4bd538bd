namespace ZalriLin.Bots
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// What a bot host provides: the engine's card data, expansion
    /// discovery, deck limits from the rulesets, the router's bots.conf,
    /// and the log sink.
    ///
    /// <see cref="Cards"/> must be set by the host before anything reads it;
    /// the log, files, deck limits and bots.conf default to null objects.
    /// </summary>
    public static class BotHost
    {
        /// <summary>The engine's card data; must be set before anything reads it.</summary>
        public static ICardDatabase Cards { get; set; }

        /// <summary>
        /// The process-wide decision maker name, used when a seat names none.
        /// Null leaves each seat deciding with its own brain.
        /// </summary>
        public static string Decisions { get; set; }

        /// <summary>
        /// Throws instead of returning null, so a host that skipped setup fails with a message
        /// naming the property.
        /// </summary>
        internal static ICardDatabase RequireCards()
            => Cards ?? throw new InvalidOperationException(
                "ZalriLin.Bots: BotHost.Cards is not set; the host must set it before the card databases load");

        /// <summary>
        /// Writes to standard error. Warnings and errors get a prefix; info lines get none.
        /// </summary>
        public static IBotLog Log { get; set; } = new ConsoleBotLog();
        public static IGameFiles Files { get; set; } = new DefaultGameFiles();
        /// <summary>
        /// The same 60 main, 99 extra and 15 side caps for every ruleset id.
        /// </summary>
        public static IDeckLimits DeckLimits { get; set; } = new DefaultDeckLimits();
        /// <summary>
        /// With no entries, the Dovphin bot always uses its built-in fallback command.
        /// </summary>
        public static IBotConf BotConf { get; set; } = new EmptyBotConf();
    }

    /// <summary>A rule set's limits – the same three numbers the host's RuleSet carries.</summary>
    public readonly struct DeckCaps
    {
        /// <summary>
        /// Plain holder with no range checks on the values.
        /// </summary>
        public readonly int MainMax, ExtraMax, SideMax;
        public DeckCaps(int mainMax, int extraMax, int sideMax)
        {
            MainMax = mainMax;
            ExtraMax = extraMax;
            SideMax = sideMax;
        }
    }

    /// <summary>
    /// One <c>bots.conf</c> entry.
    /// </summary>
    public class BotConfEntry
    {
        public string name;
        public string command;
        public string desc;
        /// <summary>
        /// BotRoster searches these flags for SELECT_DECKFILE.
        /// </summary>
        public string[] flags;
    }

    internal sealed class ConsoleBotLog : IBotLog
    {
        public void Info(string message) => Console.Error.WriteLine(message);
        public void Warning(string message) => Console.Error.WriteLine("[warn] " + message);
        public void Error(string message) => Console.Error.WriteLine("[error] " + message);
    }

    /// <summary>
    /// Null object: en-US, no expansion databases.
    /// </summary>
    internal sealed class DefaultGameFiles : IGameFiles
    {
        public string Locale => "en-US";
        public IReadOnlyList<string> ExpansionCardDatabases() => Array.Empty<string>();
    }

    /// <summary>Null object: 60 main, 99 extra, 15 side.</summary>
    internal sealed class DefaultDeckLimits : IDeckLimits
    {
        public DeckCaps For(string rulesetId) => new DeckCaps(60, 99, 15);
    }

    /// <summary>Null object: no bots.conf read at all.</summary>
    internal sealed class EmptyBotConf : IBotConf
    {
        public IReadOnlyList<BotConfEntry> Entries() => Array.Empty<BotConfEntry>();
        /// <summary>
        /// Does nothing, because there is nothing to reload.
        /// </summary>
        public void Reload() { }
    }
}
