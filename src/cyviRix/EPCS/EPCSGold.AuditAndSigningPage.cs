/*
 * Sends EPCS audit records to a remote audit service and builds a self-submitting HTML page that
 * launches UI signing. AuditEntryEPCSGold wraps the caller's audit XML in a request envelope and
 * sends it synchronously through the Corepoint client. It then logs the exchange, checks the
 * reply's status and turns every failure into an EPCSNetAuditException. GeneratePostHTML renders
 * the signing form, and GenerateBase64SigningUrl packs that page into a base64 data URL.
 */
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Text;
using AppService.Core.Models.EPCS;
using CaldeTro;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// Relies on _customerNumber, _corepointClientUtil and _serverContext from the rest of the
        /// partial class, and returns normally only when the service replies with status success.
        /// </summary>
        private void AuditEntryEPCSGold(XDocument auditXML)
        {
            try
            {
                // Checked first so that no request is sent when the customer number is missing.
                if (string.IsNullOrEmpty(_customerNumber))
                {
                    throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");
                }

                // The audit XML travels as escaped text inside contents, not as child elements, so
                // the service receives it as one string.
                XDocument netAuditRequest = XDocument.Parse("<request/>");
                netAuditRequest.Root.Add(
                    new XElement("action", "RecordAudit"),
                    new XElement("RequestId", Guid.NewGuid().ToString()),
                    new XElement("contents", auditXML.ToString())
                    );

                // Forward the audit message to the Net/Audit Service over the proxy.
                string messageReturn = _corepointClientUtil.SendSyncCorepointMessage(
                    _serverContext,
                    "eRxAuditRecord",
                    netAuditRequest.ToString()
                    );

                // Logged before the reply is parsed, so even an unparseable reply is recorded.
                LogCorepointSync(
                    _serverContext,
                    "eRxAuditRecord",
                    "EPCSGold",
                    netAuditRequest.ToString(),
                    messageReturn
                    );

                XDocument response;
                // A non-XML reply, including an empty string, fails parsing here and is reported
                // with the raw reply text.
                try
                {
                    response = XDocument.Parse(messageReturn);
                }
                catch (Exception)
                {
                    throw new EPCSNetAuditException("Exception in processing response: " + messageReturn);
                }

                // A missing status element yields the empty default, which counts as a failure
                // just like any value other than success.
                if (XUtil.GetElementValue(response, "//response/status", string.Empty) != "success")
                {
                    throw new EPCSGoldException("Error in writing to EPCS Audit log.  " + XUtil.GetElementValue(response, "//response/contents", string.Empty) + " : " + XUtil.GetElementValue(response, "//response/error", string.Empty));
                }
            }
            catch (Exception ex)
            {
                // Every exception from the block, including the ones thrown above, leaves as
                // EPCSNetAuditException carrying only the message text.
                throw new EPCSNetAuditException(ex.Message);
            }
        }
        /// <summary>
        /// Returns a data URL that, when opened, posts the signing form by itself. The page is
        /// encoded as UTF-8.
        /// </summary>
        public static string GenerateBase64SigningUrl(EpcsUIResponse response)
        {
            var urlBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(GeneratePostHTML(response)));
            return "data:text/html;charset=utf-8;base64," + urlBase64;
        }
        /// <summary>
        /// Builds a page whose script submits the form on load, posting each FormVariables entry as
        /// a hidden field to response.URL.
        /// </summary>
        public static string GeneratePostHTML(EpcsUIResponse response)
        {
            var sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append("<head>");
            sb.Append("<title>Launch EPCS Gold UI Signing</title>");
            sb.Append("</head>");
            sb.Append("<body>");
            sb.Append("<h1></h1>");
            sb.Append(string.Format("<form name='LaunchUISigning' id='LaunchUISigning' action='{0}' method='post'>", response.URL));
            foreach (var variable in response.FormVariables)
            {
                // Names and values go into single-quoted attributes, so & is escaped first, which
                // keeps the &apos; added next from being escaped again; for example O'Brien & Co
                // becomes O&apos;Brien &amp; Co.
                sb.Append(string.Format("<input type='hidden' name='{0}' value='{1}' />", variable.Name.Replace("&", "&amp;").Replace("'", "&apos;"), variable.Value.Replace("&", "&amp;").Replace("'", "&apos;")));
            }
            sb.Append("</form>");
            // Placed after the form, so getElementById finds it when the script runs during
            // parsing.
            sb.Append("<script>");
            sb.Append("document.getElementById('LaunchUISigning').submit()");
            sb.Append("</script>");
            sb.Append("</body>");
            sb.Append("</html>");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Raised for audit-write failures; inside AuditEntryEPCSGold it is rewrapped as
    /// EPCSNetAuditException before it reaches callers.
    /// </summary>
    public class EPCSGoldException : Exception
    {
        public EPCSGoldException(string msg) : base(msg)
        {
        }
    }
}
