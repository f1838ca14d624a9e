/*
 * Feeds raw notify messages to PacketFactory.GetPacket. Each malformed one must return null and
 * leave an internal-error category and a specific ErrorID in the ErrorReporter singleton. Every
 * bad case is built by truncating or changing a single byte of one valid message.
 */
using SSLMangrComp;
using SSLMangrComp.Packets;
using Xunit;

public class PacketTests
{
    // Reliable Notify, DialogID 7, Accepted, DeviceID, Presence, attributes DeviceID "1001" and Presence "1"
    private static readonly byte[] Valid = { 0x02, 7, 0, 2, 10, 1, 2, 10, 4, (byte)'1', (byte)'0', (byte)'0', (byte)'1', 14, 1, (byte)'1' };

    /// <summary>
    /// Works on a clone, so Valid stays unchanged for the other theory rows.
    /// </summary>
    private static byte[] With(int index, byte value)
    {
        byte[] data = (byte[])Valid.Clone();
        data[index] = value;
        return data;
    }

    public static TheoryData<byte[], ErrorID> BadNotifies => new TheoryData<byte[], ErrorID>
    {
        { Valid[..10], ErrorID.IncompleteNotify },                         // ends inside the DeviceID value
        { With(3, 9), ErrorID.NotiyfyParametersOutOfRange },               // SubscriptionState 9
        { With(15, (byte)'7'), ErrorID.NotiyfyParametersOutOfRange }       // Presence value "7"
    };

    [Theory]
    [MemberData(nameof(BadNotifies))]
    public void BadNotify_GivesNoPacket_AndReportsWhy(byte[] data, ErrorID expected)
    {
        // The reporter is a shared singleton, so it is cleared first; otherwise a report from an
        // earlier test could satisfy the assertion.
        ErrorReporter.Instance.ResetErrorReport();
        Assert.Null(PacketFactory.GetPacket(data, 0));
        Assert.Equal(((uint)ErrorCategory.InternalError, (uint)expected), (ErrorReporter.Instance.ReportCategory, ErrorReporter.Instance.ReportId));
    }

    [Fact]
    public void UnknownMessageId_GivesNoPacket()
    {
        // A four-byte message whose message ID the factory does not recognise.
        Assert.Null(PacketFactory.GetPacket(new byte[] { 0x09, 1, 0, 0 }, 0));
    }
}
