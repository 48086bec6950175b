namespace TypistCore;

/// <summary>One Word paragraph's start and end positions, document state, and text.</summary>
public sealed record ParagraphSnapshot(int Start, int End, DocState State, string Text);
