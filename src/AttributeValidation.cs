/*
 * Hooks attribute databases into a validation service. It registers a validator of type
 * AttributeValidatorBase whose callback runs a database's own ValidateTypes. It also attaches a
 * pre-validation hook that runs the whole service over the database, with a log line before and
 * after. AttributeValidatorBase<T> narrows validation to objects of one ObjectBase subtype and
 * passes the validation context through as the database.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Diagnostics;

namespace Carbon.Attributes
{
	public static class AttributeValidation
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterValidators(Carbon.Core.ValidationService service)
        {
            // Any object that is not an AttributeDatabase gets an empty result, so other objects
            // pass this validator unaffected.
            ValidationResult ValidateAttributes(object context, object obj)
            {
                var result = new ValidationResult();

                //we only want to validate attribute databases
                if ( !(obj is AttributeDatabase attributeDB) )
                    return result;

                result.Append(attributeDB.ValidateTypes());

                return result;
            }

            void OnValidatorsRegistered(object context, object obj)
            {
                //we only want to validate attribute databases
                if ( !(obj is AttributeDatabase attributeDB) )
                {
                    return;
                }

                SimpleLog.Log("Attribute Validation: running custom field validators");

                // The finally block logs "Done" even when Validate throws; the exception still
                // propagates to whoever raised the pre-validate event.
                try
                {
                    service.Validate(attributeDB);
                }
                finally
                {
                    SimpleLog.Log("Attribute Validation: Done");
                }
            }

            service.RegisterValidator<AttributeValidatorBase>().OnValidate(ValidateAttributes);
            service.OnPreValidateServiceInitialized().Attach("Carbon.Attributes", OnValidatorsRegistered);
        }
    }

    public abstract class AttributeValidatorBase<T> : AttributeValidatorBase
        where T : ObjectBase
    {
        /// <summary>
        /// Sealed, so subclasses only implement the typed Validate. Objects of other types get an
        /// empty result, and a non-null context that is not an IAttributeDatabase makes the
        /// explicit cast throw InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public sealed override ValidationResult ValidateIfAble(Object context, Object obj)
        {
            if ( obj is T tObj )
                return Validate( (IAttributeDatabase)context, tObj );

            return new ValidationResult();
        }

        public abstract ValidationResult Validate(IAttributeDatabase attributeDb, T obj);
    }
}
