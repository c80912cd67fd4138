using System.Security.Cryptography;
using System.Text;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// Identifies this machine to the licence by the SHA-256 of its machine name, as hex.
/// </summary>
public sealed class MachineNameCodeProvider : IMachineCodeProvider
{
    public string GetMachineHash()
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
    }
}
