/*
 * Kinds of user token an endpoint may accept, valued 0 to 3.
 */
namespace LibUA.Core
{
    public enum UserTokenType
    {
        Anonymous = 0,
        UserName = 1,
        Certificate = 2,
        IssuedToken = 3,
    }
}
