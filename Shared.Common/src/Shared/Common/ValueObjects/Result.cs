namespace Shared.Common.ValueObjects;

/// <summary>
/// Outcome of an operation that either produced a value or failed with one or more error messages.
/// </summary>
public class Result<T>
{
    private readonly List<string> _errors = [];

    public bool Ok { get; private set; }

    public T? Value { get; private set; }

    public static Result<T> Success(T value) => new() { Ok = true, Value = value };

    public static Result<T> Fail(string errorMessage)
    {
        var result = new Result<T>();
        result._errors.Add(errorMessage);
        return result;
    }

    public string FirstErrorMessage() => _errors.FirstOrDefault() ?? string.Empty;
}
