/*
 * Checks RC4Engine against a known vector. Then checks that GetHashData, for a GFIKEYSTRUCT with
 * only webMonVer set, equals Base64 of RC4 over an XML holding just that field, under the key set
 * below.
 */
using System;
using LANDETRO.Common.AutoUpdate;
using LANDETRO.Common.AutoUpdate.Base;
using Xunit;

public class LANDETROKeyTests
{
    [Fact]
    public void GetHashData_is_base64_of_rc4_of_the_data_xml()
    {
        // published RC4 test vector: key "Key", plain text "Plaintext"
        RC4Engine rc4 = new RC4Engine();
        rc4.EncryptionKey = "Key";
        rc4.InClearText = "Plaintext";
        Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(rc4.Encrypt()));

        LANDETROKey.GFIKEYSTRUCT info = new LANDETROKey.GFIKEYSTRUCT();
        info.webMonVer = "12.5";
        rc4.EncryptionKey = "RC4_KEY_PLACEHOLDER";
        rc4.InClearText = "<Data><WebMonVer>12.5</WebMonVer></Data>";
        Assert.Equal(Convert.ToBase64String(rc4.Encrypt()), LANDETROKey.GetHashData(info));
    }
}
