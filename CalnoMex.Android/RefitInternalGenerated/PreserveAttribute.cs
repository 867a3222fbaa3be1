#pragma warning disable
using global::System;
using global::System.Diagnostics.CodeAnalysis;

namespace CalnoMex.Android.RefitInternalGenerated
{
    /// <summary>
    /// The Xamarin linker honours any attribute with this name. Code it marks is kept and not
    /// stripped as unused. Setting AllMembers also keeps every member of the target.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : global::System.Attribute
    {
        //
        // Summary:
        //     Whether to preserve all members of the annotation target.
        public bool AllMembers;
        //
        // Summary:
        //     Determines whether or not the annotation target preservation is conditional.
        public bool Conditional;
    }
}
