/*
 * Fixed unsigned codes for anonymous and user-name identity tokens; the values are not
 * consecutive.
 */
namespace LibUA.Core
{
    public enum UserIdentityTokenType : uint
    {
        Anonymous = 321,
        UserNameIdentityToken = 324
    }
}
