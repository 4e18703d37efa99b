/*
 * Runs a local bridge between a tag reader and HTTPS pages. Main loads config.json, builds a
 * ReaderService and a BridgeServer from it, optionally connects the reader, starts the server and
 * shows a small window until it is closed. WorkstationIdentity checks HTTPS origins and a
 * workstation identity record, and HMAC-signs payloads for three fixed paths. PortableR1 wraps a
 * permit-bearing payload in an unsigned envelope. R1TagFrame decodes one reader TLV record, and
 * StandardIdentity enforces the accepted TID and EPC formats. Two trackers consume tag lists keyed
 * like TagObservation.ToDictionary and decide, sample by sample, when a readback is settled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Bralalia.R1Bridge {
internal static class Program {
    internal const string Name = "Bralalia R1 Bridge";

    [STAThread]
    private static void Main() {
        // Config is read from the executable's base directory, not the working directory, so the
        // same config.json is found however the program is launched.
        BridgeConfig config = BridgeConfig.Load(AppDomain.CurrentDomain.BaseDirectory);
        // Nested using blocks dispose the server first and the reader it was given second, after
        // the window closes.
        using (ReaderService reader = new ReaderService(config))
        using (BridgeServer server = new BridgeServer(config, reader)) {
            // Shown unchanged when auto_connect is off.
            string state = "R1 未连接";
            if (config.auto_connect) {
                // A failed connect leaves the bridge running, disconnected, with the reason shown.
                try { reader.Connect(); state = "R1 已连接"; }
                catch (Exception ex) { state = ex.Message; }
            }
            // The server starts whether or not the connect succeeded.
            server.Start();
            Application.EnableVisualStyles();
            using (Form window = new Form { Text = Name, Width = 520, Height = 160 }) {
                window.Controls.Add(new Label {
                    Dock = DockStyle.Fill, Padding = new Padding(12),
                    Text = "本地服务地址：" + server.Address + "\r\n\r\n" + state
                });
                // Blocks on the message loop until the window closes; only then are server and
                // reader disposed.
                Application.Run(window);
            }
        }
    }
}

/// <summary>
/// Property names are lower snake case so they match the keys in config.json as the serializer maps
/// them.
/// </summary>
public sealed class BridgeConfig {
    public int port { get; set; }
    public string[] allowed_origins { get; set; }
    public int default_power { get; set; }
    public int min_power { get; set; }
    public int max_power { get; set; }
    public int presence_ms { get; set; }
    public bool auto_connect { get; set; }
    public string write_identity_file { get; set; }

    /// <summary>
    /// A missing file, a file holding just null, or out-of-range values all fall back to defaults.
    /// The checks run in order: min first, then max against the corrected min, then default against
    /// both. For example, min 40, max 3 and default 30 become 5, 25 and 5.
    /// </summary>
    public static BridgeConfig Load(string baseDirectory) {
        BridgeConfig config = null;
        string path = Path.Combine(baseDirectory, "config.json");
        if (File.Exists(path)) {
            string text = File.ReadAllText(path, Encoding.UTF8);
            // Mono's serializer refuses a bare JSON null, which the .NET Framework reads as null.
            config = text.Trim() == "null" ? null : new JavaScriptSerializer().Deserialize<BridgeConfig>(text);
        }
        if (config == null) {
            config = new BridgeConfig();
        }
        // An unset port reads as 0 and lands here, giving 17681.
        if (config.port < 1024 || config.port > 65535) {
            config.port = 17681;
        }
        if (config.min_power < 1 || config.min_power > 33) {
            config.min_power = 5;
        }
        // Compared with the already corrected min, so min 10 and max 8 yield max 25.
        if (config.max_power < config.min_power || config.max_power > 33) {
            config.max_power = 25;
        }
        // Falls back to min rather than to a midpoint, so an unset default of 0 becomes min_power.
        if (config.default_power < config.min_power || config.default_power > config.max_power) {
            config.default_power = config.min_power;
        }
        if (config.presence_ms < 350 || config.presence_ms > 5000) {
            config.presence_ms = 1200;
        }
        // An empty array is treated like a missing one.
        if (config.allowed_origins == null || config.allowed_origins.Length == 0) {
            config.allowed_origins = new string[] {
                "https://oms.shop.example",
                "https://test.shop.example"
            };
        }
        return config;
    }
}

internal static class WorkstationIdentity
{
    /// <summary>
    /// Returns scheme and authority only, lowercased, and throws ArgumentException for anything
    /// that is not a bare HTTPS origin. Whitespace, control characters and backslashes are refused
    /// before parsing, because Uri would otherwise normalize them away. A trailing slash passes,
    /// since Uri reports an empty path as "/".
    /// </summary>
    internal static string Origin(string value)
    {
        Uri uri;
        if (string.IsNullOrEmpty(value)
            || value != value.Trim()
            || System.Text.RegularExpressions.Regex.IsMatch(value, "[\\x00-\\x20\\\\]")
            || !Uri.TryCreate(value, UriKind.Absolute, out uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.Port == 0)
        {
            throw new ArgumentException("工位来源须为完整HTTPS来源，不含账号、路径、查询或片段");
        }
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>
    /// Requires helper_id to be 1 to 64 characters starting with a letter or digit, and secret_hex
    /// to be exactly 64 hex digits. A missing or non-string server_origin reaches Origin as null
    /// and throws there.
    /// </summary>
    internal static void Validate(Dictionary<string, object> identity)
    {
        if (identity == null
            || !identity.ContainsKey("helper_id") || !identity.ContainsKey("secret_hex") || !identity.ContainsKey("server_origin")
            || !(identity["helper_id"] is string)
            || !System.Text.RegularExpressions.Regex.IsMatch((string)identity["helper_id"], "\\A[A-Za-z0-9][A-Za-z0-9_-]{0,63}\\z")
            || !(identity["secret_hex"] is string)
            || !System.Text.RegularExpressions.Regex.IsMatch((string)identity["secret_hex"], "\\A[0-9A-Fa-f]{64}\\z"))
        {
            throw new ArgumentException("工位身份格式无效；不申请写签或回读凭据");
        }
        Origin(identity["server_origin"] as string);
    }

    /// <summary>
    /// Signs only when the caller's origin normalizes to the identity's own server origin and the
    /// path is one of three fixed endpoints. It returns helper_id, issued_at, the base64 payload
    /// and a lowercase hex HMAC-SHA256.
    /// </summary>
    internal static Dictionary<string, object> Sign(Dictionary<string, object> identity, string origin,
        string path, Dictionary<string, object> payload, long issued, JavaScriptSerializer serializer)
    {
        Validate(identity);
        string serverOrigin = Origin(identity["server_origin"] as string);
        if (Origin(origin) != serverOrigin
            || (path != "/rfid/standard/write-authorize" && path != "/rfid/standard/readback"
                && path != "/rfid/standard/recover-reservation") || payload == null)
        {
            throw new InvalidOperationException("工位身份不属于当前HTTPS服务器或受控接口");
        }
        // The signature covers this base64 text, not the raw JSON, so the exact signed bytes
        // travel in payload_base64.
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(serializer.Serialize(payload)));
        // 32768 base64 characters correspond to roughly 24 KiB of serialized JSON.
        if (body.Length > 32768) {
            throw new ArgumentException("工位签名载荷过大");
        }
        string hex = (string)identity["secret_hex"];
        // Validate already guaranteed 64 hex digits, so every one of the 32 two-digit slices
        // parses.
        byte[] secret = new byte[32];
        for (int i = 0; i < secret.Length; i++) {
            secret[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        // Fields are newline-joined in fixed order with issued as a decimal number; changing order
        // or separators changes every signature.
        string canonical = "bralalia-r1-v2\n" + serverOrigin + "\n" + path + "\n" + issued + "\n" + body;
        string signature;
        using (HMACSHA256 hmac = new HMACSHA256(secret))
        {
            // 32 MAC bytes become 64 lowercase hex characters.
            signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
        }
        // Zeroes the local key copy once the HMAC instance is disposed.
        Array.Clear(secret, 0, secret.Length);
        return new Dictionary<string, object> {
            { "helper_id", identity["helper_id"] }, { "issued_at", issued }, { "payload_base64", body }, { "signature", signature }
        };
    }

    /// <summary>
    /// Reports identity status without throwing: any failure in the path checks, reading,
    /// deserializing or validation yields identity_file_valid false. The path must be absolute,
    /// existing and at most 65536 bytes. The secret is never included, and
    /// server_registration_verified is false in both branches.
    /// </summary>
    internal static object Describe(string path, JavaScriptSerializer serializer)
    {
        bool configured = !string.IsNullOrWhiteSpace(path);
        try {
            if (!configured || !Path.IsPathRooted(path) || !File.Exists(path)
                || new FileInfo(path).Length > 65536) {
                // The message only routes control into the catch below.
                throw new ArgumentException("identity");
            }
            Dictionary<string, object> identity = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            Validate(identity);
            return new { configured = true, identity_file_valid = true, helper_id = identity["helper_id"], server_origin = Origin(identity["server_origin"] as string), server_registration_verified = false };
        } catch {
            return new { configured = configured, identity_file_valid = false, server_registration_verified = false };
        }
    }
}

internal static class PortableR1
{
    /// <summary>
    /// Accepts only the two fixed origins after normalization. The path selects which permit key
    /// must hold a non-blank string of at most 8192 characters; the payload is passed through
    /// untouched inside the envelope.
    /// </summary>
    internal static Dictionary<string, object> Envelope(string origin, string path, Dictionary<string, object> payload)
    {
        origin = WorkstationIdentity.Origin(origin);
        if (origin != "https://oms.shop.example" && origin != "https://test.shop.example") {
            throw new InvalidOperationException("请从示例OMS或TEST的HTTPS网页办理写码");
        }
        string key;
        if (path == "/rfid/standard/write-authorize") {
            key = "write_permit";
        } else if (path == "/rfid/standard/readback") {
            key = "readback_permit";
        } else if (path == "/rfid/standard/recover-reservation") {
            key = "recovery_permit";
        } else {
            throw new InvalidOperationException("非标准读写接口");
        }
        if (payload == null || !payload.ContainsKey(key) || !(payload[key] is string) || string.IsNullOrWhiteSpace((string)payload[key]) || ((string)payload[key]).Length > 8192) {
            throw new InvalidOperationException("缺少当前原请求的服务器许可");
        }
        return new Dictionary<string, object> {
            { "transport", "portable-r1-v1" }, { "helper_version", "1.2.0" },
            { "server_origin", origin }, { "payload", payload }
        };
    }
}

/// <summary>
/// Both timestamps default to construction time in UTC ticks. ToDictionary writes them in
/// round-trip "o" format, which the trackers parse back with RoundtripKind.
/// </summary>
internal sealed class TagObservation
{
    internal string Epc = "";
    internal string Tid = "";
    internal string Pc = "";
    internal string EpcLayout = "";
    internal double Rssi;
    internal int Antenna;
    internal int Reads;
    internal long FirstSeenUtcTicks = DateTime.UtcNow.Ticks;
    internal long LastSeenUtcTicks = DateTime.UtcNow.Ticks;

    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object> {
            { "epc", Epc }, { "tid", Tid }, { "rssi", Rssi }, { "antenna", Antenna }, { "reads", Reads },
            { "pc", Pc }, { "epc_layout", EpcLayout },
            { "first_seen", new DateTime(FirstSeenUtcTicks, DateTimeKind.Utc).ToString("o") },
            { "last_seen", new DateTime(LastSeenUtcTicks, DateTimeKind.Utc).ToString("o") }
        };
    }
}

internal sealed class R1TagFrame
{
    internal string Epc;
    internal string Tid;
    internal string Pc;
    internal string Layout;
    internal double Rssi;
    internal int Antenna;

    /// <summary>
    /// Walks type-size-value records, with one byte each for type and size, so a value holds 0 to
    /// 255 bytes. Types 3, 6 and 7 (PC, EPC, TID) are copied and may appear once; repeated RSSI or
    /// antenna records overwrite earlier ones; unknown types are skipped. Any header or value
    /// running past length throws.
    /// </summary>
    internal static R1TagFrame Decode(byte[] buffer, int length)
    {
        if (buffer == null || length <= 0 || length > buffer.Length) {
            throw new InvalidOperationException("R1标签数据长度无效；已丢弃旧观察");
        }
        byte[] pc = null;
        byte[] epcRecord = null;
        byte[] tid = null;
        double rssi = 0;
        int antenna = 0;
        for (int offset = 0; offset < length; ) {
            if (length - offset < 2) {
                throw new InvalidOperationException("R1标签TLV头截断；已丢弃旧观察");
            }
            int type = buffer[offset++];
            int size = buffer[offset++];
            if (size > length - offset) {
                throw new InvalidOperationException("R1标签TLV内容截断；已丢弃旧观察");
            }
            switch (type) {
                case 3: case 6: case 7: {
                    byte[] content = new byte[size];
                    Array.Copy(buffer, offset, content, 0, size);
                    if (type == 3) {
                        if (pc != null) throw new InvalidOperationException("R1重复PC字段");
                        pc = content;
                    }
                    if (type == 6) {
                        if (epcRecord != null) throw new InvalidOperationException("R1重复EPC字段");
                        epcRecord = content;
                    }
                    if (type == 7) {
                        if (tid != null) throw new InvalidOperationException("R1重复TID字段");
                        tid = content;
                    }
                    break;
                }
                // Big-endian word minus 65535, in tenths: bytes FF 9C give 65436, then -99, then
                // -9.9.
                case 4: if (size >= 2) rssi = (((buffer[offset + 1] | (buffer[offset] << 8)) - 65535) / 10.0); break;
                case 5: if (size >= 1) antenna = buffer[offset]; break;
            }
            offset += size;
        }
        if (pc == null || pc.Length != 2 || epcRecord == null) {
            throw new InvalidOperationException("R1缺少独立PC或EPC字段；不能猜测EPC边界");
        }
        // The top five bits of the first PC byte count 16-bit EPC words: 0x30 gives 6 words, or 12
        // bytes.
        int epcBytes = ((pc[0] >> 3) & 0x1F) * 2;
        if (epcBytes == 0) throw new InvalidOperationException("R1 PC声明的EPC长度为零");
        int epcOffset;
        string layout;
        // With 12 expected bytes, a 12-byte record is the bare EPC, and a 14-byte record must
        // begin with the same two PC bytes. Any other length throws instead of trimming or
        // padding.
        if (epcRecord.Length == epcBytes) {
            epcOffset = 0;
            layout = "separate-pc";
        } else if (epcRecord.Length == epcBytes + 2 && epcRecord[0] == pc[0] && epcRecord[1] == pc[1]) {
            epcOffset = 2;
            layout = "prefixed-pc";
        } else {
            throw new InvalidOperationException("R1 EPC长度与独立PC不一致；不能截断或补字节");
        }
        // BitConverter yields uppercase hex; a missing TID becomes an empty string.
        return new R1TagFrame {
            Epc = BitConverter.ToString(epcRecord, epcOffset, epcBytes).Replace("-", ""),
            Tid = tid == null ? "" : BitConverter.ToString(tid).Replace("-", ""),
            Pc = BitConverter.ToString(pc).Replace("-", ""),
            Layout = layout,
            Rssi = rssi,
            Antenna = antenna
        };
    }
}

/// <summary>
/// Both checks trim and uppercase, then require 24 hex digits (96 bits) with one of a fixed set of
/// prefixes, and return the normalized form. A TID tail of all zeros or all F, or an EPC tail of
/// all zeros, is refused.
/// </summary>
internal static class StandardIdentity
{
    internal static string Tid(string value)
    {
        string normalized = (value ?? "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized,
            "^(?:E28069952000|E28069152000|E28068942000|E28069942000|E28038212000)[0-9A-F]{12}$")
            || normalized.EndsWith("000000000000") || normalized.EndsWith("FFFFFFFFFFFF"))
        {
            throw new ArgumentException("须读取已核实芯片的完整96-bit序列化TID；未知型号或截断值拒绝");
        }
        return normalized;
    }

    internal static string Epc(string value)
    {
        string normalized = (value ?? "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, "^485901(?:01|02|81|82)[0-9A-F]{16}$")
            || normalized.EndsWith("0000000000000000"))
        {
            throw new ArgumentException("须为服务器预留的示例96-bit内部EPC");
        }
        return normalized;
    }
}

/// <summary>
/// Confirms an in-place readback: the single tag seen must carry the permitted EPC and TID, be read
/// after restartedTicks, and show three advancing samples.
/// </summary>
internal sealed class FreshReadbackTracker
{
    private readonly string epc;
    private readonly string tid;
    private readonly long restartedTicks;
    private long firstMatchTicks;
    private long lastMatchTicks;
    private int lastReads;
    internal int MatchingSamples { get; private set; }
    internal int FreshWindowMs { get; private set; }
    internal int LastSeenAgeMs { get; private set; }

    internal FreshReadbackTracker(string epc, string tid, long restarted)
    {
        this.epc = StandardIdentity.Epc(epc);
        this.tid = StandardIdentity.Tid(tid);
        restartedTicks = restarted;
    }

    /// <summary>
    /// Returns true only after 3 or more counted samples, a reads total of at least 3, and 200 ms
    /// or more between the first and latest counted sample. An empty list or a sample older than
    /// 350 ms resets the count but keeps lastMatchTicks and lastReads, so later samples must still
    /// move past them.
    /// </summary>
    internal bool Observe(List<Dictionary<string, object>> tags, long nowTicks)
    {
        if (tags.Count > 1) {
            throw new InvalidOperationException("原位校验发现多枚标签，停止绑定");
        }
        if (tags.Count == 0) {
            MatchingSamples = 0;
            firstMatchTicks = 0;
            return false;
        }
        Dictionary<string, object> tag = tags[0];
        if (!tag.ContainsKey("epc") || !tag.ContainsKey("tid") || !tag.ContainsKey("first_seen")
            || !tag.ContainsKey("last_seen") || !tag.ContainsKey("reads")) {
            throw new InvalidOperationException("原位校验缺少完整双码或读取时间，停止绑定");
        }
        if (!string.Equals(StandardIdentity.Epc(Convert.ToString(tag["epc"])), epc, StringComparison.Ordinal)
            || !string.Equals(StandardIdentity.Tid(Convert.ToString(tag["tid"])), tid, StringComparison.Ordinal)) {
            throw new InvalidOperationException("原位回读不是本次许可的完整双码，停止绑定");
        }
        DateTime firstSeen;
        DateTime lastSeen;
        if (!DateTime.TryParse(Convert.ToString(tag["first_seen"]), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out firstSeen)
            || !DateTime.TryParse(Convert.ToString(tag["last_seen"]), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out lastSeen)) {
            throw new InvalidOperationException("原位回读时间无效，停止绑定");
        }
        long firstSeenTicks = firstSeen.ToUniversalTime().Ticks;
        long lastSeenTicks = lastSeen.ToUniversalTime().Ticks;
        // Reads from before the restart, from the future, or with last before first are rejected
        // outright rather than skipped.
        if (firstSeenTicks < restartedTicks || lastSeenTicks < restartedTicks
            || lastSeenTicks > nowTicks || lastSeenTicks < firstSeenTicks) {
            throw new InvalidOperationException("原位校验读数不属于本次重新启动的读取周期");
        }
        // For example, a last_seen 400 ms before now resets the count.
        long lastSeenAge = (nowTicks - lastSeenTicks) / TimeSpan.TicksPerMillisecond;
        if (lastSeenAge > 350) {
            MatchingSamples = 0;
            firstMatchTicks = 0;
            return false;
        }
        int reads = Convert.ToInt32(tag["reads"]);
        // The same observation polled twice is ignored; both last_seen and reads must grow.
        if (lastSeenTicks <= lastMatchTicks || reads <= lastReads) {
            return false;
        }
        if (MatchingSamples == 0) {
            firstMatchTicks = lastSeenTicks;
        }
        lastMatchTicks = lastSeenTicks;
        lastReads = reads;
        ++MatchingSamples;
        // Samples 0, 100 and 250 ms apart with reads 3, 5 and 8 give 3 samples over a 250 ms
        // window, so the call returns true.
        FreshWindowMs = (int)((lastSeenTicks - firstMatchTicks) / TimeSpan.TicksPerMillisecond);
        LastSeenAgeMs = (int)lastSeenAge;
        return MatchingSamples >= 3 && reads >= 3 && FreshWindowMs >= 200;
    }
}

/// <summary>
/// Runs three phases. In phase 0 it waits for the tag with at least 3 reads. In phase 1 it waits
/// for an empty field, restarting whenever the tag reappears. In phase 2 it waits for the tag to
/// return with 3 or more new reads. An absentSince of -1 means no empty sample has been seen yet.
/// </summary>
internal sealed class ReadbackTracker
{
    private readonly string epc;
    private readonly string tid;
    private int baseline;
    private string firstSeen = "";
    private long absentSince = -1;
    internal int Phase { get; private set; }
    internal int RemovedSamples { get; private set; }
    internal int AbsenceMs { get; private set; }
    internal int MatchingSamples { get; private set; }

    internal ReadbackTracker(string epc, string tid)
    {
        this.epc = StandardIdentity.Epc(epc);
        this.tid = StandardIdentity.Tid(tid);
    }

    /// <summary>
    /// Valid only in phase 1; restarts absence timing without touching the baseline.
    /// </summary>
    internal void ResetAbsenceCandidate()
    {
        if (Phase != 1) {
            throw new InvalidOperationException("尚未稳定看到目标签，不能开始空场核验");
        }
        absentSince = -1;
        RemovedSamples = 0;
        AbsenceMs = 0;
    }

    internal bool Observe(List<Dictionary<string, object>> tags, long nowMs)
    {
        if (tags.Count > 1) {
            throw new InvalidOperationException("读到多枚实签；停止并隔离核对，不能继续绑定");
        }
        if (tags.Count == 1) {
            Dictionary<string, object> tag = tags[0];
            // EPC is compared case-insensitively as given, while TID is normalized through
            // StandardIdentity first.
            if (!string.Equals(Convert.ToString(tag["epc"]), epc, StringComparison.OrdinalIgnoreCase)
                || StandardIdentity.Tid(Convert.ToString(tag["tid"])) != tid) {
                throw new InvalidOperationException("回读EPC/TID与原写签不一致，隔离待查");
            }
            int reads = Convert.ToInt32(tag["reads"]);
            if (Phase == 0 && reads >= 3) {
                Phase = 1;
                firstSeen = Convert.ToString(tag["first_seen"]);
                baseline = reads;
            } else if (Phase == 1) {
                // A newly presented, stable read restarts the required empty-field observation.
                firstSeen = Convert.ToString(tag["first_seen"]);
                baseline = reads;
                absentSince = -1;
                RemovedSamples = 0;
            } else if (Phase == 2) {
                // When first_seen is unchanged, baseline 5 and reads 9 give 4 new reads and true.
                // A different first_seen counts all its reads, so 2 gives false.
                int matches = Convert.ToString(tag["first_seen"]) == firstSeen ? reads - baseline : reads;
                MatchingSamples = Math.Max(0, matches);
                return MatchingSamples >= 3;
            }
        } else if (Phase == 1) {
            if (absentSince < 0) {
                absentSince = nowMs;
            }
            ++RemovedSamples;
            // Measured from the first empty sample, so that sample itself contributes 0 ms; the
            // difference is clamped to int range.
            AbsenceMs = (int)Math.Min(int.MaxValue, nowMs - absentSince);
            // Empty samples at 0, 200 and 600 ms give 3 samples and 600 ms, which moves the
            // tracker to phase 2.
            if (RemovedSamples >= 3 && AbsenceMs >= 500) {
                Phase = 2;
            }
        }
        return false;
    }
}
}
