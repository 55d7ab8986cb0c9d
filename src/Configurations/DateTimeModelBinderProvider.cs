/*
 * Plugs a custom binder into MVC model binding for DateTime and nullable DateTime values. The
 * binder parses request values with the request culture and converts values that carry an offset
 * to UTC. The provider is consulted per model type and returns null for any other type, which
 * leaves that type to other providers.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace WebApi.Configurations
{
    public class DateTimeModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }

            // UnderlyingOrModelType unwraps Nullable, so DateTime? also gets this binder.
            var type = context.Metadata.UnderlyingOrModelType;
            if (type == typeof(DateTime))
            {
                return new UtcAwareDateTimeModelBinder();
            }

            return null;
        }

        public class UtcAwareDateTimeModelBinder : IModelBinder
        {

            private readonly DateTimeStyles _supportedStyles;

            public UtcAwareDateTimeModelBinder()
            {
                // AdjustToUniversal converts a parsed value that carries an offset to UTC, so text
                // ending in 10:00:00+02:00 binds as 08:00:00 UTC.
                _supportedStyles = DateTimeStyles.AdjustToUniversal;
            }

            public Task BindModelAsync(ModelBindingContext bindingContext)
            {
                if (bindingContext == null) { throw new ArgumentNullException(nameof(bindingContext)); }

                var modelName = bindingContext.ModelName;
                var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
                // When no value exists for this name, Result stays unset, the parameter keeps its
                // default and no error is recorded.
                if (valueProviderResult == ValueProviderResult.None) { return Task.CompletedTask; }

                var modelState = bindingContext.ModelState;
                // Recording the raw value lets validation messages show what was sent.
                modelState.SetModelValue(modelName, valueProviderResult);

                var metadata = bindingContext.ModelMetadata;
                var type = metadata.UnderlyingOrModelType;

                var val = valueProviderResult.FirstValue;
                var culture = valueProviderResult.Culture;
                
                object model;

                // Empty or whitespace input becomes null. Text that DateTime.Parse cannot read
                // throws FormatException from here instead of adding a model error.
                if (string.IsNullOrWhiteSpace(val)) { model = null; }
                else if (type == typeof(DateTime)) { model = DateTime.Parse(val, culture, _supportedStyles); }
                else { throw new NotSupportedException(); }

                // A null for a non-nullable DateTime adds a "must not be null" error and leaves
                // Result unset. For DateTime?, null binds successfully.
                if (model == null && !metadata.IsReferenceOrNullableType)
                {
                    modelState.TryAddModelError(modelName, metadata.ModelBindingMessageProvider.ValueMustNotBeNullAccessor(valueProviderResult.ToString()));
                }               
                else { bindingContext.Result = ModelBindingResult.Success(model); }

                return Task.CompletedTask;
            }
        }
    }
}
