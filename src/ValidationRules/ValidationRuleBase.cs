/*
 * Lets validation rules read the current value of a binding's source property when WPF passes them
 * a BindingExpression instead of the value itself.
 */
using System;
using System.Windows.Controls;

namespace cytelio.ValidationRules
{
    public abstract class ValidationRuleBase : ValidationRule
    {
        protected System.Object GetBoundValue(System.Object value)
        {
            // Any other value, including a plain string, yields null, and the derived rules report
            // null as invalid.
            if (value is System.Windows.Data.BindingExpression binding)
            {
                // Looks up a public instance property declared directly on the binding's runtime
                // type.
                var namePropertyInfo = binding.GetType().GetProperty("ResolvedSourcePropertyName",
                              System.Reflection.BindingFlags.Instance |
                              System.Reflection.BindingFlags.Public |
                              System.Reflection.BindingFlags.DeclaredOnly);

                var resolvedSourcePropertyName = namePropertyInfo.GetValue(binding, null);

                var sourcePropertyInfo = binding.GetType().GetProperty("ResolvedSource",
                              System.Reflection.BindingFlags.Instance |
                              System.Reflection.BindingFlags.Public |
                              System.Reflection.BindingFlags.DeclaredOnly);

                var resolvedSource = sourcePropertyInfo.GetValue(binding, null);
                // Reads the named property from the resolved source object.
                return resolvedSource.GetType().GetProperty(resolvedSourcePropertyName.ToString()).GetValue(resolvedSource,null);
            }

            return null;
        }
    }
}
