using System;
#pragma warning disable 1591

namespace SSLAdminTool.Annotations
{
    /// <summary>
    /// Conditions that an assertion method checks on its argument.
    /// </summary>
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
    }

    /// <summary>
    /// Kinds of access a method performs on a collection.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// Includes the ModifyExistingContent bit, so a test for ModifyExistingContent also matches
        /// UpdatedContent; the value is 6.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }

    /// <summary>
    /// Provides extra information how to behave for used element.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Combines Access, Assign and InstantiatedWithFixedConstructorSignature to give 7;
        /// InstantiatedNoFixedConstructorSignature is left out.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Provides extra information how to behave for related elements, and signify constructor that support
    /// instantiation without passing additional data.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        /// <summary>
        /// Sets both bits to give 3, so it matches tests for either Itself or Members.
        /// </summary>
        WithMembers = Itself | Members
    }
}
