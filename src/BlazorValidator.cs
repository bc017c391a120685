/*
 * Connects an IValidator<T> to a Blazor EditContext by turning each validation message into a
 * FieldIdentifier entry in a ValidationMessageStore. Setup happens in two steps: OnInitialized
 * only checks that an EditContext was cascaded in, and the first OnAfterRender creates the store
 * and subscribes to the context's events. A form-wide validation request clears all messages and
 * stores the results of a recursive validation. With Immediate set, each field change replaces
 * only that field's messages. Dispose removes both handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using SELVILOR.Validation;

namespace SELVILOR.Blazor.Validation;

public class BlazorValidator<T> : ComponentBase, IDisposable
{
    private ValidationMessageStore? _messageStore;

    [CascadingParameter]
    public EditContext EditContext { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public required IValidator<T> Validator { get; set; }

    [Parameter]
    public bool Immediate { get; set; } = true;

    protected override void OnInitialized()
    {
        if (EditContext == null)
        {
            throw new InvalidOperationException(
                $"{nameof(BlazorValidator<T>)} requires a cascading parameter of type EditContext. " +
                $"For example, you can use BlazorValidator inside an EditForm."
            );
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _messageStore = new(EditContext);

        EditContext.OnValidationRequested += DoValidation;

        // Immediate is read only here, on the first render, so changing it later neither adds nor
        // removes the field-change handler.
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
        // The whole model is validated without recursion, but only messages whose identifier
        // equals the changed field are kept, so other fields' messages stay until a full
        // validation or their own change.
        _messageStore!.Clear(fieldIdentifier);

        var model = (T)editContext.Model;
        var results = Validator.Validate(model, recurse: false);
        foreach (var item in results)
        {
            var identifier = ToFieldIdentifier(editContext, item);
            if (identifier.Equals(fieldIdentifier))
            {
                _messageStore.Add(identifier, item.Message ?? string.Empty);
            }
        }

        // The notification is queued through InvokeAsync and not awaited.
        _ = InvokeAsync(editContext.NotifyValidationStateChanged);
    }

    private void Validate(EditContext editContext)
    {
        _messageStore!.Clear();

        var model = (T)editContext.Model;
        var results = Validator.Validate(model, recurse: true);
        foreach (var item in results)
        {
            var identifier = ToFieldIdentifier(editContext, item);
            _messageStore.Add(identifier, item.Message ?? string.Empty);
        }

        _ = InvokeAsync(editContext.NotifyValidationStateChanged);
    }

    /// <summary>
    /// A message that names both its model object and its field is used as is; otherwise its dotted
    /// property path is resolved against the form model.
    /// </summary>
    private static FieldIdentifier ToFieldIdentifier(EditContext editContext, ValidationMessage message)
    {
        if (message.FieldModel == null || message.FieldName == null)
        {
            return ToFieldIdentifier(editContext, message.PropertyPath);
        }

        return new FieldIdentifier(message.FieldModel, message.FieldName);
    }

    /// <summary>
    /// For example, "Address.City" walks to Model.Address and yields (that object, "City"), while
    /// "Name" skips the loop and yields (Model, "Name").
    /// </summary>
    private static FieldIdentifier ToFieldIdentifier(EditContext editContext, string propertyPath)
    {
        object? obj = editContext.Model;

        // Crawl through the model to find the field referenced by this message.
        var props = propertyPath.Split('.');
        // Every segment except the last is followed. A missing property or a null value makes obj
        // null for the rest of the walk, and the message then goes to the model itself.
        for (var i = 0; i < props.Length - 1; i++)
        {
            obj = obj?.GetType()
                .GetProperty(props[i])?
                .GetValue(obj);
        }

        // Create a field identifier relative to the field model.
        return obj == null
            ? new FieldIdentifier(editContext.Model, string.Empty)
            : new FieldIdentifier(obj, props.Last());
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

        if (EditContext == null)
        {
            return;
        }

        EditContext.OnValidationRequested -= DoValidation;
        // This also runs when Immediate was false; removing a handler that was never added has no
        // effect.
        EditContext.OnFieldChanged -= DoFieldValidation;
    }
}
