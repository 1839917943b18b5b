/*
 * Registers AuditService as the scoped IAuditService, giving each dependency-injection scope its
 * own instance.
 */
using ZaldeTec.Audit.Services;
using ZaldeTec.Audit.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ZaldeTec.Audit.StartupExtensions;

public static class StartupExtension
{
    public static void AddAudit(this IServiceCollection services)
	{
		services.AddScoped<IAuditService, AuditService>();
	}
}
