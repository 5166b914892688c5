/*
 * Checks AprsParser on packet lines in "CALL>PATH:info" form. Parse gives a position or null, and
 * ParseMessage gives a message or null. Lines built by FormatPositionPacket must parse back to
 * what went in.
 */
using AprsSimple.Services;
using Xunit;

namespace AprsSimple.Tests;

public class AprsParserTests
{
    [Fact]
    public void BeaconLine_ParsesBackToItsPositionAndComment()
    {
        // Southern latitude and eastern longitude, with a lowercase call that comes back
        // upper-cased.
        string line = AprsParser.FormatPositionPacket("aa1aa-7", -33.8688, 151.2093, "/", "-", "QTH test");

        var p = AprsParser.Parse(line);

        Assert.NotNull(p);
        Assert.Equal("AA1AA-7", p.Callsign);
        Assert.Equal(-33.8688, p.Latitude, 3);
        Assert.Equal(151.2093, p.Longitude, 3);
        Assert.Equal("QTH test", p.Comment);
    }

    [Fact]
    public void Positions_UncompressedWithTimestampAndCompressed()
    {
        // The "092345z" timestamp is skipped. 4903.50N is 49 + 3.50/60 = 49.058333, and 07201.75W
        // is −(72 + 1.75/60) = −72.029167.
        var plain = AprsParser.Parse("W1AW>APRS,WIDE2-1,qAR,K1ABC:@092345z4903.50N/07201.75W>Mobile");
        Assert.NotNull(plain);
        Assert.Equal(("W1AW", 49.058333, -72.029167, "Mobile"), (plain.Callsign, Math.Round(plain.Latitude, 6), Math.Round(plain.Longitude, 6), plain.Comment));

        // The APRS 1.0.1 specification's compressed example: 49°30' N, 72°45' W.
        var compressed = AprsParser.Parse("K2XYZ>APRS,TCPIP*:!/5L!!<*e7>7P[Comp");
        Assert.NotNull(compressed);
        Assert.Equal(49.5, compressed.Latitude, 3);
        Assert.Equal(-72.75, compressed.Longitude, 3);
        Assert.Equal("Comp", compressed.Comment);

        // Mic-E: latitude in the destination, longitude in the info bytes.
        var micE = AprsParser.Parse("KB1XYZ-9>490S5P,WIDE1-1,qAR,N0CALL:`dYgl!(>/mobile");
        Assert.NotNull(micE);
        // The expected point is the same as the uncompressed packet's, to 4 places.
        Assert.Equal(("KB1XYZ-9", 49.0583, -72.0292, "mobile"), (micE.Callsign, Math.Round(micE.Latitude, 4), Math.Round(micE.Longitude, 4), micE.Comment));
    }

    [Fact]
    public void OtherLines_AreNoPosition()
    {
        Assert.Null(AprsParser.Parse("W1AW>APRS,TCPIP*:>Status text"));
        Assert.Null(AprsParser.Parse("W1AW>APRS,TCPIP*::BB2BB    :hi{5"));
        Assert.Null(AprsParser.Parse("# aprsc 2.1"));
        // An unknown hemisphere letter gives null rather than an exception.
        Assert.Null(AprsParser.Parse("W1AW>APRS,TCPIP*:!4903.50X/07201.75W-bad hemisphere"));
        Assert.Null(AprsParser.ParseMessage("W1AW>APRS,TCPIP*:>Status text"));
    }

    [Fact]
    public void Messages_WithId_Ack_AndRej()
    {
        // The addressee field is padded to nine characters and comes back trimmed. The text after
        // "{" becomes MsgId.
        var msg = AprsParser.ParseMessage("AA1AA>APRS,TCPIP*::BB2BB    :Hello there{42");
        Assert.NotNull(msg);
        Assert.Equal(("AA1AA", "BB2BB", "Hello there", "42", false, false), (msg.FromCall, msg.ToCall, msg.Text, msg.MsgId, msg.IsAck, msg.IsRej));

        // For "ack" and "rej" texts, the id follows the prefix and the matching flag is set.
        var ack = AprsParser.ParseMessage("BB2BB>APRS,TCPIP*::AA1AA    :ack42");
        Assert.NotNull(ack);
        Assert.Equal(("42", true, false), (ack.MsgId, ack.IsAck, ack.IsRej));

        var rej = AprsParser.ParseMessage("BB2BB>APRS,TCPIP*::AA1AA    :rej7");
        Assert.NotNull(rej);
        Assert.Equal(("7", false, true), (rej.MsgId, rej.IsAck, rej.IsRej));

        // Without a "{" the message has a null MsgId.
        var noId = AprsParser.ParseMessage("AA1AA>APRS,TCPIP*::ODC      :group hi");
        Assert.NotNull(noId);
        Assert.Equal(("ODC", "group hi", null), (noId.ToCall, noId.Text, noId.MsgId));
    }
}
