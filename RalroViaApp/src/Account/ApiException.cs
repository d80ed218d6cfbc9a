/*
 * Exception that carries an HTTP status code together with error text.
 */
namespace RalroVia.App.Account;

public sealed class ApiException : System.Exception
{
    public ApiException(System.Net.HttpStatusCode status, string error) : base(error)
    {
        Status = status;
        // Same string as Message, because the constructor also passes it to the base exception.
        Error = error;
    }
    public System.Net.HttpStatusCode Status { get; }
    public string Error { get; }
}
