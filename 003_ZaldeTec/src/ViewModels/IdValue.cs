/*
 * A generic sealed record that pairs an Id with a Value, and compares two instances by both
 * fields.
 */
namespace ZaldeTec.ViewModels;

public sealed record IdValue<TId, TValue>
{
    public TId Id { get; set; }
    public TValue Value { get; set; }
}
