/*
 * Carries the id of the field that an incremental transfer tracks.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalFieldContext
{
	int IncrementalFieldId { get; }
}
