using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Services.Interfaces;

public interface IZaldeTecContextSequenceService
{
   /// <summary>
   /// The sequence to advance is chosen from ZaldeTecDatabaseContext.ContextSequences.
   /// </summary>
   public Task<int> GetNexSequenceValueAsync(ZaldeTecDatabaseContext.ContextSequences sequence
      , CancellationToken cToken = default);
}
