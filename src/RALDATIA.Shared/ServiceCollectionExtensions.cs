/*
 * Registers the shared services as singletons, so each interface resolves to one instance per
 * service provider. The session service is reached through both its session and application-state
 * interfaces. The device service receives the probe visitor list that is built here.
 */
using RALDATIA.Shared.Api;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Interfaces;
using RALDATIA.Shared.Platform.Windows;
using RALDATIA.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RALDATIA.Shared
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddShared(this IServiceCollection services)
        {
            // AddSingleton with a type pair builds the instance on first resolve and injects its
            // constructor arguments from the container.
            services.AddSingleton<IApiService, ApiService>();
            services.AddSingleton<ISessionService, SessionService>();
            // The same SessionService instance serves IApplicationStateService, so state set
            // through one is seen, with its event, through the other.
            services.AddSingleton<IApplicationStateService>(serviceProvider => (SessionService)serviceProvider.GetRequiredService<ISessionService>());
            services.AddSingleton<IUsernameService, UsernameService>();
            services.AddSingleton<IDeviceService, DeviceService>();
            services.AddSingleton<IEventSenderService, EventSenderService>();

            // The list is built once, on first resolve, and each visitor gets its own typed
            // logger. DeviceService runs the visitors in this order over one shared values object,
            // so reordering the entries changes which visitor writes first.
            services.AddSingleton<IList<IDeviceProbeVisitor>>(serviceProvider =>
            [
                new CitrixComputerDeviceProbeVisitor(
                   serviceProvider.GetRequiredService<ILogger<CitrixComputerDeviceProbeVisitor>>()),
                new CitrixMacAddressDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<CitrixMacAddressDeviceProbeVisitor>>()),
                new ComputerDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<ComputerDeviceProbeVisitor>>()),
                new MacAddressDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<MacAddressDeviceProbeVisitor>>()),
                new RDPDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<RDPDeviceProbeVisitor>>()),
                new VMWareMacDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<VMWareMacDeviceProbeVisitor>>()),
                new VMWareDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<VMWareDeviceProbeVisitor>>()),
                new WifiDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<WifiDeviceProbeVisitor>>()),
                new MonitorDeviceProbeVisitor(
                    serviceProvider.GetRequiredService<ILogger<MonitorDeviceProbeVisitor>>())
            ]);

            // GetValue and SetValue work on the current user's registry.
            services.AddSingleton<IApplicationStorage,ApplicationStorage>();

            // Returning the same collection lets calls be chained.
            return services;
        }
    }
}
