using ErrorOr;

namespace RALDAZA.Common.Core;

/// <summary>
/// Turns a caught exception into an ErrorOr error value.
/// </summary>
public static class ErrorOrExtensions
{
    /// <summary>
    /// A Failure error with code as its code and the exception's message as its description.
    /// </summary>
    public static Error ToError(this Exception ex, string code)
    {
        return Error.Failure(code, ex.Message);
    }
}
