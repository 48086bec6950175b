/*
 * Holds small helper objects that read a Word document through late-bound COM calls, each carrying
 * the state one read needs, such as a paragraph collection, cursor, table, cell or position. Reads
 * run as lambdas passed to WordRichFormat.Read together with a check action. SegmentScope matches
 * the draft's blocks to Word's paragraphs and tables. OperationGuard supplies a check that stops
 * the work when a budget runs out, a read-only verification is interrupted or the Word window
 * loses the foreground.
 */
using System;
using System.Text.Json;
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    private sealed partial class ParagraphReads
    {
        internal object FirstParagraph() => ((dynamic)ps)[1];

        internal object ParaRange() => ((dynamic)p).Range;
    }

    private sealed class SegmentScope
    {
        public Action check;
        public RichSegment segment;
        public WordRichTarget owner;
        public int cursor;

        internal T Read<T>(Func<T> read)
        {
            // Every read made through this scope gets this segment's check action.
            return WordRichFormat.Read<T>(check, read);
        }

        internal object Para(object range, int paragraph)
        {
            object ps = Read<object>(() => ((dynamic)range).Paragraphs);
            // Word's Paragraphs collection is 1-based, so paragraph 1 is the first paragraph
            // touching range.
            return Read<object>(() => ((dynamic)ps)[paragraph]);
        }

        /// <summary>
        /// A collapsed range whose start and end both equal cursor.
        /// </summary>
        internal object CursorRange() => ((dynamic)owner._doc).Range(cursor, cursor);

        /// <summary>
        /// _tables is indexed by the same block numbers as _draft.Blocks. A table block matches
        /// when its Word table starts at start. Any other block must begin where a preceding table
        /// ends, and the paragraph holding start must begin there too. For example, with a table
        /// ending at 120, start 120 and a paragraph beginning at 118, the result is false.
        /// </summary>
        internal bool BlockStartsAt(int block, int start)
        {
            if (owner._draft.Blocks[block] is RichTableBlock)
            {
                object table = owner._tables[block];
                return Read<int>(() => (int)((dynamic)table).Range.Start) == start;
            }
            if (block > 0 && owner._draft.Blocks[block - 1] is RichTableBlock)
            {
                object before = owner._tables[block - 1];
                if (Read<int>(() => (int)((dynamic)before).Range.End) != start) return false;
            }
            object own = Para(Read<object>(() => ((dynamic)owner._doc).Range(start, start)), 1);
            return Read<int>(() => (int)((dynamic)own).Range.Start) == start;
        }
    }

    private sealed class CellScope
    {
        public object table;
        public object cell;
        public SegmentScope scope;

        internal object Cell()
        {
            var target = scope.owner;
            // Word cells are 1-based, so a new table adds 1 to the segment's indexes, while an
            // existing table adds its first row and column instead. For example, Row 0 gives row 1
            // in a new table and row 3 in an existing table whose _firstRow is 3.
            return ((dynamic)table).Cell(
                scope.segment.Row + (target._existing ? target._firstRow : 1),
                scope.segment.Column + (target._existing ? target._firstColumn : 1));
        }

        internal object CellRange() => ((dynamic)cell).Range;
    }

    private sealed class StartScope
    {
        public int start;
        public SegmentScope scope;

        internal object StartRange() => ((dynamic)scope.owner._doc).Range(start, start);
    }

    private sealed class RangeScope
    {
        public object range;
        public SegmentScope scope;

        internal int End() => (int)((dynamic)range).End;
    }

    private sealed class PositionScope
    {
        public int at;
        public object p;
        public RangeScope rangeScope;

        internal object AtRange() => ((dynamic)rangeScope.scope.owner._doc).Range(at, at);

        internal object ParaRange() => ((dynamic)p).Range;
    }

    private sealed class OperationGuard
    {
        public ReadOperationBudget budget;
        public WordRichTarget owner;

        /// <summary>
        /// The budget is checked first, then an interrupted verification cancels the work, then a
        /// change of foreground window throws with a localized message.
        /// </summary>
        internal void Check()
        {
            budget.Check();
            if (owner._readGuard?.ReadOnlyVerificationWasInterrupted() ?? false)
                throw new OperationCanceledException();
            if (WindowsInterop.GetForegroundWindow() != owner._hwnd)
                throw new InvalidOperationException(Loc.T("Word 不在前台或活动文档已改变，已停止。"));
        }

        internal T Read<T>(Func<T> read)
        {
            return WordRichFormat.Read<T>(new Action(Check), read);
        }
    }

    private sealed partial class ListReads
    {
        public object p;
        public object range;
        public object list;
        public int position;
        public OperationGuard guard;

        internal object ParaRange() => ((dynamic)p).Range;

        internal object ListFormat() => ((dynamic)range).ListFormat;

        internal int ListType() => (int)((dynamic)list).ListType;
    }
}

public sealed partial class WordRichTarget
{
    private sealed partial class ParagraphReads
    {
        public object ps;
        public object p;
    }

    // WordRichTarget.BlockLocation.cs and WordRichTarget.Preparation.cs read through the scope classes above.
    private SegmentScope? _scope;

    /// <summary>
    /// Created on first use and reused afterwards, with only owner set here.
    /// </summary>
    private SegmentScope Scope => _scope ??= new SegmentScope { owner = this };

    private dynamic Range(int start, int end) => ((dynamic)_doc).Range(start, end);

    /// <summary>
    /// Returns the given 1-based paragraph of range, read through the shared scope's check.
    /// </summary>
    private dynamic Paragraph(object range, int paragraph) => Scope.Para(range, paragraph);

    private bool SameAnchor(int block, int start) => Scope.BlockStartsAt(block, start);
}
