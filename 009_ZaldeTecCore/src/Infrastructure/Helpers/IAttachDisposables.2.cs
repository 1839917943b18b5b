/*
 * Disposable that accepts extra disposables, given as a params array or as any sequence.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers;

public interface IAttachDisposables : IDisposable
{
    void AttachDisposables(params IDisposable[] disposables);
    void AttachDisposables(IEnumerable<IDisposable> disposables);
}
