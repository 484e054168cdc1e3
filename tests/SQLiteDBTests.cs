using System.IO;
using Newtonsoft.Json;
using POSSvr;
using Xunit;

namespace Tests
{
    public class SQLiteDBTests
    {
        [Fact]
        public void InsertsAndReadsBackARow()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Server.Debug = new TraceServer(folder + "/");
            SQLiteDB db = new SQLiteDB(Path.Combine(folder, "t.db"));
            Server.ExecuteCommand(db, "CREATE TABLE clients (id INTEGER PRIMARY KEY, name TEXT NOT NULL)");
            DbSchema schema = JsonConvert.DeserializeObject<DbSchema>("{ \"tables\": { \"clients\": { \"id\": \"id\", \"source\": { \"type\": \"sqlite\", \"name\": \"clients\" } } } }");
            schema.Load(db);

            db.OpenConnection(false);
            object id = db.Insert(schema.tables["clients"], new DbItem { ["name"] = "Ana" });
            DbItem row = db.GetId(schema.tables["clients"], id, "*");
            db.CloseConnection(false);

            Assert.Equal("Ana", row["name"]);
        }
    }
}
