/*
 * Round-trips the wire framing and the credential cipher. Serialize writes a four-byte length
 * before the message, and Deserialize reads from offset 4. Unknown type names are refused, and the
 * encrypted text must decrypt back to the original.
 */
using System.Text;

namespace TViewService.Tests;

/// <summary>The message framing and the stored-credential cipher.</summary>
public class LibraryTests
{
    [Fact]
    public void ClientRequestAndServerResponseSurviveTheirFraming()
    {
        byte[] frame = TViewClientRequest.Serialize(new TViewLogonMessage { UserID = "ann", Password = "pw", SessionId = 7 });
        // The length prefix does not count itself: a frame of N bytes carries N − 4.
        Assert.Equal(frame.Length - 4, BitConverter.ToInt32(frame, 0));
        var request = Assert.IsType<TViewLogonMessage>(TViewClientRequest.Deserialize(frame, 4, frame.Length - 4));
        Assert.Equal(("ann", "pw", 7L), (request.UserID, request.Password, request.SessionId));

        byte[] reply = TViewServerResponse.Serialize(new TViewRegisteredTV2s { TV2s = ["10.0.0.5", "10.0.0.6"] });
        var response = Assert.IsType<TViewRegisteredTV2s>(TViewServerResponse.Deserialize(reply, 4, reply.Length - 4));
        Assert.Equal(["10.0.0.5", "10.0.0.6"], response.TV2s);
    }

    [Fact]
    public void AnUnknownMessageTypeIsRejected()
    {
        // This is a bare JSON envelope without a length prefix, read through the one-argument
        // overload; the error must name the unknown Type.
        byte[] json = Encoding.UTF8.GetBytes("{\"Type\":\"TViewNoSuchThing\",\"Payload\":\"e30=\"}");
        var ex = Assert.Throws<InvalidOperationException>(() => TViewClientRequest.Deserialize(json));
        Assert.Contains("TViewNoSuchThing", ex.Message);
    }

    [Theory]
    [InlineData("smtp-secret")]
    [InlineData("a longer pass phrase that spans several cipher blocks: äöü ✓ 0123456789")]
    public void EncryptionRoundTrips(string clear)
    {
        string cipher = new TViewEncryption(clear).CipherText;
        // The cipher text must differ from the clear text and must decrypt back to it exactly.
        Assert.NotEqual(clear, cipher);
        Assert.Equal(clear, new TViewDecryption(cipher).ClearText);
    }
}
