/*
 * Renders one named property of the log event's HttpRequestDetailsLogItem as indented camel-case
 * JSON. The property is read through a compiled expression-tree getter, which is cached per
 * property name in a static dictionary that every renderer instance shares. Events with no
 * properties produce no output.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using ZaldeTec.Core.QueryLogs.LogItems;

namespace ZaldeTec.NLog;

[LayoutRenderer("evvivio-http-queryDetails-item-json-layout")]
public sealed class EvvivioQueryDetailsJsonLayoutRenderer : LayoutRenderer
{
   /// <summary>
   /// Compiled getters keyed by property name, so each name is compiled once. The initial capacity
   /// is 2.
   /// </summary>
   private static readonly Dictionary<string, Func<HttpRequestDetailsLogItem, object>> PropertyGetMethods =
      new(2);

   private static readonly JsonSerializerOptions SerializerOptions = new()
   {
      WriteIndented = true,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      MaxDepth = 3000
   };
   
   /// <summary>
   /// Required. Being the default parameter, it can be passed as the renderer's first unnamed
   /// argument.
   /// </summary>
   [DefaultParameter, RequiredParameter]
   public string HttpTraceEventsLogItemPropertyName { get; set; }
   
   protected override void Append(StringBuilder builder, LogEventInfo logEvent)
   {
      // Null Properties gives a null Count, so both null and empty collections append nothing.
      if (logEvent.Properties?.Count is null or 0)
      {
         return;
      }
      
      // Takes the first value of this type. Any other property values are ignored.
      var httpRequestDetailsLogItem = (HttpRequestDetailsLogItem?)logEvent.Properties.Values.FirstOrDefault(v => v is HttpRequestDetailsLogItem);

      if (httpRequestDetailsLogItem == null)
      {
         // An event that has properties but no HttpRequestDetailsLogItem fails instead of
         // rendering empty.
         throw new ArgumentException($"{nameof(EvvivioQueryDetailsJsonLayoutRenderer)} ('evvivio-http-queryDetails-item-json-layout') must be used with {nameof(HttpRequestDetailsLogItem)} value item in Parameters");
      }

      if (!PropertyGetMethods.TryGetValue(HttpTraceEventsLogItemPropertyName, out var getHttpTraceEventsFunc))
      {
         // Builds the getter item => item.<HttpTraceEventsLogItemPropertyName>.
         // Expression.Property throws if no such property exists.
         ParameterExpression targetParam = Expression.Parameter(typeof(HttpRequestDetailsLogItem));
         getHttpTraceEventsFunc = Expression.Lambda<Func<HttpRequestDetailsLogItem, object>>(
            Expression.Property(targetParam, HttpTraceEventsLogItemPropertyName), targetParam).Compile();
         PropertyGetMethods.TryAdd(HttpTraceEventsLogItemPropertyName, getHttpTraceEventsFunc);
      }
      var httpTraceEventsLogItem = getHttpTraceEventsFunc(httpRequestDetailsLogItem);
   
      builder.Append(JsonSerializer.Serialize(httpTraceEventsLogItem, SerializerOptions));
   }
}
