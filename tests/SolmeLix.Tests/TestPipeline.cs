using System.Reflection;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests;

/// <summary>
/// PipelineController and PortableIoc are process-wide, so every test that builds a pipeline
/// runs in this one collection, one at a time.
/// </summary>
[CollectionDefinition("Pipeline", DisableParallelization = true)]
public class PipelineCollection
{
}

/// <summary>
/// Builds a pipeline behind the licence gate and registers it the way AddPipeline does after its
/// check: in PortableIoc and in the controller's id list. Dispose removes both and the folder.
/// </summary>
internal sealed class TestPipeline : IDisposable
{
    public readonly string Id = "test-" + Guid.NewGuid();
    public readonly string Dir;
    public readonly Pipeline Pipeline;

    public TestPipeline(params SourceType[] types)
    {
        Dir = Path.Combine(Path.GetTempPath(), Id);
        Pipeline = new Pipeline(new EvrelixDevice(types, Id), Dir);
        PortableIoc.Instance.Register<Pipeline>(_ => Pipeline, Id);
        Ids.Add(Id);
    }

    private static List<string> Ids => (List<string>)typeof(PipelineController)
        .GetField("mPipelineIds", BindingFlags.NonPublic | BindingFlags.Instance)!
        .GetValue(PipelineController.Instance);

    public void Dispose()
    {
        Ids.Remove(Id);
        PortableIoc.Instance.Unregister<Pipeline>(Id);
        Directory.Delete(Dir, true);
    }
}
