using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using ZalriLin.Bots;

namespace ZalriLin.Tools.BotArena
{
    // The CLI's answers to the bot environment's interfaces, installed once before any brain runs.
    
    internal sealed class ArenaHost : IBotLog, ICardDatabase, IGameFiles, IBotConf
    {
        public static readonly ArenaHost Instance = new ArenaHost();
        
        // Where bot log lines go; stderr unless redirected.
        
        public static Action<string> Sink = s => Console.Error.WriteLine(s);

        public string Locale { get; set; } = "en-US";
        public List<string> ZipCdbPaths = new List<string>();

        public readonly List<BotConfEntry> Bots = new List<BotConfEntry>();

        /// <summary>
        /// Points every BotHost hook at the single Instance. It must run before any brain touches
        /// BotHost, because the hooks are read from there rather than passed in.
        /// </summary>
        public static void Install()
        {
            BotHost.Log = Instance;
            BotHost.Cards = Instance;
            BotHost.Files = Instance;
            BotHost.BotConf = Instance;
        }

        // --- IBotLog ---------------------------------------------------------------------------------------
        
        public void Info(string message) => Sink?.Invoke(message ?? "null");
        /// <summary>
        /// Only Info turns a null message into "null". Here a null message gives just the prefix,
        /// because string concatenation treats null as empty.
        /// </summary>
        public void Warning(string message) => Sink?.Invoke("[warn] " + message);
        public void Error(string message) => Sink?.Invoke("[error] " + message);

        // --- ICardDatabase ----------------------------------------------------------------------------------
        
        // Read-only connections only.
        
        public IDbConnection Connect(string path) => new SqliteConnection($"Data Source={path};Mode=ReadOnly;Cache=Shared");

        /// <summary>
        /// Returns the live list rather than a copy, so paths added to ZipCdbPaths later are
        /// visible through a result already handed out.
        /// </summary>
        public IReadOnlyList<string> ExpansionCardDatabases() => ZipCdbPaths;

        // --- IBotConf ---------------------------------------------------------------------------------------
        
        // The entry list stays stable for a whole run; Reload does nothing.
        
        public IReadOnlyList<BotConfEntry> Entries() => Bots;

        public void Reload()
        {
        }
    }
}
