/*
 * Compares expected and actual text after each text element is normalized to NFC. Under the
 * visible policy, line breaks are also folded to a single \r. The differences that
 * ContentComparator finds in the normalized text are then mapped back to raw offsets. Normalize
 * records each element's normalized and raw range, and Normalized.RawRange uses those records to
 * widen hunks to whole raw elements. Overlapping hunks are then merged. CertainModelDifferences
 * splits such a raw-offset report into hunks kept as certain and hunks dropped as uncertain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TypistCore;

public static class FinalContentComparator
{
    public static ComparisonReport Compare(string expected, string actual, (int, int)? insertion = null) =>
        CompareNormalized(expected, actual, insertion, Normalize(expected), Normalize(actual));

    public static ComparisonReport CompareVisible(string expected, string actual, (int, int)? insertion = null) =>
        CompareNormalized(expected, actual, insertion, NormalizeVisible(expected), NormalizeVisible(actual));

    private static ComparisonReport CompareNormalized(
        string expected,
        string actual,
        (int, int)? insertion,
        Normalized normalizedExpected,
        Normalized normalizedActual)
    {
        ComparisonReport report = ContentComparator.Compare(normalizedExpected.Text, normalizedActual.Text, null, 50);

        // Each hunk is mapped to raw offsets, so a change inside a composed character or a CRLF
        // pair covers the whole raw element.
        List<DifferenceHunk> mapped = report.Hunks.Select(hunk =>
        {
            (int expectedStart, int expectedLength) = normalizedExpected.RawRange(hunk.ExpectedStart, hunk.ExpectedLength);
            (int actualStart, int actualLength) = normalizedActual.RawRange(hunk.ActualStart, hunk.ActualLength);

            // Item2 of the insertion range is an inclusive end offset in expected. A zero-length
            // hunk is outside when its point lies before or after the range, and a longer hunk is
            // outside when it starts before the range or runs past its end.
            bool outsideInsertion = false;
            if (insertion is (int, int) range)
            {
                outsideInsertion = expectedLength == 0
                    ? expectedStart < range.Item1 || expectedStart > range.Item2
                    : expectedStart < range.Item1 || expectedStart + expectedLength > range.Item2;
            }

            return hunk with
            {
                ExpectedStart = expectedStart,
                ExpectedLength = expectedLength,
                ActualStart = actualStart,
                ActualLength = actualLength,
                OutsideInsertion = outsideInsertion,
                Kind = normalizedExpected.VisiblePolicy
                    ? ClassifyRaw(expected, actual, expectedStart, expectedLength, actualStart, actualLength)
                    : hunk.Kind,
            };
        }).ToList();

        // Widening can make neighbouring hunks overlap in raw offsets. Each hunk is checked only
        // against the last one kept, so this relies on hunks arriving in ascending order.
        var merged = new List<DifferenceHunk>();
        foreach (DifferenceHunk hunk in mapped)
        {
            if (merged.Count > 0)
            {
                DifferenceHunk last = merged[^1];
                if (hunk.ExpectedStart < last.ExpectedStart + last.ExpectedLength ||
                    hunk.ActualStart < last.ActualStart + last.ActualLength)
                {
                    int expectedLength = Math.Max(last.ExpectedStart + last.ExpectedLength, hunk.ExpectedStart + hunk.ExpectedLength) - last.ExpectedStart;
                    int actualLength = Math.Max(last.ActualStart + last.ActualLength, hunk.ActualStart + hunk.ActualLength) - last.ActualStart;
                    merged[^1] = last with
                    {
                        ExpectedLength = expectedLength,
                        ActualLength = actualLength,
                        Kind = normalizedExpected.VisiblePolicy
                            ? ClassifyRaw(expected, actual, last.ExpectedStart, expectedLength, last.ActualStart, actualLength)
                            : last.Kind == hunk.Kind ? last.Kind : DifferenceKind.Replaced,
                        OutsideInsertion = last.OutsideInsertion || hunk.OutsideInsertion,
                    };
                    continue;
                }
            }

            merged.Add(hunk);
        }

        // Lengths are given in raw characters to match the remapped hunks, and
        // CanonicallyEquivalent records whether the normalized texts were equal.
        return report with
        {
            ExpectedLength = expected.Length,
            ActualLength = actual.Length,
            Hunks = merged,
            CanonicallyEquivalent = report.IsEqual,
        };
    }

    private static DifferenceKind ClassifyRaw(
        string expected,
        string actual,
        int expectedStart,
        int expectedLength,
        int actualStart,
        int actualLength)
    {
        string expectedText = expected.Substring(expectedStart, expectedLength);
        string actualText = actual.Substring(actualStart, actualLength);
        // A hunk starts a line when it is at the very start of expected or right after a \n or \r
        // there.
        bool atLineStart = expectedStart == 0;
        if (!atLineStart)
        {
            char previous = expected[expectedStart - 1];
            atLineStart = previous == '\n' || previous == '\r';
        }

        return ContentComparator.Classify(expectedText, actualText, atLineStart);
    }

    public static bool PlaceholderMatch(string expected, string actual) =>
        ContentComparator.ScriptPlaceholderMatch(
            expected.Normalize(NormalizationForm.FormC),
            actual.Normalize(NormalizationForm.FormC));

    public static bool CanonicallyEqual(string expected, string actual) =>
        string.Equals(
            expected.Normalize(NormalizationForm.FormC),
            actual.Normalize(NormalizationForm.FormC),
            StringComparison.Ordinal);

    /// <summary>
    /// Unlike CanonicallyEqual, this also treats \n, \r\n and \r as the same.
    /// </summary>
    public static bool VisiblyEqual(string expected, string actual) =>
        string.Equals(NormalizeVisible(expected).Text, NormalizeVisible(actual).Text, StringComparison.Ordinal);

    public static bool VisiblePlaceholderMatch(string expected, string actual) =>
        ContentComparator.ScriptPlaceholderMatch(NormalizeVisible(expected).Text, NormalizeVisible(actual).Text);

    public static (ComparisonReport, bool) CertainModelDifferences(
        string expected,
        string actual,
        ComparisonReport report,
        bool baselineIsFaithful) =>
        CertainModelDifferencesCore(expected, actual, report, baselineIsFaithful, false);

    public static (ComparisonReport, bool) CertainVisibleModelDifferences(
        string expected,
        string actual,
        ComparisonReport report,
        bool baselineIsFaithful) =>
        CertainModelDifferencesCore(expected, actual, report, baselineIsFaithful, true);

    private static (ComparisonReport, bool) CertainModelDifferencesCore(
        string expected,
        string actual,
        ComparisonReport report,
        bool baselineIsFaithful,
        bool visible)
    {
        var certain = new List<DifferenceHunk>();
        bool uncertain = false;
        foreach (DifferenceHunk hunk in report.Hunks)
        {
            // The report must use raw offsets into these same strings, as the one from Compare
            // does, or Substring throws.
            string expectedText = expected.Substring(hunk.ExpectedStart, hunk.ExpectedLength);
            string actualText = actual.Substring(hunk.ActualStart, hunk.ActualLength);
            if (visible ? VisiblePlaceholderMatch(expectedText, actualText) : PlaceholderMatch(expectedText, actualText))
            {
                continue;
            }

            // When the baseline is not faithful, a hunk outside the insertion range that contains
            // the digit 1 or 2 is uncertain, whatever else it holds.
            bool scriptedPlaceholder = !baselineIsFaithful && hunk.OutsideInsertion &&
                (expectedText.Contains('1') || expectedText.Contains('2') ||
                 actualText.Contains('1') || actualText.Contains('2'));
            bool possiblePlaceholder = expectedText.EnumerateRunes().Any(CanBePlaceholder) ||
                actualText.EnumerateRunes().Any(CanBePlaceholder);

            // A hunk with any character that CanBePlaceholder accepts is kept only if
            // HasCertainOrdinaryDifference finds a mismatch among its other characters. Otherwise
            // it is dropped and flagged.
            if (scriptedPlaceholder || possiblePlaceholder && !HasCertainOrdinaryDifference(expectedText, actualText, visible))
            {
                uncertain = true;
            }
            else
            {
                certain.Add(hunk);
            }
        }

        // Dropped hunks are signalled by the returned flag and by Truncated, which stays set if it
        // already was.
        return (report with { Hunks = certain, Truncated = report.Truncated | uncertain }, uncertain);
    }

    private static bool CanBePlaceholder(Rune rune) =>
        rune.Value > 0xFFFF || rune.Value > 0x7F && ContentComparator.IsEmojiLikeBmp(rune.Value);

    private static bool HasCertainOrdinaryDifference(string expected, string actual, bool visible)
    {
        string expectedText = visible ? NormalizeVisible(expected).Text : expected.Normalize(NormalizationForm.FormC);
        string actualText = visible ? NormalizeVisible(actual).Text : actual.Normalize(NormalizationForm.FormC);
        // Positions line up only when both normalized strings have the same UTF-16 length.
        // Otherwise no difference counts as certain.
        if (expectedText.Length != actualText.Length)
        {
            return false;
        }

        int offset = 0;
        // Each non-placeholder rune of expected is compared with the code units at the same offset
        // in actual. Example: "x😀" against "y😀" differs on the letter at offset 0, giving true,
        // while "😀a" against "ab" has lengths 3 and 2, giving false.
        foreach (Rune rune in expectedText.EnumerateRunes())
        {
            int length = rune.Utf16SequenceLength;
            if (!CanBePlaceholder(rune) &&
                !expectedText.AsSpan(offset, length).SequenceEqual(actualText.AsSpan(offset, length)))
            {
                return true;
            }

            offset += length;
        }

        return false;
    }

    private static Normalized Normalize(string raw) => Normalize(raw, false);

    private static Normalized NormalizeVisible(string raw) => Normalize(raw, true);

    private static Normalized Normalize(string raw, bool paragraphBoundaries)
    {
        var text = new StringBuilder();
        var segments = new List<(int NormalizedStart, int NormalizedEnd, int RawStart, int RawEnd)>();
        // Working per text element keeps combining sequences and CRLF pairs whole, so no element
        // is split across segments.
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(raw);
        while (elements.MoveNext())
        {
            string element = elements.GetTextElement();
            int normalizedStart = text.Length;
            // Under the visible policy, \n and \r\n become \r and a lone \r is kept, so all three
            // line endings compare equal.
            bool paragraphMark = paragraphBoundaries && (element == "\n" || element == "\r\n");
            text.Append(paragraphMark ? "\r" : element.Normalize(NormalizationForm.FormC));
            segments.Add((normalizedStart, text.Length, elements.ElementIndex, elements.ElementIndex + element.Length));
        }

        return new Normalized(text.ToString(), segments, raw.Length, paragraphBoundaries);
    }

    private sealed record Normalized(
        string Text,
        List<(int NormalizedStart, int NormalizedEnd, int RawStart, int RawEnd)> Segments,
        int RawLength,
        bool VisiblePolicy)
    {
        public (int, int) RawRange(int start, int length)
        {
            if (start == Text.Length)
            {
                return (RawLength, 0);
            }

            var first = Segments.First(s => s.NormalizedEnd > start);
            int rawStart = first.RawStart;
            // A zero-length hunk stays a point at the element's raw start. Under the visible
            // policy, if it falls inside an element, it widens to cover that whole raw element.
            if (length == 0)
            {
                if (!VisiblePolicy || start <= first.NormalizedStart)
                {
                    return (rawStart, 0);
                }

                return (rawStart, first.RawEnd - rawStart);
            }

            // A non-empty range runs from the raw start of its first element to the raw end of its
            // last. Example: raw "a\r\nb" in visible mode becomes "a\rb" with segments (0,1,0,1),
            // (1,2,1,3) and (2,3,3,4), so normalized (1, 1) maps to raw (1, 2).
            var last = Segments.Last(s => s.NormalizedStart < start + length);
            return (rawStart, last.RawEnd - rawStart);
        }
    }
}

public sealed record FinalVerificationEvidence(
    string Expected,
    string Actual,
    ComparisonReport Report);
