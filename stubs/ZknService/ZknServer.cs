// Stand-in for the StUF-ZKN 0310 case system that the plug-in talks to: an HTTP service on
// loopback that keeps what it receives in memory until it stops.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ZknService
{
    /// <summary>
    /// Answers Di02, edcLk01, edcLv01 and zakLv01 by the local name of the first element in the SOAP
    /// Body, so one URL serves every endpoint setting.
    /// </summary>
    public class ZknServer
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ZknNamespace = "http://www.egem.nl/StUF/sector/zkn/0310";
        private const string StufNamespace = "http://www.egem.nl/StUF/StUF0301";
        private const string XmlMimeNamespace = "http://www.w3.org/2005/05/xmlmime";

        private static readonly string[] MetadataElements =
        {
            "dct.omschrijving", "dct.categorie", "creatiedatum", "ontvangstdatum", "titel", "beschrijving", "formaat",
            "taal", "versie", "status", "verzenddatum", "vertrouwelijkAanduiding", "auteur"
        };

        private readonly HttpListener listener = new HttpListener();
        private Thread thread;
        private int lastIdentifier;

        public ZknServer(string prefix)
        {
            this.listener.Prefixes.Add(prefix);
            this.Documents = new ConcurrentDictionary<string, StoredDocument>();
        }

        /// <summary>
        /// The documents received, by their identificatie.
        /// </summary>
        public ConcurrentDictionary<string, StoredDocument> Documents { get; }

        public void Start()
        {
            this.listener.Start();
            this.thread = new Thread(this.Serve) { IsBackground = true };
            this.thread.Start();
        }

        public void Stop()
        {
            this.listener.Close();
            this.thread.Join();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                    return;
                }
                this.Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            XmlElement message = null;
            XmlElement stuurgegevens = null;
            string reply;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                message = Child(Child(request.DocumentElement, "Body"), null);
                stuurgegevens = Child(message, "stuurgegevens");
                switch (message.LocalName)
                {
                    case "genereerDocumentIdentificatie_Di02":
                        reply = this.GenerateIdentifier(stuurgegevens);
                        break;
                    case "edcLk01":
                        reply = this.StoreDocument(message, stuurgegevens);
                        break;
                    case "edcLv01":
                        reply = this.ReadDocument(message, stuurgegevens);
                        break;
                    case "zakLv01":
                        reply = this.ReadCase(message, stuurgegevens);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown message '" + message.LocalName + "'");
                }
            }
            catch (Exception ex)
            {
                // A refused kennisgeving is answered with Fo03, anything else with Fo02.
                context.Response.StatusCode = 500;
                reply = Fault(message?.LocalName == "edcLk01" ? "Fo03" : "Fo02", ex.Message, stuurgegevens);
            }

            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Du02 with a new identifier; the reply ends in Envelope, Body, Du02, document,
        /// identificatie, the chain that the exporter walks by LastChild.
        /// </summary>
        private string GenerateIdentifier(XmlElement stuurgegevens)
        {
            // Identifiers come from an in-memory counter, so they restart at DOC000001 each time
            // the service starts and repeat across runs, which a case system that keeps its
            // records does not do.
            string identifier = "DOC" + Interlocked.Increment(ref this.lastIdentifier).ToString("D6");
            return Envelope(writer => WriteMessage(writer, "genereerDocumentIdentificatie_Du02", ZknNamespace, "Du02", stuurgegevens, () =>
            {
                writer.WriteStartElement("document", ZknNamespace);
                writer.WriteAttributeString("entiteittype", StufNamespace, "EDC");
                writer.WriteElementString("identificatie", ZknNamespace, identifier);
                writer.WriteEndElement();
            }));
        }

        private string StoreDocument(XmlElement message, XmlElement stuurgegevens)
        {
            XmlElement documentObject = Child(message, "object");
            StoredDocument document = new StoredDocument();
            document.Identificatie = Child(documentObject, "identificatie").InnerText;
            document.ZaakIdentificatie = Child(Child(Child(documentObject, "isRelevantVoor"), "gerelateerde"), "identificatie")?.InnerText;
            // Only a non-empty case identificatie is required; the case itself is not looked up,
            // because this stub keeps no cases apart from the documents that name them.
            if (string.IsNullOrWhiteSpace(document.ZaakIdentificatie))
            {
                throw new InvalidOperationException("Document '" + document.Identificatie + "' is not linked to a case: isRelevantVoor holds no zaak identificatie");
            }
            // Elements outside the fixed metadata list are dropped, and isRelevantVoor is the only
            // relation read.
            foreach (XmlElement element in documentObject.ChildNodes.OfType<XmlElement>().Where(e => MetadataElements.Contains(e.LocalName)))
            {
                document.Metadata[element.LocalName] = element.InnerText;
            }
            XmlElement inhoud = Child(documentObject, "inhoud");
            document.Bestandsnaam = inhoud.GetAttribute("bestandsnaam", StufNamespace);
            document.ContentType = inhoud.GetAttribute("contentType", XmlMimeNamespace);
            document.Content = Convert.FromBase64String(inhoud.InnerText);
            // The mutatiesoort of the kennisgeving is never read, so a second edcLk01 with the
            // same identificatie replaces the stored document with no fault.
            this.Documents[document.Identificatie] = document;

            return Envelope(writer => WriteMessage(writer, "Bv03Bericht", StufNamespace, "Bv03", stuurgegevens, () => { }));
        }

        /// <summary>
        /// edcLa01 with the document that gelijk names, unprefixed in the zkn namespace, or an empty
        /// antwoord when it is not stored.
        /// </summary>
        private string ReadDocument(XmlElement message, XmlElement stuurgegevens)
        {
            this.Documents.TryGetValue(Child(Child(message, "gelijk"), "identificatie").InnerText, out StoredDocument document);
            return Envelope(writer => WriteMessage(writer, "edcLa01", ZknNamespace, "La01", stuurgegevens, () =>
            {
                writer.WriteStartElement("antwoord", ZknNamespace);
                if (document != null)
                {
                    writer.WriteStartElement("object", ZknNamespace);
                    writer.WriteAttributeString("entiteittype", StufNamespace, "EDC");
                    writer.WriteElementString("identificatie", ZknNamespace, document.Identificatie);
                    foreach (string name in MetadataElements)
                    {
                        writer.WriteElementString(name, ZknNamespace, document.Metadata.GetValueOrDefault(name, string.Empty));
                    }
                    writer.WriteStartElement("inhoud", ZknNamespace);
                    writer.WriteAttributeString("xmlns", "d5p1", null, StufNamespace);
                    writer.WriteAttributeString("d5p1", "bestandsnaam", StufNamespace, document.Bestandsnaam);
                    writer.WriteAttributeString("xmlns", "d6p1", null, XmlMimeNamespace);
                    writer.WriteAttributeString("d6p1", "contentType", XmlMimeNamespace, document.ContentType);
                    writer.WriteString(Convert.ToBase64String(document.Content));
                    writer.WriteEndElement();
                    WriteRelation(writer, "isRelevantVoor", "EDCZAK", "ZAK", document.ZaakIdentificatie, null);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }));
        }

        /// <summary>
        /// zakLa01 with the case that gelijk names and a related EDC for each of its documents; the
        /// service knows a case only through its documents.
        /// </summary>
        private string ReadCase(XmlElement message, XmlElement stuurgegevens)
        {
            string zaakIdentificatie = Child(Child(message, "gelijk"), "identificatie").InnerText;
            StoredDocument[] documents = this.Documents.Values.Where(d => d.ZaakIdentificatie == zaakIdentificatie).OrderBy(d => d.Identificatie).ToArray();
            return Envelope(writer => WriteMessage(writer, "zakLa01", ZknNamespace, "La01", stuurgegevens, () =>
            {
                writer.WriteStartElement("antwoord", ZknNamespace);
                if (documents.Length > 0)
                {
                    writer.WriteStartElement("object", ZknNamespace);
                    writer.WriteAttributeString("entiteittype", StufNamespace, "ZAK");
                    writer.WriteElementString("identificatie", ZknNamespace, zaakIdentificatie);
                    foreach (StoredDocument document in documents)
                    {
                        WriteRelation(writer, "heeftRelevant", "ZAKEDC", "EDC", document.Identificatie, document.Metadata.GetValueOrDefault("titel"));
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }));
        }

        private static string Fault(string berichtcode, string reason, XmlElement stuurgegevens)
        {
            return Envelope(writer =>
            {
                writer.WriteStartElement("Fault", SoapNamespace);
                writer.WriteElementString("faultcode", string.Empty, "soapenv:Client");
                writer.WriteElementString("faultstring", string.Empty, reason);
                writer.WriteStartElement("detail", string.Empty);
                WriteMessage(writer, berichtcode + "Bericht", StufNamespace, berichtcode, stuurgegevens, () =>
                {
                    writer.WriteStartElement("body", StufNamespace);
                    writer.WriteElementString("omschrijving", StufNamespace, reason);
                    writer.WriteEndElement();
                });
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        /// <summary>
        /// A SOAP envelope with a Body and no Header, declaring zkn as the default namespace.
        /// </summary>
        private static string Envelope(Action<XmlWriter> writeBody)
        {
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soapenv", "Envelope", SoapNamespace);
                writer.WriteAttributeString("xmlns", "StUF", null, StufNamespace);
                writer.WriteAttributeString("xmlns", ZknNamespace);
                writer.WriteStartElement("Body", SoapNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// A message element with the stuurgegevens of the reply: zender and ontvanger swapped, the
        /// request's referentienummer as crossRefnummer.
        /// </summary>
        private static void WriteMessage(XmlWriter writer, string name, string messageNamespace, string berichtcode, XmlElement request, Action writeContent)
        {
            writer.WriteStartElement(name, messageNamespace);
            writer.WriteStartElement("stuurgegevens", messageNamespace);
            writer.WriteElementString("berichtcode", StufNamespace, berichtcode);
            WriteParty(writer, "zender", Child(request, "ontvanger"));
            WriteParty(writer, "ontvanger", Child(request, "zender"));
            writer.WriteElementString("referentienummer", StufNamespace, Guid.NewGuid().ToString());
            writer.WriteElementString("tijdstipBericht", StufNamespace, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            writer.WriteElementString("crossRefnummer", StufNamespace, Child(request, "referentienummer")?.InnerText);
            writer.WriteEndElement();
            writeContent();
            writer.WriteEndElement();
        }

        private static void WriteParty(XmlWriter writer, string name, XmlElement party)
        {
            writer.WriteStartElement(name, StufNamespace);
            foreach (XmlElement element in party?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
            {
                writer.WriteElementString(element.LocalName, StufNamespace, element.InnerText);
            }
            writer.WriteEndElement();
        }

        private static void WriteRelation(XmlWriter writer, string name, string relationType, string relatedType, string identificatie, string titel)
        {
            writer.WriteStartElement(name, ZknNamespace);
            writer.WriteAttributeString("entiteittype", StufNamespace, relationType);
            writer.WriteStartElement("gerelateerde", ZknNamespace);
            writer.WriteAttributeString("entiteittype", StufNamespace, relatedType);
            writer.WriteElementString("identificatie", ZknNamespace, identificatie);
            if (titel != null)
            {
                writer.WriteElementString("titel", ZknNamespace, titel);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// The first child element with that local name (any name when null), or null.
        /// </summary>
        private static XmlElement Child(XmlElement parent, string localName)
        {
            return parent?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => localName == null || e.LocalName == localName);
        }
    }
}
