/*
 * Sends a StUF geefZaakdetails SOAP request for one case identifier to a configured endpoint and
 * returns the raw XML reply. ExecuteGeefZaakDetails drives the flow: CreateWebRequest builds a
 * POST with a SOAPAction header and an optional client certificate, and BuildGeefZaakDetails
 * writes the envelope from settings values run through FieldPop. The reply body is then reported
 * through progress and stored as an import batch field. Optional settings are read by reflection,
 * so settings types without those properties fall back to built-in defaults. A server certificate
 * with policy errors is reported and rejected.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActStuf.Settings;

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace CEActStuf
{
    public class StufGeefZaakDetails : IActivity, IDisposable
    {
        protected IProgress<ProgressMessage> progress;
        protected int processId = -1;
        protected CancellationToken ct;

        /// <summary>
        /// BuildGeefZaakDetails calls ConvertText on this, so it must be set before a body is
        /// built; ExecuteGeefZaakDetails assigns it first for that reason.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }

        public StufGeefZaakDetails(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Only stores the populator and reports success; no request is sent here, the network call
        /// happens in ExecuteGeefZaakDetails.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            this.FieldPop = pop;
            return true;
        }

        /// <summary>
        /// Returns the full response body as text; on any failure it reports through progress and
        /// rethrows, so callers always see the exception.
        /// </summary>
        public string ExecuteGeefZaakDetails(IDocumentProcess docProcess, StufImportSettings settings, string zaakId, IFieldPopulator pop)
        {
            this.FieldPop = pop;

            XmlDocument xml = new XmlDocument();

            HttpWebRequest request = this.CreateWebRequest(settings);
            // The handler is attached to this request only; when it returns false the request
            // fails with a WebException raised from GetResponse or GetRequestStream.
            request.ServerCertificateValidationCallback += OnCertificateValidation;

            string requestBody = this.BuildGeefZaakDetails(settings, docProcess, zaakId);
            // Parsing the built body again means malformed XML throws here, before any connection
            // is opened.
            xml.LoadXml(requestBody);

            // Opening and writing the request stream happens outside the try below, so errors
            // raised here propagate without a progress report.
            using (Stream requestStream = request.GetRequestStream())
            {
                xml.Save(requestStream);
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string responseBody = reader.ReadToEnd();

                    this.progress.Report(new ProgressMessage(
                        responseBody,
                        this.processId,
                        ProgressTypes.Information));

                    // The whole SOAP reply, envelope included, is stored unparsed under the field
                    // name StufZaakDetails.
                    docProcess.ImportBatchFields.Add(new ImportField("StufZaakDetails", responseBody));

                    return responseBody;
                }
            }
            catch (WebException wex)
            {
                // A WebException without a response has no HTTP reply to read, so only its message
                // is reported; with a response, such as an HTTP error status carrying a SOAP
                // fault, the reply body is reported instead.
                if (wex.Response == null)
                {
                    this.progress.Report(new ProgressMessage(wex.Message, wex, false, this.processId));
                }
                else
                {
                    using (Stream responseStream = wex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        this.progress.Report(new ProgressMessage(
                            reader.ReadToEnd(),
                            wex,
                            false,
                            this.processId));
                    }
                }

                // The bare throw keeps the original stack trace, and the sibling catch below does
                // not handle it, so it is not reported twice.
                throw;
            }
            catch (Exception ex)
            {
                // String concatenation turns a null InnerException into an empty string, so the
                // message then ends in " - ".
                this.progress.Report(new ProgressMessage(
                    ex.Message + " - " + ex.InnerException,
                    this.processId,
                    ProgressTypes.Error));

                throw;
            }
        }

        private HttpWebRequest CreateWebRequest(StufImportSettings settings)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(settings.EndPointUrl);

            request.ContentType = "text/xml;charset=\"utf-8\"";
            request.Accept = "text/xml";
            request.Method = "POST";

            // The built-in action is used when the settings type has no matching property or that
            // property holds null.
            string soapAction = this.GetSoapAction(settings) ?? "http://www.egem.nl/StUF/sector/zkn/0310/geefZaakdetails_Lv01";
            // Passing the header as a single "Name: value" string lets the collection split it;
            // the action value is wrapped in double quotes.
            request.Headers.Add("SOAPAction: \"" + soapAction + "\"");

            try
            {
                // A certificate is loaded only when a path is set; the password goes straight to
                // the X509Certificate2 constructor.
                if (!string.IsNullOrWhiteSpace(settings.ClientCertificatePath))
                {
                    X509Certificate2 certificate = new X509Certificate2(
                        settings.ClientCertificatePath,
                        settings.ClientCertificatePassword);

                    request.ClientCertificates.Add(certificate);
                }
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is kept; it is not attached as the
                // inner exception.
                throw new Exception(
                    "Error loading certificate '" + settings.ClientCertificatePath + "' : " + ex.Message);
            }

            return request;
        }

        private string GetSoapAction(StufImportSettings settings)
        {
            Type type = settings.GetType();

            // The first property that exists wins even if its value is null. For example, when
            // ZaakDetailsSoapAction exists but is null, SoapAction is never consulted and the
            // caller falls back to the built-in action.
            PropertyInfo prop =
                type.GetProperty("ZaakDetailsSoapAction") ??
                type.GetProperty("SoapAction") ??
                type.GetProperty("GeefZaakDetailsSoapAction");

            if (prop == null)
                return null;

            return prop.GetValue(settings) as string;
        }

        private string BuildGeefZaakDetails(
            StufImportSettings settings,
            IDocumentProcess docProcess,
            string zaakId)
        {
            // Each lookup returns null when the property is missing or not a string, and the ??
            // then supplies the default namespace or element name.
            string zknNamespace = GetStringSetting(settings, "ZknNamespace") ?? "http://www.egem.nl/StUF/sector/zkn/0310";
            string stufNamespace = GetStringSetting(settings, "StufNamespace") ?? "http://www.egem.nl/StUF/StUF0301";

            string requestElement = GetStringSetting(settings, "ZaakDetailsRequestElement") ?? "zakLv01";
            string berichtcode = GetStringSetting(settings, "ZaakDetailsBerichtcode") ?? "Lv01";

            using (MemoryStream ms = new MemoryStream())
            {
                // Passing false omits a byte order mark, so the bytes decoded at the end begin
                // with the XML declaration.
                Encoding encoding = new UTF8Encoding(false);

                using (XmlTextWriter writer = new XmlTextWriter(ms, encoding))
                {
                    writer.WriteStartDocument();

                    // The envelope prefix is part of the element name here, and its namespace is
                    // declared by the explicit xmlns attribute that follows.
                    writer.WriteStartElement("soapenv:Envelope");
                    writer.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

                    writer.WriteStartElement("soapenv", "Header", null);
                    writer.WriteEndElement();

                    writer.WriteStartElement("soapenv", "Body", null);

                    // The request element name comes from settings, so the same writer serves
                    // other StUF request variants; ZKN and StUF prefixes are bound on this element
                    // for all child elements.
                    writer.WriteStartElement("ZKN", requestElement, zknNamespace);
                    writer.WriteAttributeString("xmlns", "ZKN", null, zknNamespace);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);

                    // Elements written with a prefix and a null namespace take the namespace
                    // already bound to that prefix in scope.
                    writer.WriteStartElement("ZKN", "stuurgegevens", null);

                    writer.WriteStartElement("StUF", "berichtcode", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue(berichtcode);
                    writer.WriteEndElement();

                    writer.WriteStartElement("StUF", "zender", null);
                    // Each sender and receiver value is a settings field passed through
                    // ConvertText with the current document process, so it can differ per
                    // document.
                    writer.WriteElementString("StUF", "organisatie", null,
                        this.FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), docProcess));
                    writer.WriteElementString("StUF", "applicatie", null,
                        this.FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), docProcess));
                    writer.WriteEndElement();

                    writer.WriteStartElement("StUF", "ontvanger", null);
                    writer.WriteElementString("StUF", "organisatie", null,
                        this.FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), docProcess));
                    writer.WriteElementString("StUF", "applicatie", null,
                        this.FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), docProcess));
                    writer.WriteElementString("StUF", "administratie", null,
                        this.FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), docProcess));
                    writer.WriteEndElement();

                    // A fresh GUID per call makes every message reference unique; the time stamp
                    // is local time as 17 digits: year, month, day, hour, minute, second and
                    // milliseconds.
                    writer.WriteElementString("StUF", "referentienummer", null, Guid.NewGuid().ToString());
                    writer.WriteElementString("StUF", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    writer.WriteStartElement("StUF", "entiteittype", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue("ZAK");
                    writer.WriteEndElement();

                    writer.WriteEndElement(); // stuurgegevens

                    // Query parameters are fixed: sortering 0 and three indicators written as
                    // "false".
                    writer.WriteStartElement("ZKN", "parameters", null);

                    writer.WriteStartElement("StUF", "sortering", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue(0);
                    writer.WriteEndElement();

                    writer.WriteStartElement("StUF", "indicatorVervolgvraag", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue(false);
                    writer.WriteEndElement();

                    writer.WriteStartElement("StUF", "indicatorAfnemerIndicatie", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue(false);
                    writer.WriteEndElement();

                    writer.WriteStartElement("StUF", "indicatorAantal", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteValue(false);
                    writer.WriteEndElement();

                    writer.WriteEndElement(); // parameters

                    // Selects the case by its identificatie; a null zaakId makes
                    // WriteElementString write an empty element.
                    writer.WriteStartElement("ZKN", "gelijk", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteAttributeString("StUF", "entiteittype", null, "ZAK");
                    writer.WriteElementString("ZKN", "identificatie", null, zaakId);
                    writer.WriteEndElement();

                    // The scope object is fixed, with StUF:scope set to "alles" for entity type
                    // ZAK.
                    writer.WriteStartElement("ZKN", "scope", null);
                    writer.WriteStartElement("ZKN", "object", null);
                    writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                    writer.WriteAttributeString("StUF", "entiteittype", null, "ZAK");
                    writer.WriteAttributeString("StUF", "scope", null, "alles");
                    writer.WriteEndElement();
                    writer.WriteEndElement(); // scope

                    writer.WriteEndElement(); // requestElement
                    writer.WriteEndElement(); // Body
                    writer.WriteEndElement(); // Envelope
                }

                // Disposing the writer flushed and closed the stream, but MemoryStream.ToArray
                // still returns its contents after closing.
                string xml = Encoding.UTF8.GetString(ms.ToArray());

                XmlDocument doc = new XmlDocument();
                // Round-tripping through XmlDocument throws XmlException if the written text is
                // not well formed and returns it as one string via OuterXml.
                doc.LoadXml(xml);

                return doc.OuterXml;
            }
        }

        /// <summary>
        /// Returns null both when the property is absent and when its value is not a string,
        /// because of the as cast.
        /// </summary>
        private static string GetStringSetting(StufImportSettings settings, string propertyName)
        {
            PropertyInfo prop = settings.GetType().GetProperty(propertyName);
            if (prop == null)
                return null;

            return prop.GetValue(settings) as string;
        }

        /// <summary>
        /// Returns true only when SslPolicyErrors is None; otherwise the subject, issuer, hash, key
        /// and serial of the server certificate are reported as an error before rejecting it.
        /// </summary>
        private bool OnCertificateValidation(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Server certificate validation failed: ");
                sb.AppendLine($"Subject: {certificate.Subject}");
                sb.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
                sb.AppendLine($"Issuer: {certificate.Issuer}");
                sb.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
                sb.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
                sb.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
                sb.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
                sb.AppendLine($"SSL policy errors: {errors}");

                this.progress.Report(new ProgressMessage(
                    sb.ToString(),
                    this.processId,
                    ProgressTypes.Error));
            }

            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
