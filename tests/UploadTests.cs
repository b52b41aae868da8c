using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

using FirebirdSql.Data.FirebirdClient;
using Xunit;

using SelsaRen;


/// <summary>
/// Runs -API_EINVOICE_UPLOAD through performTask against a fresh database made from the schema
/// and the e-invoicing stand-in.
/// </summary>
public class UploadTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own database file, so rows from one test never
    /// reach another.
    /// </summary>
    readonly string connStr = "DataSource=localhost;User=EINVOICE;Password=einvoice;Charset=UTF8;Database=/tmp/einvoice_test_" + Guid.NewGuid().ToString("N") + ".fdb";
    readonly int port = FreePort();
    readonly HttpListener api;
    /// <summary>
    /// The form the assertions expect for a *_LAST_UPLOAD_DATE saved today: the date as MM/dd/yyyy
    /// with a midnight time.
    /// </summary>
    readonly string today = DateTime.Today.ToString("MM/dd/yyyy") + " 00:00:00";

    public UploadTests()
    {
        FbConnection.CreateDatabase(connStr);
        // Statements are split at each ';', and blank pieces, such as the text after the last ';',
        // are skipped.
        foreach (string ddl in File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")).Split(';'))
        {
            if (ddl.Trim() != "") Exec(ddl);
        }
        api = EInvoiceAPI.Program.Start(port);
    }

    public void Dispose()
    {
        api.Stop();
        // The upload leaves the static connection open, so it and the pooled connections are
        // closed first; otherwise they would still be attached when the database is dropped.
        modFirebirdConn.fbconEInv.Dispose();
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(connStr);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static FbCommand Command(FbConnection conn, string sql, object[] values)
    {
        // The connection is opened here, so callers only dispose it. The i-th value is bound as @p
        // followed by i, giving @p0, @p1 and @p2 for three values.
        conn.Open();
        var cmd = new FbCommand(sql, conn);
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
        return cmd;
    }

    void Exec(string sql, params object[] values)
    {
        using (var conn = new FbConnection(connStr))
        {
            Command(conn, sql, values).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The keys that the query returns, the marked ones where it asks for STATUS or EXPORTED = @p0, given 'T'.
    /// </summary>
    List<string> Marked(string sql)
    {
        // One bound value 'T' serves each @p0 in the query, as in the three-way UNION of the first
        // test. The first column is read as text.
        var keys = new List<string>();
        using (var conn = new FbConnection(connStr))
        using (var r = Command(conn, sql, new object[] { "T" }).ExecuteReader())
        {
            while (r.Read()) keys.Add(r.GetString(0));
        }
        return keys;
    }

    static string LogFile(string name)
    {
        // Builds the log name: the prefix, then today's date as yyyyMMdd, then .log, all inside
        // modShare.logPath.
        return modShare.logPath + "\\" + name + DateTime.Today.ToString("yyyyMMdd") + ".log";
    }

    void Party(string table, string tin, string name)
    {
        // Only the key and the name are set; the other columns take what the schema gives them.
        Exec("INSERT INTO " + table + " (TIN_ID, REGISTRATION_NAME1) VALUES (@p0, @p1)", tin, name);
    }

    void Transaction(string id)
    {
        Exec("INSERT INTO EINVOICE_TRANSACTIONS (ID, CUSTOMER_ID, SUPPLIER_ID) VALUES (@p0, @p1, @p2)", id, "C100", "S100");
    }

    /// <summary>
    /// Writes setting.ini with the given [EINVOICE] lines, clears today's logs and runs the upload.
    /// </summary>
    void Run(params string[] settings)
    {
        // setting.ini is rewritten from scratch on each run, which drops keys saved by an earlier
        // run, such as *_LAST_UPLOAD_DATE.
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting.ini"),
            new[] { "[FIREBIRD]", "EINVOICE_CONNECTION=" + connStr, "[EINVOICE]", "API_URL=http://127.0.0.1:" + port + "/EInvoiceAPI/" });
        // Each setting is split at its first '=', so a value that holds '=' stays whole. WriteIni
        // replaces a key that is already written, which lets a test redirect API_URL.
        foreach (string s in settings) modShare.settingIni.WriteIni("EINVOICE", s.Split('=')[0], s.Substring(s.IndexOf('=') + 1));
        // Today's logs are removed so that the assertions read only this run's lines.
        foreach (string name in new[] { "SYNC_BUYERS_", "SYNC_SUPPLIERS_", "SYNC_TRANS_" }) File.Delete(LogFile(name));
        new modEInvoice().performTask(new[] { "-API_EINVOICE_UPLOAD" });
    }

    [Fact]
    public void NothingIsMarkedOrSavedWhenTheServiceCannotBeReached()
    {
        Party("BUYERS", "C100", "Buyer");
        Party("SUPPLIERS", "S100", "Supplier");
        Transaction("T1");

        // Nothing listens on a second free port, so every post fails to connect.
        Run("API_URL=http://127.0.0.1:" + FreePort() + "/EInvoiceAPI/");

        Assert.Empty(Marked("SELECT TIN_ID FROM BUYERS WHERE STATUS = @p0 UNION ALL SELECT TIN_ID FROM SUPPLIERS WHERE STATUS = @p0 UNION ALL SELECT ID FROM EINVOICE_TRANSACTIONS WHERE EXPORTED = @p0"));
        foreach (string kind in new[] { "BUYER", "SUPPLIER", "TRANSACTION" })
        {
            // ReadIni returns "none" only when the key was never written, so this shows that no
            // date was saved.
            Assert.Equal("none", modShare.settingIni.ReadIni("EINVOICE", kind + "_LAST_UPLOAD_DATE", "none"));
        }
    }

    [Theory]
    [InlineData("BUYERS", "BUYER", "SYNC_BUYERS_", "buyer.php")]
    [InlineData("SUPPLIERS", "SUPPLIER", "SYNC_SUPPLIERS_", "supplier.php")]
    public void AcceptedPartiesAreMarkedAndTheDateSaved(string table, string kind, string log, string file)
    {
        Party(table, "P1", "One");
        Party(table, "P2", "Two");

        // The REQUEST check below expects this DB_LOCATION to come back as the batch's CONNECTION.
        Run("DB_LOCATION=TEST");

        Assert.Equal(new[] { "P1", "P2" }, Marked("SELECT TIN_ID FROM " + table + " WHERE STATUS = @p0 ORDER BY TIN_ID"));
        Assert.Equal(today, modShare.settingIni.ReadIni("EINVOICE", kind + "_LAST_UPLOAD_DATE", ""));
        string text = File.ReadAllText(LogFile(log));
        Assert.Contains(">> QUERY : SELECT * FROM " + table, text);
        // Removing '\r' makes the check hold whichever newline the indented JSON was logged with.
        Assert.Contains(file + " >> REQUEST: {\n  \"CONNECTION\": \"TEST\"", text.Replace("\r", ""));
        Assert.Contains(file + " >> RESPONSE: {\"status\":\"success\"", text);
    }

    [Fact]
    public void TransactionsGoWithTheirLinesAfterTheirBuyerAndSupplier()
    {
        Party("BUYERS", "C100", "Buyer");
        Party("SUPPLIERS", "S100", "Supplier");
        Transaction("T1");
        Transaction("T2");
        // Lines and taxes are inserted in reverse SEQNO order, so the order check passes only if
        // they are sent sorted by sequence and not by insertion.
        Exec("INSERT INTO EINVOICE_TRANSACTIONS_DETAILS (ID, SEQNO, DESCRIPTION) VALUES (@p0, @p1, @p2)", "T1", 2, "second line");
        Exec("INSERT INTO EINVOICE_TRANSACTIONS_DETAILS (ID, SEQNO, DESCRIPTION) VALUES (@p0, @p1, @p2)", "T1", 1, "first line");
        Exec("INSERT INTO EINVOICE_TRANSACTIONS_TAX (ID, ITEM_SEQNO, SEQNO, TAX_EXEMPTION_DESCRIPTION) VALUES (@p0, @p1, @p2, @p3)", "T1", 2, 1, "second tax");
        Exec("INSERT INTO EINVOICE_TRANSACTIONS_TAX (ID, ITEM_SEQNO, SEQNO, TAX_EXEMPTION_DESCRIPTION) VALUES (@p0, @p1, @p2, @p3)", "T1", 1, 1, "first tax");

        Run();

        Assert.Equal(new[] { "T1", "T2" }, Marked("SELECT ID FROM EINVOICE_TRANSACTIONS WHERE EXPORTED = @p0 ORDER BY ID"));
        Assert.Equal(today, modShare.settingIni.ReadIni("EINVOICE", "TRANSACTION_LAST_UPLOAD_DATE", ""));
        string text = File.ReadAllText(LogFile("SYNC_TRANS_")).Replace("\r", "");
        Assert.True(text.IndexOf("first line") < text.IndexOf("second line") && text.IndexOf("first tax") < text.IndexOf("second tax"));
        // T2 has no lines of its own, and none of T1's carry over to it.
        Assert.Contains("\"ID\": \"T2\",", text.Substring(text.LastIndexOf("second tax")));
        Assert.Contains("\"DETAILS\": [],\n      \"TAXS\": []", text);
    }

    [Fact]
    public void ARejectedRecordAndThoseAfterItStayUnmarkedUntilTheNextRun()
    {
        Party("BUYERS", "C100", "Good");
        Party("BUYERS", "C200", null);
        Party("BUYERS", "C300", "Good");

        Run();

        Assert.Equal(new[] { "C100" }, Marked("SELECT TIN_ID FROM BUYERS WHERE STATUS = @p0"));
        Assert.Equal("none", modShare.settingIni.ReadIni("EINVOICE", "BUYER_LAST_UPLOAD_DATE", "none"));

        // Once the name is mended, the second run must mark C200 and C300, which were still
        // unmarked after the first run.
        Exec("UPDATE BUYERS SET REGISTRATION_NAME1 = @p0 WHERE TIN_ID = @p1", "Mended", "C200");
        Run();

        Assert.Equal(new[] { "C100", "C200", "C300" }, Marked("SELECT TIN_ID FROM BUYERS WHERE STATUS = @p0 ORDER BY TIN_ID"));
        Assert.Equal(today, modShare.settingIni.ReadIni("EINVOICE", "BUYER_LAST_UPLOAD_DATE", ""));
    }

    [Fact]
    public void MoreRowsThanMaxPerTransactionGoInSeveralPosts()
    {
        Party("BUYERS", "C100", "One");
        Party("BUYERS", "C200", "Two");
        Party("BUYERS", "C300", "Three");

        // Three rows with at most two per post should take two requests: two rows, then one.
        Run("MAX_PER_TRANSACTION=2");

        Assert.Equal(new[] { "C100", "C200", "C300" }, Marked("SELECT TIN_ID FROM BUYERS WHERE STATUS = @p0 ORDER BY TIN_ID"));
        // Splitting on the marker yields one piece more than the number of times it occurs.
        Assert.Equal(2, File.ReadAllText(LogFile("SYNC_BUYERS_")).Split(new[] { "buyer.php >> REQUEST" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void RowsAlreadyMarkedOrOlderThanTheSavedDateAreNotSent()
    {
        Party("BUYERS", "NEW1", "New");
        // SENT1 is already marked, and OLD1 was updated ten days ago, before the saved date of
        // yesterday, so only NEW1 should be queried and sent.
        Exec("INSERT INTO BUYERS (TIN_ID, REGISTRATION_NAME1, STATUS) VALUES (@p0, @p1, @p2)", "SENT1", "Sent", "T");
        Exec("INSERT INTO BUYERS (TIN_ID, REGISTRATION_NAME1, UPDATED_AT) VALUES (@p0, @p1, @p2)", "OLD1", "Old", DateTime.Today.AddDays(-10));

        Run("BUYER_LAST_UPLOAD_DATE=" + DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy") + " 00:00:00");

        string text = File.ReadAllText(LogFile("SYNC_BUYERS_"));
        Assert.Contains("RECORD : 1", text);
        Assert.DoesNotContain("SENT1", text);
        Assert.DoesNotContain("OLD1", text);
        // SENT1 appears here only because it was inserted already marked; OLD1 stays unmarked.
        Assert.Equal(new[] { "NEW1", "SENT1" }, Marked("SELECT TIN_ID FROM BUYERS WHERE STATUS = @p0 ORDER BY TIN_ID"));
    }
}
