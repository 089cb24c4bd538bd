namespace ZalriLin.Bots
{
    using System.Collections.Generic;
    using System.Data;

    /// <summary>Opens a card database (read-only) for the card loader.</summary>
    public interface ICardDatabase
    {
        IDbConnection Connect(string path);
    }

    /// <summary>The game's files a bot needs: the locale and the expansion card databases.</summary>
    public interface IGameFiles
    {
        string Locale { get; }

        IReadOnlyList<string> ExpansionCardDatabases();
    }

    /// <summary>Where bot log lines go.</summary>
    public interface IBotLog
    {
        void Info(string message);

        void Warning(string message);

        void Error(string message);
    }

    /// <summary>The router's bots.conf.</summary>
    public interface IBotConf
    {
        IReadOnlyList<BotConfEntry> Entries();

        void Reload();
    }

    /// <summary>Deck size caps per ruleset.</summary>
    public interface IDeckLimits
    {
        DeckCaps For(string rulesetId);
    }
}
