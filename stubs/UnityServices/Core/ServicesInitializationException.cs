// Stand-in for Unity's Unity.Services.Core.ServicesInitializationException: what a failed InitializeAsync throws.
using System;

namespace Unity.Services.Core
{
    public class ServicesInitializationException : Exception
    {
        public ServicesInitializationException(string message) : base(message) { }
    }
}
