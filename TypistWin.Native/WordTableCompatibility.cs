namespace TypistWin.Native;

internal static class WordTableCompatibility
{
    /// <summary>
    /// The whole main story as Word's flat-OPC package: the same text the owned preview later
    /// reads back as the original content (Content.WordOpenXML).
    /// </summary>
    internal static string BodyXml(object document, bool existingTable, object? unused1, object? unused2) =>
        ((dynamic)document).Content.WordOpenXML;
}
