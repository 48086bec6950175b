using System.Threading.Tasks;
using TypistCore;

namespace TypistWin.Native;

/// <summary>Rich typing target for a Word document, driven through its late-bound COM object model.</summary>
public sealed partial class WordRichTarget : IRichTypingTarget
{
    public async Task ClearAsync() { Clear(); await Task.CompletedTask; }
    public async Task ApplyParaStyleAtAsync(int position, StyleFormat style)
    { ApplyParaStyleAt(position, style); await Task.CompletedTask; }
    public async Task ApplyRunStyleAsync(RichRunRange run)
    { ApplyRunStyle(run); await Task.CompletedTask; }
    public async Task ApplyTableStyleAtAsync(int position, int totalLength, TableFormat format)
    { ApplyTableStyleAt(position, totalLength, format); await Task.CompletedTask; }
}
