namespace EltaVo.Functions;


/// <summary>
/// Build engines that code generation can select.
/// </summary>
public enum ForgeEngineType
{
    ArtifactAssembler,
    ManagedRuntimeBuilder,
    DotNetSourceCompiler,
    NativeCppCompiler
}
