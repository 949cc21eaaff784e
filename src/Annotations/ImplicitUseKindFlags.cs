namespace Obralio.PuTTY.Annotations {
    using System;

    /// <summary>
    /// Kind of elements which should be marked
    /// Use this attribute with <see cref="T:Obralio.PuTTY.Annotations.MeansImplicitUseAttribute" />
    /// </summary>
    /// <remarks>
    /// Should be used on attributes only
    /// </remarks>
    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary>
        /// Default value, applied element will be used
        /// </summary>
        Default = 7,
        /// <summary>
        /// Only entity marked with attribute considered used
        /// </summary>
        Access = 1,
        /// <summary>
        /// Indicates implicit assignation to a member
        /// </summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Indicates implicit instantiation of a type
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }
}
