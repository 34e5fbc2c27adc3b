// What a point-of-sale program does with DatabaseHelper. Usage: Example <server>, e.g. 127.0.0.1,14330
using System.Data;
using System.Data.SqlClient;
using DatabaseHelper;
using DatabaseHelper.Helper;

// The server is the first argument, or a local address on port 14330 when none is given.
var server = args.Length > 0 ? args[0] : "127.0.0.1,14330";
// When login to POPSR fails, the program exits with code 1 before it creates or changes anything.
if (!Database.CheckConnection(server, "POPSR", "pos", "pos"))
{
    Console.WriteLine("No connection to POPSR on " + server);
    return 1;
}
var db = new Database(server, "POPSR", "pos", "pos");
db.ExecuteQuery("DROP TABLE IF EXISTS PRODUCT");
db.ExecuteQuery("CREATE TABLE PRODUCT (ID INT, NAME NVARCHAR(50), PRICE FLOAT)");
foreach (var (id, name, price) in new[] { (1, "Coffee", 2.5), (2, "Tea", 1.8) })
{
    // The values go in as parameters of a command that has no connection of its own, and
    // db.ExecuteQuery runs it.
    var insert = new SqlCommand("INSERT INTO PRODUCT VALUES (@id, @name, @price)");
    insert.Parameters.AddWithValue("@id", id);
    insert.Parameters.AddWithValue("@name", name);
    insert.Parameters.AddWithValue("@price", price);
    db.ExecuteQuery(insert);
}
foreach (DataRow row in db.SelectQuery("SELECT * FROM PRODUCT").Tables[0].Rows)
    Console.WriteLine(string.Join(" | ", row.ItemArray));

// Service Broker is switched on first, because the tests show that StartSqlDepandency throws
// InvalidOperationException while it is off.
SqlServiceBroker.SetStatus(db, true);
SqlServiceBroker.StartSqlDepandency(db.ConnectionString);
var changed = new SemaphoreSlim(0);
var detector = new TableChangeDetector(db, "PRODUCT");
// The handler releases the semaphore, so the wait below ends as soon as one change is reported.
detector.TableChanged += e => { Console.WriteLine($"{e.TableName} changed: {e.SqlChangeType}"); changed.Release(); };
detector.Begin();
new Database(server, "POPSR", "till", "till").ExecuteQuery("UPDATE PRODUCT SET PRICE = 2.7 WHERE ID = 1");
// This waits at most ten seconds, and its result is not checked, so the program returns 0 even
// when no change arrived.
changed.Wait(10000);
detector.End();
SqlServiceBroker.StopSqlDepandency(db.ConnectionString);
return 0;
