/*
 * Decorates an ILoggerFactory so that each logger it creates is an HttpCancellableLogger around
 * the inner factory's logger. Every created logger shares one accessor and one settings instance.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.NLog
{
    public sealed class HttpCancellableLoggerFactory : ILoggerFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IHttpContextAccessor _accessor;
        private readonly IOptions<LoggingSettings> _loggingSettings;

        public HttpCancellableLoggerFactory(ILoggerFactory loggerFactory, IHttpContextAccessor accessor, IOptions<LoggingSettings> loggingSettings)
        {
            // Arguments are stored unchecked; a null accessor or settings is rejected by
            // HttpCancellableLogger's constructor on the first CreateLogger call.
            _loggerFactory = loggerFactory;
            _accessor = accessor;
            _loggingSettings = loggingSettings;
        }

        public void AddProvider(ILoggerProvider provider)
        {
            _loggerFactory.AddProvider(provider);
        }

        public ILogger CreateLogger(string categoryName)
        {
            // A new wrapper is built on every call, with no caching per category.
            return new HttpCancellableLogger(_loggerFactory.CreateLogger(categoryName), _accessor, _loggingSettings);
        }

        public void Dispose()
        {
            // Disposing this factory also disposes the wrapped factory.
            _loggerFactory.Dispose();
        }
    }
}
