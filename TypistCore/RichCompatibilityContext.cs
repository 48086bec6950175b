/*
 * Builds a reduced copy of a flat WordML package (a pkg:package of pkg:part elements) and
 * fingerprints it with SHA-256 over a canonical form. The copy keeps only the style, settings,
 * font, numbering and theme parts, the separator-note parts, and paragraph and table skeletons
 * stripped of text. Create and CreateWithBodyStructure both run CreateInternal, which parses the
 * full and the selected package, checks that the selection matches one block, then sanitizes
 * parts, relationships and body, serializes the result and hashes it. The block can optionally be
 * located by a native paragraph ordinal. The canonical form leaves out revision-save ids, the
 * document id, relationship ids, and the separator notes, header and footer styles and shape
 * defaults Word may add, so these do not change the fingerprint. RequireEquivalent compares two
 * contexts and throws on the first difference.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TypistCore;

/// <summary>
/// The sanitized style, font and layout environment of a target location in a
/// WordML package, with its fingerprint. A cached Rich edit is reused only
/// where this context is equivalent.
/// </summary>
public sealed record RichCompatibilityContext(
    string Package,
    string Fingerprint,
    bool InExistingTable,
    int AnchorParagraphOrdinal = 1)
{
    /// <summary>
    /// WordprocessingML main namespace, through which every body, style and settings element is
    /// matched.
    /// </summary>
    static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Word 2010 namespace, used here only to recognize the w14:docId document identifier in
    /// settings.
    /// </summary>
    static readonly XNamespace W14 =
        "http://schemas.microsoft.com/office/word/2010/wordml";
    /// <summary>
    /// Flat package namespace: the root pkg:package, its pkg:part entries and their pkg:name,
    /// pkg:contentType, pkg:xmlData and pkg:binaryData members.
    /// </summary>
    static readonly XNamespace P =
        "http://schemas.microsoft.com/office/2006/xmlPackage";
    /// <summary>
    /// Package relationships namespace for Relationships parts; it is distinct from the
    /// officeDocument relationships namespace, whose r: attributes are rejected or rewritten below.
    /// </summary>
    static readonly XNamespace R =
        "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Part names kept as layout context, matched by exact ordinal comparison; other parts survive
    /// only as rebuilt separator-note parts or as .rels files, and styles, settings and font table
    /// must be among the survivors.
    /// </summary>
    static readonly HashSet<string> ContextParts = new(StringComparer.Ordinal)
    {
        "/word/document.xml", "/word/styles.xml", "/word/stylesWithEffects.xml",
        "/word/settings.xml", "/word/fontTable.xml",
        "/word/numbering.xml", "/word/theme/theme1.xml"
    };
    /// <summary>
    /// Builds the uniform rejection error: the localized message passed through Loc.T, followed by
    /// a code made of C and the throw site's source line from CallerLineNumber, so each check
    /// yields a distinct code while callers catch a single exception type.
    /// </summary>
    static FormatException Unknown([System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => new(
        Loc.T("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。") + $"（C{line}）");

    /// <summary>
    /// Context from the selected block alone: the sanitized body becomes that block's empty
    /// skeleton plus the body's section properties, and the anchor ordinal is 1. A body with more
    /// than one sectPr, or any external relationship, makes it throw.
    /// </summary>
    public static RichCompatibilityContext Create(
        string fullPackage, string selectedPackage, bool inExistingTable) => CreateInternal(
        fullPackage, selectedPackage, inExistingTable, null, null);

    /// <summary>
    /// Context that keeps the skeleton of the whole body. paragraphOrdinal is the 1-based slot of
    /// the selection in NativeParagraphSlots, and nativeParagraphCount must equal the number of
    /// slots, else the call throws. External relationships are dropped here rather than rejected.
    /// </summary>
    public static RichCompatibilityContext CreateWithBodyStructure(
        string fullPackage, string selectedPackage, bool inExistingTable,
        int paragraphOrdinal, int nativeParagraphCount) => CreateInternal(
        fullPackage, selectedPackage, inExistingTable, paragraphOrdinal,
        nativeParagraphCount);

    /// <summary>
    /// A null paragraphOrdinal selects the selection-only mode; a value selects the whole-body mode
    /// with ordinal verification.
    /// </summary>
    static RichCompatibilityContext CreateInternal(
        string fullPackage, string selectedPackage, bool inExistingTable,
        int? paragraphOrdinal, int? nativeParagraphCount)
    {
        // Only the full package supplies the parts and body kept in the result; the selected one
        // only fixes the shape of the block to compare.
        XDocument full = Parse(fullPackage), selected = Parse(selectedPackage);
        XElement[] parts = full.Root?.Elements(P + "part").ToArray() ?? throw Unknown();
        // The root must be pkg:package and every part needs a pkg:name unique in the package;
        // grouping by name rejects both a missing name, which gives a null key, and a duplicate.
        if (full.Root?.Name != P + "package" || parts.GroupBy(p => (string?)p.Attribute(P + "name"))
            .Any(g => g.Key is null || g.Count() != 1)) throw Unknown();
        // For the full package, part names are already unique, so Single here fails only when the
        // document part is missing.
        XElement Document(XDocument package) => package.Root!.Elements(P + "part").Single(
            p => (string?)p.Attribute(P + "name") == "/word/document.xml").Element(P + "xmlData")
            ?.Element(W + "document") ?? throw Unknown();
        XElement body = Document(full).Element(W + "body") ?? throw Unknown();
        // Selection-only mode copies just the body-level sectPr into the rebuilt body, so a body
        // holding further sectPr elements, such as section breaks in paragraph properties, is
        // refused.
        if (paragraphOrdinal is null &&
            body.Descendants(W + "sectPr").Count() > 1)
            throw Unknown();
        XElement selectedBody = Document(selected).Element(W + "body") ?? throw Unknown();
        // The selection must hold exactly one block of the expected kind: one w:tbl in table mode,
        // otherwise one w:p.
        XElement[] candidates = selectedBody.Elements().Where(e => e.Name == W + (inExistingTable ? "tbl" : "p")).ToArray();
        if (candidates.Length != 1) throw Unknown();
        // Table mode accepts the table alone, or the table followed by one empty paragraph and an
        // optional sectPr; paragraph mode allows only the paragraph and sectPr elements.
        if (inExistingTable) RequireSelectedTableBody(selectedBody, candidates[0]);
        else if (selectedBody.Elements().Any(e => e.Name != W + "sectPr" && e.Name != candidates[0].Name)) throw Unknown();
        // Text-free skeleton of the selected block, used both for the ordinal check and as the
        // whole body in selection-only mode.
        XElement oldEmpty = EmptyBlock(candidates[0]);
        if (paragraphOrdinal is int savedOrdinal)
        {
            // Slots include a null at each table row end. With a leading 2-row, 2-column table of
            // one paragraph per cell, the table takes slots 1 to 6, and ordinal 3 would land on
            // the first row's end mark and fail at the null check.
            XElement?[] natives = NativeParagraphSlots(body).ToArray();
            // The count must equal the caller's recorded count and the ordinal must lie in
            // 1..count, so a body that changed since the count was taken is rejected.
            if (natives.Length != nativeParagraphCount || savedOrdinal < 1 ||
                savedOrdinal > natives.Length) throw Unknown();
            XElement selectedParagraph = natives[savedOrdinal - 1] ?? throw Unknown();
            // In table mode, the table enclosing the anchor paragraph is compared with the
            // selected table; in paragraph mode, a paragraph inside any table is refused.
            XElement blockParagraph = inExistingTable
                ? selectedParagraph.Ancestors(W + "tbl").SingleOrDefault() ?? throw Unknown()
                : selectedParagraph;
            if (!inExistingTable && selectedParagraph.Ancestors(W + "tbl").Any())
                throw Unknown();
            // Skeletons are compared through Canonical, which ignores namespace declarations,
            // whitespace text and revision-save ids, so the block at the ordinal must have the
            // same properties and run formatting as the selection.
            if (Canonical(EmptyBlock(blockParagraph)) != Canonical(oldEmpty)) throw Unknown();
        }
        // Deep copy; the original body stays intact because SanitizeBody and the selection-only
        // section copy read from it after the copy's body is cleared.
        XElement sanitized = new(full.Root);
        // Validates and rebuilds the footnote and endnote parts in the copy; the returned names
        // are kept like context parts but excluded later from the fingerprint.
        HashSet<string> separatorParts = SanitizeSeparatorNoteParts(sanitized);
        // ToArray snapshots the parts so they can be removed inside the loop. A part that is not
        // in ContextParts, not a separator part and not a .rels file is removed; a kept part
        // carried as binaryData throws.
        foreach (XElement part in sanitized.Elements(P + "part").ToArray())
        {
            string name = (string?)part.Attribute(P + "name") ?? throw Unknown();
            if (!ContextParts.Contains(name) && !separatorParts.Contains(name) &&
                !name.EndsWith(".rels", StringComparison.Ordinal)) part.Remove();
            else if (part.Element(P + "binaryData") is not null) throw Unknown();
        }
        // Names of the kept content parts, without .rels files; relationship targets are checked
        // against this set.
        var keptParts = sanitized.Elements(P + "part")
            .Where(p => ContextParts.Contains((string?)p.Attribute(P + "name")) ||
                        separatorParts.Contains((string?)p.Attribute(P + "name")))
            .Select(p => (string?)p.Attribute(P + "name")).ToHashSet();
        if (!keptParts.Contains("/word/styles.xml") || !keptParts.Contains("/word/settings.xml") ||
            !keptParts.Contains("/word/fontTable.xml")) throw Unknown();
        // Only the package-level and the main document relationship parts survive; any other .rels
        // part is removed.
        foreach (XElement rels in sanitized.Elements(P + "part")
                     .Where(p => ((string?)p.Attribute(P + "name"))!.EndsWith(".rels", StringComparison.Ordinal)).ToArray())
        {
            string owner = (string?)rels.Attribute(P + "name")!;
            if (owner is not ("/_rels/.rels" or "/word/_rels/document.xml.rels")) { rels.Remove(); continue; }
            XElement relationships = rels.Element(P + "xmlData")?.Element(R + "Relationships") ?? throw Unknown();
            foreach (XElement relationship in relationships.Elements(R + "Relationship").ToArray())
            {
                if ((string?)relationship.Attribute("TargetMode") == "External")
                {
                    // External targets are dropped only when the whole body
                    // structure is kept; otherwise they are rejected.
                    if (paragraphOrdinal is null) throw Unknown();
                    relationship.Remove();
                    continue;
                }
                // A relationship without Target throws; one whose resolved target is not a kept
                // part is removed.
                string rawTarget = (string?)relationship.Attribute("Target") ?? throw Unknown();
                // Relative targets resolve against the owner's folder: in /_rels/.rels,
                // word/document.xml becomes /word/document.xml; in the document rels, styles.xml
                // becomes /word/styles.xml.
                string target = rawTarget.StartsWith('/') ? rawTarget : (owner == "/_rels/.rels" ? "/" : "/word/") + rawTarget;
                if (!keptParts.Contains(target)) relationship.Remove();
            }
        }
        // The null-forgiving accesses rely on this being the copy of the document part already
        // found in the full package.
        XElement sanitizedBody = sanitized.Elements(P + "part").Single(p => (string?)p.Attribute(P + "name") == "/word/document.xml")
            .Element(P + "xmlData")!.Element(W + "document")!.Element(W + "body")!;
        // Everything in the copied body, text included, is discarded; only the skeletons added
        // below remain.
        sanitizedBody.RemoveNodes();
        if (paragraphOrdinal is int)
        {
            // Whole-body mode: the rebuilt body must still yield the recorded number of native
            // slots, so building skeletons cannot shift ordinals.
            sanitizedBody.Add(SanitizeBody(body));
            if (NativeParagraphSlots(sanitizedBody).Count() != nativeParagraphCount)
                throw Unknown();
        }
        else
        {
            // In table mode an empty paragraph follows the table, matching the shape
            // RequireSelectedTableBody accepts for the selection.
            sanitizedBody.Add(oldEmpty);
            if (inExistingTable) sanitizedBody.Add(new XElement(W + "p"));
            XElement? section = body.Element(W + "sectPr");
            // Only the body-level section properties are added, with relationship references
            // stripped by SafeProperties.
            if (section is not null) sanitizedBody.Add(SafeProperties(section));
        }
        // Relationship identifiers are transient ownership tokens. If a
        // reference survives without its relationship part, the cached
        // package is not self-contained and Rich must not trust it.
        XNamespace officeR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        if (sanitized.Descendants().SelectMany(e => e.Attributes()).Any(a => a.Name.Namespace == officeR))
            throw Unknown();
        // No run text or field instruction may remain anywhere in the kept parts, styles and
        // settings included, so the result carries no document content.
        if (sanitized.Descendants(W + "t").Any() || sanitized.Descendants(W + "instrText").Any())
            throw Unknown();
        // Package holds the unformatted serialization, the fingerprint hashes its canonical form
        // minus Word's preview additions, and selection-only contexts record ordinal 1.
        return new RichCompatibilityContext(
            new XDocument(sanitized).ToString(SaveOptions.DisableFormatting),
            FingerprintOf(sanitized, separatorParts), inExistingTable,
            paragraphOrdinal ?? 1);
    }
    /// <summary>
    /// Handles footnotes and endnotes. When a note part is absent, neither settings nor document
    /// relationships may refer to it; when present, the part, its single document relationship and
    /// the settings references must match Word's automatic pair of empty separators, ids -1 and 0.
    /// A matching part is replaced by a rebuilt minimal copy, and the set of rebuilt paths is
    /// returned; any other shape throws.
    /// </summary>
    static HashSet<string> SanitizeSeparatorNoteParts(XElement package)
    {
        // True when an element holds only child elements and whitespace text, with no comments,
        // processing instructions or significant text.
        bool NoOtherNodes(XElement e) => e.Nodes().All(n =>
            n is XElement || (n is XText text && string.IsNullOrWhiteSpace(text.Value)));
        // Returns the only child element, which must have the given name; any other child count,
        // name or non-whitespace node throws.
        XElement Sole(XElement e, XName name)
        {
            if (!NoOtherNodes(e) || e.Elements().Count() != 1 ||
                e.Elements().Single().Name != name) throw Unknown();
            return e.Elements().Single();
        }
        XElement? FindPart(string name) =>
            package.Elements(P + "part").SingleOrDefault(p => (string?)p.Attribute(P + "name") == name);
        // Allows namespace declarations plus the listed attribute names; with no names given, only
        // declarations pass.
        static bool HasOnlyAttributes(XElement e, params XName[] names) =>
            e.Attributes().All(a => a.IsNamespaceDeclaration || names.Contains(a.Name));
        HashSet<string> removed = new(StringComparer.Ordinal);
        XElement? settings = FindPart("/word/settings.xml")
            ?.Element(P + "xmlData")?.Element(W + "settings");
        XElement? documentRelationships = FindPart("/word/_rels/document.xml.rels")
            ?.Element(P + "xmlData")?.Element(R + "Relationships");
        // For footnote this checks /word/footnotes.xml, w:footnotePr in settings and the footnotes
        // relationship; endnote follows the same rules.
        foreach (string kind in new[] { "footnote", "endnote" })
        {
            string path = $"/word/{kind}s.xml";
            string contentType = $"application/vnd.openxmlformats-officedocument.wordprocessingml.{kind}s+xml";
            XElement? part = FindPart(path);
            // At most one footnotePr or endnotePr is allowed in settings.
            XElement[] settingsParts = (settings?.Elements(W + $"{kind}Pr") ?? Array.Empty<XElement>()).ToArray();
            if (settingsParts.Length > 1) throw Unknown();
            XElement[] separators = settingsParts.SelectMany(e => e.Elements(W + kind)).ToArray();
            // Relationships are matched by type or by either target form, so one that points at
            // the part under a wrong type is still found and then rejected.
            XElement[] relationships = documentRelationships?.Elements(R + "Relationship").Where(
                e => (string?)e.Attribute("Type") == $"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{kind}s" ||
                     (string?)e.Attribute("Target") == $"{kind}s.xml" ||
                     (string?)e.Attribute("Target") == path).ToArray() ?? Array.Empty<XElement>();
            // Without the part, any settings reference or relationship to it would dangle, and
            // that throws.
            if (part is null)
            {
                if (separators.Length != 0 || relationships.Length != 0) throw Unknown();
                continue;
            }
            // Settings must name exactly two empty references with ids -1 then 0, and the part may
            // carry only its name and the expected content type.
            if ((string?)part.Attribute(P + "contentType") != contentType ||
                !HasOnlyAttributes(part, P + "name", P + "contentType") || separators.Length != 2 ||
                separators.Any(e => !HasOnlyAttributes(e, W + "id"))
                || separators.Any(e => e.Nodes().Any()) ||
                !separators.Select(e => (string?)e.Attribute(W + "id")).SequenceEqual(new[] { "-1", "0" }))
                throw Unknown();
            // Exactly one document relationship may refer to the part.
            if (relationships.Length != 1) throw Unknown();
            XElement relationship = relationships[0];
            // A missing Id becomes an empty string, which then fails the rId prefix check.
            string relationshipId = (string?)relationship.Attribute("Id") ?? "";
            // The Id must be rId followed by one or more digits, such as rId7 (a bare rId is
            // refused), and no other document relationship may reuse it. The null-forgiving access
            // holds because a found relationship implies the relationships element exists.
            if (!HasOnlyAttributes(relationship, "Id", "Type", "Target") ||
                relationship.Nodes().Any() ||
                (string?)relationship.Attribute("Type") != $"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{kind}s" ||
                ((string?)relationship.Attribute("Target") != $"{kind}s.xml" &&
                 (string?)relationship.Attribute("Target") != path) ||
                !relationshipId.StartsWith("rId", StringComparison.Ordinal) || relationshipId.Length == 3 ||
                !relationshipId.AsSpan(3).ToArray().All(c => c is >= '0' and <= '9') ||
                documentRelationships!.Elements(R + "Relationship").Count(e =>
                    (string?)e.Attribute("Id") == relationshipId) != 1)
                throw Unknown();
            // Only Word's automatic empty separator paragraphs are accepted.
            XElement xmlData = Sole(part, P + "xmlData");
            // xmlData itself may carry namespace declarations only.
            if (!HasOnlyAttributes(xmlData)) throw Unknown();
            XElement root = Sole(xmlData, W + $"{kind}s");
            XNamespace compatibility = "http://schemas.openxmlformats.org/markup-compatibility/2006";
            // The note root may carry only namespace declarations and mc:Ignorable, and may
            // contain only elements and whitespace.
            if (!HasOnlyAttributes(root, compatibility + "Ignorable") || !NoOtherNodes(root)) throw Unknown();
            XElement sanitizedRoot = new(W + $"{kind}s");
            HashSet<string> separatorIds = new(StringComparer.Ordinal);
            // An entry of type normal with a positive integer id is a real note and is not copied;
            // any other entry must be a separator entry.
            foreach (XElement separator in root.Elements())
            {
                if (separator.Name != W + kind) throw Unknown();
                string id = (string?)separator.Attribute(W + "id") ?? "";
                string type = (string?)separator.Attribute(W + "type") ?? "normal";
                // A repeated id throws, even among real notes.
                if (!separatorIds.Add(id)) throw Unknown();
                // NumberStyles.None admits digits only, so -1 fails parsing and 0 fails the
                // positive test, and both take the separator branch; a real note with id 3 and no
                // type skips it.
                if (type != "normal" || !int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int normalId) || normalId <= 0)
                {
                    // Id -1 must be the separator and 0 the continuation separator, so a note with
                    // id -1 but type normal throws at the type comparison.
                    string expected = id switch { "-1" => "separator", "0" => "continuationSeparator", _ => throw Unknown() };
                    if (type != expected || !HasOnlyAttributes(separator, W + "id", W + "type")) throw Unknown();
                    XElement paragraph = Sole(separator, W + "p");
                    XElement[] children = paragraph.Elements().ToArray();
                    if (children.Length == 2 && children[0].Name == W + "pPr")
                    {
                        XElement properties = children[0];
                        XElement spacing = Sole(properties, W + "spacing");
                        if (!HasOnlyAttributes(properties) || !HasOnlyAttributes(spacing, W + "after", W + "line", W + "lineRule") ||
                            spacing.Nodes().Any() || (string?)spacing.Attribute(W + "after") != "0" ||
                            (string?)spacing.Attribute(W + "line") != "240" ||
                            (string?)spacing.Attribute(W + "lineRule") != "auto") throw Unknown();
                        properties.Remove();
                    }
                    // The paragraph must hold one run, and the run one mark element of the
                    // expected kind.
                    XElement run = Sole(paragraph, W + "r");
                    XElement mark = Sole(run, W + expected);
                    // Paragraph and run may carry only revision-save ids, and the mark must be
                    // bare.
                    if (paragraph.Attributes().Any(a => !a.IsNamespaceDeclaration && !IsEditorialSessionAttribute(a)) ||
                        (run.Attributes().Any(a => !a.IsNamespaceDeclaration && !IsEditorialSessionAttribute(a)) ||
                         mark.Attributes().Any(a => !a.IsNamespaceDeclaration) ||
                         mark.Nodes().Any())) throw Unknown();
                    // The rebuilt entry keeps type, id and the paragraph and run attributes
                    // without namespace declarations; the validated pPr is not reproduced.
                    sanitizedRoot.Add(new XElement(W + kind,
                        new XAttribute(W + "type", expected), new XAttribute(W + "id", id),
                        new XElement(W + "p", paragraph.Attributes().Where(a => !a.IsNamespaceDeclaration)
                            .Select(a => new XAttribute(a)), new XElement(W + "r",
                                run.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a)), new XElement(W + expected)))));
                }
            }
            // After the loop, exactly the -1 and 0 entries must have been rebuilt, in that order.
            if (!sanitizedRoot.Elements().Select(e => (string?)e.Attribute(W + "id")).SequenceEqual(new[] { "-1", "0" }))
                throw Unknown();
            // The replacement part carries only name, content type and the rebuilt root, so
            // mc:Ignorable and any other root attributes are gone.
            part.ReplaceWith(new XElement(P + "part", new XAttribute(P + "name", path),
                new XAttribute(P + "contentType", contentType), new XElement(P + "xmlData", sanitizedRoot)));
            removed.Add(path);
        }
        return removed;
    }

    /// <summary>
    /// Checks the selected body in table mode: either the table is the only non-sectPr block, or
    /// the body is exactly the table, one empty paragraph and optionally a final sectPr; anything
    /// else throws.
    /// </summary>
    static void RequireSelectedTableBody(XElement body, XElement table)
    {
        XElement[] blocks = body.Elements().Where(e => e.Name != W + "sectPr").ToArray();
        if (blocks.Length == 1 && blocks[0] == table) return;
        XElement[] children = body.Elements().ToArray();
        // The second form needs two blocks with the table first and a paragraph second, and two or
        // three children in total.
        bool unexpectedShape = blocks.Length != 2 || blocks[0] != table ||
                         blocks[1].Name != W + "p" || children.Length is < 2 or > 3;
        if (unexpectedShape || children[0] != table || children[1] != blocks[1] ||
            (children.Length == 3 && children[2].Name != W + "sectPr")) throw Unknown();
        XElement afterMark = blocks[1];
        // The trailing paragraph must have no child nodes, and may carry only namespace
        // declarations plus rsidR or rsidRDefault values that IsEditorialSessionAttribute accepts.
        if (afterMark.Nodes().Any() || afterMark.Attributes().Any(
                a => !a.IsNamespaceDeclaration && (a.Name != W + "rsidR" &&
                    a.Name != W + "rsidRDefault" || !IsEditorialSessionAttribute(a))))
            throw Unknown();
    }

    /// <summary>
    /// Walks the children in document order and yields one slot per paragraph. It recurses into
    /// wrappers such as content controls, but not into drawings, pictures, objects, text boxes or a
    /// paragraph's own content. A table contributes its cell paragraphs row by row plus a null
    /// after each row.
    /// </summary>
    static IEnumerable<XElement?> NativeParagraphSlots(XElement source)
    {
        foreach (XElement child in source.Elements())
        {
            if (child.Name == W + "p") yield return child;
            else if (child.Name == W + "drawing" || child.Name == W + "pict" ||
                     child.Name == W + "object" || child.Name == W + "txbxContent") continue;
            else if (child.Name == W + "tbl")
            {
                int columns = 0;
                // Only simple rectangular tables directly under the body are accepted, with no
                // nested tables and no spanned or merged cells, so each slot maps to a fixed cell
                // position.
                if (child.Parent?.Name != W + "body" ||
                    child.Descendants(W + "tbl").Any() ||
                    child.Descendants().Any(e => e.Name == W + "gridSpan" ||
                        e.Name == W + "vMerge" || e.Name == W + "hMerge"))
                    throw Unknown();
                XElement[] rows = child.Elements(W + "tr").ToArray();
                // The column count comes from the first row; every row must match it, no table may
                // be empty, and each cell needs at least one paragraph and nothing besides tcPr.
                columns = rows.FirstOrDefault()?.Elements(W + "tc").Count() ?? 0;
                if (rows.Length == 0 || columns == 0 || rows.Any(r => r.Elements(W + "tc").Count() != columns))
                    throw Unknown();
                foreach (XElement row in rows)
                {
                    foreach (XElement cell in row.Elements(W + "tc"))
                    {
                        if (cell.Elements().Any(e => e.Name != W + "tcPr" && e.Name != W + "p")) throw Unknown();
                        XElement[] paragraphs = cell.Elements(W + "p").ToArray();
                        if (paragraphs.Length == 0) throw Unknown();
                        foreach (XElement paragraph in paragraphs) yield return paragraph;
                    }
                    // The end-of-row mark takes a slot of its own without a paragraph element.
                    yield return null;
                }
            }
            else foreach (XElement? paragraph in NativeParagraphSlots(child)) yield return paragraph;
        }
    }

    /// <summary>
    /// Counts main-flow paragraphs under the document body, table-cell paragraphs included, with no
    /// slot for row ends; a body with one paragraph and a 2-by-2 table of single-paragraph cells
    /// gives 5, while NativeParagraphSlots yields 7.
    /// </summary>
    public static int MainParagraphCount(string fullPackage) =>
        MainParagraphs(Parse(fullPackage).Descendants(P + "part").Single(
            p => (string?)p.Attribute(P + "name") == "/word/document.xml").Descendants(W + "body").Single()).Count();

    static IEnumerable<XElement> MainParagraphs(XElement body) =>
        // Paragraphs inside drawings, pictures, OLE objects and text boxes
        // are not part of the main flow.
        body.Descendants(W + "p").Where(p => !p.Ancestors().Any(a =>
            a.Name == W + "drawing" || a.Name == W + "pict" ||
            a.Name == W + "object" || a.Name == W + "txbxContent"));

    static XDocument Parse(string package)
    {
        // The supplied XML is untrusted: no DTDs, no external resolution and a
        // bounded document size.
        try
        {
            using StringReader reader = new(package);
            using XmlReader xml = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 12_000_000
            });
            // Reader errors, including exceeding the character limit, surface as the
            // FormatException from Unknown.
            return XDocument.Load(xml);
        }
        catch (XmlException) { throw Unknown(); }
    }

    /// <summary>
    /// Yields a text-free copy of the block content of a body or container. Paragraphs become
    /// EmptyBlock skeletons and sectPr passes through SafeProperties. Tables, rows and cells are
    /// rebuilt from their property elements and sanitized children. Content controls, custom XML,
    /// insertions and deletions are unwrapped so their blocks move up one level, and other elements
    /// such as bookmarks are dropped.
    /// </summary>
    static IEnumerable<XElement> SanitizeBody(XElement source)
    {
        foreach (XElement child in source.Elements())
        {
            if (child.Name == W + "p") yield return EmptyBlock(child);
            else if (child.Name == W + "sectPr") yield return SafeProperties(child);
            else if (child.Name == W + "tbl" || child.Name == W + "tr" || child.Name == W + "tc")
            {
                // Attributes in the officeDocument relationships namespace are not copied onto the
                // rebuilt table, row or cell.
                XElement copy = new(child.Name, child.Attributes().Where(
                    a => a.Name.NamespaceName != "http://schemas.openxmlformats.org/officeDocument/2006/relationships"));
                foreach (XElement property in child.Elements().Where(e =>
                             e.Name == W + "tblPr" || e.Name == W + "tblGrid" ||
                             e.Name == W + "trPr" || e.Name == W + "tcPr")) copy.Add(SafeProperties(property));
                copy.Add(SanitizeBody(child));
                yield return copy;
            }
            else if (child.Name == W + "sdt" || child.Name == W + "sdtContent" ||
                     child.Name == W + "customXml" || child.Name == W + "ins" || child.Name == W + "del")
                foreach (XElement nested in SanitizeBody(child)) yield return nested;
        }
    }

    static XElement SafeProperties(XElement properties)
    {
        XNamespace officeR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Works on a deep copy, so the source document is left unchanged.
        XElement copy = new(properties);
        // Relationship references would dangle in the sanitized package:
        // strip them from the properties element itself and drop any
        // descendant that carries one.
        foreach (XElement element in copy.DescendantsAndSelf()
                     .Where(e => e.Attributes().Any(a => a.Name.Namespace == officeR)).ToArray())
            if (element == copy) element.Attributes().Where(a => a.Name.Namespace == officeR).Remove();
            else element.Remove();
        return copy;
    }

    /// <summary>
    /// Builds a text-free skeleton of a paragraph or a table. A paragraph keeps its attributes, its
    /// sanitized pPr and one empty run per formatted run, while runs without rPr and runs in
    /// drawings, pictures, objects or text boxes leave nothing. A table keeps its attributes,
    /// copies tblPr, tblGrid, trPr and tcPr as they are and rebuilds each cell paragraph the same
    /// way; nested tables, cells with other content and tables without rows throw.
    /// </summary>
    static XElement EmptyBlock(XElement source)
    {
        if (source.Name == W + "p")
        {
            XElement block = new(W + "p", source.Attributes());
            XElement? paragraphProperties = source.Element(W + "pPr");
            if (paragraphProperties is not null) block.Add(SafeProperties(paragraphProperties));
            // Keep each run's formatting without its text. A direct run whose
            // bold only repeats the paragraph mark's bold is left out.
            foreach (XElement run in source.Descendants(W + "r").Where(r =>
                         !r.Ancestors().Any(a => a.Name == W + "drawing" ||
                             a.Name == W + "pict" || a.Name == W + "object" ||
                             a.Name == W + "txbxContent")))
            {
                XElement? runProperties = run.Element(W + "rPr");
                // Only a run that is a direct child of the paragraph can be dropped as redundant
                // bold; a run inside a hyperlink or another wrapper is kept even then.
                if (runProperties is not null &&
                    (run.Parent != source || !IsObservedRedundantBoldRun(source, runProperties)))
                    block.Add(new XElement(W + "r", SafeProperties(runProperties)));
            }
            return block;
        }
        if (source.Name != W + "tbl" || source.Descendants(W + "tbl").Any()) throw Unknown();
        XElement table = new(W + "tbl", source.Attributes());
        foreach (XElement property in source.Elements().Where(e => e.Name == W + "tblPr" || e.Name == W + "tblGrid"))
            table.Add(new XElement(property));
        foreach (XElement row in source.Elements(W + "tr"))
        {
            XElement target = new(W + "tr", row.Attributes());
            XElement? rowProperties = row.Element(W + "trPr");
            if (rowProperties is not null) target.Add(new XElement(rowProperties));
            foreach (XElement cell in row.Elements(W + "tc"))
            {
                XElement cellTarget = new(W + "tc", cell.Attributes());
                XElement? cellProperties = cell.Element(W + "tcPr");
                if (cellProperties is not null) cellTarget.Add(new XElement(cellProperties));
                if (cell.Elements().Any(e => e.Name != W + "tcPr" && e.Name != W + "p"))
                    throw Unknown();
                foreach (XElement paragraph in cell.Elements(W + "p")) cellTarget.Add(EmptyBlock(paragraph));
                // Word's validator requires a cell to end in a paragraph mark,
                // including an otherwise empty cell from a rectangular table.
                if (!cellTarget.Elements(W + "p").Any()) throw Unknown();
                target.Add(cellTarget);
            }
            table.Add(target);
        }
        if (!table.Elements(W + "tr").Any()) throw Unknown();
        return table;
    }

    /// <summary>
    /// True only when the paragraph has exactly one pPr holding exactly one rPr, and both that mark
    /// rPr and the run's rPr hold a single bare w:b; a run whose w:b carries w:val 0, or that adds
    /// italics, is kept.
    /// </summary>
    static bool IsObservedRedundantBoldRun(XElement paragraph, XElement runProperties)
    {
        // The run and the paragraph mark must both carry nothing but a plain
        // bold property.
        bool ExactBold(XElement properties) => properties.Name == W + "rPr" &&
            !properties.Attributes().Any(e => !e.IsNamespaceDeclaration) &&
            !properties.Nodes().Any(n => n is not XElement && (n is not XText text || !string.IsNullOrWhiteSpace(text.Value))) &&
            properties.Elements().ToArray() is [{ } bold] && bold.Name == W + "b" &&
            bold.Attributes().All(a => a.IsNamespaceDeclaration) &&
            !bold.Nodes().Any();
        XElement[] paragraphProperties = paragraph.Elements(W + "pPr").ToArray();
        if (paragraphProperties.Length != 1) return false;
        XElement[] markRunProperties = paragraphProperties[0].Elements(W + "rPr").ToArray();
        return markRunProperties.Length == 1 && ExactBold(runProperties) && ExactBold(markRunProperties[0]);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the canonical package with SHA-256 into 64 uppercase hex digits,
    /// so packages differing only in what CanonicalPackage leaves out get the same value.
    /// </summary>
    static string FingerprintOf(XElement package, ISet<string> separatorParts)
    {
        byte[] data = Encoding.UTF8.GetBytes(CanonicalPackage(package, separatorParts));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    }

    // Returns a copy of the package reduced the same way as for the
    // fingerprint, with relationship ids replaced by what they point to, or
    // null when the package cannot be reduced.
    internal static XElement? WithoutWordPreviewAdditions(XElement package)
    {
        try
        {
            XElement copy = new(package);
            // A note part holding anything but exactly two note entries, real notes for instance,
            // cannot be reduced and yields null.
            foreach (string kind in new[] { "footnote", "endnote" })
            {
                XElement? part = copy.Elements(P + "part").SingleOrDefault(
                    p => (string?)p.Attribute(P + "name") == $"/word/{kind}s.xml");
                if (part is not null && part.Descendants(W + kind).Count() != 2) return null;
            }

            XNamespace officeR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // Parts without a slash in the name, and .rels parts themselves, are skipped.
            foreach (XElement part in copy.Elements(P + "part").ToArray())
            {
                string name = (string?)part.Attribute(P + "name") ?? "";
                int slash = name.LastIndexOf('/');
                if (slash < 0 || name.EndsWith(".rels", StringComparison.Ordinal)) continue;
                // Related relationship part in the same folder: /word/document.xml maps to
                // /word/_rels/document.xml.rels.
                string relsName = name[..(slash + 1)] + "_rels/" + name[(slash + 1)..] + ".rels";
                XElement? relations = copy.Elements(P + "part").SingleOrDefault(
                    p => (string?)p.Attribute(P + "name") == relsName)?.Element(P + "xmlData")
                    ?.Element(R + "Relationships");
                foreach (XAttribute attribute in part.Descendants()
                             .SelectMany(e => e.Attributes())
                             .Where(a => a.Name.Namespace == officeR).ToArray())
                {
                    // Word's r:id values are transient ownership tokens; the
                    // relationship they point to is what counts.
                    XElement? relation = relations?.Elements(R + "Relationship")
                        .SingleOrDefault(r => (string?)r.Attribute("Id") == attribute.Value);
                    // An r: attribute with no matching relationship, or in a part without
                    // relationships, makes the package irreducible.
                    if (relation is null) return null;
                    // The value becomes an arrow followed by Type, Target and TargetMode joined
                    // with bars, so packages using different ids for the same target compare
                    // equal.
                    attribute.Value = "→" + (string?)relation.Attribute("Type") +
                        "|" + (string?)relation.Attribute("Target") +
                        "|" + (string?)relation.Attribute("TargetMode");
                }
            }

            // Separator validation runs on a throwaway copy, only for its checks and for the set
            // of part names; the returned copy loses its note parts in RemoveWordPreviewAdditions.
            HashSet<string> separatorParts = SanitizeSeparatorNoteParts(new XElement(copy));
            RemoveWordPreviewAdditions(copy, separatorParts);
            // Relationship order is also an editorial ownership artifact.
            foreach (XElement relationships in copy.Descendants(R + "Relationships").ToArray())
            {
                XElement[] relations = relationships.Elements(R + "Relationship").ToArray();
                // Each relationship is detached and loses its Id, then all are re-added in ordinal
                // order of their serialized text, so the result does not depend on relationship
                // order or ids.
                foreach (XElement relation in relations) { relation.Remove(); relation.Attribute("Id")?.Remove(); }
                relationships.Add(relations.OrderBy(r => r.ToString(SaveOptions.DisableFormatting), StringComparer.Ordinal));
            }
            return copy;
        }
        catch (FormatException)
        {
            // A FormatException from separator validation becomes null, as do the other
            // irreducible cases.
            return null;
        }
    }

    // Counts of the optional note parts, header/footer styles and shape
    // defaults that Word may add to a preview copy.
    internal static string WordPreviewAdditionSignature(XElement package) => string.Join("|", new object[]
    {
        package.Elements(P + "part").Count(p =>
            (string?)p.Attribute(P + "name") is "/word/footnotes.xml" or "/word/endnotes.xml"),
        package.Descendants(W + "style").Count(e =>
            (string?)e.Element(W + "name")?.Attribute(W + "val") is "header" or "footer"),
        package.Descendants(W + "hdrShapeDefaults").Count()
    });

    /// <summary>
    /// Parts are concatenated in ordinal order of their names, after the preview additions are
    /// removed, so part order in the package does not affect the fingerprint.
    /// </summary>
    static string CanonicalPackage(XElement package, ISet<string> separatorParts)
    {
        XElement normalized = new(package);
        RemoveWordPreviewAdditions(normalized, separatorParts);
        return string.Concat(normalized.Elements(P + "part")
            .OrderBy(p => (string?)p.Attribute(P + "name"), StringComparer.Ordinal)
            .Select(Canonical));
    }

    /// <summary>
    /// Removes in place what Word may add to a preview copy: the given separator note parts,
    /// relationships targeting them, the -1 and 0 separator references in settings, the header and
    /// footer paragraph styles with their linked custom character styles, and hdrShapeDefaults in
    /// settings.
    /// </summary>
    static void RemoveWordPreviewAdditions(XElement copy, ISet<string> separatorParts)
    {
        foreach (XElement part in copy.Elements(P + "part").Where(
                     p => separatorParts.Contains((string?)p.Attribute(P + "name") ?? "")).ToArray())
            part.Remove();
        foreach (XElement rel in copy.Descendants(R + "Relationship").ToArray())
        {
            string target = (string?)rel.Attribute("Target") ?? "";
            // Relative targets are resolved against /word/ whatever part owns the relationship, so
            // footnotes.xml matches /word/footnotes.xml.
            if (separatorParts.Contains(target.StartsWith('/') ? target : "/word/" + target)) rel.Remove();
        }
        foreach (XElement noteProperties in copy.Descendants(W + "settings").Elements()
                     .Where(e => e.Name == W + "footnotePr" || e.Name == W + "endnotePr").ToArray())
        {
            noteProperties.Elements().Where(e => (e.Name == W + "footnote" || e.Name == W + "endnote") &&
                (string?)e.Attribute(W + "id") is "-1" or "0").Remove();
            // The note properties element is removed only when nothing is left in it, neither
            // children such as a numbering format nor attributes other than declarations.
            if (!noteProperties.Elements().Any() && !noteProperties.Attributes().Any(a => !a.IsNamespaceDeclaration)) noteProperties.Remove();
        }

        foreach (XElement styles in copy.Descendants(W + "styles").ToArray())
        {
            // Word may add the built-in header and footer paragraph styles and
            // their linked character styles; every other style remains.
            XElement[] reserved = styles.Elements(W + "style").Where(
                e => (string?)e.Attribute(W + "type") == "paragraph" &&
                     (string?)e.Element(W + "name")?.Attribute(W + "val") is
                        "header" or "footer").ToArray();
            // Style ids of the removed header and footer paragraph styles; a character style is
            // linked when it is custom and its w:link names one of these ids.
            HashSet<string?> ids = reserved.Select(e => (string?)e.Attribute(W + "styleId")).Where(id => id is not null).ToHashSet();
            XElement[] linked = styles.Elements(W + "style").Where(
                e => (string?)e.Attribute(W + "type") == "character" &&
                     (string?)e.Attribute(W + "customStyle") == "1" &&
                     ids.Contains((string?)e.Element(W + "link")?.Attribute(W + "val"))).ToArray();
            foreach (XElement style in reserved.Concat(linked)) style.Remove();
        }
        copy.Descendants(W + "settings").Elements(W + "hdrShapeDefaults").Remove();
    }

    /// <summary>
    /// Serializes an element into the string that is compared or hashed in place of its XML: names
    /// appear as expanded namespace names, attributes are sorted and length-prefixed, and
    /// whitespace-only text is ignored.
    /// </summary>
    static string Canonical(XElement e)
    {
        // A well-formed revision-save registry is reduced to its root entry;
        // the per-save entries are left out of the hash.
        if (IsEditorialRegistry(e))
            return "!validated-word-rsids-v1!" + Canonical(e.Elements().First());

        // Any other registry or metadata is serialized in full.
        static string CanonicalUnrecognizedMetadata(XElement e) => "<" + e.Name + string.Concat(e.Attributes()
            .Where(a => !a.IsNamespaceDeclaration)
            .OrderBy(a => a.Name.ToString(), StringComparer.Ordinal)
            .Select(a => "|" + a.Name + "=" + a.Value.Length + ":" + a.Value)) + ">" +
            string.Concat(e.Nodes().Select(n => n switch
            {
                XElement child => CanonicalUnrecognizedMetadata(child),
                // Text, comments, processing instructions and any other node
                // are all kept and told apart.
                XText text => "#" + text.Value.Length + ":" + text.Value,
                XComment comment => "!comment:" + comment.Value.Length + ":" + comment.Value,
                XProcessingInstruction pi => "!pi:" + pi.Target.Length + ":" + pi.Target + ":" +
                    pi.Data.Length + ":" + pi.Data,
                _ => "!unknown:" + n.ToString(SaveOptions.DisableFormatting)
            })) + "</" + e.Name + ">";

        // An rsids element that fails IsEditorialRegistry, for example one outside the settings
        // part, falls back to the full serialization.
        if (e.Name.LocalName == "rsids") return CanonicalUnrecognizedMetadata(e);
        // A valid Word document id changes with every save and is left out.
        if (IsEditorialDocumentIdentifier(e))
            return "";
        // A docId that fails the checks, such as one with value 00000000, is kept in full so that
        // it still affects the hash.
        if (e.Name.LocalName == "docId") return CanonicalUnrecognizedMetadata(e);
        if (e.Name == R + "Relationships")
        {
            // Relationships compare by Type, Target, TargetMode and attribute count, sorted, with
            // Id values ignored; a relationship with an extra attribute therefore differs from one
            // without.
            string rels = "<rels>" + string.Concat(e.Elements(R + "Relationship").Select(
                r => "<rel|" + (string?)r.Attribute("Type") + "|" + (string?)r.Attribute("Target") + "|" +
                     (string?)r.Attribute("TargetMode") + "|" + r.Attributes().Count(a => !a.IsNamespaceDeclaration) + ">")
                .OrderBy(x => x, StringComparer.Ordinal));
            // Preserve unusual or future Relationships content by matching the
            // unknown-metadata serializer instead of treating it as absent.
            return rels + (e.Elements().Any(x => x.Name != R + "Relationship") ||
                           e.Nodes().Any(n => n is not XElement && (n is not XText text || !string.IsNullOrWhiteSpace(text.Value)))
                ? "!other!" + CanonicalUnrecognizedMetadata(e) : "") + "</rels>";
        }
        // Default form: an attribute w:val of 240 becomes a bar, the expanded name in braces, then
        // =3:240; the length prefix keeps adjacent values from running together, and revision-save
        // ids and whitespace-only text leave no trace.
        return "<" + e.Name + string.Concat(e.Attributes()
            .Where(a => !a.IsNamespaceDeclaration && !IsEditorialSessionAttribute(a))
            .OrderBy(a => a.Name.ToString(), StringComparer.Ordinal)
            .Select(a => "|" + a.Name + "=" + a.Value.Length + ":" + a.Value)) + ">" +
            string.Concat(e.Nodes().Select(n => n is XElement child ? Canonical(child) :
                n is XText text && !string.IsNullOrWhiteSpace(text.Value) ? "#" + text.Value.Length + ":" + text.Value : "")) +
            "</" + e.Name + ">";
    }

    // Revision-save ids on paragraphs, runs, rows and sections change with
    // each Word session and do not affect layout.
    static bool IsEditorialSessionAttribute(XAttribute attribute)
    {
        const int wordIdLength = 8;
        const string hex = "0123456789ABCDEFabcdef";
        // The attribute and its element must both be in the main namespace, and the value must be
        // exactly eight hex digits of either case: w:rsidR of 00A1B2C3 on a paragraph passes,
        // while a seven-digit value or a w:tbl parent does not.
        if (attribute.Name.Namespace != W || attribute.Parent?.Name.Namespace != W ||
            attribute.Value.Length != wordIdLength ||
            !attribute.Value.All(hex.Contains)) return false;
        return attribute.Parent.Name.LocalName switch
        {
            "p" => attribute.Name.LocalName is "rsidR" or "rsidRDefault" or "rsidDel" or "rsidP" or "rsidRPr",
            "r" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr",
            "tr" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr" or "rsidTr",
            "sectPr" => attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr" or "rsidSect",
            _ => false
        };
    }

    static bool IsEditorialRegistry(XElement registry)
    {
        // A registry is only recognized as a w:rsids directly inside w:settings, in the package's
        // settings part with the right name and content type, with no attributes and no
        // significant text.
        XElement? settings = registry.Parent;
        XElement? data = settings?.Parent;
        XElement? part = data?.Parent;
        if (registry.Name != W + "rsids" || settings?.Name != W + "settings" ||
            data?.Name != P + "xmlData" || part?.Name != P + "part" ||
            (string?)part.Attribute(P + "name") != "/word/settings.xml" || part.Parent?.Name != P + "package" ||
            (string?)part.Attribute(P + "contentType") !=
                "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml" ||
            // Only the single registry in the package's own settings part counts.
            data.Elements().Count() != 1 || part.Elements(P + "xmlData").Count() != 1 ||
            settings.Elements(W + "rsids").Count() != 1 ||
            registry.Attributes().Any(a => !a.IsNamespaceDeclaration) ||
            registry.Nodes().Any(n => n is not XElement && (n is not XText text || !string.IsNullOrWhiteSpace(text.Value))))
            return false;
        XElement[] children = registry.Elements().ToArray();
        // Then rsidRoot must come first, followed by at least one rsid, each with a single w:val
        // of eight hex digits and no content; otherwise the registry is hashed in full.
        if (children.Length < 2 || children[0].Name != W + "rsidRoot" ||
            children.Skip(1).Any(e => e.Name != W + "rsid")) return false;
        foreach (XElement child in children)
        {
            XAttribute[] attributes = child.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray();
            if (attributes.Length != 1 || attributes[0].Name != W + "val" ||
                attributes[0].Value.Length != 8 ||
                !attributes[0].Value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f') ||
                child.Nodes().Any(n => n is not XText text || !string.IsNullOrWhiteSpace(text.Value))) return false;
        }
        return true;
    }

    static bool IsEditorialDocumentIdentifier(XElement identifier)
    {
        // Recognizes a w14:docId only in the same settings position as the registry check, holding
        // no content.
        XElement? settings = identifier.Parent;
        XElement? data = settings?.Parent;
        XElement? part = data?.Parent;
        if (identifier.Name != W14 + "docId" || settings?.Name != W + "settings" ||
            data?.Name != P + "xmlData" || part?.Name != P + "part" ||
            (string?)part.Attribute(P + "name") != "/word/settings.xml" || part.Parent?.Name != P + "package" ||
            (string?)part.Attribute(P + "contentType") !=
                "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml" ||
            data.Elements().Count() != 1 || part.Elements(P + "xmlData").Count() != 1 ||
            settings.Elements(W14 + "docId").Count() != 1 ||
            identifier.Nodes().Any(n => n is not XText text || !string.IsNullOrWhiteSpace(text.Value)))
            return false;
        // The single attribute must be w14:val; 7FFFFFFF is accepted, while 80000000 and 00000000
        // are not and are left to the full serialization.
        XAttribute[] attributes = identifier.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray();
        return attributes.Length == 1 && attributes[0].Name == W14 + "val" &&
            attributes[0].Value.Length == 8 &&
            attributes[0].Value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f') &&
            // Only non-zero values below 2^31 are accepted.
            uint.TryParse(attributes[0].Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint id) &&
            id > 0 && id < 0x8000_0000;
    }

    // When set, both packages of a failed equivalence check are written here.
    public static string? MismatchDumpDirectory { get; set; }

    /// <summary>
    /// Compares table mode, anchor ordinal and fingerprint in that order and throws on the first
    /// difference, coded T, O or F; the Package strings themselves are only compared through the
    /// fingerprint.
    /// </summary>
    public void RequireEquivalent(
        RichCompatibilityContext other,
        // The caller's location tags the error code and the dump file names.
        [System.Runtime.CompilerServices.CallerFilePath] string caller = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
    {
        string mismatch = InExistingTable != other.InExistingTable ? "T" :
            AnchorParagraphOrdinal != other.AnchorParagraphOrdinal ? "O" :
            Fingerprint != other.Fingerprint ? "F" : "";
        if (mismatch.Length == 0) return;
        string site = Path.GetFileNameWithoutExtension(caller) + callerLine;
        if (MismatchDumpDirectory is { } directory)
        {
            try
            {
                // Dumping is best effort: this context's package is written as expected and the
                // other's as actual, and any failure is swallowed so that the equivalence error is
                // still thrown.
                Directory.CreateDirectory(directory);
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.WriteAllText(Path.Combine(directory, $"compat-{stamp}-{site}-expected.xml"), Package);
                File.WriteAllText(Path.Combine(directory, $"compat-{stamp}-{site}-actual.xml"), other.Package);
            }
            catch (Exception)
            {
            }
        }
        // Same localized message as Unknown, but with a C-EQ code naming the mismatch kind and the
        // call site.
        throw new FormatException(Loc.T("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。") + $"（C-EQ-{mismatch}-{site}）");
    }
}
