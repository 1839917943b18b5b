using NLog;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.NLog
{
   /// <summary>
   /// Takes the answer from the loaded NLog configuration: trace events are collected only when a
   /// logging rule lets the entries of TraceEventsLogger through. The configuration is read on
   /// every call, so a reloaded nlog.config takes effect at once.
   /// </summary>
   public sealed class NLogTraceEventsLoggingConfiguration : ITraceEventsLoggingConfiguration
   {
      /// <summary>
      /// The logger name is the category that ILogger&lt;TraceEventsLogger&gt; writes under.
      /// </summary>
      private static readonly string TraceEventsLoggerName = typeof(TraceEventsLogger).FullName;

      /// <inheritdoc />
      public bool ShouldIncludeTraceEvents() =>
         LogManager.GetLogger(TraceEventsLoggerName).IsInfoEnabled;
   }
}
