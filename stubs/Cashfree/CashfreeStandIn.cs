// Stand-in for Cashfree's Payment Gateway API (billing), for machines that can't reach it.
// GET .../orders/{order_id} answers in Cashfree's JSON shape; every order is ACTIVE (unpaid).
// Only a test that hosts this class in its own process can mark an order PAID (MarkPaid).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;

namespace CashfreeStandIn
{
    public class CashfreeServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> paid = new ConcurrentDictionary<string, bool>();

        public CashfreeServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void MarkPaid(string orderId) { paid[orderId] = true; }

        public void Stop() { listener.Close(); }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string path = ctx.Request.Url.AbsolutePath;
                int at = path.LastIndexOf("/orders/", StringComparison.Ordinal);
                string body;
                if (ctx.Request.HttpMethod != "GET" || at < 0 || path.Length == at + 8)
                {
                    ctx.Response.StatusCode = 404;
                    body = "{\"code\":\"order_not_found\",\"message\":\"order not found\",\"type\":\"invalid_request_error\"}";
                }
                else
                {
                    string id = Uri.UnescapeDataString(path.Substring(at + 8));
                    // Here any order id gets an ACTIVE order with a fixed amount of 1199.00.
                    // Cashfree answers 404 for unknown ids and reports the order's real amount.
                    body = "{\"cf_order_id\":\"" + (uint)id.GetHashCode() + "\",\"order_id\":\"" + id.Replace("\\", "\\\\").Replace("\"", "\\\"") +
                           "\",\"order_amount\":1199.00,\"order_currency\":\"INR\",\"order_status\":\"" + (paid.ContainsKey(id) ? "PAID" : "ACTIVE") + "\"}";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            new CashfreeServer(port);
            Console.WriteLine("Cashfree stand-in on http://127.0.0.1:" + port + "/pg");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
