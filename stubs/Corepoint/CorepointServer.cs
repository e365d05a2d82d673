// Stand-in for the integration engine: listens on 127.0.0.1, reads the request envelope
// (<request><action/><RequestId/><contents/></request>) posted to /<channel>, routes it to the service of
// its action and answers <response><status/><contents/><error/></response>. It also serves the EPCS audit
// service (RecordAudit) and the prescriber directory (V6R1.eProviderDirectoryRequest.eRxService).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Corepoint
{
    public class CorepointServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly List<XElement> audits = new List<XElement>();

        private readonly List<XElement> directoryUpdates = new List<XElement>();

        public CorepointServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            Signing = new SigningService();
            Vendor = new VendorService(Url);
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public SigningService Signing { get; private set; }

        public VendorService Vendor { get; private set; }

        /// <summary>The eRxAudit entries recorded so far.</summary>
        public List<XElement> Audits
        {
            get { lock (audits) { return audits.ToList(); } }
        }

        /// <summary>The prescriber directory requests received so far.</summary>
        public List<XElement> DirectoryUpdates
        {
            get { lock (directoryUpdates) { return directoryUpdates.ToList(); } }
        }

        /// <summary>
        /// Reads accounts and drugs from an XML file:
        /// &lt;corepoint&gt;&lt;account email="" password="" code="" phoneApproval="true"/&gt;&lt;drug ndc="" schedule="2" name=""/&gt;&lt;/corepoint&gt;
        /// </summary>
        public void LoadData(string path)
        {
            XElement data = XElement.Load(path);
            foreach (XElement account in data.Elements("account"))
            {
                Signing.AddAccount((string)account.Attribute("email"), (string)account.Attribute("password"),
                    (string)account.Attribute("code"), (bool?)account.Attribute("phoneApproval") ?? false);
            }
            foreach (XElement drug in data.Elements("drug"))
            {
                Vendor.AddDrug((string)drug.Attribute("ndc"), (string)drug.Attribute("schedule"), (string)drug.Attribute("name"));
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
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
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string reply;
            string contentType = "text/xml; charset=utf-8";
            try
            {
                if (path.StartsWith("ui/"))
                {
                    reply = Vendor.Page(path.Substring(3), context.Request.HttpMethod == "POST" ? body : null);
                    contentType = "text/html; charset=utf-8";
                }
                else if (path == "audit")
                {
                    reply = new XElement("audits", Audits).ToString();
                }
                else
                {
                    reply = Answer(path, XElement.Parse(body)).ToString();
                }
            }
            catch (Exception ex)
            {
                reply = Response("failure", null, ex.Message).ToString();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement Answer(string channel, XElement request)
        {
            string action = (string)request.Element("action");
            string contents = (string)request.Element("contents") ?? string.Empty;
            switch (action)
            {
                case "RecordAudit":
                    return RecordAudit(contents);
                case "eRxOneTimePassword":
                    return Signing.SignWithOneTimePassword(XElement.Parse(contents));
                case "eRxHIDPhoneAuthentication":
                    return Signing.SignWithPhone(XElement.Parse(contents));
                case "eRxVerifyPublicKey":
                    return Response("success", Signing.VerifyPublicKey(XElement.Parse(contents)), null);
                case "eRxCaldeTro-WS":
                    return Response("success", Vendor.WebService(contents), null);
                case "eRxCaldeTro-UI":
                    return Response("success", Vendor.LaunchUI(contents), null);
                case "V6R1.eProviderDirectoryRequest.eRxService":
                    lock (directoryUpdates)
                    {
                        directoryUpdates.Add(XElement.Parse(contents));
                    }
                    return Response("success", new XElement("results", new XElement("Status", "Updated")), null);
                default:
                    return Response("failure", null, "Unknown action '" + action + "' on channel " + channel);
            }
        }

        /// <summary>Stores each eRxAudit entry it is given.</summary>
        private XElement RecordAudit(string contents)
        {
            List<XElement> entries = XElement.Parse(contents).DescendantsAndSelf("eRxAudit").ToList();
            lock (audits)
            {
                audits.AddRange(entries);
            }
            return Response("success", new XElement("results", new XElement("Recorded", entries.Count)), null);
        }

        /// <summary>The response envelope; contents travel as escaped text.</summary>
        internal static XElement Response(string status, XNode contents, string error, XElement exception = null)
        {
            return new XElement("response",
                new XElement("status", status),
                exception,
                new XElement("contents", contents == null ? string.Empty : contents.ToString()),
                new XElement("error", error ?? string.Empty));
        }
    }
}
