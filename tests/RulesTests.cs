/*
 * Unit tests for the rule classes that need no HTTP server: config loading and correction, origin
 * normalisation, identity validation, description and signing, the unsigned envelope, tag frame
 * decoding, TID and EPC normalisation, and the two readback trackers. Samples holds the shared tag
 * values, temporary files and a signature check that rebuilds the HMAC independently of
 * WorkstationIdentity. The tracker tests feed hand-made observation lists with times given in
 * milliseconds after a fixed restart instant. Each test therefore pins down one rule with concrete
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Bralalia.R1Bridge.Tests {
internal static class Samples {
    internal const string Tid = "E28069952000123456789ABC";
    internal const string Epc = "485901010123456789ABCDEF";
    internal const string NewEpc = "4859010200000000000000A7";
    /// <summary>
    /// 64 hex characters, parsed by AssertSigned as the 32-byte HMAC key and written into identity
    /// files by IdentityFile.
    /// </summary>
    internal const string Secret = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

    internal static string TempDirectory() {
        // A new GUID per call gives each test its own directory, so config and field files never
        // collide.
        string path = Path.Combine(Path.GetTempPath(), "r1bridge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string IdentityFile(string serverOrigin) {
        string path = Path.Combine(TempDirectory(), "identity.json");
        // The identity JSON is written as raw text, so server_origin is stored exactly as passed,
        // upper case included.
        File.WriteAllText(path, "{\"helper_id\":\"shop-01\",\"secret_hex\":\"" + Secret + "\",\"server_origin\":\"" + serverOrigin + "\"}");
        return path;
    }

    /// <summary>Checks a signed request as the server does: HMAC-SHA256 over the canonical text.</summary>
    internal static void AssertSigned(IDictionary<string, object> signed, string origin, string path, string payloadJson) {
        // The signed payload travels as base64; decoding it must give exactly the expected JSON
        // text, key order included.
        string body = (string)signed["payload_base64"];
        Assert.Equal(payloadJson, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body)));
        // The canonical text is the version tag, origin, path, issued_at and base64 body joined by
        // newlines; changing any part or their order changes the signature.
        string canonical = "bralalia-r1-v2\n" + origin + "\n" + path + "\n" + Convert.ToInt64(signed["issued_at"]) + "\n" + body;
        // Byte i comes from hex characters 2i and 2i+1, so 64 characters give 32 bytes.
        byte[] secret = Enumerable.Range(0, 32).Select(i => Convert.ToByte(Secret.Substring(i * 2, 2), 16)).ToArray();
        using (var hmac = new System.Security.Cryptography.HMACSHA256(secret)) {
            // BitConverter gives "AB-CD-..." form, so dashes are removed and letters lowered to
            // match the lower-case hex signature.
            string expected = BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
            Assert.Equal(expected, signed["signature"]);
        }
        Assert.Equal("shop-01", signed["helper_id"]);
    }
}

public class BridgeConfigTests {
    [Fact]
    public void LoadCorrectsOutOfRangeValuesInOrderAndKeepsValidOnes() {
        string dir = Samples.TempDirectory();
        // Every value here is out of range; in this order they become port 17681, min 5, max 25,
        // default 5 and presence 1200, and the empty origin list becomes the two built-in origins.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"port\":80,\"min_power\":0,\"max_power\":3,\"default_power\":30,\"presence_ms\":100,\"allowed_origins\":[]}");
        BridgeConfig config = BridgeConfig.Load(dir);
        Assert.Equal(new[] { 17681, 5, 25, 5, 1200 }, new[] { config.port, config.min_power, config.max_power, config.default_power, config.presence_ms });
        Assert.Equal(new[] { "https://oms.shop.example", "https://test.shop.example" }, config.allowed_origins);

        // Valid values are kept as written, including max_power 30 once min_power is 10.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"port\":20000,\"min_power\":10,\"max_power\":30,\"default_power\":12,\"presence_ms\":350,\"allowed_origins\":[\"https://a.example\"]}");
        config = BridgeConfig.Load(dir);
        Assert.Equal(new[] { 20000, 10, 30, 12, 350 }, new[] { config.port, config.min_power, config.max_power, config.default_power, config.presence_ms });
        Assert.Equal(new[] { "https://a.example" }, config.allowed_origins);
    }

    [Fact]
    public void LoadFallsBackToDefaultsForMissingFileAndNullButThrowsOnMalformedJson() {
        string dir = Samples.TempDirectory();
        // With no config.json at all, the defaults apply.
        Assert.Equal(17681, BridgeConfig.Load(dir).port);
        // A JSON null is treated like a missing file, while text that is not JSON throws an
        // ArgumentException subtype.
        File.WriteAllText(Path.Combine(dir, "config.json"), "null");
        BridgeConfig config = BridgeConfig.Load(dir);
        Assert.Equal(new[] { 17681, 5, 25, 5, 1200 }, new[] { config.port, config.min_power, config.max_power, config.default_power, config.presence_ms });
        File.WriteAllText(Path.Combine(dir, "config.json"), "not json");
        Assert.ThrowsAny<ArgumentException>(() => BridgeConfig.Load(dir));
    }
}

public class WorkstationIdentityTests {
    private static Dictionary<string, object> Identity(object helper, object secret, object origin) {
        return new Dictionary<string, object> { { "helper_id", helper }, { "secret_hex", secret }, { "server_origin", origin } };
    }

    [Fact]
    public void OriginNormalisesCaseAndDefaultPort() {
        // Scheme and host are lower-cased and the default port 443 is dropped, while a non-default
        // port and a trailing slash are reduced to "host:port".
        Assert.Equal("https://oms.shop.example", WorkstationIdentity.Origin("HTTPS://OMS.Shop.Example:443"));
        Assert.Equal("https://oms.shop.example:8443", WorkstationIdentity.Origin("https://oms.shop.example:8443/"));
    }

    /// <summary>
    /// Each case breaks one rule of a bare origin: null, plain http, surrounding space, user info,
    /// a path, a query, a fragment, or a backslash.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("http://oms.shop.example")]
    [InlineData(" https://oms.shop.example")]
    [InlineData("https://user@oms.shop.example")]
    [InlineData("https://oms.shop.example/path")]
    [InlineData("https://oms.shop.example/?q=1")]
    [InlineData("https://oms.shop.example/#part")]
    [InlineData("https://oms.shop.example\\")]
    public void OriginRefusesAnythingButABareHttpsOrigin(string value) {
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Origin(value));
    }

    [Fact]
    public void ValidateRefusesMalformedIdentities() {
        // The well-formed identity passes without throwing; every later call changes exactly one
        // field.
        WorkstationIdentity.Validate(Identity("shop-01", Samples.Secret, "https://oms.shop.example"));
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Validate(null));
        // Refused in turn: a non-string helper_id, a helper_id starting with a hyphen, a secret
        // two hex characters short, and an http origin.
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Validate(Identity(7, Samples.Secret, "https://oms.shop.example")));
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Validate(Identity("-shop", Samples.Secret, "https://oms.shop.example")));
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Validate(Identity("shop-01", Samples.Secret.Substring(2), "https://oms.shop.example")));
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Validate(Identity("shop-01", Samples.Secret, "http://oms.shop.example")));
    }

    [Fact]
    public void DescribeReportsOnlyWhetherTheFileIsAValidIdentity() {
        var serializer = new JavaScriptSerializer();
        string valid = Samples.IdentityFile("https://OMS.shop.example");
        // A valid file reports its helper id and the normalised origin, and
        // server_registration_verified stays false.
        Assert.Equal("{\"configured\":true,\"identity_file_valid\":true,\"helper_id\":\"shop-01\",\"server_origin\":\"https://oms.shop.example\",\"server_registration_verified\":false}",
            serializer.Serialize(WorkstationIdentity.Describe(valid, serializer)));
        string invalid = Path.Combine(Path.GetDirectoryName(valid), "bad.json");
        File.WriteAllText(invalid, "{\"helper_id\":\"shop-01\"}");
        // Invalid content, a bare relative name and a missing file all report a configured but
        // invalid file, without helper_id or origin.
        foreach (string path in new[] { invalid, "identity.json", valid + ".missing" }) {
            Assert.Equal("{\"configured\":true,\"identity_file_valid\":false,\"server_registration_verified\":false}", serializer.Serialize(WorkstationIdentity.Describe(path, serializer)));
        }
        // A whitespace-only path counts as not configured at all.
        Assert.Equal("{\"configured\":false,\"identity_file_valid\":false,\"server_registration_verified\":false}", serializer.Serialize(WorkstationIdentity.Describe(" ", serializer)));
    }

    [Fact]
    public void SignProducesAVerifiableSignatureOnlyForTheOwnServerAndStandardPaths() {
        var serializer = new JavaScriptSerializer();
        var identity = Identity("shop-01", Samples.Secret, "https://oms.shop.example");
        var payload = new Dictionary<string, object> { { "write_permit", "p-1" } };
        // The request origin differs from the identity only in case and still signs, and the
        // signature covers the normalised origin.
        Dictionary<string, object> signed = WorkstationIdentity.Sign(identity, "https://OMS.shop.example", "/rfid/standard/write-authorize", payload, 1700000000, serializer);
        Samples.AssertSigned(signed, "https://oms.shop.example", "/rfid/standard/write-authorize", "{\"write_permit\":\"p-1\"}");
        // issued_at is returned unchanged as a long.
        Assert.Equal(1700000000L, signed["issued_at"]);

        // Signing is refused for another origin, for a path outside the standard set, and for a
        // null payload.
        Assert.Throws<InvalidOperationException>(() => WorkstationIdentity.Sign(identity, "https://test.shop.example", "/rfid/standard/readback", payload, 1, serializer));
        Assert.Throws<InvalidOperationException>(() => WorkstationIdentity.Sign(identity, "https://oms.shop.example", "/rfid/other", payload, 1, serializer));
        Assert.Throws<InvalidOperationException>(() => WorkstationIdentity.Sign(identity, "https://oms.shop.example", "/rfid/standard/readback", null, 1, serializer));
        // A 25000-character field makes the payload too large and throws ArgumentException, not
        // InvalidOperationException.
        var large = new Dictionary<string, object> { { "readback_permit", new string('x', 25000) } };
        Assert.Throws<ArgumentException>(() => WorkstationIdentity.Sign(identity, "https://oms.shop.example", "/rfid/standard/readback", large, 1, serializer));
    }
}

public class PortableR1Tests {
    [Theory]
    [InlineData("/rfid/standard/write-authorize", "write_permit")]
    [InlineData("/rfid/standard/readback", "readback_permit")]
    [InlineData("/rfid/standard/recover-reservation", "recovery_permit")]
    public void EnvelopeNeedsThePermitOfItsPath(string path, string key) {
        var payload = new Dictionary<string, object> { { key, "permit" } };
        // The origin is lower-cased and loses its trailing slash, and the payload object itself is
        // placed in the envelope.
        Dictionary<string, object> envelope = PortableR1.Envelope("https://TEST.shop.example/", path, payload);
        Assert.Equal("https://test.shop.example", envelope["server_origin"]);
        Assert.Equal("portable-r1-v1", envelope["transport"]);
        Assert.Same(payload, envelope["payload"]);
        // The permit must be a non-blank string; null, empty, whitespace, a number and an
        // 8193-character string are all refused.
        foreach (object wrong in new object[] { null, "", " ", 5, new string('p', 8193) }) {
            Assert.Throws<InvalidOperationException>(() => PortableR1.Envelope("https://oms.shop.example", path, new Dictionary<string, object> { { key, wrong } }));
        }
        // A permit under another path's key does not satisfy this path.
        Assert.Throws<InvalidOperationException>(() => PortableR1.Envelope("https://oms.shop.example", path, new Dictionary<string, object> { { "other_permit", "permit" } }));
    }

    [Fact]
    public void EnvelopeRefusesForeignOriginsAndOtherPaths() {
        var payload = new Dictionary<string, object> { { "write_permit", "permit" } };
        // evil.example is refused as a foreign origin, while test.shop.example was accepted above.
        Assert.Throws<InvalidOperationException>(() => PortableR1.Envelope("https://evil.example", "/rfid/standard/write-authorize", payload));
        // An http origin fails origin parsing with ArgumentException, before the origin is
        // compared with any list.
        Assert.Throws<ArgumentException>(() => PortableR1.Envelope("http://oms.shop.example", "/rfid/standard/write-authorize", payload));
        Assert.Throws<InvalidOperationException>(() => PortableR1.Envelope("https://oms.shop.example", "/rfid/standard/write", payload));
    }
}

public class R1TagFrameTests {
    /// <summary>
    /// A record is its type byte, its length byte, then its content.
    /// </summary>
    private static byte[] Record(int type, params byte[] content) {
        return new[] { (byte)type, (byte)content.Length }.Concat(content).ToArray();
    }
    private static readonly byte[] Pc = { 0x30, 0x00 };
    private static readonly byte[] EpcBytes = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
    private static readonly byte[] TidBytes = { 0xE2, 0x80, 0x69, 0x95, 0x20, 0x00, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC };

    [Fact]
    public void DecodeReadsBothEpcLayoutsAndTheRssiAndAntenna() {
        byte[] frame = Record(3, Pc).Concat(Record(4, 0xFF, 0x9C)).Concat(Record(5, 2)).Concat(Record(9, 1, 2, 3))
            .Concat(Record(6, EpcBytes)).Concat(Record(7, TidBytes)).ToArray();
        // Decode reads only the first frame.Length bytes, so the 20 trailing zero bytes are
        // ignored.
        byte[] buffer = frame.Concat(new byte[20]).ToArray();
        R1TagFrame tag = R1TagFrame.Decode(buffer, frame.Length);
        // The type-3 record supplies the PC and the type-5 record the antenna; the type-9 record
        // affects none of the asserted fields.
        Assert.Equal(new object[] { "0102030405060708090A0B0C", Samples.Tid, "3000", "separate-pc", -9.9, 2 },
            new object[] { tag.Epc, tag.Tid, tag.Pc, tag.Layout, tag.Rssi, tag.Antenna });

        // Here the EPC record begins with the same PC, giving the prefixed-pc layout; with no TID
        // record the TID is empty, and with no RSSI record the RSSI is 0.0.
        frame = Record(6, Pc.Concat(EpcBytes).ToArray()).Concat(Record(3, Pc)).ToArray();
        tag = R1TagFrame.Decode(frame, frame.Length);
        Assert.Equal(new object[] { "0102030405060708090A0B0C", "", "prefixed-pc", 0.0 }, new object[] { tag.Epc, tag.Tid, tag.Layout, tag.Rssi });
    }

    [Fact]
    public void DecodeRefusesTruncatedRepeatedAndInconsistentRecords() {
        byte[] good = Record(3, Pc).Concat(Record(6, EpcBytes)).ToArray();
        // In order: a type byte with no length, a length of 12 with one content byte, a repeated
        // PC, a repeated EPC, a repeated TID, a 10-byte EPC, a prefixed PC disagreeing with the PC
        // record, a zero PC, and an EPC with no PC record.
        var refused = new List<byte[]> {
            good.Concat(new byte[] { 7 }).ToArray(),
            good.Concat(new byte[] { 7, 12, 0xE2 }).ToArray(),
            good.Concat(Record(3, Pc)).ToArray(),
            good.Concat(Record(6, EpcBytes)).ToArray(),
            good.Concat(Record(7, TidBytes)).Concat(Record(7, TidBytes)).ToArray(),
            Record(3, Pc).Concat(Record(6, EpcBytes.Take(10).ToArray())).ToArray(),
            Record(3, 0x30, 0x00).Concat(Record(6, new byte[] { 0x31, 0x00 }.Concat(EpcBytes).ToArray())).ToArray(),
            Record(3, 0x00, 0x00).Concat(Record(6, EpcBytes)).ToArray(),
            Record(6, EpcBytes),
        };
        foreach (byte[] frame in refused) {
            Assert.Throws<InvalidOperationException>(() => R1TagFrame.Decode(frame, frame.Length));
        }
        // A length beyond the buffer and a length of zero are refused as well.
        Assert.Throws<InvalidOperationException>(() => R1TagFrame.Decode(good, good.Length + 1));
        Assert.Throws<InvalidOperationException>(() => R1TagFrame.Decode(good, 0));
    }
}

public class StandardIdentityTests {
    [Fact]
    public void TidAndEpcAreNormalisedAndOnlyKnownFullValuesPass() {
        // Surrounding spaces are trimmed and hex is upper-cased.
        Assert.Equal(Samples.Tid, StandardIdentity.Tid(" e28069952000123456789abc "));
        Assert.Equal(Samples.Epc, StandardIdentity.Epc(Samples.Epc.ToLowerInvariant()));
        // Refused: null, a value two characters short, a different leading part, and a serial part
        // that is all zeros or all F.
        foreach (string tid in new[] { null, "E28069952000123456789A", "E28011112000123456789ABC", "E28069952000000000000000", "E28069952000FFFFFFFFFFFF" }) {
            Assert.Throws<ArgumentException>(() => StandardIdentity.Tid(tid));
        }
        // Refused: a different third byte, 25 characters, a zero tail, and 16 characters.
        foreach (string epc in new[] { "485901030123456789ABCDEF", "4859010100000000000000000", "485901010000000000000000", "4859010101234567" }) {
            Assert.Throws<ArgumentException>(() => StandardIdentity.Epc(epc));
        }
    }
}

public class ReadbackTrackerTests {
    /// <summary>
    /// A fixed UTC instant taken as the inventory restart; every time below is milliseconds after
    /// it.
    /// </summary>
    private static readonly DateTime Restart = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds the one-tag list that the trackers receive, in the dictionary form
    /// TagObservation.ToDictionary produces.
    /// </summary>
    private static List<Dictionary<string, object>> Seen(string epc, double firstMs, double lastMs, int reads) {
        var tag = new TagObservation { Epc = epc, Tid = Samples.Tid, Reads = reads,
            FirstSeenUtcTicks = Restart.AddMilliseconds(firstMs).Ticks, LastSeenUtcTicks = Restart.AddMilliseconds(lastMs).Ticks };
        return new List<Dictionary<string, object>> { tag.ToDictionary() };
    }
    private static long At(double ms) { return Restart.AddMilliseconds(ms).Ticks; }
    private static readonly List<Dictionary<string, object>> Empty = new List<Dictionary<string, object>>();

    [Fact]
    public void FreshTrackerNeedsThreeAdvancingFreshSamplesOverTwoHundredMilliseconds() {
        var tracker = new FreshReadbackTracker(Samples.Epc, Samples.Tid, At(0));
        Assert.False(tracker.Observe(Empty, At(5)));
        // The read at 10 ms counts once; at 60 ms last_seen has not moved, so it adds nothing, and
        // the read at 130 ms makes two.
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 10, 1), At(20)));
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 10, 1), At(60)));
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 130, 2), At(140)));
        Assert.Equal(2, tracker.MatchingSamples);
        // A read older than 350 ms starts the run again.
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 130, 2), At(500)));
        Assert.Equal(0, tracker.MatchingSamples);
        // Three advancing reads at 510, 630 and 750 ms succeed: the window is 750 - 510 = 240 ms
        // and the last read is 760 - 750 = 10 ms old.
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 510, 3), At(520)));
        Assert.False(tracker.Observe(Seen(Samples.Epc, 10, 630, 4), At(640)));
        Assert.True(tracker.Observe(Seen(Samples.Epc, 10, 750, 5), At(760)));
        Assert.Equal(new[] { 3, 240, 10 }, new[] { tracker.MatchingSamples, tracker.FreshWindowMs, tracker.LastSeenAgeMs });
    }

    [Fact]
    public void FreshTrackerStopsOnReadsOfAnotherCycleOrTag() {
        var tracker = new FreshReadbackTracker(Samples.Epc, Samples.Tid, At(0));
        // Refused: a first read before the restart, a last read later than the observation time,
        // another EPC, a duplicated entry, and an entry without reads.
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.Epc, -5, 10, 1), At(20)));
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.Epc, 10, 30, 1), At(20)));
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.NewEpc, 10, 10, 1), At(20)));
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.Epc, 10, 10, 1).Concat(Seen(Samples.Epc, 10, 10, 1)).ToList(), At(20)));
        var partial = Seen(Samples.Epc, 10, 10, 1);
        partial[0].Remove("reads");
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(partial, At(20)));
    }

    [Fact]
    public void RemoveAndRereadTrackerGoesThroughSeenEmptyAndPutBack() {
        var tracker = new ReadbackTracker(Samples.Epc, Samples.Tid);
        // Resetting the absence candidate is refused before the tag has been seen.
        Assert.Throws<InvalidOperationException>(() => tracker.ResetAbsenceCandidate());
        Assert.False(tracker.Observe(Seen(Samples.Epc, 0, 0, 2), 0));
        // The EPC matches regardless of case, and a second sample moves the tracker to phase 1.
        Assert.False(tracker.Observe(Seen(Samples.Epc.ToLowerInvariant(), 0, 100, 3), 100));
        Assert.Equal(1, tracker.Phase);
        foreach (long ms in new long[] { 200, 400, 600 }) tracker.Observe(Empty, ms);
        // Three empty samples spanning 200 to 600 ms leave the tracker in phase 1.
        Assert.Equal(new[] { 1, 3, 400 }, new[] { tracker.Phase, tracker.RemovedSamples, tracker.AbsenceMs });
        // The tag seen again during phase 1 restarts the empty-field count.
        tracker.Observe(Seen(Samples.Epc, 0, 650, 4), 650);
        Assert.Equal(0, tracker.RemovedSamples);
        foreach (long ms in new long[] { 700, 900, 1100, 1300 }) tracker.Observe(Empty, ms);
        // Four empty samples spanning 700 to 1300 ms move it to phase 2.
        Assert.Equal(new[] { 2, 4, 600 }, new[] { tracker.Phase, tracker.RemovedSamples, tracker.AbsenceMs });
        // Same first_seen: only reads after the baseline count; a new first_seen counts all.
        Assert.False(tracker.Observe(Seen(Samples.Epc, 0, 1400, 6), 1400));
        // The baseline was 4 reads at 650 ms, so 6 reads with the same first_seen count as 6 - 4 =
        // 2.
        Assert.Equal(2, tracker.MatchingSamples);
        // A first_seen of 1450 ms marks a new appearance, so all 3 reads count and the reread is
        // confirmed.
        Assert.True(tracker.Observe(Seen(Samples.Epc, 1450, 1500, 3), 1500));
        // Once confirmed, another EPC or a duplicated entry still throws.
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.NewEpc, 1450, 1600, 4), 1600));
        Assert.Throws<InvalidOperationException>(() => tracker.Observe(Seen(Samples.Epc, 0, 0, 3).Concat(Seen(Samples.Epc, 0, 0, 3)).ToList(), 1700));
    }
}
}
