namespace RALDAZA.Common.Core;

/// <summary>
/// The result of a stored procedure together with the value of its output parameter.
/// </summary>
public record ResultWithOutput<TResult, TOut>(TResult Result, TOut Output);
