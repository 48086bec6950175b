using Microsoft.Win32;
using TypistCore;
using System;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
namespace TypistWin.Native;
// Imports native Word DOCX by disposable ownership-checked copy and raw XML.
public static partial class WordRichImporter
{
    /// <summary>
    /// Defers to WordRichFormat; the check callback defaults to null.
    /// </summary>
    private static RichFont ReadListFont(object value,RichFont inherited,Action check=null)=>WordRichFormat.ReadListFont(value,inherited,check);
    /// <summary>
    /// Word elements must be qualified with this WordprocessingML namespace, or XML name lookups
    /// match nothing.
    /// </summary>
    static readonly XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
}
