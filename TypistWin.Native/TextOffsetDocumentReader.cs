using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Maps a bridge's character positions to text offsets relative to an anchor.
/// Every other <see cref="IDocumentReader"/> member delegates unchanged to the
/// wrapped bridge.
/// </summary>
public sealed class TextOffsetDocumentReader : IDocumentReader
{
    private WordDocumentBridge _inner;

    public TextOffsetDocumentReader(WordDocumentBridge inner, int anchorCp, int anchorText)
    {
        _inner = inner;
        AnchorCp = anchorCp;
        AnchorText = anchorText;
    }

    /// <summary>Character position and text offset of the anchor.</summary>
    public int AnchorCp { get; }

    public int AnchorText { get; }

    /// <summary>
    /// Past the anchor, CPs and text offsets advance one for one. For example, an anchor at CP 120
    /// and text 100 gives a delta of 20, so text 130 maps to CP 150.
    /// </summary>
    private int Delta => AnchorCp - AnchorText;

    public bool ReadsAreFaithful => _inner.ReadsAreFaithful;

    public DocState State()
    {
        var state = _inner.State();
        return state with { SelectionStart = ToText(state.SelectionStart), SelectionEnd = ToText(state.SelectionEnd) };
    }

    // Past the anchor the range is shifted by the delta; before it, the range
    // is cut from the full text.
    public string Read(int start, int end)
    {
        if (start >= AnchorText)
            return _inner.Read(start + Delta, end + Delta);
        // Offsets below the anchor index the full text directly. Clamping turns an out-of-range
        // request into a shorter or empty string instead of an exception.
        var all = _inner.ReadAll();
        var s = Math.Clamp(start, 0, all.Length);
        var e = Math.Clamp(end, s, all.Length);
        return all[s..e];
    }

    public string ReadAll() => _inner.ReadAll();

    public DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId)
        => _inner.ReadVerificationSnapshot(expectedDocumentId);

    private int ToText(int cp)
        => cp < AnchorCp ? _inner.TextOffsetOf(cp) : cp - Delta;

    /// <summary>Smallest CP whose <see cref="ToText"/> is at least
    /// <paramref name="text"/>.</summary>
    public int CpOf(int text)
    {
        if (text >= AnchorText)
            return text + Delta;

        var lo = 0;
        var hi = AnchorCp;
        // The binary search relies on TextOffsetOf never decreasing below the anchor. It returns
        // AnchorCp when no earlier CP reaches the requested text offset.
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (_inner.TextOffsetOf(mid) < text) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }
}
