/*
 * A disposable that takes further disposables, either as arguments or any sequence.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers;

public interface IAttachDisposables : IDisposable
{
    void AttachDisposables(params IDisposable[] disposables);
    void AttachDisposables(IEnumerable<IDisposable> disposables);
}
