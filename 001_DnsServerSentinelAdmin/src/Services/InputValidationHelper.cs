using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DnsServerSentinel.Admin.Services;

public static class InputValidationHelper
{
    /// <summary>
    /// A text box bound to a number keeps its text when the text does not convert, and the source
    /// keeps its old value; this throws with that field's name so nothing stale is saved.
    /// </summary>
    public static void ValidateNumericTextBindings(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is TextBox textBox && Validation.GetHasError(textBox))
            {
                var binding = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
                var property = binding?.ResolvedSource?.GetType().GetProperty(binding.ResolvedSourcePropertyName);
                if (property != null && property.PropertyType != typeof(string))
                {
                    throw new InvalidOperationException(property.Name + " must be a whole number.");
                }
            }

            ValidateNumericTextBindings(child);
        }
    }
}
