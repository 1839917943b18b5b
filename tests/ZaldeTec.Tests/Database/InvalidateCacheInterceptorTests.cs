/*
 * Drives InvalidateCacheInterceptor by hand over a context whose entries are attached with chosen
 * states, with no database involved, and checks which calls reach the caches. The provider answers
 * every GetCache call with a new recording cache and keeps its recorder in _caches. Save calls
 * SavingChanges and then SavedChanges, the order in which EF raises them during a save.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using Xunit;
using ZaldeTec.Core.Caching;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.DbContext.Interceptors;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Tests.Database;

public class InvalidateCacheInterceptorTests
{
    /// <summary>
    /// Filled by the provider's answer with one recorder per GetCache call, and cleared at the
    /// start of each Save so that only that save's caches count.
    /// </summary>
    private readonly List<RecordingProxy> _caches = [];
    private readonly ICacheProvider _cacheProvider;

    public InvalidateCacheInterceptorTests()
    {
        _cacheProvider = RecordingProxy.Create<ICacheProvider>((method, _) =>
        {
            if (method.Name != nameof(ICacheProvider.GetCache))
                return null;
            var (cache, recorder) = RecordingProxy.Create<ICacheService>();
            _caches.Add(recorder);
            return cache;
        }).Fake;
    }

    // Runs the interceptor over one save of whatever the context tracks, without a database.
    private void Save(ZaldeTecDatabaseContext context)
    {
        _caches.Clear();
        var interceptor = new InvalidateCacheInterceptor(_cacheProvider);
        // The event data needs only the context, so the event definition is null and the message
        // generator returns empty text.
        interceptor.SavingChanges(new DbContextEventData(null!, (_, _) => "", context), default);
        interceptor.SavedChanges(new SaveChangesCompletedEventData(null!, (_, _) => "", context, 1), 1);
    }

    [Fact]
    public void Removes_only_the_changed_applications_tags()
    {
        using var context = ContextFactory.Create();
        context.Attach(new Application { Id = 7 }).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

        Save(context);

        // One save fetches three caches. Each of them gets exactly one RemoveByTagAsync call with
        // the tag "7", the id of the modified application.
        Assert.Equal(3, _caches.Count);
        Assert.All(_caches, cache =>
        {
            var call = Assert.Single(cache.Calls);
            Assert.Equal(nameof(ICacheService.RemoveByTagAsync), call.Method);
            Assert.Equal(["7"], Assert.IsAssignableFrom<IEnumerable<string>>(call.Args[0]));
        });
    }

    [Fact]
    public void Clears_every_region_when_a_change_belongs_to_no_application()
    {
        using var context = ContextFactory.Create();
        context.Attach(new Application { Id = 7 }).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
        // The deleted DataSource belongs to no application, so instead of removing tags, every
        // cache is cleared whole.
        context.Attach(new DataSource { Id = 3, Name = "source" }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

        Save(context);

        Assert.Equal(3, _caches.Count);
        Assert.All(_caches, cache => Assert.Equal(nameof(ICacheService.ClearAsync), Assert.Single(cache.Calls).Method));
    }

    [Fact]
    public void Leaves_the_caches_alone_when_nothing_cached_changed()
    {
        using var context = ContextFactory.Create();
        // A modified Theme leads to no call on any cache, even though all three caches are still
        // fetched.
        context.Attach(new Theme { Id = 1 }).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

        Save(context);

        Assert.Equal(3, _caches.Count);
        Assert.All(_caches, cache => Assert.Empty(cache.Calls));
    }
}
