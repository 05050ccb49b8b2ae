using SolmeLix.EvrelixDevices;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests;

[Collection("Pipeline")]
public class CoreTests
{
    /// <summary>
    /// Link packets carry a 16-bit frame counter and a microsecond offset; frames are 13500 us.
    /// </summary>
    [Fact]
    public void AlignmentUnwrapsTheCounterAndTakesOffTheSensorDelay()
    {
        TimeAlignmentUtility.Reset();
        var id = Guid.NewGuid();
        uint frame = 0;
        ushort offset = 0;

        Assert.True(TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, id, 65535, 100, ref frame, ref offset, 0, false));
        Assert.Equal((65535u, (ushort)100), (frame, offset));

        // The counter wraps to 1: frame 65536 + 1; a 0.001 s delay moves 500 us back into the
        // frame before: 65537 * 13500 + 500 - 1000 = 65536 * 13500 + 13000.
        Assert.True(TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, id, 1, 500, ref frame, ref offset, 0.001, false));
        Assert.Equal((65536u, (ushort)13000), (frame, offset));

        // A late packet from before the wrap keeps its place instead of counting a second wrap.
        Assert.True(TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, id, 65534, 0, ref frame, ref offset, 0, false));
        Assert.Equal(65534u, frame);

        // Counted from a start trigger at frame 10, offset 0, frame 9 falls before it.
        TimeAlignmentUtility.Instance.RegisterStartTrigger(10, 0);
        Assert.False(TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, Guid.NewGuid(), 9, 0, ref frame, ref offset, 0, true));
        TimeAlignmentUtility.Reset();
    }

    [Fact]
    public void ContainerRefusesASecondRegistrationUntilUnregistered()
    {
        var label = Guid.NewGuid().ToString();
        PortableIoc.Instance.Register<string>(_ => "first", label);

        Assert.Throws<InvalidOperationException>(() => PortableIoc.Instance.Register<string>(_ => "second", label));
        Assert.Equal("first", PortableIoc.Instance.Resolve<string>(label));
        Assert.True(PortableIoc.Instance.Unregister<string>(label));
        Assert.False(PortableIoc.Instance.CanResolve<string>(label));
    }
}
