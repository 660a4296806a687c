// Stand-in for Unity's Unity.Services.Authentication.SignInOptions, the optional argument of SignInAnonymouslyAsync.
namespace Unity.Services.Authentication
{
    public class SignInOptions
    {
    }
}
