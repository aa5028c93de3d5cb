/*
 * Pairs a label with a value; both are fixed by the constructor.
 */
namespace WinRepairSuite.Models;

// Immutable key-value row
public sealed class InfoRow
{
    public InfoRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}
