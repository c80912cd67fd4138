using System.Runtime.CompilerServices;
using Bunit;

namespace ObtaRel.StationManager.Tests;

internal static class WaitTimeout
{
    /// <summary>
    /// The pages wait on a hosted server that test classes start side by side; bUnit's one-second
    /// default is too short for that on a busy machine.
    /// </summary>
    [ModuleInitializer]
    internal static void Lengthen() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
}
