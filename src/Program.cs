/*
 * Resends pending electronic documents through the VPCPXRoadSdk document service and records each
 * outcome in Oracle. Main reads the pending records once, as pipe-joined strings, and passes each
 * one in turn to SendEdoc. SendEdoc splits the string back into its four fields, uploads the file,
 * and maps the response to a status code. UpdateSendEdXML stores that code, and for the two
 * accepted outcomes UpdateDaGuiVPCP marks the detail rows and then calls a stored procedure
 * through UpdateEdXMLVPCP. Every database helper opens its own connection from the shared
 * connection string, so there is no transaction across the updates.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using System.Configuration;
using System.Data;
using VPCPXRoadSdk;
using VPCPXRoadSdk.eDocument;
using VPCPXRoadSdk.eDocument.Model;


namespace ZalmeLia
{
    class Program
    {
        /// <summary>
        /// Folder that holds the files to send; SendEdoc joins it to each file name with "/".
        /// </summary>
        static string dir = ConfigurationManager.AppSettings["StorePathDir"];
        /// <summary>
        /// Oracle connection string shared by every query and update in this class.
        /// </summary>
        static string connectionString = ConfigurationManager.AppSettings["connectString"];
        static void Main(string[] args)
        {
            // One DocumentService is created here and reused for every record in the loop.
            ClientConf conf = new ClientConf(true);
            VPCPXRoadSdkClient client = new VPCPXRoadSdkClient();
            client.type = ServiceType.eDocument;
            DocumentService service = (DocumentService)client.CreateService(conf);

            // A failed query throws out of Main before anything is sent.
            List<string> resendList = GetFileNameResend();

            if (resendList != null && resendList.Count > 0)
            {
                for (int i = 0; i < resendList.Count; i++)
                {
                    SendEdoc(service, resendList[i]);

                }
            }
            // Keeps the console open so the printed results can be read.
            Console.ReadLine();


        }
        private static List<string> GetFileNameResend()
        {
            List<string> fileNames = new List<string>();

            using (OracleConnection con = new OracleConnection())
            {
                con.ConnectionString = connectionString;
                con.Open();
                // Selects the header rows that still have a detail row with TRANG_THAI 0, sent to
                // a unit whose LOAI_LIEN_THONG is 3 by a unit whose LOAI_LIEN_THONG is below 3,
                // and sent on or after the date in the filter. The IN subquery means a document
                // with several matching detail rows is still returned once.
                string sql = @"select TEN_FILE_EDOC, MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH from EDOC_VB_EDXML where ma_vb in (
                                select vb.ma_vb from edoc_vb_edxml_detail vb
                                join edoc_dm_donvi dvn on vb.ma_dinh_danh_nhan=dvn.ma_dinh_danh
                                join edoc_dm_donvi dvg on vb.ma_dinh_danh_gui=dvg.ma_dinh_danh
                                where vb.trang_thai=0 and dvn.loai_lien_thong=3 and dvg.loai_lien_thong < 3 and ngay_gui >= to_date('01/01/2023','DD/MM/YYYY'))";
                OracleDataAdapter da = new OracleDataAdapter(sql, con);
                DataTable dt = new DataTable();

                da.Fill(dt);
                foreach (DataRow row in dt.Rows)
                {
                    // Packs four columns into one "name|sender|number|date" string; SendEdoc
                    // splits on '|' by position, so the column order here must match its indexes.
                    fileNames.Add(string.Format("{0}|{1}|{2}|{3}", row["TEN_FILE_EDOC"], row["MA_DINH_DANH_GUI"], row["SO_HIEU"], row["NGAY_BAN_HANH"]));
                }
            }
            return fileNames;
        }

        /// <summary>
        /// Writes the send result into EDOC_VB_EDXML.LOAI_LIEN_THONG for every header row matching
        /// sender, SO_HIEU and NGAY_BAN_HANH whose NGAY_THU_HOI falls on the fixed day in the
        /// query. The codes come from SendEdoc: 2 for sent, negative values for failures.
        /// </summary>
        private static void UpdateSendEdXML(string P_MA_DINH_DANH_GUI, string P_SO_HIEU, string P_NGAY_BAN_HANH, int P_TRANG_THAI_GUI)
        {
            OracleConnection conn = new OracleConnection(connectionString);
            string sqlUpdate = @"UPDATE EDOC_VB_EDXML T
   SET T.LOAI_LIEN_THONG = :P_TRANG_THAI_GUI
 WHERE T.MA_DINH_DANH_GUI = :P_MA_DINH_DANH_GUI
   AND T.SO_HIEU = :P_SO_HIEU
   AND T.NGAY_BAN_HANH = :P_NGAY_BAN_HANH
   AND TRUNC(T.NGAY_THU_HOI) = TRUNC(TO_DATE('01010001', 'DDMMYYYY'))";
            OracleCommand command = new OracleCommand(sqlUpdate, conn);

            command.Parameters.Add("P_TRANG_THAI_GUI", OracleDbType.Int32).Value = P_TRANG_THAI_GUI;
            command.Parameters.Add("P_MA_DINH_DANH_GUI", OracleDbType.Varchar2).Value = P_MA_DINH_DANH_GUI;
            command.Parameters.Add("P_SO_HIEU", OracleDbType.Varchar2).Value = P_SO_HIEU;
            command.Parameters.Add("P_NGAY_BAN_HANH", OracleDbType.Varchar2).Value = P_NGAY_BAN_HANH;

            try
            {
                conn.Open();
                command.ExecuteNonQuery();
            }
            finally
            {
                // Clear the parameters.
                command.Parameters.Clear();

                command.Connection.Close();

                //Close connection
                conn.Close();
            }
        }
        /// <summary>
        /// Sets TRANG_THAI 7 and the processing time on the matching detail rows, but only where
        /// the receiving unit's LOAI_LIEN_THONG is 3 or 4. Once set, those rows no longer meet the
        /// TRANG_THAI 0 filter, so the document is not picked up again through them.
        /// </summary>
        private static void UpdateDaGuiVPCP(string P_MA_DINH_DANH_GUI, string P_SO_HIEU, string P_NGAY_BAN_HANH)
        {
            OracleConnection conn = new OracleConnection(connectionString);
            string sqlUpdate = @"UPDATE EDOC_VB_EDXML_DETAIL T
   SET T.TRANG_THAI = 7, T.NGAY_XU_LY = SYSDATE
 WHERE T.MA_DINH_DANH_GUI = :P_MA_DINH_DANH_GUI
   AND T.SO_HIEU = :P_SO_HIEU
   AND T.NGAY_BAN_HANH = :P_NGAY_BAN_HANH
   AND TRUNC(T.NGAY_THU_HOI) = TRUNC(TO_DATE('01010001', 'DDMMYYYY'))
   AND T.MA_DINH_DANH_NHAN IN
       (SELECT MA_DINH_DANH
          FROM EDOC_DM_DONVI
         WHERE LOAI_LIEN_THONG IN (3, 4))";
            OracleCommand command = new OracleCommand(sqlUpdate, conn);

            command.Parameters.Add("P_MA_DINH_DANH_GUI", OracleDbType.Varchar2).Value = P_MA_DINH_DANH_GUI;
            command.Parameters.Add("P_SO_HIEU", OracleDbType.Varchar2).Value = P_SO_HIEU;
            command.Parameters.Add("P_NGAY_BAN_HANH", OracleDbType.Varchar2).Value = P_NGAY_BAN_HANH;

            try
            {
                conn.Open();
                command.ExecuteNonQuery();
            }
            finally
            {
                // Clear the parameters.
                command.Parameters.Clear();

                command.Connection.Close();

                //Close connection
                conn.Close();

                // Because this call sits in finally, the stored procedure runs even when the
                // UPDATE above throws; the exception then continues to SendEdoc's catch.
                UpdateEdXMLVPCP(P_MA_DINH_DANH_GUI, P_SO_HIEU, P_NGAY_BAN_HANH);
            }
        }
        /// <summary>
        /// Runs the stored procedure SERVICE.UPDATE_STATUS_EDXML_VPCP with the same three keys that
        /// identify the document.
        /// </summary>
        private static void UpdateEdXMLVPCP(string P_MA_DINH_DANH_GUI, string P_SO_HIEU, string P_NGAY_BAN_HANH)
        {

            OracleConnection conn = new OracleConnection(connectionString);
            OracleCommand comm = new OracleCommand();

            comm.Connection = conn;
            comm.CommandText = "SERVICE.UPDATE_STATUS_EDXML_VPCP";
            comm.CommandType = CommandType.StoredProcedure;

            comm.Parameters.Add("P_MA_DINH_DANH_GUI", OracleDbType.Varchar2).Value = P_MA_DINH_DANH_GUI;
            comm.Parameters.Add("P_SO_HIEU", OracleDbType.Varchar2).Value = P_SO_HIEU;
            comm.Parameters.Add("P_NGAY_BAN_HANH", OracleDbType.Varchar2).Value = P_NGAY_BAN_HANH;
            
            if (conn.State != ConnectionState.Open)
                conn.Open();


            comm.ExecuteNonQuery();
            comm.Parameters.Clear();
            comm.Connection.Close();
            comm.Dispose();

            conn.Close();
            conn.Dispose();


        }

        /// <summary>
        /// Sends one record and chooses a status code from the response. An exception from the send
        /// or from any update is printed and swallowed, so Main moves on to the next record.
        /// </summary>
        private static void SendEdoc(DocumentService service, string vb)
        {
            


                string fileName = vb.Split('|')[0];
                string MA_DINH_DANH_GUI = vb.Split('|')[1];
                string SO_HIEU = vb.Split('|')[2];
                string NGAY_BAN_HANH = vb.Split('|')[3];

                Console.WriteLine(string.Format("{0} : {1} : {2}", fileName, SO_HIEU, NGAY_BAN_HANH));
                jsonHeaderInfo json = new jsonHeaderInfo();
                json.Add("messagetype", "edoc");
                try
                {
                    // The service receives a JSON header with messagetype "edoc" and the full path
                    // of the file.
                    SendEdocResponse response = service.sendEdoc(json.getJson(), dir + "/" + fileName);
                    if (string.Equals(response.status, "OK"))
                    {
                        // Success: the header gets code 2 and the detail rows are closed through
                        // UpdateDaGuiVPCP.
                        UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, 2);
                        UpdateDaGuiVPCP(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH);
                    }
                    else
                    {
                        // The checks run in order and only the first match applies. For example,
                        // an error text containing both "Empty attachment" and "Knobstick is
                        // duplicated" gets -1 and no detail update. A failure that matches none of
                        // the branches changes nothing in the database.
                        if (response.ErrorDesc.Contains("Empty attachment"))
                        {
                            // Only the header code changes here, so the detail rows stay at
                            // TRANG_THAI 0 and the document is selected again on the next run.
                            UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, -1);
                        }

                        else if (response.ErrorDesc.Contains("is not exist in system"))
                        {
                            UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, -2);

                        }
                        else if (response.ErrorDesc.Contains("Knobstick is duplicated"))
                        {
                            // A duplicate is treated like a delivered document: it gets -3 and its
                            // detail rows are closed.
                            UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, -3);
                            UpdateDaGuiVPCP(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH);


                        }
                        else if (response.ErrorCode == "18")
                        {
                            // Error code "18" is handled the same way as the duplicate text.
                            UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, -3);
                            UpdateDaGuiVPCP(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH);

                        }
                        else if (response.status.Contains("FAIL"))
                        {
                            // Any other "FAIL" status gets -4, and the detail rows are left for a
                            // later run.
                            UpdateSendEdXML(MA_DINH_DANH_GUI, SO_HIEU, NGAY_BAN_HANH, -4);

                        }
                    }

                    // Printed only when no exception occurred, whatever status came back.
                    Console.WriteLine(string.Format("{0} : {1}", SO_HIEU, response.status));
                }
                catch (Exception ex)
                {

                    Console.WriteLine(ex);
                }
            }

        }
    }
