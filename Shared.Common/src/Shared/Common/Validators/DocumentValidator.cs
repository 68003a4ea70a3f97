using Shared.Common.Entities;

namespace Shared.Common.Validators;

/// <summary>
/// Checks a document before it is sent to the server. References count whether they are given as an id or
/// as a navigation object.
/// </summary>
public class DocumentValidator
{
    public DocumentValidationResult Validate(Document document)
    {
        if ((document.DocumentTypeId ?? document.DocumentType?.Id) == null)
            return Invalid("Tipo de documento não definido");

        if ((document.SeriesId ?? document.Series?.Id) == null)
            return Invalid("Série não definida");

        if ((document.DocumentStatusId ?? document.DocumentStatus?.Id) == null)
            return Invalid("Estado do documento não definido");

        if (document.DocumentLines == null || document.DocumentLines.Count == 0)
            return Invalid("Documento sem linhas");

        foreach (var line in document.DocumentLines)
        {
            if ((line.ProductId ?? line.Product?.Id) == null)
                return Invalid($"Linha {line.LineNumber}: produto não definido");

            if ((line.UOMId ?? line.UOM?.Id) == null)
                return Invalid($"Linha {line.LineNumber}: unidade não definida");
        }

        return new DocumentValidationResult(true, string.Empty);
    }

    private static DocumentValidationResult Invalid(string reason) => new(false, reason);
}
