using System;

// ReSharper disable once CheckNamespace
namespace Obralio.PuTTY.Annotations
{
    /// <summary>
    /// Indicates that the value of the marked element could be <c>null</c> sometimes, so the check for <c>null</c> is necessary before its usage
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class CanBeNullAttribute : Attribute { }

    /// <summary>
    /// Indicates that the value of the marked element could never be <c>null</c>
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute { }

    /// <summary>
    /// Specifies that the method is a string format template
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <summary>
        /// FormatParameterName holds the name of the parameter that carries the format string, not
        /// the string itself.
        /// </summary>
        public StringFormatMethodAttribute([NotNull] string formatParameterName)
        {
            FormatParameterName = formatParameterName;
        }

        /// <summary>
        /// The null annotations here, as elsewhere in this file, only guide static analysis. They
        /// add no runtime check.
        /// </summary>
        [NotNull]
        public string FormatParameterName { get; private set; }
    }

    /// <summary>
    /// Indicates the "format parameter" in StringFormatMethodAttribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute { }

    /// <summary>
    /// Indicates that the element should be localized
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Marking an element with no argument means localization is required.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true) { }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        /// <summary>
        /// Set only through the constructors, so it is fixed once the attribute is applied.
        /// </summary>
        public bool Required { get; private set; }
    }

    /// <summary>
    /// Indicates that the value of the marked type (or its derivatives) cannot be compared using '==' or '!=' operators
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

    /// <summary>
    /// When applied to a target attribute, specifies a requirement for any type marked with the target attribute to implement or inherit specific type or types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true), BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// This attribute is applied to itself with typeof(Attribute). As a result, any type it
        /// marks must derive from Attribute.
        /// </summary>
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }

        [NotNull] public Type BaseType { get; private set; }
    }

    /// <summary>
    /// Indicates that the marked parameter is used right away by the called method and not kept for later use
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InstantHandleAttribute : Attribute { }

    /// <summary>
    /// Indicates that the marked method has no side effects
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class PureAttribute : Attribute { }
}
