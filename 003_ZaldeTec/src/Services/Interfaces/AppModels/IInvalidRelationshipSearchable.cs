/*
 * Declares one asynchronous yes-or-no check over all relationships of an application, keyed by
 * integer id.
 */
namespace ZaldeTec.Services.Interfaces.AppModels
{
	public interface IInvalidRelationshipSearchable
	{
		public Task<bool> CheckIsAllRelationshipsValidAsync(int applicationId, CancellationToken cToken = default);
	}
}
