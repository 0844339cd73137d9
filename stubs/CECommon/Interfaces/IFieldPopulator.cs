// Stand-in for the host program's common library CECommon: only what the plug-in calls.
namespace CECommon.Interfaces
{
    /// <summary>
    /// Resolves the placeholders in a configured field value against a document process.
    /// </summary>
    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess docProcess);
    }
}
