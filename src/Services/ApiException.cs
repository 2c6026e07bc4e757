/*
 * Carries a server error code and HTTP status; callers filter on Code, such as USER_EXISTS.
 */
namespace NorleRen.Client.Services;

public sealed class ApiException : Exception
{
    public string Code { get; }
    public int HttpStatus { get; }

    public ApiException(string code, string message, int httpStatus = 0) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }
}
