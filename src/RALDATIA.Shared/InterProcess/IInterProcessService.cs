/*
 * Contract for handling inter-process arguments, reporting the outcome as a bool, and exiting.
 */
namespace RALDATIA.Shared.InterProcess;

public interface IInterProcessService
{
    bool Process(InterProcesArgs interProcesArgs);

    void Exit();
}
