// Stand-in for UnityGLTFScripts (UnityGLTF.ImportOptions): how a glTF file is imported.
using UnityEngine;

namespace UnityGLTF;

public partial class ImportOptions
{
    public bool ProcessMaterials { get; set; } = true;

    public Transform? SceneParent { get; set; }

    public bool ThrowOnLowMemory { get; set; } = true;
}
