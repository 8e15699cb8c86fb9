/*
 * Pins MeterProtocol's request builders to exact byte frames, and its reply parser to the readings
 * and message text it yields. Each parse goes through a fresh parser from the Parse helper, with
 * msg passed by reference for status, error and address replies.
 */
using System.Collections.Generic;
using Xunit;

/// <summary>
/// Checks the request frames and the parsing of reply frames. Expected frames were worked out by
/// hand: AA, length, payload, then 170 + length + payload sum as two bytes.
/// </summary>
public class MeterProtocolTests
{
    private static List<MeterReading> Parse(ref string msg, params byte[] bytes)
    {
        return new MeterProtocol().listdata(ref msg, bytes);
    }

    [Fact]
    public void ReceiverAddressRequest()
    {
        // The checksum 01 2E is 302, which is 170 + 5 + 0x7F.
        Assert.Equal(new byte[] { 0xAA, 0x05, 0x7F, 0x01, 0x2E }, MeterProtocol.GetMeterAddress());
    }

    [Fact]
    public void DataloggerRequest()
    {
        // Address type 0 copies the hex address 08FD002D as four bytes, then start 1 and end 50
        // (0x32). The checksum is 170 + 10 + 357 = 537, or 02 19.
        Assert.Equal(new byte[] { 0xAA, 0x0A, 0x08, 0xFD, 0x00, 0x2D, 0x01, 0x32, 0x02, 0x19 },
            MeterProtocol.getDataloggerByte("08FD002D", 0, 1, 50));
    }

    /// <summary>
    /// In the first case, 012 becomes 00 0C and 0045 becomes 00 2D, and start 0 and end 60 clamp to
    /// 01 and 32. The checksum is 288, or 01 20.
    /// </summary>
    [Fact]
    public void DataloggerRequestRules()
    {
        // A 7-digit numeric address is split 3 + 4 digits; groups are clamped to 1..50.
        Assert.Equal(new byte[] { 0xAA, 0x0A, 0x00, 0x0C, 0x00, 0x2D, 0x01, 0x32, 0x01, 0x20 },
            MeterProtocol.getDataloggerByte("0120045", 1, 0, 60));
        // Each part fills two bytes, so 4567 is 11 D7.
        Assert.Equal(new byte[] { 0xAA, 0x0A, 0x00, 0x7B, 0x11, 0xD7, 0x01, 0x32, 0x02, 0x4A },
            MeterProtocol.getDataloggerByte("1234567", 1, 1, 50));
        // A start above the end takes the end.
        Assert.Equal(new byte[] { 0xAA, 0x0A, 0x08, 0xFD, 0x00, 0x2D, 0x04, 0x04, 0x01, 0xEE },
            MeterProtocol.getDataloggerByte("08FD002D", 0, 9, 4));
        // An empty address gives null instead of a frame.
        Assert.Null(MeterProtocol.getDataloggerByte("", 0, 1, 50));
    }

    [Fact]
    public void SettingRequest()
    {
        // Group 3 is sent as 0x83, isShow false as 01, and value 5 as 05. The checksum is 170 + 11
        // + 443 = 624, or 02 70.
        Assert.Equal(new byte[] { 0xAA, 0x0B, 0x08, 0xFD, 0x00, 0x2D, 0x83, 0x01, 0x05, 0x02, 0x70 },
            MeterProtocol.setMeterByte("08FD002D", 0, 3, 5, false));
    }

    [Fact]
    public void SettingRequestRules()
    {
        // The group is clamped to 0x33 and isShow gives 00.
        Assert.Equal(new byte[] { 0xAA, 0x0B, 0x08, 0xFD, 0x00, 0x2D, 0xB3, 0x00, 0x05, 0x02, 0x9F },
            MeterProtocol.setMeterByte("08FD002D", 0, 99, 5, true));
        Assert.Null(MeterProtocol.setMeterByte("", 0, 3, 5, false));
    }

    [Fact]
    public void SingleReadingReply()
    {
        string msg = "";
        // Status byte 00 marks a single reading. Value bytes 02 0B (523) are expected as 52.3 um,
        // and address bytes 08 FD (2301) and 00 2D as year 2023, batch 01 and serial 45.
        List<MeterReading> list = Parse(ref msg, 0xAA, 0x0B, 0x08, 0xFD, 0x00, 0x2D, 0x00, 0x02, 0x0B, 0x00, 0x00);
        MeterReading entity = Assert.Single(list);
        Assert.Equal("52.3", entity.dataStr);
        Assert.Equal("um", entity.Unit);
        Assert.Equal(52.3, entity.Value);
        Assert.Equal("2023", entity.meterYear);
        Assert.Equal("01", entity.meterBatch);
        Assert.Equal("45", entity.meterSerialNumber);
        Assert.Equal(0, entity.datagroup);
        Assert.Equal(0, entity.NegativeFlag);
    }

    [Fact]
    public void GroupReply()
    {
        string msg = "";
        // Status 03 is a group reply. The second value, 84 D2, is expected with group 3,
        // NegativeFlag 128 and text 123.
        List<MeterReading> list = Parse(ref msg, 0xAA, 0x0D, 0x08, 0xFD, 0x00, 0x2D, 0x03, 0x02, 0x0B, 0x84, 0xD2, 0x00, 0x00);
        Assert.Equal("read0", msg);
        Assert.Equal(2, list.Count);
        Assert.Equal("52.3", list[0].dataStr);
        Assert.Equal(0, list[0].NegativeFlag);
        Assert.Equal(3, list[1].datagroup);
        Assert.Equal("123", list[1].dataStr);
        Assert.Equal("um", list[1].Unit);
        Assert.Equal(128, list[1].NegativeFlag);

        msg = "";
        // A group reply with no value bytes still sets read0, but it yields one null entry.
        list = Parse(ref msg, 0xAA, 0x09, 0x08, 0xFD, 0x00, 0x2D, 0x03, 0x00, 0x00);
        Assert.Null(Assert.Single(list));
        Assert.Equal("read0", msg);
    }

    [Fact]
    public void ValueRanges()
    {
        string msg = "";
        // 3A 98 is 15000 and is expected as 1.50 mm rather than um.
        MeterReading entity = Parse(ref msg, 0xAA, 0x0B, 0x08, 0xFD, 0x00, 0x2D, 0x00, 0x3A, 0x98, 0x00, 0x00)[0];
        Assert.Equal("1.50", entity.dataStr);
        Assert.Equal("mm", entity.Unit);

        // 4E 20 is 20000; it shows ---- as text but still carries Value 2.0.
        entity = Parse(ref msg, 0xAA, 0x0B, 0x08, 0xFD, 0x00, 0x2D, 0x00, 0x4E, 0x20, 0x00, 0x00)[0];
        Assert.Equal("----", entity.dataStr);
        Assert.Equal("mm", entity.Unit);
        Assert.Equal(2.0, entity.Value);

        // A year field of two digits or fewer leaves year and batch unset.
        entity = Parse(ref msg, 0xAA, 0x0B, 0x00, 0x0C, 0x00, 0x2D, 0x00, 0x02, 0x0B, 0x00, 0x00)[0];
        Assert.Null(entity.meterYear);
        Assert.Null(entity.meterBatch);
        Assert.Equal("45", entity.meterSerialNumber);
    }

    [Theory]
    [InlineData(0xFF, "read1")]
    [InlineData(0xFE, "set1")]
    [InlineData(0xFD, "set0")]
    public void StatusReplies(byte status, string expected)
    {
        string msg = "";
        // These statuses carry no reading, only a message.
        List<MeterReading> list = Parse(ref msg, 0xAA, 0x09, 0x08, 0xFD, 0x00, 0x2D, status, 0x00, 0x00);
        Assert.Null(Assert.Single(list));
        Assert.Equal(expected, msg);
    }

    [Fact]
    public void ShortReplyIsAnError()
    {
        string msg = "";
        // A three-byte frame ends before the status byte, so an err: message is expected and no
        // exception.
        List<MeterReading> list = Parse(ref msg, 0xAA, 0x05, 0x7F);
        Assert.Null(Assert.Single(list));
        Assert.StartsWith("err:", msg);
    }

    [Fact]
    public void ReceiverAddressReply()
    {
        string msg = "";
        // Status 7F answers the receiver address request. The four address bytes come back in msg
        // as spaced hex.
        List<MeterReading> list = Parse(ref msg, 0xAA, 0x0B, 0x00, 0x0C, 0x00, 0x2D, 0x7F, 0x00, 0x00, 0x00, 0x00);
        Assert.Equal("00 0C 00 2D", msg);
        Assert.Null(Assert.Single(list));
    }
}
