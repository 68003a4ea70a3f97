namespace Shared.Common.Validators;

/// <summary>Whether a document may be saved, and if not, why (a message for the user).</summary>
public class DocumentValidationResult
{
    public DocumentValidationResult(bool isValid, string reason)
    {
        IsValid = isValid;
        Reason = reason;
    }

    public bool IsValid { get; }

    public string Reason { get; }
}
