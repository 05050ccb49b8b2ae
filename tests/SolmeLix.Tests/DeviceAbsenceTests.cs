using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using Xunit;

namespace SolmeLix.Tests;

[Collection("Pipeline")]
public class DeviceAbsenceTests
{
    /// <summary>
    /// No receiver is attached here: counting finds none, the device sources are left out and the
    /// simulated one remains.
    /// </summary>
    [Fact]
    public void PipelineBuildsWithoutReceiversAndKeepsTheSimulatedSource()
    {
        using var test = new TestPipeline(SourceType.TRIGNO_RF, SourceType.TRIGNO_LINK, SourceType.SIMULATED);

        Assert.Equal(new[] { SourceType.SIMULATED }, test.Pipeline.GetDataSourceTypes());
        Assert.Equal("Error, no RF subsystem found", Assert.Throws<PipelineException>(() => test.Pipeline.TrignoRfManager).Message);
        Assert.Throws<PipelineException>(() => test.Pipeline.TrignoLinkManager);
        Assert.NotNull(test.Pipeline.TrignoSimulatedManager);
    }
}
