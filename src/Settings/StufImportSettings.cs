/*
 * Keeps the settings for one StUF document import: the endpoint URL, an optional client
 * certificate with its password, and a document content type whose field links supply the sender
 * and receiver values of the request. The constructor seeds six links by name. LoadFromXml then
 * overwrites only the values of links whose names match those seeds, and GetFieldValue reads them
 * back by name for the request builder. The certificate password is stored encrypted and is
 * decrypted on load, using a key from PasswordEncryptor.GenerateAPassKey.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEActStuf.Settings
{
    [Serializable]
    public class StufImportSettings : SettingsProfile, IValidate, IMigrate
    {
        public StufImportSettings()
        {
            this.DocumentContentType = new CEContentType();
            this.DocumentContentType.FieldLinks.Add(new FieldLink("Zender.Organisatie", ""));
            this.DocumentContentType.FieldLinks.Add(new FieldLink("Zender.Applicatie", ""));
            this.DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Organisatie", ""));
            this.DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Applicatie", ""));
            this.DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Administratie", ""));
            // DocIdentificatie is the only seeded link with a non-empty value, so it is the only
            // default that SaveToXml writes before any value is configured.
            this.DocumentContentType.FieldLinks.Add(new FieldLink("DocIdentificatie", "<Loaded from API>"));
        }
        public string EndPointUrl { get; set; }
        public string ClientCertificatePath { get; set; }
        public string ClientCertificatePassword { get; set; }
        public ICEContentType DocumentContentType { get; set; }

        public string GetFieldValue(string name)
        {
            // Matching ignores case, so "zender.organisatie" finds Zender.Organisatie. When no
            // link matches, First throws, and the caller gets an exception that names the missing
            // mapping.
            try { return DocumentContentType.FieldLinks.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value; }
            catch (Exception) { throw new Exception("Field mapping '" + name + "' does not exist"); }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement eleSettings = xml.CreateElement(this.GetType().FullName);
            eleSettings = base.SaveBaseToXml(xml, eleSettings);

            XmlElement setting = xml.CreateElement("ClientCertificatePath");
            setting.InnerText = this.ClientCertificatePath;
            eleSettings.AppendChild(setting);

            setting = xml.CreateElement("ClientCertificatePassword");
            // Save and load must derive the key from the same input, or the stored password will
            // not decrypt.
            string key = PasswordEncryptor.GenerateAPassKey("PASS_KEY_PLACEHOLDER");
            setting.InnerText = PasswordEncryptor.Encrypt(this.ClientCertificatePassword, key);
            eleSettings.AppendChild(setting);

            setting = xml.CreateElement("EndPointUrl");
            setting.InnerText = this.EndPointUrl;
            eleSettings.AppendChild(setting);

            //elements
            eleSettings.AppendChild(this.DocumentContentType.SaveToXml(xml, "DocumentContentType"));

            return eleSettings;
        }
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);
            this.EndPointUrl = SettingsLoader.LoadString(xnMain, "EndPointUrl", optional);
            this.ClientCertificatePath = SettingsLoader.LoadString(xnMain, "ClientCertificatePath", optional);
            var key = PasswordEncryptor.GenerateAPassKey("PASS_KEY_PLACEHOLDER");
            this.ClientCertificatePassword = PasswordEncryptor.Decrypt(SettingsLoader.LoadString(xnMain, "ClientCertificatePassword", optional), key, false);

            // The saved links are loaded into a separate instance so they can be merged by name.
            // For example, a saved Zender.Applicatie with value X replaces the empty default, and
            // a saved link with an unknown name is dropped. Defaults that are missing from the
            // file keep their constructor values.
            var docSettings = new CEContentType().LoadFromXml(xnMain, optional, "DocumentContentType");
            foreach (var field in docSettings.FieldLinks)
            {
                var link = this.DocumentContentType.FieldLinks.FirstOrDefault(p => p.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                if (link != null) { link.Value = field.Value; }
            }

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = new List<ValidateResult>();

            return ret;
        }

        public override void Migrate(ConfigMigration migration)
        {
        }
    }
}
