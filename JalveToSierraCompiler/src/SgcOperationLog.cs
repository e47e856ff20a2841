/*
 * Keeps timestamped log messages in memory, locking the builder so appends and reads from several
 * threads don't interleave.
 */
using System.Text;

namespace JalveTo.SierraCompiler;

internal sealed class SgcOperationLog
{
    internal void Append(string message)
    {
        lock (text) text.Append('[').Append(DateTimeOffset.UtcNow.ToString("O")).Append("] ")
            .AppendLine(message).AppendLine();
    }
    internal string Text { get { lock (text) { return text.ToString(); } } }
    private readonly StringBuilder text = new();
}
