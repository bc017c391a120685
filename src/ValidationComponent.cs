/*
 * Feeds the messages of an IValidator<T> into a Blazor EditContext through a
 * ValidationMessageStore, mapping each message to a FieldIdentifier. OnInitialized checks for the
 * cascaded EditContext and fixes the path mapping: either the caller's PathToFieldIdentifier or a
 * default that walks the model by reflection. The first OnAfterRender creates the store and
 * subscribes to the context's events. A validation request rebuilds all messages from a recursive
 * validation, and with Immediate set a field change refreshes only that field's messages. Dispose
 * unsubscribes both handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using SELVILOR.Validation;

namespace SELVILOR.Blazor.Validation;

public sealed class ValidationComponent<T> : ComponentBase, IDisposable
{
    private ValidationMessageStore? _messageStore;
    private Func<string, FieldIdentifier> _pathToFieldIdentifier = null!;

    [CascadingParameter]
    public EditContext EditContext { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public required IValidator<T> Validator { get; set; }

    /// <summary>
    /// Defaults to true.
    /// </summary>
    [Parameter]
    public bool Immediate { get; set; } = true;

    /// <summary>
    /// Optional mapping from a message's property path to its field; it is read once in
    /// OnInitialized, so setting it later has no effect.
    /// </summary>
    [Parameter]
    public Func<string, FieldIdentifier>? PathToFieldIdentifier { get; set; }

    protected override void OnInitialized()
    {
        if (EditContext == null)
        {
            throw new InvalidOperationException(
                $"{nameof(ValidationComponent<T>)} requires a cascading parameter of type EditContext. " +
                $"For example, you can use ValidationComponent inside an EditForm.");
        }

        _pathToFieldIdentifier = PathToFieldIdentifier ?? CreateDefaultPathToFieldIdentifier();
    }

    private Func<string, FieldIdentifier> CreateDefaultPathToFieldIdentifier()
        => propertyPath =>
        {
            // Null paths are caught here as well as empty ones, and both attach to the root model
            // with an empty field name.
            if (string.IsNullOrEmpty(propertyPath))
            {
                return new FieldIdentifier(EditContext.Model, string.Empty);
            }

            // For "Address.City" the loop reads Model.Address and the result is (that object,
            // "City"); a single segment such as "Name" skips the loop and gives (Model, "Name").
            var props = propertyPath.Split('.');
            object? obj = EditContext.Model;

            // Crawl through the model to find the field referenced by this message.
            for (var i = 0; i < props.Length - 1; i++)
            {
                // Segments are read as public property names on the runtime type. An unknown name
                // or a null value leaves obj null, and the message then goes to the root model
                // with an empty field name.
                obj = obj?.GetType()
                    .GetProperty(props[i])?
                    .GetValue(obj);
            }

            // Create a field identifier relative to the field model.
            return obj == null
                ? new FieldIdentifier(EditContext.Model, string.Empty)
                : new FieldIdentifier(obj, props.Last());
        };

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _messageStore = new(EditContext);

        EditContext.OnValidationRequested += DoValidation;

        // Immediate is checked only on the first render, so toggling it afterwards does not
        // subscribe or unsubscribe field-change validation.
        if (Immediate)
        {
            EditContext.OnFieldChanged += DoFieldValidation;
        }
    }

    private void DoFieldValidation(object? sender, FieldChangedEventArgs args)
        => ValidateField(EditContext, args.FieldIdentifier);

    private void DoValidation(object? sender, ValidationRequestedEventArgs e)
        => Validate(EditContext);

    private void ValidateField(EditContext editContext, in FieldIdentifier fieldIdentifier)
    {
        // The model is validated without recursion, and of all its messages only those mapping to
        // the changed field are added back, leaving other fields' messages untouched.
        _messageStore!.Clear(fieldIdentifier);

        var model = (T)editContext.Model;
        var results = Validator.Validate(model, recurse: false);
        foreach (var item in results)
        {
            var identifier = ToFieldIdentifier(item);
            // FieldIdentifier equality compares the model object by reference and the field name
            // as a string, so a message mapped to a different instance is not kept.
            if (identifier.Equals(fieldIdentifier))
            {
                _messageStore.Add(identifier, item.Message ?? string.Empty);
            }
        }

        // The notification is queued on the renderer's dispatcher and deliberately not awaited.
        _ = InvokeAsync(editContext.NotifyValidationStateChanged);
    }

    private void Validate(EditContext editContext)
    {
        _messageStore!.Clear();

        var model = (T)editContext.Model;
        var results = Validator.Validate(model, recurse: true);
        foreach (var item in results)
        {
            var identifier = ToFieldIdentifier(item);
            _messageStore.Add(identifier, item.Message ?? string.Empty);
        }

        _ = InvokeAsync(editContext.NotifyValidationStateChanged);
    }

    private FieldIdentifier ToFieldIdentifier(ValidationMessage message)
    {
        // An explicit model and field name on the message take priority; only messages lacking
        // either go through the path mapping.
        if (message.FieldModel == null || message.FieldName == null)
        {
            return _pathToFieldIdentifier(message.PropertyPath);
        }

        return new FieldIdentifier(message.FieldModel, message.FieldName);
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

        if (EditContext == null)
        {
            return;
        }

        EditContext.OnValidationRequested -= DoValidation;
        // This runs even if Immediate was false; removing an unsubscribed handler does nothing.
        EditContext.OnFieldChanged -= DoFieldValidation;
    }
}
