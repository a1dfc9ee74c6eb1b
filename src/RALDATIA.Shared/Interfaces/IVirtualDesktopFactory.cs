/*
 * Contract that returns an IVirtualDesktopStatusService instance.
 */
namespace RALDATIA.Shared.Interfaces;

public interface IVirtualDesktopFactory
{
    IVirtualDesktopStatusService GetService();
}
