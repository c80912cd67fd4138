/*
 * Single-method contract that supplies a hash string for this machine.
 */
namespace ObtaRel.StationManager.Server.Services;

public interface IMachineCodeProvider
{
    string GetMachineHash();
}
