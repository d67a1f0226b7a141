/*
 * A small success or failure carrier, with an optional error text, for business-layer operations.
 * The generic form also carries a value. Instances can only be created through the static
 * factories, so a success always has a null error.
 */
namespace HaritaLead.Core.Common;

/// <summary>
/// İş katmanı işlemleri için hafif sonuç modeli.
/// </summary>
public class Result
{
    public bool IsSuccess { get; }

    public string? Error { get; }

    protected Result(bool isSuccess, string? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public static Result Success() => new(true, null);

    public static Result Failure(string error) => new(false, error);
}

public sealed class Result<T> : Result
{
    public T? Value { get; }

    private Result(bool isSuccess, T? value, string? error) : base(isSuccess, error)
    {
        Value = value;
    }

    public static Result<T> Success(T value) => new(true, value, null);

    /// <summary>
    /// The new modifier hides the base Failure. Calling Failure on Result&lt;T&gt; therefore
    /// returns a Result&lt;T&gt; whose Value is default.
    /// </summary>
    public static new Result<T> Failure(string error) => new(false, default, error);
}
