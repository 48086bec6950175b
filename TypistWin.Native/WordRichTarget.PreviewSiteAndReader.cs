/*
 * Reads Word document state for rich typing through the owning WordRichTarget.
 * PreviewSelectionSite reads retained ranges, whole-document content, compatibility context and
 * native scope, and can move the selection in a given window. ParagraphReader snapshots one
 * paragraph's bounds and, on request, its text. Both use the owner's document, bridge state and
 * check delegate, and most site reads call owner.CheckDocument(check) first.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    private sealed partial class PreviewSelectionSite : IWordOwnedPreviewSelectionSite
    {
        /// <summary>
        /// Each property of the dynamic range is read through its own Read call, and the document
        /// is not checked first.
        /// </summary>
        public WordPreviewRetainedRange ReadRetainedRange(object value)
        {
            dynamic range = value;
            return new WordPreviewRetainedRange(
                Read<object>(() => range.Document),
                Read<int>(() => (int)range.Start),
                Read<int>(() => (int)range.End),
                Read<int>(() => (int)range.StoryType));
        }

        /// <summary>
        /// Returns both the WordOpenXML and the plain text of the whole document content, read from
        /// one Content object.
        /// </summary>
        public WordPreviewOriginalContent ReadOriginalContent()
        {
            owner.CheckDocument(check);
            dynamic content = Read<object>(() => owner._doc.Content);
            return new WordPreviewOriginalContent(
                Read<string>(() => (string)content.WordOpenXML),
                Read<string>(() => (string)content.Text));
        }

        public string ReadOriginalMainStoryText()
        {
            owner.CheckDocument(check);
            dynamic content = Read<object>(() => owner._doc.Content);
            return Read<string>(() => (string)content.Text);
        }

        public RichCompatibilityContext ReadContextAtOriginalAnchor()
        {
            // The out value is discarded, so callers get only the context.
            return owner.CaptureCompatibilityContextAtOriginalAnchor(
                check,
                out _);
        }

        public IReadOnlyList<string> ReadNativeScope(
            RichCompatibilityContext context)
        {
            owner.CheckDocument(check);
            // Scope depends on the owner's draft and first row and column as well as the context.
            return WordRichCompatibilityPreflight.CaptureNativeScope(
                owner._doc,
                context,
                owner._draft,
                owner._firstRow,
                owner._firstColumn,
                check);
        }

        public void SetSelectionRange(
            object originalWindow,
            int start,
            int end)
        {
            owner.CheckDocument(check);
            // Window objects are compared by reference, so the selection is only moved if the
            // window the caller captured is still active.
            if (Read<object>(() => owner._word.ActiveWindow) != originalWindow)
            {
                throw new InvalidOperationException(
                    Loc.T("Word 不在前台或活动文档已改变，已停止。"));
            }
            dynamic window = originalWindow;
            dynamic selection = Read<object>(() => window.Selection);
            // Check runs both before and after SetRange, so a change during the move is caught as
            // well.
            check();
            selection.SetRange(start, end);
            check();
        }
    }

    private sealed partial class ParagraphReader : IDocumentReader
    {
        private WordRichTarget owner;
        private int index;
        /// <summary>
        /// Set from 0 to 1 atomically, so each reader writes at most one failure diagnostic.
        /// </summary>
        private int _failureLogged;

        public ParagraphReader(WordRichTarget owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        public bool ReadsAreFaithful
        {
            get { return true; }
        }

        private ParagraphSnapshot ReadSnapshot(bool includeText)
        {
            try
            {
                return ParagraphSnapshotReader.Read(
                    () =>
                    {
                        // The paragraph is looked up again by index on every call instead of being
                        // kept.
                        dynamic para = owner.Paragraph(index);
                        dynamic range = para.Range;
                        return ((int)range.Start, (int)range.End);
                    },
                    owner._bridge.State,
                    owner.DocumentId,
                    includeText
                        ? () =>
                        {
                            dynamic para = owner.Paragraph(index);
                            return (string)para.Range.Text;
                        }
                        : null,
                    Guard,
                    6);
            }
            catch (InvalidOperationException ex)
            {
                ParagraphSnapshotFailureDiagnostic diagnostic =
                    ex.Data[ParagraphSnapshotFailureDiagnostic.DataKey]
                        as ParagraphSnapshotFailureDiagnostic;
                // Only exceptions that carry a diagnostic are logged, and every exception is
                // rethrown either way.
                if (diagnostic != null &&
                    Interlocked.CompareExchange(ref _failureLogged, 1, 0) == 0)
                {
                    ParagraphSnapshotFailureLog.TryWrite(diagnostic);
                }
                throw;
            }
        }

        public DocState State()
        {
            return ReadSnapshot(false).State;
        }

        public string ReadAll()
        {
            return ReadSnapshot(true).Text;
        }
    }
}
