/*
 * Unit tests for the release rules. Parse must accept only a line of the form
 * ADR1|platform|version|size|digest, followed on the next line by its signature. Origin must map a
 * wss address to the https update folder on the same host and port. CopyVerified must copy a build
 * stream to a new file, reporting progress and checking its size, hash and version. The signing
 * key is a fresh 2048-bit RSA pair for each run, and Parse gets only its public half as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class Rules {
    const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(2048);

    static string Signed(string line) {
        // The signature covers the ASCII bytes of the line alone; it follows after a newline as
        // base64.
        return line + "\n" + Convert.ToBase64String(Signer.SignData(Encoding.ASCII.GetBytes(line), "SHA256"));
    }

    [Fact]
    public void ParseReadsASignedLine() {
        Release r = Release.Parse(Signed("ADR1|windows-x64|1.4.2|5120|" + Digest), Signer.ToXmlString(false));
        Assert.Equal(new Version(1, 4, 2), r.Version);
        Assert.Equal(5120, r.Size);
        Assert.Equal("ArcaneDraftRoyale-1.4.2.exe", r.Name);
    }

    /// <summary>
    /// Each line is validly signed but breaks the form: a leading zero in the version, a two-part
    /// version, and a size of 0.
    /// </summary>
    [Theory]
    [InlineData("ADR1|windows-x64|01.4.2|5120|" + Digest)]
    [InlineData("ADR1|windows-x64|1.4|5120|" + Digest)]
    [InlineData("ADR1|windows-x64|1.4.2|0|" + Digest)]
    public void ParseRejectsSignedLinesOutsideTheForm(string line) {
        Assert.Throws<InvalidDataException>(() => Release.Parse(Signed(line), Signer.ToXmlString(false)));
    }

    [Fact]
    public void ParseRejectsWhatTheKeyDidNotSign() {
        string key = Signer.ToXmlString(false), good = Signed("ADR1|windows-x64|1.4.2|5120|" + Digest);
        // A trailing newline and a line padded to 1500 characters are both refused as malformed.
        Assert.Throws<InvalidDataException>(() => Release.Parse(good + "\n", key));
        Assert.Throws<InvalidDataException>(() => Release.Parse(good.Replace("5120", "5121".PadRight(1500, ' ')), key));
        // A changed version breaks the signature; a corrupted base64 tail fails at decoding.
        Assert.Throws<CryptographicException>(() => Release.Parse(good.Replace("1.4.2", "1.4.3"), key));
        Assert.Throws<FormatException>(() => Release.Parse(good.Substring(0, good.Length - 3) + "*", key));
    }

    [Theory]
    [InlineData("wss://updates.example:9443", "https://updates.example:9443/updates/")]
    [InlineData("wss://updates.example/game", "https://updates.example/updates/")]
    public void OriginTurnsAWssAddressIntoTheUpdateFolder(string address, string expected) {
        Assert.Equal(new Uri(expected), Launcher.Origin(address));
    }

    [Fact]
    public void OriginRefusesOtherAddresses() {
        // Refused: a non-wss scheme, an upper-case scheme, user info, a query, a fragment, a
        // backslash, no scheme, and a path of over 200 characters.
        foreach (string address in new[] { "https://updates.example", "WSS://updates.example", "wss://user@updates.example", "wss://updates.example/?a=1",
            "wss://updates.example/#a", "wss://updates.example/a\\b", "updates.example", "wss://updates.example/" + new string('a', 200) })
            Assert.Null(Launcher.Origin(address));
    }

    /// <summary>
    /// The test assembly's own file serves as the build being copied.
    /// </summary>
    static readonly byte[] Build = File.ReadAllBytes(typeof(Release).Assembly.Location);

    [Fact]
    public void CopyVerifiedKeepsAMatchingBuild() {
        string tmp = Path.GetTempFileName(); File.Delete(tmp);
        var seen = new List<int>();
        var r = new Release { Version = new Version(1, 0, 0), Size = Build.Length, Digest = Release.Hash(new MemoryStream(Build)) };
        Release.CopyVerified(r, new MemoryStream(Build), tmp, seen.Add);
        Assert.Equal(Build, File.ReadAllBytes(tmp));
        // Progress must end at 100, and no value may be reported twice.
        Assert.Equal(100, seen[seen.Count - 1]);
        Assert.Equal(seen.Count, new HashSet<int>(seen).Count);
        // An existing destination is not overwritten.
        Assert.Throws<IOException>(() => Release.CopyVerified(r, new MemoryStream(Build), tmp, seen.Add));
        File.Delete(tmp);
    }

    /// <summary>
    /// A declared size one byte short gives "oversize"; one byte over or a wrong digest gives
    /// "hash"; a matching file declared as 1.0.1 gives "version".
    /// </summary>
    [Theory]
    [InlineData(-1, Digest, "1.0.0", "oversize")]
    [InlineData(1, null, "1.0.0", "hash")]
    [InlineData(0, Digest, "1.0.0", "hash")]
    [InlineData(0, null, "1.0.1", "version")]
    public void CopyVerifiedRejectsAnotherBuild(int sizeDelta, string digest, string version, string message) {
        string tmp = Path.GetTempFileName(); File.Delete(tmp);
        var r = new Release { Version = new Version(version), Size = Build.Length + sizeDelta, Digest = digest ?? Release.Hash(new MemoryStream(Build)) };
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Release.CopyVerified(r, new MemoryStream(Build), tmp, delegate { })).Message);
        File.Delete(tmp);
    }
}
