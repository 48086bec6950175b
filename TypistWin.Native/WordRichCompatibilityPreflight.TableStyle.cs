/*
 * Checks that a newly inserted Word table received the requested built-in table style, and finds
 * which style id the document's flat XML package gives that table. ResolveAppliedNewTableStyle
 * compares the requested and applied styles through late-bound calls. It then reads the document's
 * WordOpenXML and passes it to ResolveMaterializedTableStyleId. That method parses the package and
 * takes the id from the table's own style reference or, if there is none, from the single default
 * table style. It rejects every package shape it does not expect. ApplyNeutralTableStyle assigns a
 * style and clears the table's conditional-formatting flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Returns the target style, the materialized style id and the local name, after the draft's
    /// table blocks have been validated against that id; the check callback runs between the later
    /// steps.
    /// </summary>
    internal static WordCompatibilityStyle ResolveAppliedNewTableStyle(object document, object value,
        object? targetStyle, RichCompatibilityContext context, RichDocumentDraft draft, Action check)
    {
        dynamic styles = Try<object>(() => ((dynamic)document).Styles);
        // A style given by name is rejected outright, so only style objects get past this point.
        if (targetStyle is string)
        {
            throw Unknown(154);
        }

        WordTableStyleIdentity requested = ReadTableStyleIdentity(document, targetStyle, check);
        WordTableStyleIdentity resolved = ReadTableStyleIdentity(document, Try<object>(() => ((dynamic)value).Style), check);
        // Both the requested style and the style Word actually applied must be built-in and share
        // the same NameLocal; a mismatch such as a custom style fails here.
        if (!requested.BuiltIn || !resolved.BuiltIn || requested.NameLocal != resolved.NameLocal)
        {
            throw Unknown(157);
        }

        WordRichCompatibilityPreflight.RequireAppliedNewTableStyle(document, value, resolved.NameLocal, check);
        // Try may yield null if WordOpenXML cannot be read, and ResolveMaterializedTableStyleId
        // validates the package before using it.
        string styleId = WordRichCompatibilityPreflight.ResolveMaterializedTableStyleId(
            Try(() => ((dynamic)document).WordOpenXML as string));
        check();
        // Every table block in the draft is checked against the same package and style id.
        foreach (RichTableBlock table in draft.Blocks.OfType<RichTableBlock>())
        {
            check();
            RichPresentationPreflight.ValidateNewTablePresentation(context.Package, styleId, table);
            check();
        }

        return new WordCompatibilityStyle(targetStyle, styleId, resolved.NameLocal);
    }

    internal static string ResolveMaterializedTableStyleId(string? package)
    {
        RichPresentationPreflight.Validate(package);
        XNamespace p = "http://schemas.microsoft.com/office/2006/xmlPackage";
        using var reader = new StringReader(package!);
        // DTDs are prohibited, no resolver is set, and input is capped at 12,000,000 characters.
        using var xml = System.Xml.XmlReader.Create(reader,
            new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 12_000_000,
            });
        var scope = new FlatPackageScope { xml = XDocument.Load(xml), Pkg = p };
        // Children are matched by local name first, so a body element in another namespace is
        // counted and then rejected by the name check below.
        XElement[] documentParts = scope.GetPartRoot("/word/document.xml", "document",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")
            .Elements()
            .Where(e => e.Name.LocalName == "body")
            .ToArray();
        if (documentParts.Length != 1 || documentParts[0].Name != W + "body")
        {
            throw Unknown(187);
        }

        XElement body = documentParts[0];
        // Exactly one table may exist anywhere in the body, and it must be a direct child; a
        // second or nested table fails.
        XElement[] tables = body.Descendants().Where(e => e.Name.LocalName == "tbl").ToArray();
        if (tables.Length != 1 || tables[0].Name != W + "tbl" || tables[0].Parent != body)
        {
            throw Unknown(190);
        }

        XElement[] properties = tables[0].Elements().Where(e => e.Name.LocalName == "tblPr").ToArray();
        // The table may carry at most one direct properties element, and no properties element may
        // appear deeper in the table under some other parent.
        if (properties.Length > 1 ||
            properties.Any(e => e.Name != W + "tblPr") ||
            tables[0].Descendants().Any(e => e.Name.LocalName == "tblPr" && (e.Parent is not { Name: var name } || name != W + "tbl")))
        {
            throw Unknown(193);
        }

        XElement[] refs = properties.SelectMany(p => p.Elements().Where(e => e.Name.LocalName == "tblStyle")).ToArray();
        // At most one style reference is allowed, and only inside those direct properties.
        if (refs.Length > 1 || refs.Any(e => e.Name != W + "tblStyle") ||
            tables[0].Descendants().Any(e => e.Name.LocalName == "tblStyle" && !properties.Contains(e.Parent!)))
        {
            throw Unknown(196);
        }

        // The styles root is also stored in scope, where IsStrayStyle and HasStyleId can reach it.
        XElement styleRoot = scope.styleRoot = scope.GetPartRoot("/word/styles.xml", "styles",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml");
        if (styleRoot.Descendants().Any(scope.IsStrayStyle))
        {
            throw Unknown(198);
        }
        foreach (XElement definition in styleRoot.Elements(W + "style"))
        {
            // Attributes with these local names in any other namespace are refused, so they cannot
            // pass for the W ones.
            if (definition.Attributes().Any(a => !a.IsNamespaceDeclaration &&
                    a.Name.LocalName is "type" or "styleId" or "default" or "customStyle" &&
                    a.Name.Namespace != W))
            {
                throw Unknown(200);
            }
        }

        // Each table style that carries any attribute named default must be well formed, even when
        // a reference is present.
        foreach (XElement d in styleRoot.Elements(W + "style")
            .Where(e => (string?)e.Attribute(W + "type") == "table" && e.Attributes().Any(a => a.Name.LocalName == "default")))
        {
            if (!ValidDefinition(d)) throw Unknown(209);
        }
        string id;
        if (refs.Length == 1)
        {
            XElement reference = refs[0];
            // The reference may hold only whitespace text and only the val attribute; a blank val
            // also fails.
            if (reference.HasElements ||
                reference.Nodes().Any(n => n is not System.Xml.Linq.XText t || !string.IsNullOrWhiteSpace(t.Value)) ||
                reference.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != W + "val"))
            {
                throw Unknown(215);
            }
            id = (string?)reference.Attribute(W + "val") ?? throw Unknown(216);
            if (string.IsNullOrWhiteSpace(id)) throw Unknown(217);
        }
        else
        {
            // With no reference, exactly one table style must be marked default; two defaults, or
            // none, fail.
            XElement[] defaults = styleRoot.Elements(W + "style")
                .Where(e => (string?)e.Attribute(W + "type") == "table" && IsOnOffTrue((string?)e.Attribute(W + "default"))).ToArray();
            if (defaults.Length != 1 || !ValidDefinition(defaults[0])) throw Unknown(222);
            id = (string?)defaults[0].Attribute(W + "styleId")!;
        }

        // The id must be set before HasStyleId runs, because the filter below reads it from scope.
        scope.id = id;
        XElement[] definitions = styleRoot.Elements(W + "style").Where(scope.HasStyleId).ToArray();
        // The chosen id must match exactly one valid table style definition.
        if (definitions.Length != 1 || !ValidDefinition(definitions[0])) throw Unknown(226);
        return id;

        // A definition is valid only if it is a table style with a non-blank id, its on/off
        // attributes are on/off or absent, and it has no other attributes.
        bool ValidDefinition(XElement e) =>
            e.Name == W + "style" &&
            (string?)e.Attribute(W + "type") == "table" &&
            !string.IsNullOrWhiteSpace((string?)e.Attribute(W + "styleId")) &&
            IsOnOffOrAbsent((string?)e.Attribute(W + "default")) &&
            IsOnOffOrAbsent((string?)e.Attribute(W + "customStyle")) &&
            e.Attributes().All(a => a.IsNamespaceDeclaration || a.Name == W + "type" || a.Name == W + "styleId" || a.Name == W + "default" || a.Name == W + "customStyle");
    }

    internal static void ApplyNeutralTableStyle(object table, object style, Func<bool> proceed,
        Action? beforeMutation = null)
    {
        dynamic value = table;
        // Each assignment goes through Mutate with the same proceed and beforeMutation callbacks;
        // the style is set first, then heading rows, last row, first and last column, and row and
        // column bands are turned off.
        WordRichFormat.Mutate(proceed, () => value.Style = style, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleHeadingRows = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleLastRow = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleFirstColumn = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleLastColumn = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleRowBands = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => value.ApplyStyleColumnBands = false, beforeMutation);
    }
}
