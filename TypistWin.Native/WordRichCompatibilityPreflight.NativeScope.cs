/*
 * Reads formatting around an anchor paragraph through late-bound dynamic calls and returns a short
 * list of invariant-culture strings. CaptureNativeScope reads the first section's page setup and
 * text columns. It then reads either the anchor paragraph's style or, inside an existing table,
 * every cell that the draft's first table block covers. When a table is to be added outside a
 * table, it first resolves a style through ReadTableStyleIdentity. Both methods call the
 * caller-supplied check delegate, and any failed read or conversion propagates as an exception.
 */
using System.Globalization;
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Returns strings in a fixed order: for a new table, the style's name, type and built-in flag;
    /// then the column count; then, inside a table, one paragraph count per covered cell, row by
    /// row. Example: a new table with two columns and a style of type 3 gives [name, "3", "True",
    /// "2"].
    /// </summary>
    internal static IReadOnlyList<string> CaptureNativeScope(
        object document, RichCompatibilityContext context, RichDocumentDraft draft,
        int firstRow, int firstColumn, Action check)
    {
        var values = new List<string>();
        var ordinal = context.AnchorParagraphOrdinal;
        var anchor = ((dynamic)document).Paragraphs[ordinal];
        // The anchor's range is kept so the enclosing table can be found from it below.
        var range = ((dynamic)anchor).Range;
        if (!context.InExistingTable && draft.TableCount > 0)
        {
            var chosenStyles = ((dynamic)document).Styles;
            // The style is taken from Styles by index -106 and passed as an object, so
            // ReadTableStyleIdentity skips its name lookup.
            var style = ReadTableStyleIdentity(document, (object)((dynamic)chosenStyles)[-106], check);
            // Only a built-in style passes, and Unknown(93) throws before anything is added to the
            // list.
            if (!style.BuiltIn) throw Unknown(93);
            values.Add(style.NameLocal);
            values.Add(((int)style.Type).ToString(CultureInfo.InvariantCulture));
            values.Add(style.BuiltIn.ToString(CultureInfo.InvariantCulture));
        }
        var section = ((dynamic)document).Sections[1];
        var page = ((dynamic)section).PageSetup;
        var columns = ((dynamic)page).TextColumns;
        // These values are discarded; what matters is that each property can be read and
        // converted, since a failure throws before check runs.
        _ = Convert.ToInt32(((dynamic)columns).EvenlySpaced);
        _ = Convert.ToDouble(((dynamic)columns).Spacing);
        _ = Convert.ToDouble(((dynamic)page).LeftMargin);
        _ = Convert.ToDouble(((dynamic)page).RightMargin);
        _ = Convert.ToDouble(((dynamic)page).TopMargin);
        _ = Convert.ToDouble(((dynamic)page).BottomMargin);
        _ = Convert.ToDouble(((dynamic)page).HeaderDistance);
        _ = Convert.ToDouble(((dynamic)page).FooterDistance);
        var columnCount = Convert.ToInt32(((dynamic)columns).Count);
        values.Add(columnCount.ToString(CultureInfo.InvariantCulture));
        // Columns are numbered from 1, and SpaceAfter is read for every column except the last.
        for (var n = 1; n <= columnCount; n++)
        {
            var column = ((dynamic)columns)[n];
            _ = Convert.ToDouble(((dynamic)column).Width);
            if (n < columnCount) _ = Convert.ToDouble(((dynamic)column).SpaceAfter);
        }
        if (!context.InExistingTable)
        {
            _ = Convert.ToString(((dynamic)anchor).Range.Style.NameLocal);
        }
        else
        {
            // Precondition: inside a table, the draft's first block must be a RichTableBlock, or
            // the cast throws.
            var block = (RichTableBlock)draft.Blocks[0];
            // The first table of the anchor's range is the one whose cells are read.
            var table = ((dynamic)range!).Tables[1];
            var rows = ((dynamic)table).Rows;
            var tableColumns = ((dynamic)table).Columns;
            _ = Convert.ToInt32(((dynamic)rows).Count);
            _ = Convert.ToInt32(((dynamic)tableColumns).Count);
            _ = Convert.ToBoolean(((dynamic)table).AllowAutoFit);
            _ = Convert.ToBoolean(((dynamic)table).ApplyStyleHeadingRows);
            _ = Convert.ToInt32(((dynamic)table).ApplyStyleFirstColumn);
            _ = Convert.ToDouble(((dynamic)table).Spacing);
            _ = Convert.ToDouble(((dynamic)table).LeftPadding);
            _ = Convert.ToDouble(((dynamic)table).RightPadding);
            _ = Convert.ToDouble(((dynamic)table).TopPadding);
            _ = Convert.ToDouble(((dynamic)table).BottomPadding);
            for (var row = 0; row < block.Rows.Count; row++)
            {
                for (var column = 0; column < block.Rows[row].Count; column++)
                {
                    // Block indices start at 0 and are offset by the starting cell, so with
                    // firstRow 2 and firstColumn 3, block row 0, column 1 maps to Cell(2, 4).
                    var cell = ((dynamic)table).Cell(firstRow + row, firstColumn + column);
                    var shading = ((dynamic)cell).Shading;
                    var borders = ((dynamic)cell).Borders;
                    var ps = ((dynamic)cell).Range.Paragraphs;
                    _ = (double)((dynamic)cell).Width;
                    _ = (int)((dynamic)cell).VerticalAlignment;
                    _ = (int)((dynamic)shading).Texture;
                    _ = (int)((dynamic)shading).BackgroundPatternColor;
                    for (var side = 0; side < 4; side++)
                    {
                        // Sides 0 to 3 give border indices -1, -2, -3 and -4.
                        var which = -1 - side;
                        var border = ((dynamic)borders)[which];
                        _ = (int)((dynamic)border).LineStyle;
                        _ = (int)((dynamic)border).LineWidth;
                        _ = (int)((dynamic)border).Color;
                    }
                    var paragraphCount = (int)((dynamic)ps).Count;
                    values.Add(paragraphCount.ToString(CultureInfo.InvariantCulture));
                    for (var p = 1; p <= paragraphCount; p++)
                    {
                        _ = Convert.ToString(((dynamic)ps)[p].Range.Style.NameLocal);
                    }
                }
            }
        }
        // check runs only after every read has succeeded.
        check();
        return values;
    }

    internal static WordTableStyleIdentity ReadTableStyleIdentity(object document, object nativeOrName, Action check)
    {
        // check runs before any lookup and again just before returning.
        check();
        object value = nativeOrName;
        // A string argument is looked up by name in the document's Styles, and any other object is
        // used as the style itself.
        var lookupName = value as string;
        if (lookupName is not null)
        {
            if (string.IsNullOrWhiteSpace(lookupName)) throw Unknown(138);
            var styles = ((dynamic)document).Styles;
            value = ((dynamic)styles!)[(object)lookupName];
        }
        // A null value, or one that is still a string, is rejected.
        if (value is null || value is string) throw Unknown(142);
        var name = Convert.ToString(((dynamic)value).NameLocal) ?? "";
        var type = Convert.ToInt32(((dynamic)value).Type);
        var builtIn = Convert.ToBoolean(((dynamic)value).BuiltIn);
        // A blank name or any type other than 3 is rejected; the built-in flag is returned but not
        // checked here.
        if (string.IsNullOrWhiteSpace(name) || type != 3) throw Unknown(145);
        check();
        return new WordTableStyleIdentity(name, type, builtIn);
    }
}
