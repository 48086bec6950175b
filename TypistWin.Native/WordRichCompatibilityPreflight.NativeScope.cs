using System.Globalization;
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    internal static IReadOnlyList<string> CaptureNativeScope(
        object document, RichCompatibilityContext context, RichDocumentDraft draft,
        int firstRow, int firstColumn, Action check)
    {
        var values = new List<string>();
        var doc = (object)document;
        var ordinal = context.AnchorParagraphOrdinal;
        var anchor = VOperation(() => ((dynamic)doc!).Paragraphs[ordinal]);
        var range = VOperation(() => ((dynamic)anchor).Range);
        if (!context.InExistingTable && draft.TableCount > 0)
        {
            var chosenStyles = VOperation(() => ((dynamic)doc!).Styles);
            var style = ReadTableStyleIdentity(document, VOperation<object>(() => ((dynamic)chosenStyles)[-106]), check);
            if (!style.BuiltIn) throw Unknown(93);
            values.Add(style.NameLocal);
            values.Add(((int)style.Type).ToString(CultureInfo.InvariantCulture));
            values.Add(style.BuiltIn.ToString(CultureInfo.InvariantCulture));
        }
        var section = VOperation(() => ((dynamic)doc!).Sections[1]);
        var page = VOperation(() => ((dynamic)section).PageSetup);
        var columns = VOperation(() => ((dynamic)page).TextColumns);
        VOperation(() => Convert.ToInt32(((dynamic)columns).EvenlySpaced));
        VOperation(() => Convert.ToDouble(((dynamic)columns).Spacing));
        VOperation(() => Convert.ToDouble(((dynamic)page).LeftMargin));
        VOperation(() => Convert.ToDouble(((dynamic)page).RightMargin));
        VOperation(() => Convert.ToDouble(((dynamic)page).TopMargin));
        VOperation(() => Convert.ToDouble(((dynamic)page).BottomMargin));
        VOperation(() => Convert.ToDouble(((dynamic)page).HeaderDistance));
        VOperation(() => Convert.ToDouble(((dynamic)page).FooterDistance));
        var columnCount = VOperation(() => Convert.ToInt32(((dynamic)columns).Count));
        values.Add(columnCount.ToString(CultureInfo.InvariantCulture));
        for (var n = 1; n <= columnCount; n++)
        {
            var column = VOperation(() => ((dynamic)columns)[n]);
            VOperation(() => Convert.ToDouble(((dynamic)column).Width));
            if (n < columnCount) VOperation(() => Convert.ToDouble(((dynamic)column).SpaceAfter));
        }
        if (!context.InExistingTable)
        {
            VOperation(() => Convert.ToString(((dynamic)anchor).Range.Style.NameLocal));
        }
        else
        {
            var block = (RichTableBlock)draft.Blocks[0];
            var table = VOperation(() => ((dynamic)range!).Tables[1]);
            var rows = VOperation(() => ((dynamic)table).Rows);
            var tableColumns = VOperation(() => ((dynamic)table).Columns);
            VOperation(() => Convert.ToInt32(((dynamic)rows).Count));
            VOperation(() => Convert.ToInt32(((dynamic)tableColumns).Count));
            VOperation(() => Convert.ToBoolean(((dynamic)table).AllowAutoFit));
            VOperation(() => Convert.ToBoolean(((dynamic)table).ApplyStyleHeadingRows));
            VOperation(() => Convert.ToInt32(((dynamic)table).ApplyStyleFirstColumn));
            VOperation(() => Convert.ToDouble(((dynamic)table).Spacing));
            VOperation(() => Convert.ToDouble(((dynamic)table).LeftPadding));
            VOperation(() => Convert.ToDouble(((dynamic)table).RightPadding));
            VOperation(() => Convert.ToDouble(((dynamic)table).TopPadding));
            VOperation(() => Convert.ToDouble(((dynamic)table).BottomPadding));
            for (var row = 0; row < block.Rows.Count; row++)
            {
                for (var column = 0; column < block.Rows[row].Count; column++)
                {
                    var cell = VOperation(() => ((dynamic)table).Cell(firstRow + row, firstColumn + column));
                    var shading = VOperation(() => ((dynamic)cell).Shading);
                    var borders = VOperation(() => ((dynamic)cell).Borders);
                    var ps = VOperation(() => ((dynamic)((dynamic)cell).Range).Paragraphs);
                    VOperation(() => (double)((dynamic)cell).Width);
                    VOperation(() => (int)((dynamic)cell).VerticalAlignment);
                    VOperation(() => (int)((dynamic)shading).Texture);
                    VOperation(() => (int)((dynamic)shading).BackgroundPatternColor);
                    for (var side = 0; side < 4; side++)
                    {
                        var which = -1 - side;
                        var border = VOperation(() => ((dynamic)borders)[which]);
                        VOperation(() => (int)((dynamic)border).LineStyle);
                        VOperation(() => (int)((dynamic)border).LineWidth);
                        VOperation(() => (int)((dynamic)border).Color);
                    }
                    var paragraphCount = VOperation(() => (int)((dynamic)ps).Count);
                    values.Add(paragraphCount.ToString(CultureInfo.InvariantCulture));
                    for (var p = 1; p <= paragraphCount; p++)
                    {
                        var n = p;
                        VOperation(() => Convert.ToString(((dynamic)ps)[n].Range.Style.NameLocal));
                    }
                }
            }
        }
        check();
        return values;
    }

    internal static WordTableStyleIdentity ReadTableStyleIdentity(object document, object nativeOrName, Action check)
    {
        check();
        object value = nativeOrName;
        var lookupName = value as string;
        if (lookupName is not null)
        {
            if (string.IsNullOrWhiteSpace(lookupName)) throw Unknown(138);
            var doc = (object)document;
            var styles = VOperation(() => ((dynamic)doc!).Styles);
            value = VOperation(() => ((dynamic)styles!)[(object)lookupName]);
        }
        if (value is null || value is string) throw Unknown(142);
        var style = value;
        var name = VOperation(() => Convert.ToString(((dynamic)style!).NameLocal) ?? "");
        var type = VOperation(() => Convert.ToInt32(((dynamic)style!).Type));
        var builtIn = VOperation(() => Convert.ToBoolean(((dynamic)style!).BuiltIn));
        if (string.IsNullOrWhiteSpace(name) || type != 3) throw Unknown(145);
        check();
        return new WordTableStyleIdentity(name, type, builtIn);
    }
}
