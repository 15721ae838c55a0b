using Dortelio.Sons;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class PreviewStageTests
{
    [Fact]
    public void PrefabSavedInactiveBuildsItsShownMesh()
    {
        var prefab = new GameObject("Body");
        var hips = new GameObject("Hips").transform;
        hips.SetParent(prefab.transform, false);
        var skin = new GameObject("Skin");
        skin.transform.SetParent(prefab.transform, false);
        SkinnedMeshRenderer renderer = skin.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = new Mesh();
        renderer.bones = new Il2CppReferenceArray<Transform>(new[] { hips });
        prefab.SetActive(false);

        RenderPipeline? pipeline = RenderPipelineManager.currentPipeline;
        RenderPipelineManager.currentPipeline = new HDRenderPipeline(new HDRenderPipelineAsset());
        LayerMask.SetLayerName(12, "HUD");
        PreviewStage? stage = null;
        try
        {
            PreviewStage.Initialize();
            var options = new PreviewStageOptions { OwnerId = "tests.preview", AllowTitleScene = true };
            Assert.True(PreviewStage.TryCreate(options, out stage, out string status), status);
            PreviewBuildResult? result = null;
            stage!.BuildCompleted += built => result = built;
            var request = new PreviewBodyRequest([PreviewPartRequest.FromPrefab("body", prefab)]);
            Assert.True(stage.TryBuild(request, out _, out status), status);
            PreviewStage.Tick();

            Assert.NotNull(result);
            Assert.True(result.Succeeded, result.Status);
            Assert.Equal(["body"], result.RebuiltPartIds);
        }
        finally
        {
            stage?.Dispose();
            RenderPipelineManager.currentPipeline = pipeline;
            LayerMask.SetLayerName(12, "");
        }
    }
}
