// Stand-in for Unity's Unity.Services.Authentication.IAuthenticationService, written from 003's callers (UgsBackend.cs).
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }
}
