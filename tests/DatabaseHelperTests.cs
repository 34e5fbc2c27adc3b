/*
 * Tests the DatabaseHelper library against the SqlServer assembly, which starts inside this
 * process on port 14339 with database POPSR the first time Db is used. All facts share that one
 * Database object and the one server database, so each fact creates tables under its own name. The
 * POS rows made at start serve both the CheckPosType fact and the InitPOS fact. Broker status
 * belongs to the server's single database row, so each fact that depends on it sets it before
 * starting SqlDependency. The detector fact writes through a second login and takes each event in
 * turn from a blocking collection.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using DatabaseHelper;
using DatabaseHelper.Helper;
using Xunit;

public class DatabaseHelperTests
{
    const string Server = "127.0.0.1,14339";
    /// <summary>
    /// A static initializer runs once, so the server is started and POS is filled exactly once,
    /// before any fact reads Db.
    /// </summary>
    static readonly Database Db = Start();

    static Database Start()
    {
        // The entry point runs on a background thread, so its endless accept loop ends when the
        // test process does.
        new Thread(() => Assembly.Load("SqlServer").EntryPoint.Invoke(null, [new[] { "14339", "POPSR" }])) { IsBackground = true }.Start();
        while (!Database.CheckConnection(Server, "POPSR", "pos", "pw")) Thread.Sleep(100);
        var db = new Database(Server, "POPSR", "pos", "pw");
        db.ExecuteQuery("CREATE TABLE POS (POS_ID NVARCHAR(10), POSTYPE NVARCHAR(10), CURRENTVERSION NVARCHAR(50), LOCAL_IP NVARCHAR(50))");
        // POS 2 has a non-numeric POSTYPE, and CheckPosTypeMatchesListedNumericTypes expects it to
        // give false.
        db.ExecuteQuery("INSERT INTO POS (POS_ID, POSTYPE) VALUES ('1', '3'), ('2', 'x'), ('3', '1')");
        return db;
    }

    static string Broker() => Db.SelectOneValue("SELECT is_broker_enabled FROM sys.databases WHERE name = 'POPSR'");

    [Fact]
    public void ExecuteQueryChangesRowsThatSelectOneValueReads()
    {
        Db.ExecuteQuery("CREATE TABLE ITEM (ID INT, NAME NVARCHAR(50))");
        var insert = new SqlCommand("INSERT INTO ITEM VALUES (@id, @name)");
        insert.Parameters.AddWithValue("@id", 1);
        insert.Parameters.AddWithValue("@name", "Tea");
        Db.ExecuteQuery(insert);
        Db.ExecuteQuery("UPDATE ITEM SET NAME = 'Green tea' WHERE ID = 1");
        Assert.Equal("Green tea", Db.SelectOneValue("SELECT NAME FROM ITEM WHERE ID = 1"));
        // A query that finds no row gives an empty string, not null.
        Assert.Equal("", Db.SelectOneValue("SELECT NAME FROM ITEM WHERE ID = 2"));
        Assert.Throws<SqlException>(() => Db.ExecuteQuery("INSERT INTO MISSING VALUES (1)"));
    }

    [Fact]
    public void SelectQueryFillsDataSetAndTable()
    {
        Db.ExecuteQuery("CREATE TABLE SALE (ID INT, TOTAL FLOAT)");
        Db.ExecuteQuery("INSERT INTO SALE VALUES (1, 2.5), (2, 4)");
        Assert.Equal(2, Db.SelectQuery("SELECT * FROM SALE").Tables[0].Rows.Count);
        var table = new DataTable();
        Db.SelectQuery("SELECT TOTAL FROM SALE WHERE ID = 2", ref table);
        Assert.Equal(4.0, table.Rows[0][0]);
        Assert.Throws<SqlException>(() => Db.SelectQuery("SELECT NOPE FROM SALE", ref table));
        // After a failed query, the table passed by ref is set to null.
        Assert.Null(table);
    }

    [Fact]
    public void CheckConnectionTellsWhetherLoginSucceeds()
    {
        Assert.True(Database.CheckConnection(Server, "POPSR", "pos", "pw"));
        // A wrong database name makes CheckConnection return false rather than throw.
        Assert.False(Database.CheckConnection(Server, "OTHER", "pos", "pw"));
    }

    [Fact]
    public void CheckPosTypeMatchesListedNumericTypes()
    {
        // POS 1 has POSTYPE '3', so it matches only lists that contain 3, and an unknown POS_ID
        // gives false.
        Assert.True(Db.CheckPosType("1", [2, 3]));
        Assert.False(Db.CheckPosType("1", [2]));
        Assert.False(Db.CheckPosType("9", [3]));
        Assert.False(Db.CheckPosType("2", [3]));
    }

    [Fact]
    public void InitPOSRecordsVersionAndAddress()
    {
        Db.InitPOS("3");
        var row = Db.SelectQuery("SELECT CURRENTVERSION, LOCAL_IP FROM POS WHERE POS_ID = '3'").Tables[0].Rows[0];
        Assert.Equal(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion, row[0]);
        Assert.Equal("", row[1]);
    }

    [Fact]
    public void SetStatusSwitchesBroker()
    {
        SqlServiceBroker.SetStatus(Db, true);
        // The BIT column is read back through SelectOneValue as the text "True" or "False".
        Assert.Equal("True", Broker());
        SqlServiceBroker.SetStatus(Db, false);
        Assert.Equal("False", Broker());
    }

    [Fact]
    public void StartSqlDepandencyNeedsBroker()
    {
        // The changed user ID gives a connection string that no other fact starts or stops with.
        var conStr = Db.ConnectionString.Replace("User ID=pos", "User ID=start");
        SqlServiceBroker.SetStatus(Db, false);
        Assert.Throws<InvalidOperationException>(() => SqlServiceBroker.StartSqlDepandency(conStr));
        SqlServiceBroker.SetStatus(Db, true);
        SqlServiceBroker.StartSqlDepandency(conStr);
        var watch = Stopwatch.StartNew();
        SqlServiceBroker.StopSqlDepandency(conStr);
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
    }

    [Fact]
    public void TableChangeDetectorRaisesEachChangeUntilEnd()
    {
        Db.ExecuteQuery("CREATE TABLE TILL (ID INT, NAME NVARCHAR(20))");
        SqlServiceBroker.SetStatus(Db, true);
        SqlServiceBroker.StartSqlDepandency(Db.ConnectionString);
        var events = new BlockingCollection<string>();
        // A separate Database object lets this fact change the ConnectionString below without
        // touching Db.
        var db = new Database(Db.ConnectionString);
        var detector = new TableChangeDetector(db, "TILL");
        detector.TableChanged += e => events.Add(e.TableName + " " + e.SqlChangeType);
        var reset = new ManualResetEventSlim();
        detector.SqlReset += reset.Set;
        detector.Begin();
        var other = new Database(Server, "POPSR", "till", "pw");
        foreach (var (sql, change) in new[] { ("INSERT INTO TILL VALUES (1, 'a')", "Insert"), ("UPDATE TILL SET NAME = 'b'", "Update"), ("DELETE FROM TILL", "Delete") })
        {
            other.ExecuteQuery(sql);
            Assert.True(events.TryTake(out var seen, 10000));
            Assert.Equal("TILL " + change, seen);
            Thread.Sleep(1000);
            if (change == "Update")
            {
                // With the detector's Database pointed at a database the server rejects, one more
                // change must still be reported, and after the string is restored the fact expects
                // SqlReset within 15 s.
                db.ConnectionString = Db.ConnectionString.Replace("POPSR", "OTHER");
                other.ExecuteQuery("UPDATE TILL SET NAME = 'c'");
                Assert.True(events.TryTake(out _, 10000));
                Thread.Sleep(1000);
                db.ConnectionString = Db.ConnectionString;
                Assert.True(reset.Wait(15000));
                Thread.Sleep(1000);
            }
        }
        detector.End();
        other.ExecuteQuery("INSERT INTO TILL VALUES (2, 'c')");
        // Once End has run, a further insert must raise no event within two seconds.
        Assert.False(events.TryTake(out _, 2000));
        SqlServiceBroker.StopSqlDepandency(Db.ConnectionString);
    }
}
