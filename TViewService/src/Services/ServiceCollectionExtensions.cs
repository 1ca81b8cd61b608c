/*
 * Registers the page services as singletons, so pages, hosted services and Program all receive the
 * same objects.
 */
namespace TViewService.Services
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>The services the pages inject; one instance each for the whole program.</summary>
        public static IServiceCollection AddTViewServices(this IServiceCollection services)
        {
            services.AddSingleton<UserManagementService>();
            services.AddSingleton<ServiceRestartService>();
            // Program resolves this one right after Build, so it is created at startup rather than
            // on first use.
            services.AddSingleton<DeviceMonitorService>();
            services.AddSingleton<DeviceManagementService>();
            services.AddSingleton<NotificationService>();
            services.AddSingleton<AlarmService>();
            services.AddSingleton<DataExportService>();
            return services;
        }
    }
}
