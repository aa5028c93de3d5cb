using System.Text;

namespace WinRepairSuite.Helpers;

/// <summary>
/// Collects tool output from any thread and publishes the whole kept text in batches, so a
/// chatty tool does not update the page once per line. What is pending is published on its own
/// shortly after it arrives, so a quiet tool's lines show without a Flush.
/// </summary>
public sealed class OutputBuffer
{
    private readonly Action<string> _publish;
    private readonly int _bufferSizeLines;
    private readonly int _maxChars;
    private readonly StringBuilder _text = new();
    private readonly object _gate = new();
    private readonly Timer _timer;
    private int _pending;

    // How long a pending append waits before it is published on its own.
    private static readonly TimeSpan PublishDelay = TimeSpan.FromMilliseconds(100);

    /// <param name="publish">Receives the whole kept text.</param>
    /// <param name="bufferSizeLines">Appends collected before the text is published.</param>
    /// <param name="maxChars">Most characters kept; the oldest are dropped first.</param>
    public OutputBuffer(Action<string> publish, int bufferSizeLines, int maxChars)
    {
        _publish = publish;
        _bufferSizeLines = bufferSizeLines;
        _maxChars = maxChars;
        _timer = new Timer(_ =>
        {
            lock (_gate)
                if (_pending > 0) PublishLocked();
        });
    }

    public void Append(string text)
    {
        lock (_gate)
        {
            _text.Append(text);
            if (_text.Length > _maxChars)
                _text.Remove(0, _text.Length - _maxChars);
            if (++_pending >= _bufferSizeLines)
                PublishLocked();
            else if (_pending == 1)
                _timer.Change(PublishDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Publishes whatever is pending now.</summary>
    public void Flush()
    {
        lock (_gate) PublishLocked();
    }

    /// <summary>Empties the text and publishes "".</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _text.Clear();
            PublishLocked();
        }
    }

    // Publishing under the lock keeps the published texts in order across threads.
    private void PublishLocked()
    {
        _pending = 0;
        _publish(_text.ToString());
    }
}
