namespace SELVILOR.Validation;

/// <summary>
/// Validates a model. With recurse false only the model's own rules run; with recurse true the
/// rules of the objects it holds run too.
/// </summary>
public interface IValidator<T>
{
    IEnumerable<ValidationMessage> Validate(T model, bool recurse);
}
