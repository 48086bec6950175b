/*
 * Pairs a native style object with its XML id and native name.
 */
using System.Xml.XPath;
using TypistCore;

namespace TypistWin.Native;

internal sealed record WordCompatibilityStyle(object NativeStyle, string XmlId, string NativeName);
