/*
 * Turns a Word list marker into plain leading text on a paragraph, checks that a paragraph's tab
 * stops are only those the list layout accounts for, and detects whether a flat Word XML package
 * changed between two reads. Freeze prepends the label as its own run and records the prefix
 * length, while ValidateParagraphTabs throws on any tab stop it cannot match to the given list
 * positions. Capture keeps the exact main-story text plus a copy of the package text in which
 * qualifying eight-hex-digit rsid values are overwritten with zeros. RequireUnchanged masks the
 * new package the same way and throws unless both match, or the packages differ only in what
 * RichCompatibilityContext strips as Word preview additions.
 */
namespace TypistCore;

using System.Xml.Linq;

public static class RichListMarker
{
    /// <summary>
    /// Type 0 leaves the paragraph untouched, and only types 2, 3 and 4 are accepted otherwise.
    /// Trailing character 2 adds no separator and 0 or 1 adds one space, so label "1." with
    /// trailing 0 gives a first run "1. " and FrozenListPrefixLength 3, counted in UTF-16 units.
    /// </summary>
    public static RichParagraph Freeze(RichParagraph paragraph, int listType, string visibleLabel, RichFont markerFont, int trailingCharacter)
    {
        if (listType == 0)
            return paragraph;
        // Rejects blank labels, labels over 256 chars, control characters (including tab) and
        // unpaired surrogates, so the frozen prefix is always printable text.
        if (listType is not (2 or 3 or 4) ||
            trailingCharacter is < 0 or > 2 ||
            string.IsNullOrWhiteSpace(visibleLabel) ||
            visibleLabel.Length > 256 ||
            visibleLabel.Any(char.IsControl) ||
            !ValidSurrogates(visibleLabel))
            throw Unavailable();
        var separator = trailingCharacter == 2 ? "" : " ";
        var runs = new List<RichRun> { new(visibleLabel + separator, markerFont) };
        runs.AddRange(paragraph.Runs);
        return paragraph with
        {
            Runs = runs,
            HasFrozenListMarker = true,
            FrozenListPrefixLength = visibleLabel.Length + separator.Length
        };
    }

    /// <summary>
    /// Shared by Freeze and reusable by callers, so every unreadable-list case reports the same
    /// message passed through Loc.T.
    /// </summary>
    public static FormatException Unavailable() =>
        new(Loc.T("无法可靠读取这个列表的标号或格式，请先在 Word 中将它转换为普通文字标号后重新复制。"));

    /// <summary>
    /// Each stop under pPr/tabs must either be skipped or line up with a list position, or the
    /// method throws. Positions are twips, so position / 20.0 is points; pos="720" gives 36.0,
    /// which passes when listTextPosition or listTabPosition is within 0.1 of 36.
    /// </summary>
    public static void ValidateParagraphTabs(XElement paragraph, double? listTextPosition, double? listTabPosition)
    {
        var w = (XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var paragraphProperties = paragraph.Element(w + "pPr");
        // True only when the numId value is the literal "0"; a missing numPr or any other id gives
        // false.
        var usesAutomaticNumbering = (string?)paragraphProperties?.Element(w + "numPr")?.Element(w + "numId")?.Attribute(w + "val") == "0";
        // Counts only tab characters inside runs; the w:tab stop definitions under w:tabs have a
        // w:tabs parent and are excluded.
        var hasParagraphTab = paragraph.Descendants(w + "tab").Any(tab => tab.Parent?.Name == w + "r");
        foreach (var tab in paragraphProperties?.Element(w + "tabs")?.Elements() ?? [])
        {
            var val = (string?)tab.Attribute(w + "val");
            var leader = (string?)tab.Attribute(w + "leader");
            double position = 0;
            // Only a w:tab with no leader or leader "none" and an integer pos gets a position; any
            // other child, such as a dotted-leader stop, stays false and therefore throws below.
            var hasPosition = tab.Name == w + "tab" && (leader is null or "none") &&
                double.TryParse((string?)tab.Attribute(w + "pos"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out position);
            // A "num" stop is ignored when no text position is known, the numId is "0" and the
            // paragraph contains no run tab.
            var omittedAutomaticFirstStop = hasPosition && !listTextPosition.HasValue && usesAutomaticNumbering &&
                val == "num" && !hasParagraphTab;
            if (omittedAutomaticFirstStop)
                continue;
            // A "num" or "left" stop passes only when the paragraph has no run tab and the stop
            // sits at the text position or the list tab position.
            var verifiesEquivalentCustomStop = hasPosition && !hasParagraphTab && listTextPosition is { } textPosition
                && val is "num" or "left" &&
                (Math.Abs(position / 20.0 - textPosition) < .1 ||
                 listTabPosition is { } tabPosition && Math.Abs(position / 20.0 - tabPosition) < .1);
            if (!verifiesEquivalentCustomStop)
                throw new FormatException(Loc.T("暂不支持自定义制表位、文字方向、段落边框或底纹。"));
        }
    }

    private static bool ValidSurrogates(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                if (++i == text.Length || !char.IsLowSurrogate(text[i])) return false;
            }
            else if (char.IsLowSurrogate(text[i]))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Snapshot of a flat package and its main story, compared later to show the target was not edited
/// in the meantime.
/// </summary>
public sealed class RichOriginalContentSnapshot
{
    /// <summary>
    /// 4,194,304 chars (4 × 1024 × 1024) caps the story, the raw package and the XML parser alike.
    /// </summary>
    public const int MaximumCharacters = 4_194_304;
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace P = "http://schemas.microsoft.com/office/2006/xmlPackage";
    private const string MainType =
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
    private readonly string _mainStory;
    private readonly string _maskedPackage;
    /// <summary>
    /// Private, so instances exist only through Capture, which has already validated and masked the
    /// package.
    /// </summary>
    private RichOriginalContentSnapshot(string mainStory, string maskedPackage)
    {
        _mainStory = mainStory; _maskedPackage = maskedPackage;
    }

    /// <summary>
    /// Throws when the story is null or too long, or when the package fails parsing, structural
    /// checks or masking.
    /// </summary>
    public static RichOriginalContentSnapshot Capture(string fullXml, string exactMainStoryUTF16)
    {
        if (exactMainStoryUTF16 is null || exactMainStoryUTF16.Length > MaximumCharacters ||
            !TryMask(fullXml, out var masked))
            throw Unproved();
        return new RichOriginalContentSnapshot(exactMainStoryUTF16, masked);
    }

    /// <summary>
    /// Any difference in the main story fails at once with an ordinal comparison. An equal masked
    /// package returns at once; otherwise both are reparsed, and the change is accepted only if the
    /// WordPreviewAdditionSignature values differ and the trees match once
    /// WithoutWordPreviewAdditions is applied.
    /// </summary>
    public void RequireUnchanged(string fullXml, string exactMainStoryUTF16)
    {
        if (!string.Equals(_mainStory, exactMainStoryUTF16, StringComparison.Ordinal) ||
            !TryMask(fullXml, out var candidate))
            throw Unproved();
        if (string.Equals(_maskedPackage, candidate, StringComparison.Ordinal)) return;
        var old = Load(_maskedPackage); var current = Load(candidate);
        // An equal signature means the texts differ for some other reason, so that case and a
        // failed reload both stop here.
        if (old is null || current is null ||
            RichCompatibilityContext.WordPreviewAdditionSignature(old) ==
            RichCompatibilityContext.WordPreviewAdditionSignature(current))
            throw Unproved();
        var oldProjection = RichCompatibilityContext.WithoutWordPreviewAdditions(old)
            ?.ToString(SaveOptions.DisableFormatting);
        var currentProjection = RichCompatibilityContext.WithoutWordPreviewAdditions(current)
            ?.ToString(SaveOptions.DisableFormatting);
        // Both projections are serialized without formatting so that whitespace from indentation
        // cannot hide or fake a difference.
        if (oldProjection is null || !string.Equals(oldProjection, currentProjection, StringComparison.Ordinal))
            throw Unproved();
    }

    /// <summary>
    /// Reparses already masked text with the same limits but no line info; malformed XML yields
    /// null rather than an exception.
    /// </summary>
    private static XElement? Load(string masked)
    {
        try
        {
            using var textReader = new StringReader(masked);
            var readerSettings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumCharacters
            };
            using var xmlReader = System.Xml.XmlReader.Create(textReader, readerSettings);
            return XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace).Root;
        }
        catch (System.Xml.XmlException) { return null; }
    }

    private static FormatException Unproved() =>
        new(Loc.T("无法证明预检期间目标文档内容未发生变化，已停止。"));

    /// <summary>
    /// Exactly eight ASCII hex digits, in either case.
    /// </summary>
    private static bool Hex8(string value) =>
        value.Length == 8 && value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');

    /// <summary>
    /// Comments, processing instructions and whitespace-only text are allowed between package
    /// elements; any other text node makes the structure invalid.
    /// </summary>
    private static bool WhitespaceOrMetadata(XNode node) =>
        node is XComment or XProcessingInstruction || node is XText text && string.IsNullOrWhiteSpace(text.Value);

    /// <summary>
    /// Accepts only a single-level pkg:package whose children are all pkg:part, with no nested
    /// package or part elements. document.xml, footnotes.xml and endnotes.xml become stories, and
    /// settings.xml is returned apart; other parts are only checked for shape. The result is false
    /// unless a document part with exactly one w:body exists.
    /// </summary>
    private static bool ValidateParts(XDocument document, out List<XElement> stories, out XElement? settings)
    {
        stories = [];
        settings = null;
        var root = document.Root;
        if (root?.Name != P + "package" || root.Nodes().Any(static n => n is not XElement && !WhitespaceOrMetadata(n)))
            return false;
        var parts = root.Elements().ToArray();
        if (parts.Length == 0 || parts.Any(static p => p.Name != P + "part") ||
            root.Descendants(P + "package").Any() ||
            root.Descendants(P + "part").Count() != parts.Length)
            return false;
        // Case-insensitive, so "/word/Document.xml" beside "/word/document.xml" counts as a
        // duplicate and rejects the package.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasDocument = false;
        foreach (var part in parts)
        {
            var name = (string?)part.Attribute(P + "name");
            var contentType = (string?)part.Attribute(P + "contentType");
            if (string.IsNullOrEmpty(name) || name[0] != '/' || name.EndsWith('/') || name.Contains('\\') ||
                name.Contains('?') || name.Contains('#') ||
                name.Split('/').Skip(1).Any(static s => s is "" or "." or "..") || !names.Add(name) ||
                string.IsNullOrWhiteSpace(contentType) ||
                part.Nodes().Any(static n => n is not XElement && !WhitespaceOrMetadata(n)))
                return false;
            var containers = part.Elements().ToArray();
            // Each part holds exactly one xmlData or binaryData. xmlData must wrap one root
            // element, and binaryData may hold no elements.
            if (containers.Length != 1 || containers[0].Name != P + "xmlData" && containers[0].Name != P + "binaryData")
                return false;
            XElement? content = null;
            if (containers[0].Name == P + "xmlData")
            {
                if (containers[0].Elements().Count() != 1 ||
                    containers[0].Nodes().Any(static n => n is not XElement && !WhitespaceOrMetadata(n)))
                    return false;
                content = containers[0].Elements().Single();
            }
            else if (containers[0].Elements().Any())
            {
                return false;
            }

            var local = name switch
            {
                "/word/document.xml" => "document",
                "/word/footnotes.xml" => "footnotes",
                "/word/endnotes.xml" => "endnotes",
                "/word/settings.xml" => "settings",
                _ => null
            };
            if (local is null) continue;
            var mainType = name == "/word/document.xml"
                ? MainType
                : "application/vnd.openxmlformats-officedocument.wordprocessingml." + local + "+xml";
            // A known part stored as binaryData leaves content null and fails here, so content is
            // non-null in the branches below.
            if (contentType != mainType || content?.Name != W + local)
                return false;
            if (name == "/word/document.xml")
            {
                if (content.Elements(W + "body").Count() != 1) return false;
                hasDocument = true; stories.Add(content);
            }
            else if (name == "/word/settings.xml")
            {
                settings = content;
            }
            else
            {
                stories.Add(content);
            }
        }
        return hasDocument;
    }

    /// <summary>
    /// An attribute is a candidate only if it is a W-namespaced rsid name allowed on its parent (p,
    /// r, tr or sectPr) with an eight-hex-digit value. Every element from the parent up to the
    /// story must be in the listed set. A run inside w:hyperlink, for example, fails, so its rsid
    /// stays unmasked and is compared literally.
    /// </summary>
    private static bool SessionAttribute(XAttribute attribute, XElement story)
    {
        if (attribute.Name.Namespace != W || attribute.Parent is not { Name.Namespace: var ns } parent || ns != W ||
            !Hex8(attribute.Value)) return false;
        var allowed = parent.Name.LocalName switch
        {
            "p" => attribute.Name.LocalName is "rsidR" or "rsidRDefault" or "rsidDel" or "rsidP" or "rsidRPr",
            "r" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr",
            "tr" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr" or "rsidTr",
            "sectPr" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr" or "rsidSect",
            _ => false
        };
        if (!allowed) return false;
        // The walk includes the parent itself and stops before the story root; reaching null means
        // the attribute was not under this story.
        for (var current = parent; current != story; current = current.Parent!)
        {
            if (current is null || current.Name.Namespace != W ||
                current.Name.LocalName is not ("pPr" or "tbl" or "sectPr" or "body" or "tr" or "tc" or
                "footnote" or "endnote" or "p" or "r"))
                return false;
        }
        var owner = parent.Parent;
        if (owner == null) return false;
        // The direct container is also fixed, such as a run directly in a paragraph or sectPr in
        // body or in a paragraph's pPr.
        return parent.Name.LocalName switch
        {
            "p" => owner.Name == W + "body" || owner.Name == W + "tc" || owner.Name == W + "footnote" ||
                   owner.Name == W + "endnote",
            "r" => owner.Name == W + "p",
            "tr" => owner.Name == W + "tbl",
            "sectPr" => owner.Name == W + "body" ||
                        owner.Name == W + "pPr" && owner.Parent is { Name: var p } && p == W + "p",
            _ => false
        };
    }

    /// <summary>
    /// With no settings or no w:rsids the call succeeds and adds nothing. Otherwise the registry
    /// must hold w:rsidRoot followed by at least one w:rsid, each with only a hex w:val; comments
    /// fail here, unlike in the part checks.
    /// </summary>
    private static bool RegistryAttributes(XElement? settings, List<XAttribute> candidates)
    {
        if (settings == null) return true;
        var registries = settings.Elements(W + "rsids").ToArray();
        if (registries.Length > 1) return false;
        if (registries.Length == 0) return true;
        var registry = registries[0];
        if (registry.Attributes().Any(static a => !a.IsNamespaceDeclaration) ||
            registry.Nodes().Any(static n => n is not XElement &&
                                             !(n is XText text && string.IsNullOrWhiteSpace(text.Value))))
            return false;
        var values = registry.Elements().ToArray();
        if (values.Length < 2 || values[0].Name != W + "rsidRoot" ||
            values.Skip(1).Any(static e => e.Name != W + "rsid")) return false;
        foreach (var value in values)
        {
            var attrs = value.Attributes().Where(static a => !a.IsNamespaceDeclaration).ToArray();
            if (attrs.Length != 1 || attrs[0].Name != W + "val" || !Hex8(attrs[0].Value) ||
                value.Nodes().Any(static n => !(n is XText text && string.IsNullOrWhiteSpace(text.Value))))
                return false;
        }
        // Only w:rsid entries are added, so the rsidRoot value is never masked and must match
        // exactly.
        candidates.AddRange(values.Skip(1).Select(static e => e.Attribute(W + "val")!));
        return true;
    }

    /// <summary>
    /// Masks in the raw text, not in a reserialized tree, so every other character of the package,
    /// including quoting and whitespace, is still compared exactly.
    /// </summary>
    private static bool TryMask(string? input, out string output)
    {
        output = "";
        if (input == null || input.Length > MaximumCharacters) return false;
        try
        {
            using var textReader = new StringReader(input);
            using var xmlReader = System.Xml.XmlReader.Create(textReader, new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumCharacters
            });
            var document = XDocument.Load(xmlReader,
                LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            if (!ValidateParts(document, out var stories, out var settings)) return false;
            var candidates = stories.SelectMany(story => story.Descendants().Attributes()
                .Where(attr => SessionAttribute(attr, story))).ToList();
            if (!RegistryAttributes(settings, candidates)) return false;
            // Records the start offset of each line, treating CRLF, a lone CR or a lone LF as one
            // break. "<a>\r\n<b/>" yields [0, 5].
            var lines = new List<int> { 0 };
            for (var i = 0; i < input.Length; i++) if (input[i] is '\n' or '\r')
            {
                if (input[i] == '\r' && i + 1 < input.Length && input[i + 1] == '\n') i++;
                lines.Add(i + 1);
            }
            var chars = input.ToCharArray();
            foreach (var attr in candidates)
            {
                var info = (System.Xml.IXmlLineInfo)attr;
                if (!info.HasLineInfo() || info.LineNumber < 1 || info.LineNumber > lines.Count) return false;
                // LinePosition is 1-based and points at the attribute name, so this is the name's
                // first character in the original string.
                var offset = lines[info.LineNumber - 1] + info.LinePosition - 1;
                var end = offset;
                while (end < input.Length && !char.IsWhiteSpace(input[end]) && input[end] != '=') end++;
                var name = input[offset..end];
                var colon = name.IndexOf(':');
                // The raw text must spell prefix:local resolving to the same attribute; an
                // unprefixed name has colon -1 and fails.
                if (colon <= 0 || attr.Parent!.GetNamespaceOfPrefix(name[..colon]) + name[(colon + 1)..] != attr.Name)
                    return false;
                while (end < input.Length && char.IsWhiteSpace(input[end])) end++;
                if (end >= input.Length || input[end++] != '=') return false;
                while (end < input.Length && char.IsWhiteSpace(input[end])) end++;
                if (end >= input.Length || input[end] is not ('"' or '\'')) return false;
                var quote = input[end++];
                var valueStart = end;
                while (end < input.Length && input[end] != quote) end++;
                if (end >= input.Length) return false;
                var value = input[valueStart..end];
                // A value written with character references differs from the parsed value and is
                // left as is; otherwise its eight digits become "00000000".
                if (Hex8(value) && string.Equals(value, attr.Value, StringComparison.Ordinal))
                    for (var i = 0; i < 8; i++) chars[valueStart + i] = '0';
            }
            output = new string(chars);
            return true;
        }
        catch (System.Xml.XmlException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
