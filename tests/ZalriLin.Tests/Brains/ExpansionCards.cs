using Microsoft.Data.Sqlite;
using ZalriLin.Tools.BotArena;

namespace ZalriLin.Tests.Brains
{
    /// <summary>One card row: the datas columns the simulator reads.</summary>
    internal sealed record Row(int Id, int Type, int Atk, int Def, int Level);

    /// <summary>
    /// Expansion card databases in a temp folder, loaded over stubs/game the way a BotArena worker
    /// loads them (ArenaHost's ZipCdbPaths, then InitDatas). Dispose reloads the plain game root.
    /// </summary>
    internal sealed class ExpansionCards : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zl-cdb-" + Guid.NewGuid().ToString("N"));
        private int files;

        public ExpansionCards()
        {
            GameRoot.Load();
            Directory.CreateDirectory(dir);
        }

        /// <summary>Writes a database with the datas and texts tables and returns its path.</summary>
        public string Database(params Row[] rows)
        {
            string path = Path.Combine(dir, "exp" + ++files + ".cdb");
            using var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE datas (id integer PRIMARY KEY, ot integer, alias integer, setcode integer,"
                + " type integer, atk integer, def integer, level integer, race integer, attribute integer, category integer);"
                + " CREATE TABLE texts (id integer PRIMARY KEY, name text, desc text);";
            command.ExecuteNonQuery();
            foreach (Row r in rows)
            {
                command.CommandText = $"INSERT INTO datas VALUES ({r.Id}, 3, 0, 0, {r.Type}, {r.Atk}, {r.Def},"
                    + $" {r.Level}, 0, 0, 0); INSERT INTO texts VALUES ({r.Id}, 'Card', '');";
                command.ExecuteNonQuery();
            }
            return path;
        }

        /// <summary>The locale database, then these expansion databases in order.</summary>
        public void Load(params string[] paths)
        {
            ArenaHost.Instance.ZipCdbPaths = paths.ToList();
            WindBot.Program.InitDatas("cards.cdb");
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            GameRoot.Load();
            Directory.Delete(dir, true);
        }
    }
}
