using System;
using System.Data;

using FirebirdSql.Data.FirebirdClient;


namespace SelsaRen
{
    /// <summary>
    /// The Firebird connection to the e-invoice database and the queries run over it.
    /// </summary>
    internal static class modFirebirdConn
    {
        public static FbConnection fbconEInv;

        private static string logFile()
        {
            return modShare.logPath + "\\DB_" + DateTime.Today.ToString("yyyyMMdd") + ".log";
        }

        /// <summary>
        /// Opens fbconEInv from the EINVOICE_CONNECTION setting. Logs the reason and returns false
        /// when it can't.
        /// </summary>
        public static bool connectEInvoice()
        {
            try
            {
                fbconEInv?.Dispose();
                fbconEInv = new FbConnection(modShare.settingIni.ReadIni("FIREBIRD", "EINVOICE_CONNECTION", ""));
                fbconEInv.Open();
                return true;
            } catch (Exception ex)
            {
                modShare.writeLog(logFile(), "CONNECT FAILED: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The rows of the query, or null when it fails.
        /// </summary>
        public static DataTable getData(string sql, FbConnection conn)
        {
            try
            {
                DataTable dt = new DataTable();
                using (FbDataAdapter da = new FbDataAdapter(sql, conn))
                {
                    da.Fill(dt);
                }
                return dt;
            } catch (Exception ex)
            {
                modShare.writeLog(logFile(), "QUERY FAILED: " + sql + " >> " + ex.Message);
                return null;
            }
        }

        public static void ExecSQL(string sql, FbConnection conn)
        {
            using (FbCommand cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
