/*
 * Opens a Word file through hidden Word automation and turns its lists, tables, body paragraphs
 * and a few raw package parts into a ShadowMigrationDocument. ImportWithOffice drives the run. It
 * first walks every list to type each abstract list's levels and record list ids and first seen
 * values, then builds a lookup from (abstract id, level) to type and native level object. Next,
 * ExtractTablesFromNative appends table blocks, and body paragraphs are inserted among them by
 * position. ExtractParagraphBlock turns one paragraph range into character-level segments and
 * calls ComputeStyleFlags and ExtractDrawingsFromRange to finish the block. All helpers write into
 * the one output document, whose AbstractStartValues are filled during extraction and folded into
 * ListAbstractDefs at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using TypistCore;
using System.Runtime.Versioning;

namespace TypistWin.Native;

[SupportedOSPlatform("windows6.1")]
public static partial class WordRichImporter
{
    /// <summary>
    /// Returns the filled document, or a new empty one when no Word.Application ProgID is
    /// registered or an exception reaches the outer catch. The order of steps matters. List
    /// definitions must exist before tables and paragraphs are extracted, because
    /// ExtractParagraphBlock and ComputeStyleFlags look them up. Table blocks must already be in
    /// Blocks before the paragraph loop computes its insert positions.
    /// </summary>
    public static ShadowMigrationDocument ImportWithOffice(string filePath)
    {
        var doc = new ShadowMigrationDocument();

        // All three COM references start as null so the finally block closes and quits only what
        // was actually created.
        dynamic? wordApp = null;
        dynamic? document = null;
        dynamic? spareWordApp = null;

        try
        {
            Type? wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType == null) return new ShadowMigrationDocument();

            wordApp = Activator.CreateInstance(wordType);
            // The instance is kept hidden and alerts are switched off so no dialog can stall the
            // automation calls.
            wordApp.Visible = false;
            wordApp.DisplayAlerts = 0; // wdAlertsNone

            // The document is opened read-only, and the finally block closes it with false so no
            // changes are saved.
            document = wordApp.Documents.Open(filePath, ReadOnly: true);
            // A second hidden Word instance is created here and only passed down to the extraction
            // helpers; finally quits it together with the first one.
            spareWordApp = Activator.CreateInstance(wordType);
            spareWordApp.Visible = false;

            // --- ANALYZE GLOBAL STORAGES ---
            var numIds = new HashSet<int>();
            // abstractIds makes each abstract list's levels get classified once even when several
            // lists share a template; numIds does the same for list ids.
            var abstractIds = new HashSet<int>();
            // Holds one entry per level 1 to 9 of each new abstract id; these are copied into
            // doc.ListAbstractDefs once the list walk is done.
            var lvlDefs = new List<(int abstractId, int levelIndex, string listType)>();

            // Walks every list of the given document. The first time an abstract id appears, its
            // levels are typed as decimal or disc. Each paragraph of the list then registers the
            // list id and records the first ListValue seen per level. Its automatic marker is
            // removed when its typed text already begins with that marker. A failing list or
            // paragraph is skipped, and each list and paragraph COM object is released in finally.
            void ExtractListsFromNative(dynamic? nativeDoc)
            {
                if (nativeDoc == null) return;
                if (nativeDoc.Lists != null)
                {
                    foreach (dynamic list in nativeDoc.Lists)
                    {
                        try
                        {
                            dynamic listTemplate = list.ListTemplate;
                            int absId = (int)listTemplate.ListMacroID; // Abstract List ID
                            if (!abstractIds.Contains(absId))
                            {
                                abstractIds.Add(absId);
                                try
                                {
                                    // Levels are read 1 through 9; an exception on any level ends
                                    // the loop for this template, so only the levels read before
                                    // it get entries.
                                    for (int i = 1; i <= 9; i++)
                                    {
                                        dynamic levelObj = listTemplate.ListLevels.Item(i);
                                        int nStyle = (int)levelObj.NumberStyle;
                                        string lvlText = (string)levelObj.NumberText;

                                        // A level counts as a bullet when its marker text starts
                                        // with one of the listed glyphs, including private-use
                                        // code points, or when NumberStyle equals 7; every other
                                        // level, including one with an empty marker, is stored as
                                        // decimal.
                                        bool isBullet = false;
                                        if (!string.IsNullOrEmpty(lvlText))
                                        {
                                            char ch = lvlText[0];
                                            // Typical bullet chars in Symbol or circle/square
                                            if (ch == '\uF0B7' || ch == '\uF0A7' || ch == '\uF09D' || ch == '\uF0A8' ||
                                                ch == '●' || ch == '■' || ch == '○' || ch == '□' || ch == '◆' || ch == '◻' ||
                                                ch == '•' || ch == '◦' || ch == '▪' || 
                                                ch == '–' || ch == '-' || ch == '*' ||
                                                ch == '\uF076' || ch == '\uF0B4' || ch == '\uF0E8' ||
                                                ch == '❖' || ch == '◈' || ch == '⬤' || ch == '▓')
                                                isBullet = true;
                                        }

                                        if (nStyle == 7)
                                            isBullet = true;

                                        if (!isBullet)
                                        {
                                            lvlDefs.Add((absId, i, "decimal"));
                                        }
                                        else
                                        {
                                            lvlDefs.Add((absId, i, "disc"));
                                        }
                                    }
                                }
                                catch { }
                            }

                            // The list id is taken once from the list itself, so all paragraphs in
                            // the loop below share one ListNumIdDto.
                            dynamic range = list.Range;
                            int pCount = (int)range.Paragraphs.Count;
                            
                            int numId = list.ListID;
                            
                            // Each paragraph is re-fetched through list.Range by its 1-based
                            // index, up to the count taken above.
                            for (int pIndex = 1; pIndex <= pCount; pIndex++)
                            {
                                dynamic p = list.Range.Paragraphs.Item(pIndex);
                                try
                                {
                                    int lvl = p.Range.ListFormat.ListLevelNumber;
                                    int cnt = p.Range.ListFormat.ListValue;
                                    string txt = p.Range.ListFormat.ListString;

                                    // The ListNumIdDto is created when the first paragraph of the
                                    // list is processed, starting with an empty override map.
                                    if (!numIds.Contains(numId))
                                    {
                                        numIds.Add(numId);
                                        doc.ListNumIds.Add(new ListNumIdDto
                                        {
                                            NumId = numId,
                                            AbstractNumId = absId,
                                            StartOverrides = new Dictionary<int, int>()
                                        });
                                    }
                                    // Only the first ListValue seen per level is kept: for a list
                                    // whose level 1 paragraphs show 3, 4, 5, the override for
                                    // level 1 stays 3.
                                    var overrides = doc.ListNumIds.First(x => x.NumId == numId).StartOverrides;
                                    if (!overrides.ContainsKey(lvl))
                                        overrides[lvl] = cnt;
                                        
                                    // De-duplication: a paragraph whose own text repeats its list marker loses the automatic one
                                    if (!string.IsNullOrEmpty(txt) && txt.Length > 0)
                                    {
                                        // The paragraph's own text is trimmed of surrounding
                                        // whitespace, including its trailing paragraph mark,
                                        // before it is compared with the marker.
                                        string plainCellTxt = string.Concat(p.Range.Text.Trim());
                                        if (string.IsNullOrWhiteSpace(plainCellTxt)) plainCellTxt = string.Empty;
                                        
                                        // Tabs are removed from the marker string, so a marker of
                                        // 1. followed by a tab compares as 1.
                                        string trimmedMarker = txt.Replace("\t", "").Trim();

                                        bool shouldStrip = false;

                                        // 1. If it's a bullet list and text starts exactly with any known bullet character
                                        if (trimmedMarker.Length == 1 && plainCellTxt.StartsWith(trimmedMarker))
                                        {
                                            // Rule 1 fires only for a one-character marker that is
                                            // itself one of the bullet glyphs; for marker • and
                                            // text • item the automatic bullet is removed.
                                            char firstChar = trimmedMarker[0];
                                            if (firstChar == '\uF0B7' || firstChar == '\uF0A7' || firstChar == '\uF09D' || firstChar == '\uF0A8' ||
                                                firstChar == '●' || firstChar == '■' || firstChar == '○' || firstChar == '□' || firstChar == '◆' || firstChar == '◻' ||
                                                firstChar == '•' || firstChar == '◦' || firstChar == '▪' || firstChar == '–' || firstChar == '-' || firstChar == '*' ||
                                                firstChar == '\uF076' || firstChar == '\uF0B4' || firstChar == '\uF0E8' ||
                                                firstChar == '❖' || firstChar == '◈' || firstChar == '⬤' || firstChar == '▓')
                                            {
                                                shouldStrip = true;
                                            }
                                        }

                                        // 2. If it's a numbered list (1., 1), (a), etc.)
                                        if (!shouldStrip)
                                        {
                                            // Rule 2 matches the marker followed by a period,
                                            // closing parenthesis or space, or text equal to the
                                            // marker. For marker 1. and text 1. Intro, the test on
                                            // 1. plus a space succeeds.
                                            if (plainCellTxt.StartsWith(trimmedMarker + ".") ||
                                                plainCellTxt.StartsWith(trimmedMarker + ")") ||
                                                plainCellTxt.StartsWith(trimmedMarker + " ") ||
                                                plainCellTxt == trimmedMarker)
                                            {
                                                shouldStrip = true;
                                            }
                                        }
                                            
                                        if (shouldStrip)
                                        {
                                            // This changes the open copy in Word, which is closed
                                            // without saving; later reads in this run, such as the
                                            // body paragraph loop, see these paragraphs without
                                            // list numbering.
                                            p.Range.ListFormat.RemoveNumbers();
                                        }
                                    }
                                }
                                catch { }
                                finally { Marshal.ReleaseComObject(p); }
                            }
                        }
                        catch { }
                        finally { Marshal.ReleaseComObject(list); }
                    }
                }
            }

            // The first pass must finish before lvlDefs is copied, since lvlDefs is filled only
            // inside ExtractListsFromNative.
            ExtractListsFromNative(document);
            foreach (var (abstractId, levelIndex, listType) in lvlDefs)
                doc.ListAbstractDefs.Add(new ListAbstractDefDto { AbstractNumId = abstractId, LevelIndex = levelIndex, ListType = listType });

            // listDefs maps (abstract id, 1-based level) to the level's type and its live Word
            // level object, which ComputeStyleFlags reads for start value, positions and marker
            // font.
            var listDefs = new Dictionary<(int absId, int lvl), (string listType, dynamic nativeLvl)>();
            var absNums = new List<(int absId, int levelIndex, dynamic nativeLvl)>();

            if (document.Lists != null)
            {
                foreach (dynamic list in document.Lists)
                {
                    try
                    {
                        dynamic listTemplate = list.ListTemplate;
                        int absId = (int)listTemplate.ListMacroID;

                        // The type comes from the first stored entry for the abstract id, which is
                        // level 1 when the first pass read it, so every level of a template gets
                        // that entry's type. Templates the first pass never recorded are skipped.
                        var dtoDef = doc.ListAbstractDefs.FirstOrDefault(x => x.AbstractNumId == absId);
                        if (dtoDef == null)
                            continue;

                        for (int i = 1; i <= 9; i++)
                        {
                            try
                            {
                                dynamic levelObj = listTemplate.ListLevels.Item(i);
                                // Later lists sharing a template overwrite the same keys; these
                                // level objects stay referenced because paragraph extraction reads
                                // them again.
                                absNums.Add((absId, i, levelObj));
                                listDefs[(absId, i)] = (dtoDef.ListType, levelObj);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            // Analyze Document Body
            ExtractTablesFromNative(document, spareWordApp, doc, listDefs, absNums, null);

            // TABLES are handled inside ExtractTablesFromNative

            // PARAGRAPHS (Word body fallback), each placed among the tables by its position
            int paragraphBlocks = 0;
            // Tables were already appended by the ExtractTablesFromNative call above. Each body
            // paragraph is then checked against every table range: a paragraph inside a table is
            // skipped because its cell was already extracted, and tables ending at or before its
            // start are counted. The insert index is the number of paragraphs placed so far plus
            // those tables, capped at the list length.
            foreach (dynamic para in document.Paragraphs)
            {
                try
                {
                    dynamic r = para.Range;
                    dynamic tables = document.Tables;
                    bool inTable = false;
                    int tCount = (int)tables.Count, tablesBefore = 0;
                    for (int ti = 1; ti <= tCount; ti++)
                    {
                        dynamic t = tables[ti];
                        if (r.Start >= t.Range.Start && r.End <= t.Range.End)
                        {
                            inTable = true;
                            break;
                        }
                        if (t.Range.End <= r.Start) tablesBefore++;
                    }
                    if (inTable) continue;

                    var block = ExtractParagraphBlock(r, PartType.Body, spareWordApp, doc, listDefs, para.ListFormat);
                    // With one table T and paragraphs P0 before and P1 after it, Blocks starts as
                    // [T]. P0 goes to index 0 + 0 = 0, giving [P0, T], and P1 to index 1 + 1 = 2,
                    // giving [P0, T, P1]. paragraphBlocks grows only when a block is actually
                    // inserted.
                    doc.Blocks.Insert(Math.Min(doc.Blocks.Count, paragraphBlocks++ + tablesBefore), block);
                }
                catch { }
            }

            // --- CAPTURE NATIVE PACKAGE PARTS (Raw mirroring for Home tab) ---
            string tempExtractPath = Path.Combine(Path.GetTempPath(), $"TypistNative_{Guid.NewGuid():N}");
            try
            {
                // The source file is read as a zip package and unpacked into a new GUID-named temp
                // folder; if it cannot be unpacked, the exception is swallowed and no raw parts
                // are captured.
                Directory.CreateDirectory(tempExtractPath);
                System.IO.Compression.ZipFile.ExtractToDirectory(filePath, tempExtractPath);

                // Adds the part's raw bytes only when that file exists in the unpacked package, so
                // absent headers, footers or notes are skipped without error.
                void ReadAndAdd(string fileName, PackagePartType partType, string targetPath, string relFileName)
                {
                    string fullPath = Path.Combine(tempExtractPath, fileName);
                    if (File.Exists(fullPath))
                    {
                        doc.RawParts.Add(new NativePartDto
                        {
                            PartType = partType,
                            TargetPath = targetPath,
                            RelationshipFileName = relFileName,
                            RawXml = File.ReadAllBytes(fullPath)
                        });
                    }
                }

                // Only these fixed part names are looked up; the footnotes and endnotes parts are
                // tagged with PackagePartType.Body.
                ReadAndAdd("word/header1.xml", PackagePartType.Header, "header1.xml", "header1.xml.rels");
                ReadAndAdd("word/header2.xml", PackagePartType.Header, "header2.xml", "header2.xml.rels");
                ReadAndAdd("word/header3.xml", PackagePartType.Header, "header3.xml", "header3.xml.rels");
                ReadAndAdd("word/footer1.xml", PackagePartType.Footer, "footer1.xml", "footer1.xml.rels");
                ReadAndAdd("word/footer2.xml", PackagePartType.Footer, "footer2.xml", "footer2.xml.rels");
                ReadAndAdd("word/footer3.xml", PackagePartType.Footer, "footer3.xml", "footer3.xml.rels");
                ReadAndAdd("word/footnotes.xml", PackagePartType.Body, "footnotes.xml", "footnotes.xml.rels");
                ReadAndAdd("word/endnotes.xml", PackagePartType.Body, "endnotes.xml", "endnotes.xml.rels");
            }
            catch { }
            finally { try { Directory.Delete(tempExtractPath, true); } catch { } }

            // Flush the loop-level sequential counters to the DTO snapshot table
            foreach (var kvp in doc.AbstractStartValues)
            {
                // Each first-seen ListValue that ExtractParagraphBlock stored for an (abstract id,
                // level) pair becomes the StartValue of the matching definition, or of a new
                // definition when the first pass produced none for that pair.
                var stored = doc.ListAbstractDefs.FirstOrDefault(x => x.AbstractNumId == kvp.absId && x.LevelIndex == kvp.levelIndex);
                if (stored != null) { stored.StartValue = kvp.startValue; continue; }
                doc.ListAbstractDefs.Add(new ListAbstractDefDto
                {
                    AbstractNumId = kvp.absId,
                    LevelIndex = kvp.levelIndex,
                    ListType = kvp.listType,
                    StartValue = kvp.startValue
                });
            }

            return doc;
        }
        catch
        {
            // Any failure not caught further down yields an empty document and drops everything
            // gathered so far; the finally block still runs.
            return new ShadowMigrationDocument();
        }
        finally
        {
            // The document is closed without saving before the instances quit, then both Word
            // instances are quit and their references released.
            if (document != null) { document.Close(false); Marshal.ReleaseComObject(document); }
            if (spareWordApp != null) { spareWordApp.Quit(); Marshal.ReleaseComObject(spareWordApp); }
            if (wordApp != null) { wordApp.Quit(); Marshal.ReleaseComObject(wordApp); }
        }
    }

    /// <summary>
    /// Appends one block per table in the container's Tables collection, in collection order, and
    /// an outline entry for each converted table. A table whose Uniform is true and whose
    /// NestingLevel is above 1 is kept as raw WordOpenXML in a fallback block. Every other table
    /// becomes TableBlockDto rows and cells whose paragraphs go through ExtractParagraphBlock. An
    /// exception outside the inner catches ends the walk and keeps the blocks already added.
    /// </summary>
    private static void ExtractTablesFromNative(dynamic container, dynamic spareWordApp, ShadowMigrationDocument doc, Dictionary<(int absId, int lvl), (string listType, dynamic nativeLvl)> listDefs, List<(int absId, int levelIndex, dynamic nativeLvl)> absNums, PartType? partType)
    {
        try
        {
            dynamic tables = container.Tables;
            int count = (int)tables.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic table = tables[i];
                dynamic tableRange = table.Range;

                // Advanced Word Table Geometry: Nested Container Disambiguation
                bool isNested = false;
                try
                {
                    isNested = table.Uniform == true && (int)table.NestingLevel > 1;
                }
                catch { }

                if (isNested)
                {
                    // Keep the raw Word XML as fallback for deep nested structures
                    string tableXml = tableRange.WordOpenXML;
                    // The fallback block is not flagged as a table and gets no outline entry.
                    var fallbackBlock = new BlockDto
                    {
                        Kind = AnchorKind.TopLevelBlock,
                        FallbackTableXml = tableXml,
                        PreservationMarker = "nested-table-fallback  38a1",
                        IsTableBlock = false
                    };
                    doc.Blocks.Add(fallbackBlock);
                    continue;
                }

                var migratedTable = new TableBlockDto();
                var nativeRows = table.Rows;
                int nativeRowCount = (int)nativeRows.Count;
                
                var colWidths = new List<int>();
                try
                {
                    dynamic columns = table.Columns;
                    int colCount = (int)columns.Count;
                    for (int c = 1; c <= colCount; c++)
                    {
                        try
                        {
                            dynamic col = columns.Item(c);
                            double widthPt = (double)col.Width;
                            // Widths are converted from points to twentieths of a point, so a 72
                            // pt column is stored as 1440. A column that throws is left out, so
                            // the list can be shorter than the column count.
                            colWidths.Add((int)Math.Round(widthPt * 20.0));
                        }
                        catch { }
                    }
                }
                catch { }

                for (int r = 1; r <= nativeRowCount; r++)
                {
                    var migratedRow = new TableRowDto();
                    
                    try
                    {
                        // Alignment and LeftIndent are read from the whole Rows collection, so
                        // every row gets the same values. A value of 1 maps to center and 2 to
                        // right; any other value, or a failed read, gives left.
                        int alignment = (int)nativeRows.Alignment;
                        switch (alignment)
                        {
                            case 1: migratedRow.HorizontalAlignment = "center"; break;
                            case 2: migratedRow.HorizontalAlignment = "right"; break;
                            default: migratedRow.HorizontalAlignment = "left"; break;
                        }
                    }
                    catch { migratedRow.HorizontalAlignment = "left"; }

                    try
                    {
                        migratedRow.LeftIndent = (double)nativeRows.LeftIndent;
                        // Cell padding is read from the table and copied onto each row; if one
                        // read throws, the reads after it in this block are left unset.
                        migratedRow.TopPadding = (double)table.TopPadding;
                        migratedRow.BottomPadding = (double)table.BottomPadding;
                        migratedRow.LeftPadding = (double)table.LeftPadding;
                        migratedRow.RightPadding = (double)table.RightPadding;
                    }
                    catch { }

                    // A table with vertically merged cells refuses row access: its cells are taken by
                    // column, and a cell merged into the one above is left out.
                    int nativeCellCount;
                    try { nativeCellCount = (int)nativeRows[r].Cells.Count; }
                    catch { nativeCellCount = (int)table.Columns.Count; }
                    for (int c = 1; c <= nativeCellCount; c++)
                    {
                        dynamic? cell = null;
                        try
                        {
                            // Cells are addressed by row and column. A cell that throws is dropped
                            // without a placeholder, so that row simply holds fewer cells.
                            cell = table.Cell(r, c);
                            dynamic cellRange = cell.Range;
                            var migratedCell = new TableCellDto();

                            dynamic paragraphs = cellRange.Paragraphs;
                            int pCount = (int)paragraphs.Count;
                            for (int p = 1; p <= pCount; p++)
                            {
                                dynamic para = paragraphs.Item(p);
                                dynamic pRange = para.Range;
                                string cPara = string.Concat(pRange.Text.Trim());
                                // A paragraph whose trimmed text is only the end-of-cell character
                                // \a is skipped; text \r\a trims to \a because Trim removes the
                                // carriage return but not \a.
                                if (cPara == "\a") continue;

                                var block = ExtractParagraphBlock(pRange, PartType.Table, spareWordApp, doc, listDefs, para.ListFormat);
                                migratedCell.Blocks.Add(block);
                            }

                            migratedRow.Cells.Add(migratedCell);
                        }
                        catch { }
                        finally
                        {
                            if (cell != null) Marshal.ReleaseComObject(cell);
                        }
                    }

                    migratedTable.Rows.Add(migratedRow);
                }

                // The rows collection is released only after every row has been read.
                Marshal.ReleaseComObject(nativeRows);

                // A table yields a block whenever it has at least one row, even if every row ended
                // up without cells.
                if (migratedTable.Rows.Count > 0)
                {
                    migratedTable.ColumnWidths.AddRange(colWidths);

                    var block = new BlockDto
                    {
                        Kind = AnchorKind.TopLevelBlock,
                        IsTableBlock = true,
                        Table = migratedTable
                    };
                    doc.Blocks.Add(block);
                    // The label counts collected widths, not cells: 3 rows and 4 readable columns
                    // give [Table: 3 rows x 4 columns]. The anchor is built from tbl_ plus the
                    // 1-based table index, with the second argument true for Body or a null part
                    // type.
                    doc.OutlineEntries.Add(new OutlineEntryDto
                    {
                        DisplayText = $"[Table: {migratedTable.Rows.Count} rows x {migratedTable.ColumnWidths.Count} columns]",
                        Kind = OutlineKind.Heading1,
                        PartType = partType ?? PartType.Body,
                        NormalizedLocation = BookmarkNormalizer.NormalizeAnchorName($"tbl_{i}", partType == PartType.Body || partType == null)
                    });
                }

                Marshal.ReleaseComObject(tableRange);
                Marshal.ReleaseComObject(table);
            }

            Marshal.ReleaseComObject(tables);
        }
        catch { }
    }

    /// <summary>
    /// Builds one block from a paragraph range. It registers the paragraph's list membership, then
    /// emits one inline segment per character with that character's formatting, or one per
    /// hyperlink covering it. Last, it adds paragraph style and inline images. Each character range
    /// is created through the range's document and released after use.
    /// </summary>
    private static BlockDto ExtractParagraphBlock(dynamic pRange, PartType partType, dynamic spareWordApp, ShadowMigrationDocument doc, Dictionary<(int absId, int lvl), (string listType, dynamic nativeLvl)> listDefs, dynamic listFormat)
    {
        var block = new BlockDto
        {
            Kind = AnchorKind.TopLevelBlock
        };

        // ListType 0 means the paragraph is not in a list; only list paragraphs register their
        // list id and record a first value.
        if (listFormat != null && (int)listFormat.ListType != 0)
        {
            try
            {
                dynamic list = listFormat.List;
                int absId = (int)list.ListTemplate.ListMacroID;
                int levelIdx = (int)listFormat.ListLevelNumber;
                int currentListValue = (int)listFormat.ListValue;

                int numId = (int)list.ListID;

                // A list id counts as registered only when both ids match; one added here has no
                // StartOverrides set, unlike those added by the first list pass.
                bool numExists = doc.ListNumIds.Any(x => x.NumId == numId && x.AbstractNumId == absId);
                if (!numExists)
                {
                    doc.ListNumIds.Add(new ListNumIdDto
                    {
                        NumId = numId,
                        AbstractNumId = absId
                    });
                }

                var dtoDef = doc.ListAbstractDefs.FirstOrDefault(x => x.AbstractNumId == absId);
                string listType = dtoDef?.ListType ?? "none";

                if (listType != "none")
                {
                    // The first ListValue reached for each (abstract id, level) pair wins. Tables
                    // are extracted before body paragraphs, so a list used in both keeps the value
                    // seen in a table. Lists whose template has no stored definition get type none
                    // and record nothing.
                    if (!doc.AbstractStartValues.Any(x => x.absId == absId && x.levelIndex == levelIdx))
                    {
                        doc.AbstractStartValues.Add((absId, levelIdx, listType, currentListValue));
                    }
                }
            }
            catch { }
        }

        int pStart = (int)pRange.Start;
        int pEnd = (int)pRange.End;
        // The last position holds the paragraph mark, so the loop reads positions Start to End -
        // 2; a range from 10 to 15 yields positions 10 through 13.
        int inlineBoundary = pEnd - 1;
        for (int i = pStart; i < inlineBoundary; i++)
        {
            // Each character becomes its own segment; neighbouring characters with the same
            // formatting are not merged.
            dynamic cRange = pRange.Document.Range(i, i + 1);
            try
            {
                string text = cRange.Text;
                // End-of-cell marks and empty reads produce no segment.
                if (text == "\a" || string.IsNullOrEmpty(text)) continue;

                dynamic run = cRange;

                var seg = new InlineSegmentDto
                {
                    PartType = partType,
                    Text = text
                };

                // Bold, Italic, Underline
                seg.IsBold = (int)run.Bold != 0;
                seg.IsItalic = (int)run.Italic != 0;
                seg.Underline = (int)run.Underline != 0 ? "single" : string.Empty;

                // Color
                int colorInt = (int)run.Font.Color;
                // Red is taken from the low byte. Negative values and white 0xFFFFFF leave
                // ForegroundColorHex unset. For 0x0000FF the bytes give r FF, g 00, b 00, so the
                // hex is FF0000.
                if (colorInt >= 0 && colorInt != 0xFFFFFF)
                {
                    uint win = (uint)colorInt;
                    uint r = win & 0xFF;
                    uint g = (win >> 8) & 0xFF;
                    uint b = (win >> 16) & 0xFF;
                    seg.ForegroundColorHex = $"{r:X2}{g:X2}{b:X2}";
                }

                // Highlight
                int highlight = (int)run.HighlightColorIndex;
                if (highlight != 0) // not wdNoHighlight (0)
                {
                    // Map WdColorIndex values to hex markers
                    seg.HighlightHex = highlight switch
                    {
                        7 => "FFFF00", // Yellow
                        4 => "00FF00", // Green
                        6 => "FF0000", // Red
                        _ => string.Empty
                    };
                }

                // Subscript, Superscript
                int subScriptVal = (int)run.Font.Subscript;
                int superScriptVal = (int)run.Font.Superscript;
                // Word reports true as -1; subscript wins when both flags are set, and any other
                // combination gives baseline.
                if (subScriptVal == -1) seg.VerticalAlign = "subscript";
                else if (superScriptVal == -1) seg.VerticalAlign = "superscript";
                else seg.VerticalAlign = "baseline";

                // Smart/Curly Quotes
                seg.UsesSmartQuotes = doc.IsSmartQuotes;

                // --- NATIVE CAPTURE & HYPERLINK ISOLATION ---
                try
                {
                    // -4 is kept when Hyperlinks.Count throws; any count of zero or less writes
                    // the plain TextRun segment instead.
                    int hasHlink = -4;
                    try { hasHlink = cRange.Hyperlinks.Count; } catch { hasHlink = -4; }
                    bool isCharacterLinked = hasHlink > 0;

                    if (!isCharacterLinked)
                    {
                        seg.Kind = InlineSegmentKind.TextRun;
                        block.Segments.Add(seg);
                    }
                    else
                    {
                        // A linked character gets one HyperlinkIsland per hyperlink on its range
                        // instead of the plain segment. Each one copies the formatting read above,
                        // the same character text and a fixed island size of 96 by 28.
                        for (int hIdx = 1; hIdx <= hasHlink; hIdx++)
                        {
                            try
                            {
                                dynamic hlink = cRange.Hyperlinks[hIdx];
                                var linkSeg = new InlineSegmentDto
                                {
                                    PartType = partType,
                                    Text = text,
                                    Kind = InlineSegmentKind.HyperlinkIsland,
                                    IsBold = seg.IsBold,
                                    IsItalic = seg.IsItalic,
                                    Underline = seg.Underline,
                                    ForegroundColorHex = seg.ForegroundColorHex,
                                    VerticalAlign = seg.VerticalAlign,
                                    HighlightHex = seg.HighlightHex,
                                    UsesSmartQuotes = seg.UsesSmartQuotes,
                                    HoverText = null,
                                    IslandWidth = 96,
                                    IslandHeight = 28
                                };

                                string href = string.Empty;
                                try { href = hlink.Address ?? string.Empty; } catch { }
                                string subAddress = string.Empty;
                                try { subAddress = hlink.SubAddress ?? string.Empty; } catch { }

                                // An in-document SubAddress takes precedence over Address; when
                                // both are blank, LinkTarget stays unset.
                                if (!string.IsNullOrWhiteSpace(subAddress))
                                {
                                    linkSeg.LinkTarget = subAddress;
                                }
                                else if (!string.IsNullOrWhiteSpace(href))
                                {
                                    linkSeg.LinkTarget = href;
                                }

                                try
                                {
                                    linkSeg.HoverText = hlink.ScreenTip ?? null;
                                }
                                catch { }

                                block.Segments.Add(linkSeg);
                                Marshal.ReleaseComObject(hlink);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
            finally
            {
                Marshal.ReleaseComObject(cRange);
            }
        }

        // Style flags run before drawings, so any diagnostic segments follow the characters and
        // come before any image segments.
        ComputeStyleFlags(block, pRange, listFormat, listDefs);
        ExtractDrawingsFromRange(pRange, partType, spareWordApp, doc, block);
        return block;
    }

    /// <summary>
    /// Sets the block's paragraph style from the range's ParagraphFormat, then adds list details
    /// when the paragraph is in a list, and finally reads pagination flags. The list part depends
    /// on listDefs built in ImportWithOffice; a missing entry falls back to decimal type, start 1
    /// and Times New Roman. Exceptions in the list and pagination parts are swallowed, so the style
    /// keeps whatever was set before the failure.
    /// </summary>
    private static void ComputeStyleFlags(BlockDto block, dynamic pRange, dynamic listFormat, Dictionary<(int absId, int lvl), (string listType, dynamic nativeLvl)> listDefs)
    {
        dynamic pFormat = pRange.ParagraphFormat;
        // The style starts as a custom non-list style, with Spacing taken from SpaceAfter only.
        // Alignment 1, 2 and 3 map to center, right and justify, and any other value to left.
        block.Style = new ParagraphStyleDto
        {
            Alignment = pFormat.Alignment switch
            {
                1 => "center",
                2 => "right",
                3 => "justify",
                _ => "left"
            },
            Spacing = (double)pFormat.SpaceAfter,
            ListType = "none",
            ListStart = 1,
            ListIndentLevel = 0,
            FormatMode = "custom"
        };

        try
        {
            int listType = (int)listFormat.ListType;
            if (listType != 0)
            {
                dynamic list = listFormat.List;
                int absId = (int)list.ListTemplate.ListMacroID;
                // Word levels are 1-based. The stored index is 0-based and clamped to 0..8, so
                // ListLevelNumber 3 gives ListIndentLevel 2 and the lookup key (absId, 3).
                int levelIdx = (int)listFormat.ListLevelNumber - 1;
                if (levelIdx < 0) levelIdx = 0;
                if (levelIdx > 8) levelIdx = 8;

                string cType = "decimal";
                dynamic nativeLvl = null;
                if (listDefs.TryGetValue((absId, levelIdx + 1), out var ldData))
                {
                    cType = ldData.listType;
                    nativeLvl = ldData.nativeLvl;
                }

                block.Style.FormatMode = "default";
                block.Style.ListType = cType;
                block.Style.ListIndentLevel = levelIdx;
                // Auto numbering is allowed for every looked-up or default type except none.
                block.Style.AllowsAutoNumbering = cType != "none";

                // Native OOXML start index override and typography overrides
                block.Style.ListAbstractNumId = absId;
                if (nativeLvl != null)
                {
                    block.Style.ListStart = (int)nativeLvl.StartAt;
                    try
                    {
                        // Positions are in points and converted to millimetres: 36 pt gives 36 *
                        // 25.4 / 72 = 12.7 mm.
                        block.Style.ListIndentMm = (double)nativeLvl.NumberPosition * 25.4 / 72;
                        block.Style.ListContentIndentMm = (double)nativeLvl.TextPosition * 25.4 / 72;
                        // TrailingCharacter 0 maps to tab and 1 to space; any other value maps to
                        // none.
                        block.Style.ListTrailingCharacter = (int)nativeLvl.TrailingCharacter switch
                        {
                            0 => "tab",
                            1 => "space",
                            _ => "none"
                        };
                    }
                    catch { }

                    try
                    {
                        string fontName = nativeLvl.Font.Name;
                        block.Style.ListMarkerFont = fontName;
                        block.Style.ListMarkerText = (string)nativeLvl.NumberText;

                        // Marker fonts whose name contains symbol, wingding or arial, in any case,
                        // are mapped to Arial. Other names are kept as they are, and an empty name
                        // gives Times New Roman.
                        if (!string.IsNullOrEmpty(fontName))
                        {
                            string lower = fontName.ToLowerInvariant();
                            if (lower.Contains("symbol") || lower.Contains("wingding") || lower.Contains("arial"))
                                block.Style.ListReinstalledFont = "Arial";
                            else
                                block.Style.ListReinstalledFont = fontName;
                        }
                        else
                        {
                            block.Style.ListReinstalledFont = "Times New Roman";
                        }
                    }
                    catch { }
                }
                else
                {
                    block.Style.ListStart = 1;
                    block.Style.ListReinstalledFont = "Times New Roman";
                }
            }
        }
        catch { }

        // Keep-Lines / Keep-Next
        try
        {
            // Word reports true as -1, so each flag is set only when its property reads exactly
            // -1.
            bool allLinesTogether = (int)pFormat.KeepTogether == -1;
            bool keepWithNext = (int)pFormat.KeepWithNext == -1;
            block.Style.NewPageBeforeBlock = (int)pFormat.PageBreakBefore == -1;

            // Each enabled flag appends a bold grey DiagnosticIsland segment to the block, tagged
            // as Body whatever the block's own part type.
            if (allLinesTogether)
            {
                block.Segments.Add(new InlineSegmentDto
                {
                    PartType = PartType.Body,
                    Text = "Shadow: Keep Lines Together Enabled",
                    IsBold = true,
                    ForegroundColorHex = "718096",
                    Kind = InlineSegmentKind.DiagnosticIsland
                });
            }
            if (keepWithNext)
            {
                block.Segments.Add(new InlineSegmentDto
                {
                    PartType = PartType.Body,
                    Text = "Shadow: Keep With Next Enabled",
                    IsBold = true,
                    ForegroundColorHex = "718096",
                    Kind = InlineSegmentKind.DiagnosticIsland
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds an ImageIsland segment for each inline shape of type 1 or 3 in the range, with width
    /// and height rounded to whole numbers; other shape types are skipped. Each segment gets a new
    /// GUID token, so importing the same document twice yields different tokens. An exception stops
    /// the scan but keeps the segments already added.
    /// </summary>
    private static void ExtractDrawingsFromRange(dynamic range, PartType partType, dynamic spareWordApp, ShadowMigrationDocument doc, BlockDto block)
    {
        try
        {
            dynamic inlineShapes = range.InlineShapes;
            int count = (int)inlineShapes.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic iShape = inlineShapes.Item(i);
                int type = (int)iShape.Type;
                if (type == 1 || type == 3) // embedded OLE object or picture
                {
                    var shapeSeg = new InlineSegmentDto
                    {
                        PartType = partType,
                        Text = "INLINE-IMAGE",
                        Kind = InlineSegmentKind.ImageIsland,
                        ExpectedMimeType = "image/png",
                        IslandWidth = (int)Math.Round((double)iShape.Width),
                        IslandHeight = (int)Math.Round((double)iShape.Height),
                        MarkerTokenId = $"img_{Guid.NewGuid():N}"
                    };

                    block.Segments.Add(shapeSeg);
                    Marshal.ReleaseComObject(iShape);
                }
            }
            Marshal.ReleaseComObject(inlineShapes);
        }
        catch { }
    }
}
