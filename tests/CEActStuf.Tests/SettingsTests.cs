/*
 * Saves export and import settings with SaveToXml, loads them into a new instance with LoadFromXml
 * and compares the results. The tests check that the client certificate password does not appear
 * as plain text in the saved XML yet comes back unchanged, that endpoints, paths and field links
 * survive, and how field lookups behave after loading. For export settings, empty or untouched
 * links are expected to read back as their defaults; for import settings, a link the settings do
 * not know is written out but cannot be read back.
 */
using System;
using System.Xml;
using CEActStuf.Settings;
using CECommon.Structures;
using Xunit;

namespace CEActStuf.Tests
{
    /// <summary>
    /// Saves settings to XML and loads them into a new instance, as the host does.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The element SaveToXml returns is appended to a new XmlDocument, so it becomes, and is
        /// returned as, the document element.
        /// </summary>
        private static XmlElement Save(CECommon.Settings.SettingsProfile settings)
        {
            XmlDocument xml = new XmlDocument();
            xml.AppendChild(settings.SaveToXml(xml));
            return xml.DocumentElement;
        }

        [Fact]
        public void ExportSettingsRoundTripEncryptsPasswordAndKeepsDefaultsOfEmptyLinks()
        {
            StufExportSettings settings = new StufExportSettings();
            settings.EndPointUrlDi02 = "http://127.0.0.1:8080/di02";
            settings.EndPointUrlEdcLk01 = "http://127.0.0.1:8080/lk01";
            settings.ClientCertificatePath = "/tmp/client.pfx";
            settings.ClientCertificatePassword = "s3cret-Passw0rd";
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "Zender.Organisatie").Value = "Gemeente";
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "ZaakIdentificatie").Value = "ZAAK-1";
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "Object.Titel").Value = "Brief";
            // An empty value is set here so the loaded instance can be checked to fall back to the
            // default format.
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "Object.Formaat").Value = "";

            XmlElement saved = Save(settings);
            StufExportSettings loaded = new StufExportSettings();
            loaded.LoadFromXml(saved, false);

            // The password must not appear literally in the saved XML, yet LoadFromXml must
            // restore it exactly.
            Assert.DoesNotContain("s3cret-Passw0rd", saved.OuterXml);
            Assert.Equal("http://127.0.0.1:8080/di02", loaded.EndPointUrlDi02);
            Assert.Equal("http://127.0.0.1:8080/lk01", loaded.EndPointUrlEdcLk01);
            Assert.Equal("/tmp/client.pfx", loaded.ClientCertificatePath);
            Assert.Equal("s3cret-Passw0rd", loaded.ClientCertificatePassword);
            // The lower-case name differs from the stored "Zender.Organisatie", so the lookup is
            // expected to ignore case.
            Assert.Equal("Gemeente", loaded.GetFieldValue("zender.organisatie"));
            Assert.Equal("ZAAK-1", loaded.GetFieldValue("ZaakIdentificatie"));
            Assert.Equal("Brief", loaded.GetFieldValue("Object.Titel"));
            // Object.CreatieDatum was never set, so its default date template is expected after
            // loading.
            Assert.Equal("{CECurrentDate[yyyyMMdd]}", loaded.GetFieldValue("Object.CreatieDatum"));
            Assert.Equal("Application/pdf", loaded.GetFieldValue("Object.Formaat"));
        }

        [Fact]
        public void ImportSettingsRoundTripIgnoresUnknownLinks()
        {
            StufImportSettings settings = new StufImportSettings();
            settings.EndPointUrl = "http://127.0.0.1:8080/lv01";
            settings.ClientCertificatePath = "/tmp/client.pfx";
            settings.ClientCertificatePassword = "import-pass";
            settings.DocumentContentType.FieldLinks.Find(p => p.Name == "Ontvanger.Applicatie").Value = "ZKN";
            // A link name that import settings do not define, added to check how saving and
            // loading treat it.
            settings.DocumentContentType.FieldLinks.Add(new FieldLink("Unknown.Link", "value"));

            XmlElement saved = Save(settings);
            StufImportSettings loaded = new StufImportSettings();
            loaded.LoadFromXml(saved, false);

            // The unknown link is written to the XML but is not available after loading.
            Assert.Contains("Unknown.Link", saved.OuterXml);
            Assert.DoesNotContain("import-pass", saved.OuterXml);
            Assert.Equal("http://127.0.0.1:8080/lv01", loaded.EndPointUrl);
            Assert.Equal("/tmp/client.pfx", loaded.ClientCertificatePath);
            Assert.Equal("import-pass", loaded.ClientCertificatePassword);
            Assert.Equal("ZKN", loaded.GetFieldValue("Ontvanger.Applicatie"));
            // DocIdentificatie was not changed and keeps its default value.
            Assert.Equal("<Loaded from API>", loaded.GetFieldValue("DocIdentificatie"));
            // Asking for a link that is not defined throws a plain Exception naming the link.
            Exception error = Assert.Throws<Exception>(() => loaded.GetFieldValue("Unknown.Link"));
            Assert.Equal("Field mapping 'Unknown.Link' does not exist", error.Message);
        }
    }
}
