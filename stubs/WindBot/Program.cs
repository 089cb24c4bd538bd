// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The process-wide random source and the card database loader.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using YGOSharp.OCGWrapper;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bots;

namespace WindBot
{
    public static class Program
    {
        /// <summary>The random source every bot draws from; the arena replaces it per duel.</summary>
        public static Random Rand { get; set; }

        /// <summary>
        /// Loads Data/locales/&lt;locale&gt;/<paramref name="databasePath"/> and then every expansion
        /// database, through the host's card database; a later database overrides an earlier one.
        /// </summary>
        public static void InitDatas(string databasePath)
        {
            if (Rand == null) Rand = new Random();
            var paths = new List<string> { Path.Combine("Data", "locales", BotHost.Files.Locale, databasePath) };
            paths.AddRange(BotHost.Files.ExpansionCardDatabases());
            var loaded = new Dictionary<int, NamedCard>();
            foreach (string path in paths)
            {
                using (IDbConnection connection = BotHost.RequireCards().Connect(path))
                {
                    connection.Open();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT datas.id, alias, setcode, type, atk, def, level, race, attribute, name, desc"
                            + " FROM datas JOIN texts ON datas.id = texts.id";
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                NamedCard card = ReadCard(reader);
                                loaded[card.Id] = card;
                            }
                        }
                    }
                }
            }
            NamedCard.Load(loaded);
        }

        private static NamedCard ReadCard(IDataReader reader)
        {
            int type = reader.GetInt32(3);
            int level = reader.GetInt32(6);
            bool link = (type & (int)CardType.Link) != 0;
            var data = new Card.CardData
            {
                Code = reader.GetInt32(0),
                Alias = reader.GetInt32(1),
                Setcode = reader.GetInt64(2),
                Type = type,
                Attack = reader.GetInt32(4),
                // A link monster keeps its markers where a defense would be.
                Defense = link ? 0 : reader.GetInt32(5),
                LinkMarker = link ? reader.GetInt32(5) : 0,
                // The level column packs the level in its low byte and the scales above it.
                Level = level & 0xFF,
                LScale = (level >> 24) & 0xFF,
                RScale = (level >> 16) & 0xFF,
                Race = reader.GetInt32(7),
                Attribute = reader.GetInt32(8),
            };
            return new NamedCard(data, reader.IsDBNull(9) ? null : reader.GetString(9), reader.IsDBNull(10) ? null : reader.GetString(10));
        }
    }
}
