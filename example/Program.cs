/*
 * Runs as a command-line host for the activities. It parses the arguments into one of four
 * commands and loads or edits an XML settings profile. For the three activity commands it hands a
 * StufExporter, StufImporter or StufGeefZaakDetails the same DocumentProcess, FieldPopulator and
 * console progress sink. Each activity gets its settings from a file through Load before it runs,
 * while the settings command writes the profile back after applying NAME=VALUE assignments. The
 * exit code is 0 on success, 1 on an exception or an import that returns no document, and 2 when
 * the arguments fit no form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using CEActStuf.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;

namespace CEActStuf.Example
{
    /// <summary>
    /// Does the host program's part: keeps the settings, hands the activities a document process,
    /// a field populator and a progress sink, and runs them.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: settings export|import FILE NAME=VALUE...\n" +
            "       export SETTINGS FILE...\n" +
            "       import SETTINGS DOCID ZAAKID TARGET\n" +
            "       details SETTINGS ZAAKID";

        public static int Main(string[] args)
        {
            ConsoleProgress progress = new ConsoleProgress();
            DocumentProcess docProcess = new DocumentProcess();
            FieldPopulator populator = new FieldPopulator();
            try
            {
                // Fewer than two arguments gives a null command, so a lone word such as "export"
                // falls through to the usage text and exit code 2.
                string command = args.Length > 1 ? args[0] : null;
                if (command == "settings" && args.Length > 2 && (args[1] == "export" || args[1] == "import"))
                {
                    // The second argument picks the profile type, so "settings export a.xml Url=x"
                    // edits StufExportSettings kept in a.xml; with no assignments the file is only
                    // loaded, if present, and saved again.
                    EditSettings(args[1] == "export" ? new StufExportSettings() : new StufImportSettings(), args[2], args.Skip(3).ToArray());
                }
                else if (command == "export" && args.Length > 2)
                {
                    foreach (string file in args.Skip(2))
                    {
                        // Each file becomes a document stored under its bare file name, with its
                        // full path as its single medium, and is added to the process before the
                        // exporter is given that process.
                        docProcess.CurrentExportDocumentsAll.Add(new WorkflowDocument(Path.GetFileName(file), new Medium(Path.GetFullPath(file))));
                    }
                    new StufExporter(progress, 1, CancellationToken.None).Execute(docProcess, Load(new StufExportSettings(), args[1]), populator);
                    // The count is read from the list after Execute returns.
                    Console.WriteLine("Exported " + docProcess.CurrentExportDocumentsAll.Count + " document(s)");
                }
                else if (command == "import" && args.Length == 5)
                {
                    // This branch needs exactly five arguments, and the target path is made
                    // absolute before it reaches the importer.
                    WorkflowDocument document = new StufImporter(progress, 1, CancellationToken.None).ExecuteStufImport(docProcess, Load(new StufImportSettings(), args[1]), args[2], args[3], Path.GetFullPath(args[4]), populator);
                    if (document == null)
                    {
                        Console.Error.WriteLine("No document came back for '" + args[2] + "'");
                        return 1;
                    }
                    Console.WriteLine("StoredName: " + document.StoredName);
                    // Only the first medium of the returned document is printed.
                    Console.WriteLine("File: " + document.Media[0].FileName);
                    foreach (ImportField field in document.ImportFields)
                    {
                        Console.WriteLine(field.Name + ": " + field.Value);
                    }
                }
                else if (command == "details" && args.Length == 3)
                {
                    string reply = new StufGeefZaakDetails(progress, 1, CancellationToken.None).ExecuteGeefZaakDetails(docProcess, Load(new StufImportSettings(), args[1]), args[2], populator);
                    Console.WriteLine("Case details: " + reply);
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception, whether from loading settings, from an assignment or from an
                // activity, ends with its message alone and exit code 1, the same code as an
                // import that returns no document.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Fills the instance passed in and returns it, so a fresh profile can be built inline at
        /// the call site; optional is passed as false, and a missing or malformed file throws from
        /// XmlDocument.Load.
        /// </summary>
        private static T Load<T>(T settings, string file) where T : SettingsProfile
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(file);
            settings.LoadFromXml(xml.DocumentElement, false);
            return settings;
        }

        /// <summary>
        /// The host's settings screen: each NAME is a string property of the settings or the name
        /// of a field link.
        /// </summary>
        private static void EditSettings(SettingsProfile settings, string file, string[] assignments)
        {
            // Without an existing file the assignments apply to the freshly constructed profile,
            // and the save below creates the file.
            if (File.Exists(file))
            {
                Load(settings, file);
            }
            foreach (string assignment in assignments)
            {
                // Splitting at the first '=' only keeps any later ones in the value: "Url=a=b"
                // sets Url to "a=b".
                string[] parts = assignment.Split('=', 2);
                if (parts.Length < 2)
                {
                    throw new ArgumentException("Expected NAME=VALUE, got '" + assignment + "'");
                }
                // The property lookup is case-sensitive, and only public string properties are set
                // directly; any other name falls through to the field links.
                PropertyInfo property = settings.GetType().GetProperty(parts[0]);
                if (property != null && property.PropertyType == typeof(string))
                {
                    property.SetValue(settings, parts[1]);
                    continue;
                }
                // dynamic defers GetFieldValue and DocumentContentType to the concrete profile
                // type at run time, since SettingsProfile declares neither.
                dynamic profile = settings;
                // GetFieldValue stops an unknown name with the settings' own message.
                profile.GetFieldValue(parts[0]);
                ICEContentType contentType = profile.DocumentContentType;
                // Unlike the property lookup, this match ignores case, and only the first link
                // with that name is changed.
                contentType.FieldLinks.First(p => p.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase)).Value = parts[1];
            }
            // The file is written once, after every assignment has been applied; an assignment
            // that throws leaves the file as it was.
            XmlDocument xml = new XmlDocument();
            xml.AppendChild(settings.SaveToXml(xml));
            xml.Save(file);
            Console.WriteLine("Saved " + file);
        }
    }
}
