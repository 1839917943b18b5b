/*
 * Appends the current request's identifier by resolving IRequestId from that request's service
 * provider. Nothing is written when there is no HttpContext or no IRequestId service.
 */
using System;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NLog.LayoutRenderers;
using NLog.Web.LayoutRenderers;
using ZaldeTec.Database.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.NLog
{
   [LayoutRenderer("request-id")]
   public sealed class RequestIdLayoutRenderer : AspNetLayoutRendererBase
   {
      [Obsolete("Instead override Append-method, and manual handle when HttpContextAccessor has no valid HttpContext. Marked obsolete with NLog v6.0")]
      protected override void DoAppend(StringBuilder builder, LogEventInfo logEvent)
      {
         // The null-conditional operators cover both a missing accessor and a missing context.
         var requestId = HttpContextAccessor?.HttpContext?.RequestServices.GetService<IRequestId>();
         if (requestId != null)
         {
            builder.Append(requestId.Value);
         }
      }
   }
}
