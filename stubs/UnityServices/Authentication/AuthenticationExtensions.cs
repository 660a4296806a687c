// Stand-in for Unity's Unity.Services.Authentication.AuthenticationExtensions (InitializationOptions.SetProfile),
// written from 003's callers (UgsBackend.cs).
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public static class AuthenticationExtensions
    {
        internal const string ProfileKey = "com.unity.services.authentication.profile";

        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            // This stub stores any profile unchecked, while Unity's SetProfile throws on a profile
            // name it rejects as invalid.
            options.Values[ProfileKey] = profile;
            return options;
        }
    }
}
