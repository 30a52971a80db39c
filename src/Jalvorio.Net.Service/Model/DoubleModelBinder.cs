/*
 * Binds a request value to a double and accepts either a comma or a period as the decimal
 * separator. The first raw value is recorded in model state, commas are turned into periods, and
 * the text is parsed with the invariant culture. The result is then either a successful binding or
 * a model error.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Globalization;
using System.Threading.Tasks;
using System;

namespace Jalvorio.Net.Service.Model
{
    public class DoubleModelBinder 
        : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if(bindingContext == null)
                throw new ArgumentNullException(nameof(bindingContext));

            var modelName = bindingContext.ModelName;
            var valueProviderResult = bindingContext
                .ValueProvider.GetValue(modelName);

            // When the request has no entry under this name, the method returns without setting
            // Result or adding an error, so the binding stays unset.
            if(valueProviderResult == ValueProviderResult.None)
                return Task.CompletedTask;

            var modelState = bindingContext.ModelState;
            modelState.SetModelValue(modelName, valueProviderResult);

            var metadata = bindingContext.ModelMetadata;
            var value = valueProviderResult.FirstValue;

            object result = null;
            if (!string.IsNullOrEmpty(value))
            {
                // For example, "1,5" becomes "1.5" and parses to 1.5. "1,234.5" becomes "1.234.5"
                // and fails, because a comma can no longer act as a thousands separator.
                value = value.Replace(',', '.');
                if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
                {
                    modelState.TryAddModelError(
                        modelName,
                        metadata.ModelBindingMessageProvider.AttemptedValueIsInvalidAccessor(
                            valueProviderResult.ToString(), metadata.GetDisplayName()));
                    return Task.CompletedTask;
                }
                result = number;
            }

            // An empty value gives a "must not be null" error for a plain double, while a nullable
            // double binds successfully to null.
            if (result == null && !metadata.IsReferenceOrNullableType)
            {
                modelState.TryAddModelError(
                    modelName,
                    metadata.ModelBindingMessageProvider.ValueMustNotBeNullAccessor(
                        valueProviderResult.ToString()));
            }
            else
            {
                bindingContext.Result = ModelBindingResult.Success(result);
            }

            return Task.CompletedTask;
        }
    }
}
