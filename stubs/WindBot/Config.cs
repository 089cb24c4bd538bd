// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The bot's Key=Value launch arguments, and its error log.
using System;
using System.Collections.Generic;

namespace WindBot
{
    public static class Config
    {
        private static Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>Replaces the store with the Key=Value tokens given; tokens without '=' are skipped.</summary>
        public static void Load(string[] args)
        {
            var loaded = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                if (split > 0) loaded[arg.Substring(0, split)] = arg.Substring(split + 1);
            }
            values = loaded;
        }

        public static string GetString(string key, string defaultValue = null)
            => values.TryGetValue(key, out string value) ? value : defaultValue;

        public static int GetInt(string key, int defaultValue = 0)
            => int.TryParse(GetString(key), out int value) ? value : defaultValue;

        public static bool GetBool(string key, bool defaultValue = false)
            => bool.TryParse(GetString(key), out bool value) ? value : defaultValue;
    }

    public static class Logger
    {
        public static void WriteErrorLine(string message) => Console.Error.WriteLine(message);
    }

    /// <summary>What one bot is launched with.</summary>
    public class WindBotInfo
    {
        public string Name { get; set; } = "WindBot";
        /// <summary>The executor, by its [Deck] name.</summary>
        public string Deck { get; set; }
        public string DeckFile { get; set; }
        public string Character { get; set; }
        public string Group { get; set; }
        public string Decisions { get; set; }
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 7911;
        public string HostInfo { get; set; } = "";
        public int Version { get; set; } = 0x1360;
        /// <summary>Fixed rock-paper-scissors hand, 1 to 3; 0 picks at random.</summary>
        public int Hand { get; set; }
        public bool Debug { get; set; }
    }
}
