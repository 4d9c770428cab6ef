// Stand-in for Castle.Components.Validator: attribute validators on properties, run by phase, messages from a resource type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Castle.Components.Validator
{
    [Flags]
    public enum RunWhen
    {
        Everytime = 1,
        Insert = 2,
        Update = 4,
        Custom = 8
    }

    public interface IValidatorRegistry
    {
        /// <summary>The validated properties of type with their validators.</summary>
        IList<KeyValuePair<PropertyInfo, AbstractValidationAttribute>> GetValidators(Type type);
    }

    /// <summary>Reads the validation attributes of a type once.</summary>
    public class CachedValidationRegistry : IValidatorRegistry
    {
        private readonly Dictionary<Type, IList<KeyValuePair<PropertyInfo, AbstractValidationAttribute>>> _cache =
            new Dictionary<Type, IList<KeyValuePair<PropertyInfo, AbstractValidationAttribute>>>();

        public IList<KeyValuePair<PropertyInfo, AbstractValidationAttribute>> GetValidators(Type type)
        {
            lock (_cache)
            {
                IList<KeyValuePair<PropertyInfo, AbstractValidationAttribute>> list;
                if (!_cache.TryGetValue(type, out list))
                {
                    list = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .SelectMany(p => p.GetCustomAttributes<AbstractValidationAttribute>(true).Select(a => new KeyValuePair<PropertyInfo, AbstractValidationAttribute>(p, a)))
                        .ToList();
                    _cache[type] = list;
                }
                return list;
            }
        }
    }

    public class ValidatorRunner
    {
        private readonly IValidatorRegistry _registry;
        private readonly ConditionalWeakTable<object, ErrorSummary> _summaries = new ConditionalWeakTable<object, ErrorSummary>();

        public ValidatorRunner(IValidatorRegistry registry) { _registry = registry; }

        public bool IsValid(object objectInstance) { return IsValid(objectInstance, RunWhen.Everytime); }

        /// <summary>Runs the validators tagged Everytime and those whose RunWhen shares a flag with the phase.</summary>
        public bool IsValid(object objectInstance, RunWhen when)
        {
            var summary = new ErrorSummary();
            foreach (var entry in _registry.GetValidators(objectInstance.GetType()))
            {
                var validator = entry.Value;
                if ((validator.RunWhen & RunWhen.Everytime) == 0 && (validator.RunWhen & when) == 0) continue;
                if (!validator.IsValid(objectInstance, entry.Key.GetValue(objectInstance, null)))
                    summary.RegisterErrorMessage(entry.Key.Name, validator.GetErrorMessage(entry.Key));
            }
            _summaries.Remove(objectInstance);
            _summaries.Add(objectInstance, summary);
            return summary.ErrorsCount == 0;
        }

        public ErrorSummary GetErrorSummary(object instance)
        {
            ErrorSummary summary;
            return _summaries.TryGetValue(instance, out summary) ? summary : new ErrorSummary();
        }
    }

    public class ErrorSummary
    {
        private readonly List<KeyValuePair<string, string>> _errors = new List<KeyValuePair<string, string>>();

        public void RegisterErrorMessage(string property, string message)
        {
            _errors.Add(new KeyValuePair<string, string>(property, message));
        }

        public int ErrorsCount { get { return _errors.Count; } }
        public string[] ErrorMessages { get { return _errors.Select(e => e.Value).ToArray(); } }
        public string[] InvalidProperties { get { return _errors.Select(e => e.Key).Distinct().ToArray(); } }
        public string[] GetErrorsForProperty(string name) { return _errors.Where(e => e.Key == name).Select(e => e.Value).ToArray(); }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public abstract class AbstractValidationAttribute : Attribute
    {
        public string ErrorMessageKey { get; set; }
        public Type ResourceType { get; set; }
        public RunWhen RunWhen { get; set; } = RunWhen.Everytime;

        public abstract bool IsValid(object instance, object fieldValue);

        protected abstract string DefaultMessage(string propertyName);

        /// <summary>ErrorMessageKey read as a public static string property of ResourceType; else a default text.</summary>
        public string GetErrorMessage(PropertyInfo property)
        {
            if (ResourceType != null && ErrorMessageKey != null)
            {
                var resource = ResourceType.GetProperty(ErrorMessageKey, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (resource == null) throw new ArgumentException("No static property '" + ErrorMessageKey + "' on " + ResourceType.FullName);
                return Convert.ToString(resource.GetValue(null, null));
            }
            return DefaultMessage(property.Name);
        }

        protected static bool IsEmpty(object value) { return value == null || value.ToString().Length == 0; }

        protected static object Other(object instance, string propertyName)
        {
            var property = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null) throw new ArgumentException("No property '" + propertyName + "' on " + instance.GetType().FullName);
            return property.GetValue(instance, null);
        }
    }

    public class ValidateNonEmptyAttribute : AbstractValidationAttribute
    {
        public override bool IsValid(object instance, object fieldValue) { return fieldValue != null && fieldValue.ToString().Trim().Length > 0; }
        protected override string DefaultMessage(string name) { return name + " must not be empty"; }
    }

    /// <summary>An empty value passes (ValidateNonEmpty is the one that requires a value).</summary>
    public class ValidateEmailAttribute : AbstractValidationAttribute
    {
        private static readonly Regex Email = new Regex(@"^[\w!#$%&'*+/=?^`{|}~.-]+@[\w-]+(\.[\w-]+)*\.[A-Za-z]{2,}$", RegexOptions.CultureInvariant);
        public override bool IsValid(object instance, object fieldValue) { return IsEmpty(fieldValue) || Email.IsMatch(fieldValue.ToString().Trim()); }
        protected override string DefaultMessage(string name) { return name + " is not a valid email address"; }
    }

    public class ValidateLengthAttribute : AbstractValidationAttribute
    {
        private readonly int _min, _max;

        public ValidateLengthAttribute(int minLength, int maxLength)
        {
            _min = minLength;
            _max = maxLength;
        }

        public override bool IsValid(object instance, object fieldValue)
        {
            if (IsEmpty(fieldValue)) return true;
            var length = fieldValue.ToString().Length;
            return length >= _min && length <= _max;
        }

        protected override string DefaultMessage(string name) { return name + " must be between " + _min + " and " + _max + " characters long"; }
    }

    public class ValidateSameAsAttribute : AbstractValidationAttribute
    {
        private readonly string _other;
        public ValidateSameAsAttribute(string propertyToCompare) { _other = propertyToCompare; }
        public override bool IsValid(object instance, object fieldValue) { return Equals(fieldValue, Other(instance, _other)); }
        protected override string DefaultMessage(string name) { return name + " must be the same as " + _other; }
    }

    public class ValidateNotSameAsAttribute : AbstractValidationAttribute
    {
        private readonly string _other;
        public ValidateNotSameAsAttribute(string propertyToCompare) { _other = propertyToCompare; }
        public override bool IsValid(object instance, object fieldValue) { return !Equals(fieldValue, Other(instance, _other)); }
        protected override string DefaultMessage(string name) { return name + " must not be the same as " + _other; }
    }
}
