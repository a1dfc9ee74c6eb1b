using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Interfaces;
using System.Drawing;

namespace RALDATIA.Client.Infrastructure
{
    public static class ConfigurationServiceExtensions
    {
        /// <summary>
        /// The tray icon for a state: green when running, yellow when remote or locked, red on an
        /// error or refusal, and the plain icon otherwise.
        /// </summary>
        public static Icon GetIcon(this IConfigurationService configurationService, ApplicationState applicationState)
        {
            return applicationState switch
            {
                ApplicationState.Running => AppResources.garlevik_small_green,
                ApplicationState.Remote or ApplicationState.Locked => AppResources.garlevik_small_yellow,
                ApplicationState.Error or ApplicationState.NotAuthorized => AppResources.garlevik_small_red,
                _ => AppResources.garlevik
            };
        }
    }
}
