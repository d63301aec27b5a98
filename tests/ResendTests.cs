/*
 * Drives the built ZalmeLia program end to end. Each test clears the three tables, seeds units G,
 * V and N, adds waiting documents with their files under edoc, and runs the program in its folder.
 * It then reads back the document and detail states, NGAY_XU_LY, the console output and the copies
 * delivered under vpcp.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using Xunit;

// Each test runs the built program in a working folder of its own, against the rows it puts in.
public class ResendTests
{
    /// <summary>
    /// The program sits beside the test assembly, and its connect string comes from its own
    /// ZalmeLia.dll.config, so the tests use the same database the program does.
    /// </summary>
    static readonly string Program = Path.Combine(AppContext.BaseDirectory, "ZalmeLia");
    static readonly string ConnectString = ConfigurationManager.OpenExeConfiguration(Program + ".dll").AppSettings.Settings["connectString"].Value;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temporary folder.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory().FullName;

    public ResendTests()
    {
        Directory.CreateDirectory(Path.Combine(work, "edoc"));
        // Every row is removed, so a test sees only the rows it inserts itself.
        foreach (string table in new[] { "EDOC_VB_EDXML_DETAIL", "EDOC_VB_EDXML", "EDOC_DM_DONVI" })
            Sql("DELETE FROM " + table);
        foreach (string unit in new[] { "'G', 1", "'V', 3", "'N', 1" })
            Sql($"INSERT INTO EDOC_DM_DONVI (MA_DINH_DANH, LOAI_LIEN_THONG) VALUES ({unit})");
    }

    static void Sql(string sql)
    {
        using (OracleConnection con = new OracleConnection(ConnectString))
        {
            con.Open();
            new OracleCommand(sql, con).ExecuteNonQuery();
        }
    }

    static DataRow Row(string sql)
    {
        using (OracleConnection con = new OracleConnection(ConnectString))
        {
            DataTable dt = new DataTable();
            new OracleDataAdapter(sql, con).Fill(dt);
            return dt.Rows[0];
        }
    }

    // A waiting document with one detail row to the receiver, and its file unless content is null.
    void Document(int maVb, string receiver, string content)
    {
        Sql($"INSERT INTO EDOC_VB_EDXML (MA_VB, TEN_FILE_EDOC, MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, LOAI_LIEN_THONG, TRANG_THAI) VALUES ({maVb}, 'vb{maVb}.edxml', 'G', 'SH{maVb}', '01/02/2024', 0, 0)");
        Sql($"INSERT INTO EDOC_VB_EDXML_DETAIL (MA_VB, MA_DINH_DANH_GUI, MA_DINH_DANH_NHAN, SO_HIEU, NGAY_BAN_HANH, NGAY_GUI, TRANG_THAI) VALUES ({maVb}, 'G', '{receiver}', 'SH{maVb}', '01/02/2024', DATE '2024-02-01', 0)");
        if (content != null)
            File.WriteAllText(Path.Combine(work, "edoc", $"vb{maVb}.edxml"), content);
    }

    string Run()
    {
        // Standard input is closed at once, so a program waiting for a key gets end of input.
        // Output is read to the end before waiting, because a full pipe would otherwise block the
        // child. The run must end within 60 seconds.
        using (Process run = Process.Start(new ProcessStartInfo(Program) { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true }))
        {
            run.StandardInput.Close();
            string output = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(60000));
            return output;
        }
    }

    static void AssertState(int maVb, int loaiLienThong, int trangThai, int detailTrangThai)
    {
        // The join gives one row per detail and Row takes the first, which is enough because
        // Document inserts exactly one. NGAY_XU_LY must be set exactly when the detail state is 7.
        DataRow row = Row($"SELECT T.LOAI_LIEN_THONG, T.TRANG_THAI, D.TRANG_THAI AS D_TRANG_THAI, D.NGAY_XU_LY FROM EDOC_VB_EDXML T JOIN EDOC_VB_EDXML_DETAIL D ON D.MA_VB = T.MA_VB WHERE T.MA_VB = {maVb}");
        Assert.Equal(new[] { loaiLienThong, trangThai, detailTrangThai }, new[] { Convert.ToInt32(row[0]), Convert.ToInt32(row[1]), Convert.ToInt32(row[2]) });
        Assert.Equal(detailTrangThai == 7, row["NGAY_XU_LY"] != DBNull.Value);
    }

    [Fact]
    public void SendsTheWaitingDocumentsAndRecordsEachSuccess()
    {
        Document(1, "V", "<edXML>1</edXML>");
        Document(2, "V", "<edXML>2</edXML>");

        string output = Run();

        foreach (int maVb in new[] { 1, 2 })
        {
            Assert.Contains($"vb{maVb}.edxml : SH{maVb} : 01/02/2024{Environment.NewLine}SH{maVb} : OK", output);
            AssertState(maVb, 2, 7, 7);
            Assert.Equal($"<edXML>{maVb}</edXML>", File.ReadAllText(Path.Combine(work, "vpcp", $"vb{maVb}.edxml")));
        }
    }

    [Fact]
    public void RecordsEachRefusalAndGoesOnPastAFailedSend()
    {
        Document(1, "V", "");
        Document(2, "V", "<edXML>2</edXML>");
        Directory.CreateDirectory(Path.Combine(work, "vpcp"));
        File.WriteAllText(Path.Combine(work, "vpcp", "vb2.edxml"), "<edXML>2</edXML>");
        Document(3, "V", null);

        string output = Run();

        // An empty attachment is recorded as -1 and left waiting. A duplicate is recorded as -3
        // but marked done with state 7. The missing file of document 3 prints an exception and
        // changes nothing.
        AssertState(1, -1, 0, 0);
        AssertState(2, -3, 7, 7);
        Assert.Contains("FileNotFoundException", output);
        AssertState(3, 0, 0, 0);
    }

    [Fact]
    public void ReportsNoSuccessWhenTheOutcomeIsNotRecorded()
    {
        Document(8, "V", "<edXML>8</edXML>");
        Document(9, "V", "<edXML>9</edXML>");
        // The database refuses to record document 8, and then the details of document 9.
        foreach (var (table, soHieu) in new[] { ("EDOC_VB_EDXML", "SH8"), ("EDOC_VB_EDXML_DETAIL", "SH9") })
            Sql($"CREATE TRIGGER {table}_FAILS BEFORE UPDATE ON {table} FOR EACH ROW BEGIN IF NEW.SO_HIEU = '{soHieu}' THEN SIGNAL SQLSTATE '45000'; END IF; END;");

        string output = Run();
        // The triggers are dropped before any assertion, so a failing check cannot leave them in
        // place to break later tests.
        Sql("DROP TRIGGER EDOC_VB_EDXML_FAILS; DROP TRIGGER EDOC_VB_EDXML_DETAIL_FAILS");

        Assert.DoesNotContain(": OK", output);
        AssertState(8, 0, 0, 0);
        // Document 9's own row is updated to 2 before its details are refused, and that failure
        // must not be reported as OK.
        AssertState(9, 2, 0, 0);
    }

    [Fact]
    public void LeavesOutADocumentToAUnitThatIsNotLinked()
    {
        Document(1, "N", "<edXML>1</edXML>");

        Assert.DoesNotContain("vb1.edxml", Run());
        AssertState(1, 0, 0, 0);
        // No vpcp folder means nothing was handed to the exchange.
        Assert.False(Directory.Exists(Path.Combine(work, "vpcp")));
    }
}
