namespace Obralio.PuTTY.Annotations {
    using System;

    /// <summary>
    /// This enumeration determines which value of source attribute must be marked
    /// Default value is <see cref="F:Obralio.PuTTY.Annotations.ImplicitUseTargetFlags.Itself" />
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary>
        /// Default value, which is same as <see cref="F:Obralio.PuTTY.Annotations.ImplicitUseTargetFlags.Itself" />
        /// </summary>
        Default = 1,
        /// <summary>
        /// Mark itself
        /// </summary>
        Itself = 1,
        /// <summary>
        /// Mark types of getter's value
        /// </summary>
        Members = 2,
        /// <summary>
        /// Mark itself and types of getter's value
        /// </summary>
        WithMembers = 3,
    }
}
