using SolmeLix.Utils.Trigno;
using Xunit;

namespace SolmeLix.Tests;

public class CommsTests
{
    /// <summary>
    /// A command is [type][length high][length low] and the first length bytes of the buffer;
    /// callers hand over buffers longer than the payload.
    /// </summary>
    [Fact]
    public void CommandIsTypeThenBigEndianLengthThenThePayloadBytes()
    {
        var payload = new byte[301];
        for (var i = 0; i < payload.Length; i++)
            payload[i] = (byte)(i + 7);

        var command = BaseComms.BuildCommand(PACKET_TYPE.WRITE_FLASH, 300, payload);

        // 300 = 0x012C: high byte 0x01, low byte 0x2C; 3 header bytes + 300 payload bytes.
        Assert.Equal(303, command.Length);
        Assert.Equal((byte)PACKET_TYPE.WRITE_FLASH, command[0]);
        Assert.Equal(0x01, command[1]);
        Assert.Equal(0x2C, command[2]);
        Assert.Equal(payload.Take(300), command.Skip(3));
    }

    /// <summary>
    /// A reply header is [type][status][length high][length low]; the status byte is not part of
    /// the length.
    /// </summary>
    [Fact]
    public void ReplyLengthIsReadFromTheLastTwoHeaderBytes()
    {
        // 0x01 << 8 | 0x02 = 258
        Assert.Equal(258, BaseComms.PayloadLength(new byte[] { (byte)PACKET_TYPE.SENSOR_INFORMATION, 0x03, 0x01, 0x02 }));
    }

    [Theory]
    [InlineData(0x00, BaseComms.SEND_COMMAND_RESULT.SUCCESS)]
    [InlineData(0x03, BaseComms.SEND_COMMAND_RESULT.BUSY)]      // INVALID_STATE: busy, e.g. scanning
    [InlineData(0x02, BaseComms.SEND_COMMAND_RESULT.FAILURE)]   // INVALID_PARAMETER
    public void ReplyStatusMapsToCommandResult(byte status, BaseComms.SEND_COMMAND_RESULT expected)
    {
        Assert.Equal(expected, BaseComms.ToResult(status));
    }

    /// <summary>
    /// The battery frame has 4 bytes before one nibble per slot: a Lite's 8 slots end at byte
    /// 4 + 7 / 2 = 7 (8 bytes), the 32 slots of a base at byte 4 + 31 / 2 = 19 (20 bytes).
    /// Variable types take any length.
    /// </summary>
    [Theory]
    [InlineData(TRIGNO_TYPE.LITE, PACKET_TYPE.BATTERY, 8, true)]
    [InlineData(TRIGNO_TYPE.BASESTATION, PACKET_TYPE.BATTERY, 20, true)]
    [InlineData(TRIGNO_TYPE.BASESTATION, PACKET_TYPE.BATTERY, 8, false)]
    [InlineData(TRIGNO_TYPE.BASESTATION, PACKET_TYPE.WIRELESS_SENSOR_DATA, 57, true)]
    public void FrameLengthIsCheckedAgainstItsTypeOnTheReceiver(TRIGNO_TYPE receiver, PACKET_TYPE type, int length, bool expected)
    {
        Assert.Equal(expected, new BaseComms(-1, receiver).ConfirmLengthOfType(type, length));
    }

    [Theory]
    [InlineData(TRIGNO_TYPE.LITE, 4, true)]
    [InlineData(TRIGNO_TYPE.LITE, 6, false)]
    [InlineData(TRIGNO_TYPE.BASESTATION, 6, true)]
    public void LiteServesEveryFourthSlot(TRIGNO_TYPE receiver, int slot, bool expected)
    {
        Assert.Equal(expected, new BaseComms(-1, receiver).IsTypeValidSlot(slot));
    }

    [Theory]
    [InlineData("USB Link Receiver", TRIGNO_TYPE.LINK, true)]
    [InlineData("usb lite receiver", TRIGNO_TYPE.LITE, true)]
    [InlineData("USB Link Receiver", TRIGNO_TYPE.LITE, false)]
    public void ProductStringNamesTheSerialReceiverKind(string product, TRIGNO_TYPE type, bool expected)
    {
        Assert.Equal(expected, TrignoLiteSerialComm.IsKind(product, type));
    }
}
