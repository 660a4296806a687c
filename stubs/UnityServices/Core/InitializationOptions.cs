// Stand-in for Unity's Unity.Services.Core.InitializationOptions, written from 003's callers (UgsBackend.cs).
using System.Collections.Generic;

namespace Unity.Services.Core
{
    public class InitializationOptions
    {
        /// <summary>Options set by the services' extension methods (the sign-in profile), by key.</summary>
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    }
}
