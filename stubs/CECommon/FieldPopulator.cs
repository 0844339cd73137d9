// Stand-in for the host program's field populator, which it hands to the activities.
using System;
using System.IO;
using System.Text.RegularExpressions;
using CECommon.Interfaces;

namespace CECommon
{
    /// <summary>
    /// Resolves the placeholders that the settings defaults use: {CECurrentDate[format]} and
    /// {CEUserFileName}.
    /// </summary>
    public class FieldPopulator : IFieldPopulator
    {
        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            if (text == null)
            {
                return string.Empty;
            }
            string result = Regex.Replace(text, @"\{CECurrentDate\[(.*?)\]\}", match => DateTime.Now.ToString(match.Groups[1].Value));
            if (result.Contains("{CEUserFileName}"))
            {
                result = result.Replace("{CEUserFileName}", Path.GetFileNameWithoutExtension(docProcess.SelectedDocument.StoredName));
            }
            return result;
        }
    }
}
