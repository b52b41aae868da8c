/*
 * Reads e-invoice buyers, suppliers and transactions that have not yet been sent from a Firebird
 * database, posts them in batches as JSON to an HTTP API, and then flags the records the API
 * accepted. performTask opens the connection, loads settings from the INI file into instance
 * fields, and runs the three uploads in a fixed order. Each upload selects unflagged rows updated
 * since its stored watermark, maps them into the nested payload classes, and posts them through
 * callAPI in groups of MaxPerTransaction. responseUpdate reads each reply and flags the accepted
 * rows. When every batch of a run is fully accepted, that upload's watermark in the INI file moves
 * to today.
 */
using System;
using System.Data;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;

using RestSharp;
using Newtonsoft.Json;


namespace SelsaRen
{
    /// <summary>
    /// Keeps its settings in instance fields, so loadSetting must run before any upload method
    /// reads them; performTask makes sure it does, right after the connection check.
    /// </summary>
    internal class modEInvoice
    {
        /*********************** Task Variable ********************************************/
        private string UrlApi = "";
        /// <summary>
        /// Endpoint file names that callAPI appends to UrlApi, one for each upload kind.
        /// </summary>
        private string BuyerApi = "";
        private string SupplierApi = "";
        private string TransactionApi = "";

        /// <summary>
        /// Watermarks are kept as text and pasted into the WHERE clause of each SELECT, so their
        /// form must be one the database accepts as a timestamp. Each one is rewritten in the INI
        /// file only after a run in which every batch was fully accepted.
        /// </summary>
        private string Buyer_Last_UploadDate = "";
        private string Supplier_Last_UploadDate = "";
        private string Transaction_Last_UploadDate = "";

        /// <summary>
        /// Only sent as the CONNECTION member of each payload; no query here uses it.
        /// </summary>
        private string ConnLocation = "";

        /// <summary>
        /// Batch size. The 2 here is replaced each time loadSetting runs, which parses the INI
        /// value with a default of 10; int.Parse throws if the stored text is not a whole number.
        /// </summary>
        private int MaxPerTransaction = 2;

        /* Class Variable */
        string pattern = @"\[(.*?)\]";

        /*======================== B U Y E R S ==========================*/
        public class buyers
        {
            /// <summary>
            /// Newtonsoft serializes property names as written, so these upper-case names are the
            /// JSON keys the API receives.
            /// </summary>
            public string CONNECTION { get; set; }
            /// <summary>
            /// Filled with a copy of the current batch, so clearing the working list after a post
            /// leaves this payload's contents unchanged.
            /// </summary>
            public List<buyerDetail> BUYERS { get; set; }
        }
        public class buyerDetail
        {
            /// <summary>
            /// Key that responseUpdate finds by reflection to build the BUYERS update and to
            /// compare with a rejected key.
            /// </summary>
            public string TIN_ID { get; set; }
            public string REGISTRATION_NAME1 { get; set; }
            public string REGISTRATION_NAME2 { get; set; }
            public string ID_NO { get; set; }
            public string ID_TYPE { get; set; }
            public string SST_NO { get; set; }
            public string TELEPHONE { get; set; }
            public string EMAIL { get; set; }
            public string POSTAL_ZONE { get; set; }
            public string COUNTRY_SUBENTITY_CODE { get; set; }
            public string COUNTRY_SUBENTITY_NAME { get; set; }
            public string COUNTRY_IDENTIFICATION_CODE { get; set; }
            public string ADDRESS_LINE1 { get; set; }
            public string ADDRESS_LINE2 { get; set; }
            public string ADDRESS_LINE3 { get; set; }
            /// <summary>
            /// A value of 'T' keeps the row out of the buyer query; responseUpdate sets it after
            /// the API accepts the record.
            /// </summary>
            public string STATUS { get; set; }
            public string UDF1 { get; set; }
            public string UDF2 { get; set; }
            public string UDF3 { get; set; }
            public string UPDATED_BY { get; set; }
            public string CREATED_BY { get; set; }
            /// <summary>
            /// Timestamps travel as text in the 12-hour form with AM/PM built by the upload
            /// methods, not as DateTime values.
            /// </summary>
            public string CREATED_AT { get; set; }
            public string UPDATED_AT { get; set; }
        }

        /*======================== S U P P L I E R S ==========================*/
        public class suppliers
        {
            /// <summary>
            /// Same wrapper shape as buyers, with the list under the SUPPLIERS key.
            /// </summary>
            public string CONNECTION { get; set; }
            public List<supplierDetail> SUPPLIERS { get; set; }
        }
        public class supplierDetail
        {
            /// <summary>
            /// Key that responseUpdate reads by reflection to flag the supplier row after
            /// acceptance.
            /// </summary>
            public string TIN_ID { get; set; }
            public string REGISTRATION_NAME1 { get; set; }
            public string ID_NO { get; set; }
            public string ID_TYPE { get; set; }
            public string SST_NO { get; set; }
            public string TOURISM_NO { get; set; }
            public string CLASSIFICATION_NO { get; set; }
            public string CLASSIFICATION_DESCRIPTION { get; set; }
            public string TELEPHONE { get; set; }
            public string EMAIL { get; set; }
            public string POSTAL_ZONE { get; set; }
            public string COUNTRY_SUBENTITY_CODE { get; set; }
            public string COUNTRY_SUBENTITY_NAME { get; set; }
            public string COUNTRY_IDENTIFICATION_CODE { get; set; }
            public string ADDRESS_LINE1 { get; set; }
            public string ADDRESS_LINE2 { get; set; }
            public string ADDRESS_LINE3 { get; set; }
            /// <summary>
            /// A value of 'T' excludes the supplier from the next query; responseUpdate writes it.
            /// </summary>
            public string STATUS { get; set; }
            public string UDF1 { get; set; }
            public string UDF2 { get; set; }
            public string UDF3 { get; set; }
            public string STORE_CODE { get; set; }
            public string UPDATED_BY { get; set; }
            public string CREATED_BY { get; set; }
            public string CREATED_AT { get; set; }
            public string UPDATED_AT { get; set; }
        }

        /*======================== T R A N S A C T I O N S ==========================*/
        public class transactions
        {
            /// <summary>
            /// Wrapper for a batch of invoice headers, each carrying its own line and tax lists.
            /// </summary>
            public string CONNECTION { get; set; }
            public List<transactionHeader> TRANSACTIONS { get; set; }

        }
        public class transactionHeader
        {
            /// <summary>
            /// Key that responseUpdate uses both to compare with a rejected key and to set EXPORTED
            /// on EINVOICE_TRANSACTIONS.
            /// </summary>
            public string ID { get; set; }
            public string STORE_CODE { get; set; }
            public string CUSTOMER_ID { get; set; }
            public string SUPPLIER_ID { get; set; }
            public string INVOICE_NO { get; set; }
            public string VERSION { get; set; }
            public string TYPE_CODE { get; set; }
            public string INVOICE_DATE { get; set; }
            public string INVOICE_TIME { get; set; }
            public string CURRENCY_CODE { get; set; }
            public string EXCHANGE_RATE { get; set; }
            public string BILLING_CYCLE { get; set; }
            public string BILLING_CYCLE_START_DATE { get; set; }
            public string BILLING_CYCLE_END_DATE { get; set; }
            public string PAYMENT_TYPE { get; set; }
            public string BANK_ACCOUNT_NO { get; set; }
            public string PAYMENT_TERM { get; set; }
            public string ADVANCE_PAYMENT { get; set; }
            public string ADVANCE_PAYMENT_DATE { get; set; }
            public string ADVANCE_PAYMENT_TIME { get; set; }
            public string ADVANCE_PAYMENT_REF_NO { get; set; }
            public string BILL_REF_NO { get; set; }
            public string SUB_TOTAL { get; set; }
            public string GRAND_TOTAL { get; set; }
            public string TOTAL_PAYMENT { get; set; }
            public string NET_TOTAL { get; set; }
            public string TOTAL_DISCOUNT { get; set; }
            public string TOTAL_FEE { get; set; }
            public string GRAND_TOTAL_TAX { get; set; }
            public string ROUNDING_AMT { get; set; }
            public string EXTRA_DISCOUNT_AMT { get; set; }
            public string EXTRA_DISCOUNT_AMT_DESC { get; set; }
            public string EXTRA_FEE_AMT { get; set; }
            public string EXTRA_FEE_AMT_DESC { get; set; }
            public string SHIP_RECEIVER_NAME { get; set; }
            public string SHIP_POSTAL_ZONE { get; set; }
            public string SHIP_COUNTRY_SUBENTITY_CODE { get; set; }
            public string SHIP_COUNTRY_ID_CODE { get; set; }
            public string SHIP_ADDRESS_LINE1 { get; set; }
            public string SHIP_ADDRESS_LINE2 { get; set; }
            public string SHIP_ADDRESS_LINE3 { get; set; }
            public string SHIP_ID_NO { get; set; }
            public string SHIP_ID_TYPE { get; set; }
            public string CUSTOM_FORM1 { get; set; }
            public string INCOTERMS { get; set; }
            public string FTA_DESCRIPTION { get; set; }
            public string ATIGA_NO { get; set; }
            public string CUSTOM_FORM2 { get; set; }
            public string STATUS { get; set; }
            public string VALIDATED { get; set; }
            /// <summary>
            /// Transactions are selected and flagged on this column rather than on STATUS.
            /// </summary>
            public string EXPORTED { get; set; }
            public string ORIGINAL_TYPE { get; set; }
            public string TRANSACTION_TYPE { get; set; }
            public string DOCUMENT_TYPE { get; set; }
            public string SUBMISSION_ID { get; set; }
            public string EINVOICE_ID { get; set; }
            public string RCPT_COUNT { get; set; }
            public string NOTE1 { get; set; }
            public string NOTE2 { get; set; }
            public string NOTE3 { get; set; }
            public string UPDATED_BY { get; set; }
            public string CREATED_BY { get; set; }
            public string CREATED_AT { get; set; }
            public string UPDATED_AT { get; set; }
            /// <summary>
            /// Holds either a date in MM/dd/yyyy with no time or, when the source column is blank,
            /// the fixed string set in uploadEInvoice_Transaction; the same holds for the next two
            /// members.
            /// </summary>
            public string SUBMISSION_DATETIME { get; set; }
            public string RECEIVED_DATETIME { get; set; }
            public string VALIDATED_DATETIME { get; set; }
            /// <summary>
            /// Line items and tax rows nest under their header, so one header in the JSON carries
            /// everything for one invoice.
            /// </summary>
            public List<transactionDetail> DETAILS { get; set; }
            public List<transactionTax> TAXS { get; set; }
        }
        public class transactionDetail
        {
            /// <summary>
            /// Holds the same value as the header ID, since the detail query selects rows by that
            /// ID.
            /// </summary>
            public string ID { get; set; }
            public string SEQNO { get; set; }
            public string CLASSIFICATION_NO { get; set; }
            public string DESCRIPTION { get; set; }
            public string UNIT_PRICE { get; set; }
            public string SUBTOTAL { get; set; }
            public string PRE_TAX_TOTAL { get; set; }
            public string QUANTITY { get; set; }
            public string MEASUREMENT { get; set; }
            public string DISCOUNT_STATUS { get; set; }
            public string DISCOUNT_AMOUNT { get; set; }
            public string FEE_STATUS { get; set; }
            public string FEE_RATE { get; set; }
            public string TOTAL_FEE { get; set; }
            public string PTC { get; set; }
            public string ORIGIN_COUNTRY { get; set; }
            public string TRANSACTION_ID { get; set; }
            public string ORIGINAL_UUID { get; set; }
            public string ORIGINAL_ID { get; set; }
            public string NOTE1 { get; set; }
            public string NOTE2 { get; set; }
            public string NOTE3 { get; set; }
            public string CREATED_AT { get; set; }
            public string UPDATED_AT { get; set; }
        }
        public class transactionTax
        {
            public string ID { get; set; }
            /// <summary>
            /// The query that fills these rows orders them by ITEM_SEQNO and then SEQNO, so all
            /// taxes of one line item sit together.
            /// </summary>
            public string ITEM_SEQNO { get; set; }
            public string SEQNO { get; set; }
            public string TAX_CODE { get; set; }
            public string SUBTOTAL_TAX { get; set; }
            public string TOTAL_TAX_PAYMENT { get; set; }
            public string TAX_EXEMPTION_DESCRIPTION { get; set; }
            public string TAX_EXEMPTION_AMOUNT { get; set; }
            public string TAX_RATE { get; set; }
            public string TRANSACTION_ID { get; set; }
            public string CREATED_AT { get; set; }
            public string UPDATED_AT { get; set; }
        }

        /******************************** C L A S S   M E T H O D ***************************************/
        public void performTask(string[] paramStr)
        {
            // Without an e-invoice connection the method returns at once: settings are not loaded
            // and nothing is uploaded.
            if (!modFirebirdConn.connectEInvoice()) return;
            // Must come before the uploads, which all read the URL, endpoint, watermark and
            // batch-size fields that it sets.
            loadSetting();

            // Only the first argument is read; any value other than the case below leaves the
            // method having only connected and loaded settings.
            switch (paramStr[0])
            {
                case "-API_EINVOICE_UPLOAD":

                    // Runs buyers, then suppliers, then transactions. Each keeps its own
                    // watermark, so a rejected buyer batch does not stop the supplier or
                    // transaction upload unless an exception escapes.
                    uploadEInvoice_Buyer();
                    uploadEInvoice_Supplier();
                    uploadEInvoice_Transaction();

                    break;

            }
        }

        private void loadSetting()
        {
            // Each value is read from the EINVOICE section of the INI file, with the third
            // argument passed to ReadIni as the default.
            UrlApi = modShare.settingIni.ReadIni("EINVOICE", "API_URL", "http://192.168.0.21:8081/EInvoiceAPI/");
            BuyerApi = modShare.settingIni.ReadIni("EINVOICE", "API_BUYER", "buyer.php");
            SupplierApi = modShare.settingIni.ReadIni("EINVOICE", "API_SUPPLIER", "supplier.php");
            TransactionApi = modShare.settingIni.ReadIni("EINVOICE", "API_TRANSACTION", "einvoiceTrx.php");

            // These strings go into the SQL text as they are, apart from doubled quotes, so the
            // form the upload methods write back must stay one the database parses.
            Buyer_Last_UploadDate = modShare.settingIni.ReadIni("EINVOICE", "BUYER_LAST_UPLOAD_DATE", "1/1/2024 00:00:00");
            Supplier_Last_UploadDate = modShare.settingIni.ReadIni("EINVOICE", "SUPPLIER_LAST_UPLOAD_DATE", "1/1/2024 00:00:00");
            Transaction_Last_UploadDate = modShare.settingIni.ReadIni("EINVOICE", "TRANSACTION_LAST_UPLOAD_DATE", "1/1/2024 00:00:00");
            ConnLocation = modShare.settingIni.ReadIni("EINVOICE", "DB_LOCATION", "C2");
            MaxPerTransaction = int.Parse(modShare.settingIni.ReadIni("EINVOICE", "MAX_PER_TRANSACTION", "10"));

        }

        /// <summary>
        /// Sends changed buyers in batches and flags each accepted one with STATUS 'T'. With
        /// MaxPerTransaction at 10 and 25 selected rows, two posts of 10 happen inside the loop and
        /// the last 5 go out in the post after it.
        /// </summary>
        private void uploadEInvoice_Buyer()
        {
            // The name includes today's date as yyyyMMdd, giving one log file per upload kind per
            // day.
            string logfile = modShare.logPath + "\\SYNC_BUYERS_" + DateTime.Today.ToString("yyyyMMdd") + ".log";
            modShare.writeLog(logfile, "================ START ==================");

            // COALESCE lets a NULL STATUS count as not yet sent. Only rows whose UPDATED_AT is at
            // or after the watermark are taken. Doubling quotes keeps a quote in the INI value
            // from ending the SQL string literal.
            string sqlBuyer = "SELECT * FROM BUYERS WHERE COALESCE(STATUS,'') <> 'T' AND UPDATED_AT >= '" + Buyer_Last_UploadDate.Replace("'", "''") + "'";
            
            modShare.writeLog(logfile, ">> QUERY : " + sqlBuyer);

            List<buyerDetail> bdDetail = new List<buyerDetail>();

            // A null table skips both the loop and the watermark write, so the log shows only
            // START and END.
            using (DataTable dtTemp = modFirebirdConn.getData(sqlBuyer, modFirebirdConn.fbconEInv))
            {
                if (dtTemp != null)
                {
                    modShare.writeLog(logfile, "   RECORD : " + dtTemp.Rows.Count.ToString());

                    // isSuccessResp holds only the latest batch's result. isUpdated covers the
                    // whole run and, once false, stays false.
                    bool isSuccessResp = true;
                    bool isUpdated = true;

                    foreach (DataRow r1 in dtTemp.Rows)
                    {

                        // Text fields are trimmed, and free-text ones have each single quote
                        // doubled, so the API receives the doubled form. DateTime.Parse uses the
                        // current culture, and an empty CREATED_AT or UPDATED_AT makes it throw;
                        // nothing in this method catches that. A time of 14:05:09 is written as
                        // 02:05:09 PM after the MM/dd/yyyy date.
                        buyerDetail bd = new buyerDetail
                        {
                            TIN_ID = r1["TIN_ID"].ToString().Trim(),
                            REGISTRATION_NAME1 = r1["REGISTRATION_NAME1"].ToString().Trim().Replace("'", "''"),
                            REGISTRATION_NAME2 = r1["REGISTRATION_NAME2"].ToString().Trim().Replace("'", "''"),
                            ID_NO = r1["ID_NO"].ToString().Trim(),
                            ID_TYPE = r1["ID_TYPE"].ToString().Trim(),
                            SST_NO = r1["SST_NO"].ToString().Trim(),
                            TELEPHONE = r1["TELEPHONE"].ToString().Trim(),
                            EMAIL = r1["EMAIL"].ToString().Trim(),
                            POSTAL_ZONE = r1["POSTAL_ZONE"].ToString().Trim(),
                            COUNTRY_SUBENTITY_CODE = r1["COUNTRY_SUBENTITY_CODE"].ToString().Trim(),
                            COUNTRY_SUBENTITY_NAME = r1["COUNTRY_SUBENTITY_NAME"].ToString().Trim(),
                            COUNTRY_IDENTIFICATION_CODE = r1["COUNTRY_IDENTIFICATION_CODE"].ToString().Trim(),
                            ADDRESS_LINE1 = r1["ADDRESS_LINE1"].ToString().Trim().Replace("'", "''"),
                            ADDRESS_LINE2 = r1["ADDRESS_LINE2"].ToString().Trim().Replace("'", "''"),
                            ADDRESS_LINE3 = r1["ADDRESS_LINE3"].ToString().Trim().Replace("'", "''"),
                            STATUS = r1["STATUS"].ToString().Trim(),
                            UDF1 = r1["UDF1"].ToString().Trim().Replace("'", "''"),
                            UDF2 = r1["UDF2"].ToString().Trim().Replace("'", "''"),
                            UDF3 = r1["UDF3"].ToString().Trim().Replace("'", "''"),
                            UPDATED_BY = r1["UPDATED_BY"].ToString(),
                            CREATED_BY = r1["CREATED_BY"].ToString(),
                            CREATED_AT = DateTime.Parse(r1["CREATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                            UPDATED_AT = DateTime.Parse(r1["UPDATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt")
                        };
                        // Rows join the batch in the order the query returned them, and
                        // responseUpdate later relies on that order.
                        bdDetail.Add(bd);

                        // Check the size to see if need to execute the posting
                        if (bdDetail.Count == MaxPerTransaction)
                        {
                            // Reached each time the batch fills. Because the test is an equality
                            // check after a single Add, a MaxPerTransaction of zero or less is
                            // never met, and every row goes into the one post after the loop.
                            buyers bobj = new buyers
                            {
                                CONNECTION = ConnLocation,
                                BUYERS = new List<buyerDetail>(bdDetail)
                            };
                            // Indented formatting only adds whitespace to the body, which callAPI
                            // also writes to the log in full.
                            string jsonString = JsonConvert.SerializeObject(bobj, Formatting.Indented);
                            string jsonResponse = callAPI(logfile, BuyerApi, jsonString);

                            // The working list, not the payload copy, is passed so that
                            // responseUpdate walks the same records in the order they were sent.
                            isSuccessResp = responseUpdate<buyerDetail>("BUYERS", jsonResponse, bdDetail);
                            if (!isSuccessResp) isUpdated = false;

                            // Starts the next batch. This must come after responseUpdate, which
                            // still reads the list.
                            bdDetail.Clear();
                        }
                    }

                    // Post the remaining buyers
                    if (bdDetail.Count > 0)
                    {
                        // Runs for a partial last batch, or for every row when the batch size is
                        // never matched; with zero rows there is no post at all.
                        buyers bobj = new buyers
                        {
                            CONNECTION = ConnLocation,
                            BUYERS = new List<buyerDetail>(bdDetail)
                        };
                        string jsonString = JsonConvert.SerializeObject(bobj, Formatting.Indented);
                        string jsonResponse = callAPI(logfile, BuyerApi, jsonString);
                        isSuccessResp = responseUpdate<buyerDetail>("BUYERS", jsonResponse, bdDetail);
                        if (!isSuccessResp) isUpdated = false;
                    }

                    // With no rows, or with every batch fully accepted, the watermark moves on. It
                    // is set to midnight of today, so a row changed earlier today but left
                    // unflagged is selected again on the next run, while flagged rows are kept out
                    // by STATUS.
                    if (isUpdated)
                    {
                        // Written as MM/dd/yyyy plus a zero time, the form loadSetting reads back
                        // for the next query.
                        modShare.settingIni.WriteIni("EINVOICE", "BUYER_LAST_UPLOAD_DATE", DateTime.Now.ToString("MM/dd/yyyy") + " 00:00:00");
                    }

                }

            }

            modShare.writeLog(logfile, "================ END ==================");

        }

        /// <summary>
        /// Follows the same flow as the buyer upload, against the SUPPLIERS table and SupplierApi,
        /// and flags accepted rows with STATUS 'T'.
        /// </summary>
        private void uploadEInvoice_Supplier()
        {
            string logfile = modShare.logPath + "\\SYNC_SUPPLIERS_" + DateTime.Today.ToString("yyyyMMdd") + ".log";
            modShare.writeLog(logfile, "================ START ==================");

            // Same filter as the buyer query: unflagged rows, with a NULL STATUS counted as
            // unflagged, at or after the supplier watermark.
            string sqlSupplier = "SELECT * FROM SUPPLIERS WHERE COALESCE(STATUS,'') <> 'T' AND UPDATED_AT >= '" + Supplier_Last_UploadDate.Replace("'", "''") + "'";

            modShare.writeLog(logfile, ">> QUERY : " + sqlSupplier);

            List<supplierDetail> sdDetail = new List<supplierDetail>();

            // A null table again skips both posting and the watermark write.
            using (DataTable dtTemp = modFirebirdConn.getData(sqlSupplier, modFirebirdConn.fbconEInv))
            {
                if (dtTemp != null)
                {
                    modShare.writeLog(logfile, "   RECORD : " + dtTemp.Rows.Count.ToString());

                    bool isSuccessResp = true;
                    bool isUpdated = true;

                    foreach (DataRow r1 in dtTemp.Rows)
                    {

                        // Uses the same trimming, quote doubling and date formatting as the buyer
                        // mapping, including the throw on an empty CREATED_AT or UPDATED_AT.
                        supplierDetail sd = new supplierDetail
                        {
                            TIN_ID = r1["TIN_ID"].ToString().Trim(),
                            REGISTRATION_NAME1 = r1["REGISTRATION_NAME1"].ToString().Trim().Replace("'", "''"),
                            ID_NO = r1["ID_NO"].ToString().Trim(),
                            ID_TYPE = r1["ID_TYPE"].ToString().Trim(),
                            SST_NO = r1["SST_NO"].ToString().Trim(),
                            TELEPHONE = r1["TELEPHONE"].ToString().Trim(),
                            EMAIL = r1["EMAIL"].ToString().Trim(),
                            POSTAL_ZONE = r1["POSTAL_ZONE"].ToString().Trim(),
                            COUNTRY_SUBENTITY_CODE = r1["COUNTRY_SUBENTITY_CODE"].ToString().Trim(),
                            COUNTRY_SUBENTITY_NAME = r1["COUNTRY_SUBENTITY_NAME"].ToString().Trim(),
                            COUNTRY_IDENTIFICATION_CODE = r1["COUNTRY_IDENTIFICATION_CODE"].ToString().Trim(),
                            ADDRESS_LINE1 = r1["ADDRESS_LINE1"].ToString().Trim().Replace("'", "''"),
                            ADDRESS_LINE2 = r1["ADDRESS_LINE2"].ToString().Trim().Replace("'", "''"),
                            ADDRESS_LINE3 = r1["ADDRESS_LINE3"].ToString().Trim().Replace("'", "''"),
                            STATUS = r1["STATUS"].ToString().Trim(),
                            UDF1 = r1["UDF1"].ToString().Trim().Replace("'", "''"),
                            UDF2 = r1["UDF2"].ToString().Trim().Replace("'", "''"),
                            UDF3 = r1["UDF3"].ToString().Trim().Replace("'", "''"),
                            UPDATED_BY = r1["UPDATED_BY"].ToString(),
                            CREATED_BY = r1["CREATED_BY"].ToString(),
                            CREATED_AT = DateTime.Parse(r1["CREATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                            UPDATED_AT = DateTime.Parse(r1["UPDATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt")
                        };
                        sdDetail.Add(sd);

                        // Check the size to see if need to execute the posting
                        if (sdDetail.Count == MaxPerTransaction)
                        {
                            // Fires when the batch reaches MaxPerTransaction; the payload gets its
                            // own copy of the list before the working list is cleared.
                            suppliers sobj = new suppliers
                            {
                                CONNECTION = ConnLocation,
                                SUPPLIERS = new List<supplierDetail>(sdDetail)
                            };
                            string jsonString = JsonConvert.SerializeObject(sobj, Formatting.Indented);
                            string jsonResponse = callAPI(logfile, SupplierApi, jsonString);

                            // The docType text must match one of the names responseUpdate checks,
                            // or no row is flagged.
                            isSuccessResp = responseUpdate<supplierDetail>("SUPPLIERS", jsonResponse, sdDetail);
                            if (!isSuccessResp) isUpdated = false;

                            sdDetail.Clear();
                        }
                    }

                    // Post the remaining suppliers
                    if (sdDetail.Count > 0)
                    {
                        // Posts whatever is left after the loop; zero rows means no request.
                        suppliers sobj = new suppliers
                        {
                            CONNECTION = ConnLocation,
                            SUPPLIERS = new List<supplierDetail>(sdDetail)
                        };
                        string jsonString = JsonConvert.SerializeObject(sobj, Formatting.Indented);
                        string jsonResponse = callAPI(logfile, SupplierApi, jsonString);

                        isSuccessResp = responseUpdate<supplierDetail>("SUPPLIERS", jsonResponse, sdDetail);
                        if (!isSuccessResp) isUpdated = false;
                    }

                    if (isUpdated)
                    {
                        // Moves the supplier watermark to midnight today only when no batch in
                        // this run was rejected or unreadable.
                        modShare.settingIni.WriteIni("EINVOICE", "SUPPLIER_LAST_UPLOAD_DATE", DateTime.Now.ToString("MM/dd/yyyy") + " 00:00:00");
                    }

                }

            }

            modShare.writeLog(logfile, "================ END ==================");

        }
    
        /// <summary>
        /// Uploads invoices whose EXPORTED flag is not 'T', each with its detail and tax rows
        /// nested inside, and flags accepted ones with EXPORTED 'T'. Each header row costs two more
        /// queries before it joins the batch.
        /// </summary>
        private void uploadEInvoice_Transaction()
        {
            string logfile = modShare.logPath + "\\SYNC_TRANS_" + DateTime.Today.ToString("yyyyMMdd") + ".log";
            modShare.writeLog(logfile, "================ START ==================");

            // trxHeader is the batch being built; trxDetail and trxTax are working lists reused
            // for every header.
            List<transactionHeader> trxHeader = new List<transactionHeader>();
            List<transactionDetail> trxDetail = new List<transactionDetail>();
            List<transactionTax> trxTax = new List<transactionTax>();

            // Unlike the other two uploads, this filters on EXPORTED rather than STATUS; a NULL
            // EXPORTED counts as not sent.
            string sqlTrx = "SELECT * FROM EINVOICE_TRANSACTIONS WHERE COALESCE(EXPORTED,'') <> 'T' AND UPDATED_AT >= '" + Transaction_Last_UploadDate.Replace("'", "''") + "'";
            modShare.writeLog(logfile, ">> QUERY : " + sqlTrx);

            using ( DataTable dtTemp = modFirebirdConn.getData(sqlTrx, modFirebirdConn.fbconEInv) )
            {
                if (dtTemp != null)
                {
                    modShare.writeLog(logfile, "   RECORD : " + dtTemp.Rows.Count.ToString());

                    bool isSuccessResp = true;
                    bool isUpdated = true;

                    foreach (DataRow r1 in dtTemp.Rows)
                    {
                        // The trimmed ID is used in both child queries. The header object stores
                        // the untrimmed value, and responseUpdate uses that value in its UPDATE.
                        string trxID = r1["ID"].ToString().Trim();
                        // Clearing for each header keeps one invoice's children out of the next.
                        // Each header receives copies, so these clears do not empty earlier
                        // headers still waiting in the batch.
                        trxDetail.Clear();
                        trxTax.Clear();

                        // GET DETAILS
                        sqlTrx = "SELECT * FROM EINVOICE_TRANSACTIONS_DETAILS WHERE ID = '" + trxID.Replace("'", "''") + "' ORDER BY SEQNO";
                        // sqlTrx is reused for the child queries after the header query was
                        // already logged. Detail rows arrive in SEQNO order, which becomes their
                        // order in DETAILS.
                        using(DataTable dtDetail = modFirebirdConn.getData(sqlTrx, modFirebirdConn.fbconEInv))
                        {
                            foreach (DataRow r in dtDetail.Rows)
                            {
                                // Only DESCRIPTION and the notes get quote doubling here. Dates
                                // use the same 12-hour format and throw on an empty value, as in
                                // the header.
                                transactionDetail trxD = new transactionDetail
                                {
                                    ID = r["ID"].ToString().Trim(),
                                    SEQNO = r["SEQNO"].ToString().Trim(),
                                    CLASSIFICATION_NO = r["CLASSIFICATION_NO"].ToString().Trim(),
                                    DESCRIPTION = r["DESCRIPTION"].ToString().Trim().Replace("'", "''"),
                                    UNIT_PRICE = r["UNIT_PRICE"].ToString().Trim(),
                                    SUBTOTAL = r["SUBTOTAL"].ToString().Trim(),
                                    PRE_TAX_TOTAL = r["PRE_TAX_TOTAL"].ToString().Trim(),
                                    QUANTITY = r["QUANTITY"].ToString().Trim(),
                                    MEASUREMENT = r["MEASUREMENT"].ToString().Trim(),
                                    DISCOUNT_STATUS = r["DISCOUNT_STATUS"].ToString().Trim(),
                                    DISCOUNT_AMOUNT = r["DISCOUNT_AMOUNT"].ToString().Trim(),
                                    FEE_STATUS = r["FEE_STATUS"].ToString().Trim(),
                                    FEE_RATE = r["FEE_RATE"].ToString().Trim(),
                                    TOTAL_FEE = r["TOTAL_FEE"].ToString().Trim(),
                                    PTC = r["PTC"].ToString().Trim(),
                                    ORIGIN_COUNTRY = r["ORIGIN_COUNTRY"].ToString().Trim(),
                                    TRANSACTION_ID = r["TRANSACTION_ID"].ToString().Trim(),
                                    ORIGINAL_UUID = r["ORIGINAL_UUID"].ToString().Trim(),
                                    ORIGINAL_ID = r["ORIGINAL_ID"].ToString().Trim(),
                                    NOTE1 = r["NOTE1"].ToString().Trim().Replace("'", "''"),
                                    NOTE2 = r["NOTE2"].ToString().Trim().Replace("'", "''"),
                                    NOTE3 = r["NOTE3"].ToString().Trim().Replace("'", "''"),
                                    CREATED_AT = DateTime.Parse(r["CREATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                                    UPDATED_AT = DateTime.Parse(r["UPDATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                                };
                                trxDetail.Add(trxD);
                            }
                        }

                        // GET TAX
                        sqlTrx = "SELECT * FROM EINVOICE_TRANSACTIONS_TAX WHERE ID = '" + trxID.Replace("'", "''") + "' ORDER BY ITEM_SEQNO, SEQNO";
                        // Ordering by ITEM_SEQNO and then SEQNO groups all taxes of one line item
                        // together in TAXS.
                        using(DataTable dtTax = modFirebirdConn.getData(sqlTrx, modFirebirdConn.fbconEInv))
                        {
                            foreach (DataRow r in dtTax.Rows)
                            {
                                // Tax text fields are trimmed but not quote-doubled, unlike the
                                // detail description.
                                transactionTax trxT = new transactionTax
                                {
                                    ID = r["ID"].ToString().Trim(),
                                    ITEM_SEQNO = r["ITEM_SEQNO"].ToString().Trim(),
                                    SEQNO = r["SEQNO"].ToString().Trim(),
                                    TAX_CODE = r["TAX_CODE"].ToString().Trim(),
                                    SUBTOTAL_TAX = r["SUBTOTAL_TAX"].ToString().Trim(),
                                    TOTAL_TAX_PAYMENT = r["TOTAL_TAX_PAYMENT"].ToString().Trim(),
                                    TAX_EXEMPTION_DESCRIPTION = r["TAX_EXEMPTION_DESCRIPTION"].ToString().Trim(),
                                    TAX_EXEMPTION_AMOUNT = r["TAX_EXEMPTION_AMOUNT"].ToString().Trim(),
                                    TAX_RATE = r["TAX_RATE"].ToString().Trim(),
                                    TRANSACTION_ID = r["TRANSACTION_ID"].ToString().Trim(),
                                    CREATED_AT = DateTime.Parse(r["CREATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                                    UPDATED_AT = DateTime.Parse(r["UPDATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                                };
                                trxTax.Add(trxT);
                            }
                        }

                        // Header fields are not trimmed, unlike the buyer and supplier mappings.
                        // Only the bill reference, shipping address and notes get quote doubling.
                        // The three status timestamps are optional: a blank one becomes the fixed
                        // string shown, and a filled one keeps only its date in MM/dd/yyyy.
                        transactionHeader trxH = new transactionHeader
                        {
                            ID = r1["ID"].ToString(),
                            STORE_CODE = r1["STORE_CODE"].ToString(),
                            CUSTOMER_ID = r1["CUSTOMER_ID"].ToString(),
                            SUPPLIER_ID = r1["SUPPLIER_ID"].ToString(),
                            INVOICE_NO = r1["INVOICE_NO"].ToString(),
                            VERSION = r1["VERSION"].ToString(),
                            TYPE_CODE = r1["TYPE_CODE"].ToString(),
                            INVOICE_DATE = r1["INVOICE_DATE"].ToString(),
                            INVOICE_TIME = r1["INVOICE_TIME"].ToString(),
                            CURRENCY_CODE = r1["CURRENCY_CODE"].ToString(),
                            EXCHANGE_RATE = r1["EXCHANGE_RATE"].ToString(),
                            BILLING_CYCLE = r1["BILLING_CYCLE"].ToString(),
                            BILLING_CYCLE_START_DATE = r1["BILLING_CYCLE_START_DATE"].ToString(),
                            BILLING_CYCLE_END_DATE = r1["BILLING_CYCLE_END_DATE"].ToString(),
                            PAYMENT_TYPE = r1["PAYMENT_TYPE"].ToString(),
                            BANK_ACCOUNT_NO = r1["BANK_ACCOUNT_NO"].ToString(),
                            PAYMENT_TERM = r1["PAYMENT_TERM"].ToString(),
                            ADVANCE_PAYMENT = r1["ADVANCE_PAYMENT"].ToString(),
                            ADVANCE_PAYMENT_DATE = r1["ADVANCE_PAYMENT_DATE"].ToString(),
                            ADVANCE_PAYMENT_TIME = r1["ADVANCE_PAYMENT_TIME"].ToString(),
                            ADVANCE_PAYMENT_REF_NO = r1["ADVANCE_PAYMENT_REF_NO"].ToString(),
                            BILL_REF_NO = r1["BILL_REF_NO"].ToString().Replace("'", "''"),
                            SUB_TOTAL = r1["SUB_TOTAL"].ToString(),
                            GRAND_TOTAL = r1["GRAND_TOTAL"].ToString(),
                            TOTAL_PAYMENT = r1["TOTAL_PAYMENT"].ToString(),
                            NET_TOTAL = r1["NET_TOTAL"].ToString(),
                            TOTAL_DISCOUNT = r1["TOTAL_DISCOUNT"].ToString(),
                            TOTAL_FEE = r1["TOTAL_FEE"].ToString(),
                            GRAND_TOTAL_TAX = r1["GRAND_TOTAL_TAX"].ToString(),
                            ROUNDING_AMT = r1["ROUNDING_AMT"].ToString(),
                            EXTRA_DISCOUNT_AMT = r1["EXTRA_DISCOUNT_AMT"].ToString(),
                            EXTRA_DISCOUNT_AMT_DESC = r1["EXTRA_DISCOUNT_AMT_DESC"].ToString(),
                            EXTRA_FEE_AMT = r1["EXTRA_FEE_AMT"].ToString(),
                            EXTRA_FEE_AMT_DESC = r1["EXTRA_FEE_AMT_DESC"].ToString(),
                            SHIP_RECEIVER_NAME = r1["SHIP_RECEIVER_NAME"].ToString(),
                            SHIP_POSTAL_ZONE = r1["SHIP_POSTAL_ZONE"].ToString(),
                            SHIP_COUNTRY_SUBENTITY_CODE = r1["SHIP_COUNTRY_SUBENTITY_CODE"].ToString(),
                            SHIP_COUNTRY_ID_CODE = r1["SHIP_COUNTRY_ID_CODE"].ToString(),
                            SHIP_ADDRESS_LINE1 = r1["SHIP_ADDRESS_LINE1"].ToString().Replace("'", "''"),
                            SHIP_ADDRESS_LINE2 = r1["SHIP_ADDRESS_LINE2"].ToString().Replace("'", "''"),
                            SHIP_ADDRESS_LINE3 = r1["SHIP_ADDRESS_LINE3"].ToString().Replace("'", "''"),
                            SHIP_ID_NO = r1["SHIP_ID_NO"].ToString(),
                            SHIP_ID_TYPE = r1["SHIP_ID_TYPE"].ToString(),
                            CUSTOM_FORM1 = r1["CUSTOM_FORM1"].ToString(),
                            INCOTERMS = r1["INCOTERMS"].ToString(),
                            FTA_DESCRIPTION = r1["FTA_DESCRIPTION"].ToString(),
                            ATIGA_NO = r1["ATIGA_NO"].ToString(),
                            CUSTOM_FORM2 = r1["CUSTOM_FORM2"].ToString(),
                            STATUS = r1["STATUS"].ToString(),
                            VALIDATED = r1["VALIDATED"].ToString(),
                            EXPORTED = r1["EXPORTED"].ToString(),
                            ORIGINAL_TYPE = r1["ORIGINAL_TYPE"].ToString(),
                            TRANSACTION_TYPE = r1["TRANSACTION_TYPE"].ToString(),
                            DOCUMENT_TYPE = r1["DOCUMENT_TYPE"].ToString(),
                            SUBMISSION_ID = r1["SUBMISSION_ID"].ToString(),
                            EINVOICE_ID = r1["EINVOICE_ID"].ToString(),
                            RCPT_COUNT = r1["RCPT_COUNT"].ToString(),
                            NOTE1 = r1["NOTE1"].ToString().Replace("'", "''"),
                            NOTE2 = r1["NOTE2"].ToString().Replace("'", "''"),
                            NOTE3 = r1["NOTE3"].ToString().Replace("'", "''"),
                            UPDATED_BY = r1["UPDATED_BY"].ToString(),
                            CREATED_BY = r1["CREATED_BY"].ToString(),
                            CREATED_AT = DateTime.Parse(r1["CREATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                            UPDATED_AT = DateTime.Parse(r1["UPDATED_AT"].ToString()).ToString("MM/dd/yyyy hh:mm:ss tt"),
                            SUBMISSION_DATETIME = (r1["SUBMISSION_DATETIME"].ToString().Trim().Equals("")) ? "01/01/1900" : DateTime.Parse(r1["SUBMISSION_DATETIME"].ToString()).ToString("MM/dd/yyyy"),
                            RECEIVED_DATETIME = (r1["RECEIVED_DATETIME"].ToString().Trim().Equals("")) ? "01/01/1900" : DateTime.Parse(r1["RECEIVED_DATETIME"].ToString()).ToString("MM/dd/yyyy"),
                            VALIDATED_DATETIME = (r1["VALIDATED_DATETIME"].ToString().Trim().Equals("")) ? "01/01/1900" : DateTime.Parse(r1["VALIDATED_DATETIME"].ToString()).ToString("MM/dd/yyyy"),
                            DETAILS = new List<transactionDetail>(trxDetail),
                            TAXS = new List<transactionTax>(trxTax)
                        };
                        // The header now owns its copied child lists, so trxDetail and trxTax can
                        // be cleared for the next row.
                        trxHeader.Add(trxH);

                        // Check the size to see if need to execute the posting
                        if (trxHeader.Count == MaxPerTransaction)
                        {
                            // Same batching rule as the other uploads: a post at exactly
                            // MaxPerTransaction headers, each carrying its nested details and
                            // taxes.
                            transactions tObj = new transactions
                            {
                                CONNECTION = ConnLocation,
                                TRANSACTIONS = new List<transactionHeader>(trxHeader)
                            };
                            string jsonString = JsonConvert.SerializeObject(tObj, Formatting.Indented);
                            string jsonResponse = callAPI(logfile, TransactionApi, jsonString);

                            // "TRANSACTION" is the exact docType that selects the
                            // EINVOICE_TRANSACTIONS update in responseUpdate.
                            isSuccessResp = responseUpdate<transactionHeader>("TRANSACTION", jsonResponse, trxHeader);
                            if (!isSuccessResp) isUpdated = false;

                            // Cleared only after responseUpdate has finished walking the batch.
                            trxHeader.Clear();
                        }
                    }

                    // Post the remaining transactions
                    if (trxHeader.Count > 0)
                    {
                        // Sends the headers left after the loop, if any.
                        transactions tObj = new transactions
                        {
                            CONNECTION = ConnLocation,
                            TRANSACTIONS = new List<transactionHeader>(trxHeader)
                        };
                        string jsonString = JsonConvert.SerializeObject(tObj, Formatting.Indented);
                        string jsonResponse = callAPI(logfile, TransactionApi, jsonString);

                        isSuccessResp = responseUpdate<transactionHeader>("TRANSACTION", jsonResponse, trxHeader);
                        if (!isSuccessResp) isUpdated = false;
                    }

                    if (isUpdated)
                    {
                        // Moves the transaction watermark to midnight today only when every batch
                        // was fully accepted.
                        modShare.settingIni.WriteIni("EINVOICE", "TRANSACTION_LAST_UPLOAD_DATE", DateTime.Now.ToString("MM/dd/yyyy") + " 00:00:00");
                    }

                }
            }

            modShare.writeLog(logfile, "================ END ==================");
        }

        /// <summary>
        /// Decides whether a batch counts as fully accepted and flags its records in the database.
        /// A "success" status accepts every record. A "fail" status whose message holds a bracketed
        /// key accepts the records sent before that key. Any other reply flags nothing and returns
        /// false.
        /// </summary>
        private bool responseUpdate<T>(string docType, string response, List<T> list)
        {
            bool isAllMarked = true;

            // A reply that modShare.isValidJson rejects flags nothing and counts as a failed
            // batch, so the caller keeps the old watermark.
            if (modShare.isValidJson(response))
            {
                string rejectedKey = "";
                bool isSuccessResp = false;
                resultResponse rObj = JsonConvert.DeserializeObject<resultResponse>(response);
                // Status comparisons are exact and case-sensitive.
                if (rObj.status.Equals("success"))
                {
                    isSuccessResp = true;
                } else if (rObj.status.Equals("fail"))
                {
                    // The lazy group in pattern takes the text inside the first pair of square
                    // brackets. For example, a message containing [C100] and later [C200] gives
                    // C100 as the rejected key.
                    Match m = Regex.Match(rObj.message, pattern);
                    if (m.Success)
                    {
                        rejectedKey = m.Groups[1].Value;
                        // A fail reply with a key still enters the marking loop so that records
                        // before the rejected one get flagged; a fail reply without brackets falls
                        // through and returns false.
                        isSuccessResp = true;
                    }
                }

                if (isSuccessResp)
                {
                    string keyValue = "";
                    string sqlCmd = "";

                    // Walks the records in the order they were sent, which matches the order of
                    // the JSON array.
                    for(int i =0; i < list.Count; i++)
                    {
                        var item = list[i];
                        // The first property named TIN_ID or ID supplies the key: TIN_ID for
                        // buyers and suppliers, ID for transaction headers.
                        var propInfo = item.GetType().GetProperties();
                        foreach(var p in propInfo)
                        {
                            if (p.Name == "TIN_ID" || p.Name == "ID" )
                            {
                                keyValue = p.GetValue(item).ToString();
                                break;
                            }
                        }

                        // Under a "success" reply rejectedKey stays empty, so a record whose key is
                        // empty stops the marking here and makes the batch count as failed.
                        if (keyValue == rejectedKey)
                        {
                            // Stopping here leaves the rejected record and every later one in the
                            // batch unflagged, so the next run selects them again. With keys A, B
                            // and C and rejected key B, only A is flagged and the result is false.
                            isAllMarked = false;
                            break;
                        }

                        // docType picks the table and flag column; a name outside these three
                        // leaves sqlCmd empty, and nothing is run.
                        if (docType.Equals("BUYERS"))
                        {
                            sqlCmd = "UPDATE BUYERS SET STATUS = 'T' WHERE TIN_ID = '" + keyValue.Replace("'", "''") + "'";
                        } else if (docType.Equals("SUPPLIERS"))
                        {
                            sqlCmd = "UPDATE SUPPLIERS SET STATUS = 'T' WHERE TIN_ID = '" + keyValue.Replace("'", "''") + "'";
                        } else if (docType.Equals("TRANSACTION"))
                        {
                            sqlCmd = "UPDATE EINVOICE_TRANSACTIONS SET EXPORTED = 'T' WHERE ID = '" + keyValue.Replace("'", "''") + "'";
                        }

                        // Each accepted record gets its own UPDATE, and the return value of
                        // ExecSQL is not read.
                        if (!sqlCmd.Equals("")) modFirebirdConn.ExecSQL(sqlCmd, modFirebirdConn.fbconEInv);
                    }

                    // True only when the loop reached the end without meeting the rejected key.
                    return isAllMarked;
                } else
                {
                    return false;
                }
            } else
            {
                return false;
            }
        }
    
        /// <summary>
        /// Shape of the API reply; responseUpdate reads only status and message.
        /// </summary>
        public class resultResponse
        {
            public string status { get; set; }
            public string code { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Posts jsonBody to UrlApi plus the endpoint file name and returns the reply body, or an
        /// empty string when the request did not succeed. The base URL is joined with no separator,
        /// so its configured value must end with a slash.
        /// </summary>
        private string callAPI(string logfile, string phpFile, string jsonBody)
        {
            string uri = UrlApi + phpFile;

            // Both the request and the reply are logged in full, so every payload sent ends up in
            // the daily log file.
            modShare.writeLog(logfile, uri + " >> REQUEST: " + jsonBody);
            var client = new RestClient(uri);
            var request= new RestRequest(Method.POST);
            // RestSharp's request-body parameter sends the JSON text raw, using the first argument
            // as its content type.
            request.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
            // In RestSharp, Execute reports HTTP error statuses and transport errors through the
            // response object rather than by throwing.
            var response = client.Execute(request);
            
            modShare.writeLog(logfile, uri + " >> RESPONSE: " + response.Content);

            // The content of a failed request is logged above but not returned, so responseUpdate
            // gets an empty string for that batch.
            if (response.IsSuccessful || response.StatusCode == HttpStatusCode.OK)
            {
                return response.Content;
            } else
            {
                return "";
            }
        }


    }
}
