/*
 * Holds two helper scopes for the compatibility preflight. WordTableScope reaches a document, its
 * style collection and a table through late binding, and returns a style and the table's
 * WordOpenXML. FlatPackageScope checks a parsed flat package and finds the one part with a given
 * name and content type. It then returns the single root element of that part. Its predicates flag
 * table properties, table style references and style elements that the scope did not record, or
 * that sit in the wrong place. Callers must fill the public fields before calling any method.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    private sealed class WordTableScope
    {
        public object doc;
        public object styles;
        public object table;

        internal object GetStyles()
        {
            return ((dynamic)this.doc).Styles;
        }

        internal object GetNormalTableStyle()
        {
            // Indexes the styles field with the fixed value -106 through late binding; styles must
            // already be assigned, because this class never fills it from doc.
            return ((dynamic)this.styles)[-106];
        }

        internal string GetTableXml()
        {
            return (string)((dynamic)this.table).Range.WordOpenXML;
        }
    }

    private sealed class FlatPackageScope
    {
        public XDocument xml;
        public XNamespace Pkg;
        public XElement[] properties;
        public XElement[] refs;
        public XElement styleRoot;
        public string id;

        internal XElement GetPartRoot(string path, string root, string mime)
        {
            if (this.xml.Root?.Name != this.Pkg + "package")
                throw WordRichCompatibilityPreflight.Unknown(176);
            // Matches parts by local names only and at any depth. A look-alike element in another
            // namespace or nested deeper is still counted, so the strict checks below reject it
            // instead of skipping it.
            XElement[] parts = this.xml.Root.Descendants().Where(p =>
            {
                return p.Name.LocalName == "part" && p.Attributes().Any(a =>
                {
                    if (a.Name.LocalName == "name")
                        return a.Value == path;
                    return false;
                });
            }).ToArray();
            // Requires exactly one match that is a direct child in the package namespace, with
            // namespaced name and contentType equal to the arguments. For example, two parts named
            // with the same path throw code 178.
            if (parts.Length != 1 || parts[0].Name != this.Pkg + "part" || (object) parts[0].Parent != this.xml.Root || (string) parts[0].Attribute(this.Pkg + "name") != path || (string) parts[0].Attribute(this.Pkg + "contentType") != mime)
                throw WordRichCompatibilityPreflight.Unknown(178);
            XElement[] data = parts[0].Elements().Where(e => e.Name.LocalName == "xmlData").ToArray();
            if (data.Length != 1 || data[0].Name != this.Pkg + "xmlData")
                throw WordRichCompatibilityPreflight.Unknown(180);
            XElement[] roots = data[0].Elements().ToArray();
            // The xmlData must wrap exactly one element, and that element must have the requested
            // local name in the W namespace.
            if (roots.Length != 1 || roots[0].Name != WordRichCompatibilityPreflight.W + root)
                throw WordRichCompatibilityPreflight.Unknown(182);
            return roots[0];
        }

        internal bool IsForeignTableProperties(XElement e)
        {
            if (e.Name.LocalName == "tblPr")
                return !this.properties.Contains(e);
            return false;
        }

        internal bool IsForeignTableStyleReference(XElement e)
        {
            if (e.Name.LocalName == "tblStyle")
                return !this.refs.Contains(e);
            return false;
        }

        internal bool IsStrayStyle(XElement e)
        {
            if (e.Name.LocalName == "style")
                return e.Name != WordRichCompatibilityPreflight.W + "style" || e.Parent != this.styleRoot;
            return false;
        }

        internal bool HasStyleId(XElement e)
        {
            // A missing styleId attribute casts to null, so it matches only when id is null too.
            return (string) e.Attribute(WordRichCompatibilityPreflight.W + "styleId") == this.id;
        }
    }
}
