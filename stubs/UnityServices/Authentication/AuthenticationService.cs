// Stand-in for Unity's Unity.Services.Authentication.AuthenticationService, written from 003's callers
// (UgsBackend.cs). Anonymous sign-in makes up a player id on this machine (the profile set with SetProfile, if any,
// is part of it); nothing goes on the network.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new StandInAuthenticationService();
    }

    sealed class StandInAuthenticationService : IAuthenticationService
    {
        /// <summary>The made-up id of the signed-in player; the session registry records it as a session's owner.</summary>
        internal static string PlayerId { get; private set; }

        public bool IsSignedIn => PlayerId != null;

        public Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                return Task.FromException(new InvalidOperationException("Unity Services must be initialized before signing in"));
            string profile = null;
            if (UnityServices.Options != null && UnityServices.Options.Values.TryGetValue(AuthenticationExtensions.ProfileKey, out var p)) profile = p as string;
            PlayerId = (string.IsNullOrEmpty(profile) ? "" : profile + "-") + Guid.NewGuid().ToString("N").Substring(0, 16);
            return Task.CompletedTask;
        }
    }
}
