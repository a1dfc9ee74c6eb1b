/*
 * Carries an auto-update switch and two optional version strings, all settable.
 */
namespace RALDATIA.Shared.Domain.AutoUpdate;

public class AutoUpdateConfiguration
{
    public bool AutoUpdate { get; set; }

    public string? LatestVersion { get; set; }

    public string? MinRequiredVersion { get; set; }
}
