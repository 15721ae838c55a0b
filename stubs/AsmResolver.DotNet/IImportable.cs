// Stand-in for AsmResolver.DotNet (IImportable): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IImportable
{
    bool IsImportedInModule(ModuleDefinition module);

    IImportable ImportWith(ReferenceImporter importer);
}
