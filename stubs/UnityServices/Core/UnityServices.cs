// Stand-in for Unity's Unity.Services.Core.UnityServices, written from 003's callers (UgsBackend.cs). Nothing
// leaves the machine: initializing only records the options. The setting UGS_STANDIN_FAIL (an environment
// variable) makes it fail with that text as the message, to show how the game reports an unreachable service.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        internal static InitializationOptions Options { get; private set; }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            var fail = Environment.GetEnvironmentVariable("UGS_STANDIN_FAIL");
            if (!string.IsNullOrEmpty(fail)) return Task.FromException(new ServicesInitializationException(fail));
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
