// The C++ runtime's start-up types that Module1's start-up and exit code uses.
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    internal class Progress
    {
        /// <summary>
        /// Wait is the zero value, so a state field starts there; InitializeDomain and
        /// InitializePerProcess move it to Started and then to Completed around building their exit
        /// lists.
        /// </summary>
        internal enum State
        {
            Wait,
            Started,
            Completed
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ModuleRoot
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
    }

    internal class ThisModule
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct gcroot
{
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}
