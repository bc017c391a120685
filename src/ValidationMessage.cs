namespace SELVILOR.Validation;

public class ValidationMessage
{
    public string? Message { get; init; }

    /// <summary>
    /// The field's path from the validated model, such as "Address.Street"; empty for the model
    /// itself.
    /// </summary>
    public string PropertyPath { get; init; } = string.Empty;

    /// <summary>
    /// When both are set, they name the field in place of PropertyPath.
    /// </summary>
    public object? FieldModel { get; init; }

    public string? FieldName { get; init; }
}
