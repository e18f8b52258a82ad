// Stand-in support: where the stand-ins of this folder keep their machine's state. It is Mono's
// registry, machine part (MONO_REGISTRY_PATH), so that one process and the next see the same machine.
namespace Stubs
{
    using Microsoft.Win32;

    internal static class StandInRegistry
    {
        /// <summary>The stand-ins' own state, where Windows keeps it in no registry place.</summary>
        public const string Root = @"SOFTWARE\StandIns";

        public static RegistryKey Open(string path, bool writable = false)
        {
            return writable ? Registry.LocalMachine.CreateSubKey(path) : Registry.LocalMachine.OpenSubKey(path);
        }
    }
}
