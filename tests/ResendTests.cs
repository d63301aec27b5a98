using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using Xunit;

// Each test runs the built program in a working folder of its own, against the tables it fills.
public class ResendTests
{
    static readonly string Program = Path.Combine(AppContext.BaseDirectory, "ZalmeLia");
    static readonly string ConnectString = ConfigurationManager.OpenExeConfiguration(Program + ".dll")
        .AppSettings.Settings["connectString"].Value;
    readonly string work = Directory.CreateTempSubdirectory().FullName;

    public ResendTests()
    {
        Directory.CreateDirectory(Path.Combine(work, "edoc"));
        Sql("DELETE FROM EDOC_VB_EDXML_DETAIL");
        Sql("DELETE FROM EDOC_VB_EDXML");
        Sql("DELETE FROM EDOC_DM_DONVI");
        Sql("INSERT INTO EDOC_DM_DONVI (MA_DINH_DANH, LOAI_LIEN_THONG) VALUES ('G', 1)");
        Sql("INSERT INTO EDOC_DM_DONVI (MA_DINH_DANH, LOAI_LIEN_THONG) VALUES ('V', 3)");
        Sql("INSERT INTO EDOC_DM_DONVI (MA_DINH_DANH, LOAI_LIEN_THONG) VALUES ('N', 1)");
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

    // A document waiting in EDOC_VB_EDXML with one detail row to the receiver; its file holds the content, if any.
    void Document(int maVb, string receiver, string content)
    {
        Sql($"INSERT INTO EDOC_VB_EDXML (MA_VB, TEN_FILE_EDOC, MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, LOAI_LIEN_THONG, TRANG_THAI) VALUES ({maVb}, 'vb{maVb}.edxml', 'G', 'SH{maVb}', '01/02/2024', 0, 0)");
        Sql($"INSERT INTO EDOC_VB_EDXML_DETAIL (MA_VB, MA_DINH_DANH_GUI, MA_DINH_DANH_NHAN, SO_HIEU, NGAY_BAN_HANH, NGAY_GUI, TRANG_THAI) VALUES ({maVb}, 'G', '{receiver}', 'SH{maVb}', '01/02/2024', DATE '2024-02-01', 0)");
        if (content != null)
            File.WriteAllText(Path.Combine(work, "edoc", $"vb{maVb}.edxml"), content);
    }

    string Run()
    {
        ProcessStartInfo start = new ProcessStartInfo(Program) { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process run = Process.Start(start))
        {
            run.StandardInput.Close();
            string output = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(60000));
            return output;
        }
    }

    static void AssertState(int maVb, int loaiLienThong, int trangThai, int detailTrangThai)
    {
        DataRow vb = Row($"SELECT LOAI_LIEN_THONG, TRANG_THAI FROM EDOC_VB_EDXML WHERE MA_VB = {maVb}");
        DataRow detail = Row($"SELECT TRANG_THAI, NGAY_XU_LY FROM EDOC_VB_EDXML_DETAIL WHERE MA_VB = {maVb}");
        Assert.Equal(loaiLienThong, Convert.ToInt32(vb["LOAI_LIEN_THONG"]));
        Assert.Equal(trangThai, Convert.ToInt32(vb["TRANG_THAI"]));
        Assert.Equal(detailTrangThai, Convert.ToInt32(detail["TRANG_THAI"]));
        Assert.Equal(detailTrangThai == 7, detail["NGAY_XU_LY"] != DBNull.Value);
    }

    [Fact]
    public void SendsTheWaitingDocumentsAndRecordsEachSuccess()
    {
        Document(1, "V", "<edXML>1</edXML>");
        Document(2, "V", "<edXML>2</edXML>");

        string output = Run();

        foreach (int maVb in new[] { 1, 2 })
        {
            Assert.Contains($"vb{maVb}.edxml : SH{maVb} : 01/02/2024", output);
            Assert.Contains($"SH{maVb} : OK", output);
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

        AssertState(1, -1, 0, 0);
        AssertState(2, -3, 7, 7);
        Assert.Contains("FileNotFoundException", output);
        AssertState(3, 0, 0, 0);
    }

    [Fact]
    public void LeavesOutADocumentToAUnitThatIsNotLinked()
    {
        Document(1, "N", "<edXML>1</edXML>");

        string output = Run();

        Assert.DoesNotContain("vb1.edxml", output);
        AssertState(1, 0, 0, 0);
        Assert.False(Directory.Exists(Path.Combine(work, "vpcp")));
    }
}
