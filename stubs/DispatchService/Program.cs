// Stand-in for the maker's web service (DispatchService.asmx, the SOAP service the package's bug
// reports go to): answers SendBugReport on 127.0.0.1 and appends each report to a file.
namespace DispatchService
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// DispatchService.exe &lt;port&gt; &lt;reportsFile&gt;: serves http://127.0.0.1:port/ until stdin
    /// ends or Ctrl-C.
    /// </summary>
    internal static class Program
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNamespace = "http://www.product-site.example/webservices/";

        private static readonly object fileLock = new object();
        private static HttpListener listener;
        private static string reportsFile;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: DispatchService <port> <reportsFile>");
                return 2;
            }
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            reportsFile = Path.GetFullPath(args[1]);

            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Console.WriteLine("Listening on " + prefix + "DispatchService.asmx");

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            new Thread(delegate() { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            listener.Stop();
            return 0;
        }

        private static void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// Answers one request: a SendBugReport SOAP call is written to the reports file and
        /// answered with true; anything else gets 404.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            XmlElement call = null;
            if (context.Request.HttpMethod == "POST")
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
                ns.AddNamespace("soap", SoapNamespace);
                call = request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) as XmlElement;
            }

            if (call == null || call.LocalName != "SendBugReport")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            StringBuilder report = new StringBuilder();
            report.AppendLine("=== Bug report received " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (XmlNode field in call.ChildNodes)
            {
                if (field is XmlElement)
                    report.AppendLine(field.LocalName + ": " + field.InnerText);
            }
            lock (fileLock)
            {
                File.AppendAllText(reportsFile, report.ToString());
            }
            Console.WriteLine("Bug report received");

            string response =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"" + SoapNamespace + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                "<soap:Body><SendBugReportResponse xmlns=\"" + ServiceNamespace + "\"><SendBugReportResult>true</SendBugReportResult></SendBugReportResponse></soap:Body>" +
                "</soap:Envelope>";
            byte[] body = new UTF8Encoding(false).GetBytes(response);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
