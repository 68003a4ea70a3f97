#pragma warning disable
namespace PolyType.SourceGenerator;

/// <summary>
/// Type shape provider for source generated type shapes.
/// </summary>
internal sealed partial class TypeShapeProvider_Shared_Common : global::PolyType.SourceGenModel.SourceGenTypeShapeProvider
{
    /// <summary>
    /// Builds the constructor shape for PerfTraceResult. Construction takes no arguments, so
    /// EmptyArgumentState is the argument state and only DefaultConstructor is set.
    /// </summary>
    private global::PolyType.Abstractions.IConstructorShape __CreateConstructor_PerfTraceResult()
    {
        return new global::PolyType.SourceGenModel.SourceGenConstructorShape<global::Shared.Common.Diagnostics.PerfTrace.PerfTraceResult, global::PolyType.SourceGenModel.EmptyArgumentState>
        {
            DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Shared.Common.Diagnostics.PerfTrace.PerfTraceResult>)PerfTraceResult,
            DefaultConstructor = static () => new global::Shared.Common.Diagnostics.PerfTrace.PerfTraceResult(),
            MethodBaseFactory = static () => typeof(global::Shared.Common.Diagnostics.PerfTrace.PerfTraceResult).GetConstructor(
                global::System.Reflection.BindingFlags.Public |
                global::System.Reflection.BindingFlags.NonPublic |
                global::System.Reflection.BindingFlags.Instance,
                null, global::System.Type.EmptyTypes, null),
            IsPublic = true,
        };
    }

    /// <summary>
    /// Gets the generated type shape for <see cref="global::Shared.Common.Entities.Product"/>.
    /// </summary>
    public global::PolyType.ITypeShape<global::Shared.Common.Entities.Product> Product => __Product ?? __Init_Singleton(ref __Product, __Create_Product());
    private global::PolyType.ITypeShape<global::Shared.Common.Entities.Product> __Create_Product()
    {
        // Properties and constructor are passed as factories, not built here, so a
        // self-referencing type does not recurse while its shape is being created.
        var obj = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Shared.Common.Entities.Product>
        {
            Provider = this,
            PropertiesFactory = __CreateProperties_Product,
            ConstructorFactory = __CreateConstructor_Product,
        };

        return obj;
    }
}
