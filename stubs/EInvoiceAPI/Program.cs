// Stand-in for the e-invoicing web service, which can't be had here. It takes the batches that
// EInvoice.exe posts to buyer.php, supplier.php and einvoiceTrx.php under /EInvoiceAPI/ on
// 127.0.0.1, checks the records in order, keeps those it accepts in memory per CONNECTION and
// answers {"status", "code", "message"}. Start: mono EInvoiceAPI.exe [port], 8081 by default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace EInvoiceAPI
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 8081);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the port until the listener is stopped, with records kept for this listener only.
        /// </summary>
        public static HttpListener Start(int port)
        {
            var kept = new Dictionary<string, HashSet<string>>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/EInvoiceAPI/");
            listener.Start();
            Console.WriteLine("e-invoicing stand-in on http://127.0.0.1:" + port + "/EInvoiceAPI/");
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { break; }
                    lock (kept) Handle(ctx, kept);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(HttpListenerContext ctx, Dictionary<string, HashSet<string>> kept)
        {
            string file = Path.GetFileName(ctx.Request.Url.AbsolutePath);
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int httpStatus = 200;
            string status, message;
            try
            {
                JObject batch = JObject.Parse(body);
                string conn = (string)batch["CONNECTION"] ?? "";
                HashSet<string> buyers = Kept(kept, "BUYERS " + conn), suppliers = Kept(kept, "SUPPLIERS " + conn);
                if (file == "buyer.php")
                    message = Check(batch["BUYERS"], "TIN_ID", buyers, Party, out status);
                else if (file == "supplier.php")
                    message = Check(batch["SUPPLIERS"], "TIN_ID", suppliers, Party, out status);
                else if (file == "einvoiceTrx.php")
                    message = Check(batch["TRANSACTIONS"], "ID", Kept(kept, "TRANSACTIONS " + conn), r =>
                        !buyers.Contains((string)r["CUSTOMER_ID"] ?? "") ? "CUSTOMER_ID is not a buyer"
                        : !suppliers.Contains((string)r["SUPPLIER_ID"] ?? "") ? "SUPPLIER_ID is not a supplier" : null, out status);
                else
                {
                    httpStatus = 404;
                    status = "error";
                    message = "unknown file " + file;
                }
            } catch (JsonException ex)
            {
                httpStatus = 400;
                status = "error";
                message = "body is not JSON: " + ex.Message;
            }

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + file + " " + status + ": " + message);
            byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { status, code = httpStatus.ToString(), message }));
            ctx.Response.StatusCode = httpStatus;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }

        static HashSet<string> Kept(Dictionary<string, HashSet<string>> kept, string name)
        {
            if (!kept.ContainsKey(name)) kept[name] = new HashSet<string>();
            return kept[name];
        }

        static string Party(JToken r)
        {
            if (string.IsNullOrWhiteSpace((string)r["TIN_ID"])) return "TIN_ID is empty";
            return string.IsNullOrWhiteSpace((string)r["REGISTRATION_NAME1"]) ? "REGISTRATION_NAME1 is empty" : null;
        }

        /// <summary>
        /// Keeps the records in order until the first that reject gives a reason for, and says which.
        /// </summary>
        static string Check(JToken records, string key, HashSet<string> kept, Func<JToken, string> reject, out string status)
        {
            var keys = new List<string>();
            foreach (JToken r in records ?? new JArray())
            {
                string id = (string)r[key] ?? "";
                string reason = reject(r);
                if (reason != null)
                {
                    status = "fail";
                    return "kept " + keys.Count + " [" + id + "] rejected: " + reason;
                }
                kept.Add(id);
                keys.Add(id);
            }
            status = "success";
            return "kept " + keys.Count + ": " + string.Join(", ", keys);
        }
    }
}
