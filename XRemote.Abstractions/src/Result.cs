/*
 * Success-or-failure wrapper; a result counts as successful exactly when no failure kind is set.
 */
namespace XRemote.Abstractions;

public sealed record Result<T>
{
    public T? Value { get; }

    public FailureKind? Failure { get; }

    public string? Message { get; }

    public bool IsSuccess => Failure is null;

    /// <summary>
    /// The constructor is private, so results can only come from Success or Fail.
    /// </summary>
    private Result(T? value, FailureKind? failure, string? message)
    {
        Value = value;
        Failure = failure;
        Message = message;
    }

    public static Result<T> Success(T value) => new(value, null, null);

    /// <summary>
    /// Failures carry default(T) as Value, so check IsSuccess before reading it.
    /// </summary>
    public static Result<T> Fail(FailureKind failure, string message) => new(default, failure, message);
}
