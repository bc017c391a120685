/*
 * Defines a person with a nested address, and a validator that yields one message per broken rule.
 * Each message names its field by path, by model and field name, or not at all for a rule on the
 * whole model. The street rule runs only when recurse is true.
 */
using SELVILOR.Validation;

namespace SELVILOR.Blazor.Validation.Example;

public class Person
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public Address Address { get; set; } = new();
}

public class Address
{
    public string Street { get; set; } = string.Empty;
}

/// <summary>
/// The caller's own validator, naming its fields in each way the components understand.
/// </summary>
public class PersonValidator : IValidator<Person>
{
    public IEnumerable<ValidationMessage> Validate(Person model, bool recurse)
    {
        if (string.IsNullOrWhiteSpace(model.Name))
        {
            yield return new() { PropertyPath = nameof(Person.Name), Message = "Name is required." };
        }

        if (!model.Email.Contains('@'))
        {
            yield return new() { FieldModel = model, FieldName = nameof(Person.Email), Message = "Email needs an @." };
        }

        // Two empty strings are equal, so a blank name and email also yield this message.
        if (model.Name == model.Email)
        {
            // With no path or field set, PropertyPath stays empty, marking the model itself.
            yield return new() { Message = "Name and email must differ." };
        }

        // The address is validated only with the whole model.
        if (recurse && string.IsNullOrWhiteSpace(model.Address.Street))
        {
            yield return new() { PropertyPath = "Address.Street", Message = "Street is required." };
        }
    }
}
