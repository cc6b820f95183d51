// Plain stand-in for WF3's validation (System.Workflow.ComponentModel.Compiler): validators named by
// ActivityValidatorAttribute, created by ValidationManager, reporting ValidationErrors.
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Workflow.ComponentModel.Compiler
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ActivityValidatorAttribute : Attribute
    {
        public ActivityValidatorAttribute(Type validatorType)
        {
            ValidatorType = validatorType;
        }

        internal Type ValidatorType { get; }
    }

    public class Validator
    {
        public virtual ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            return new ValidationErrorCollection();
        }
    }

    public class ActivityValidator : Validator
    {
    }

    public class ValidationManager
    {
        public Validator[] GetValidators(Type type)
        {
            return type.GetCustomAttributes(typeof(ActivityValidatorAttribute), true)
                .Select(a => (Validator)Activator.CreateInstance(((ActivityValidatorAttribute)a).ValidatorType))
                .ToArray();
        }
    }

    public sealed class ValidationError
    {
        public ValidationError(string errorText, int errorNumber, bool isWarning, string propertyName)
        {
            ErrorText = errorText;
            ErrorNumber = errorNumber;
            IsWarning = isWarning;
            PropertyName = propertyName;
        }

        public string ErrorText { get; }

        public int ErrorNumber { get; }

        public bool IsWarning { get; }

        public string PropertyName { get; }
    }

    public sealed class ValidationErrorCollection : Collection<ValidationError>
    {
    }
}

// SendEmailActivity.cs imports these two namespaces and uses nothing in them.
namespace System.Workflow.ComponentModel.Design
{
    internal static class NamespaceMarker
    {
    }
}

namespace System.Workflow.ComponentModel.Serialization
{
    internal static class NamespaceMarker
    {
    }
}
