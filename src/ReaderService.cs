/*
 * Drives a single USB-attached R1 reader through the native SDK wrapper. A background thread polls
 * tag frames into a table keyed by EPC and TID, and callers read recent rows from that table.
 * Public operations (connect, inventory start and stop, power, recovery check, single-tag EPC
 * write, rereads) each run under actionLock. Every native call is serialized on nativeLock, and
 * the tag table is guarded by tagLock. Read health is tracked by the readErrors counter, which
 * HardFault bumps; verifying operations snapshot it and abort if it moves, if the USB link
 * changes, or if the worker heartbeat goes stale. Full TID reads and EPC writes run only after
 * inventory is stopped, and inventory is restarted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Bralalia.R1Bridge {
internal sealed class ReaderService : IDisposable {
    private readonly BridgeConfig config;
    /// <summary>
    /// actionLock is the outer lock for whole operations; nativeLock and tagLock are each held only
    /// around a single native call or table access, so neither is held while waiting on the other.
    /// </summary>
    private readonly object actionLock = new object();
    private readonly object nativeLock = new object();
    private readonly object tagLock = new object();
    /// <summary>
    /// Keys are "EPC|TID", so the same EPC seen with a different TID becomes a separate row; the
    /// comparer makes the hex case irrelevant.
    /// </summary>
    private readonly Dictionary<string, TagObservation> tags = new Dictionary<string, TagObservation>(StringComparer.OrdinalIgnoreCase);
    private Thread worker;
    /// <summary>
    /// Starts true so that no poll loop is considered running before Connect; OnSdkDisconnected
    /// also sets it to end ReadLoop.
    /// </summary>
    private volatile bool stopWorker = true;
    private volatile bool connected;
    private volatile bool inventory;
    private int deviceId;
    /// <summary>
    /// -1 means no link is selected; DisconnectInternal uses this to decide whether a USB close is
    /// needed.
    /// </summary>
    private int linkId = -1;
    private int power;
    private string lastError = "";
    /// <summary>
    /// Only ever incremented in this class; operations compare a snapshot against it, so any hard
    /// fault after the snapshot fails them.
    /// </summary>
    private int readErrors;
    private long bufferUnavailablePolls;
    /// <summary>
    /// Stamped after each SDK poll in ReadLoop; AssertReadBoundary rejects reads when it is older
    /// than 500 ms.
    /// </summary>
    private long workerHeartbeatTicks;
    /// <summary>
    /// Time of the last successful CheckHostLink; ReadLoop re-enumerates links when this is older
    /// than 100 ms.
    /// </summary>
    private long hostLinkCheckedTicks;
    /// <summary>
    /// Stored in a field so the delegate handed to the native SDK stays reachable for the service's
    /// lifetime instead of being collected while native code still holds it.
    /// </summary>
    private readonly Native.DisconnectCallback disconnectCallback;

    /// <summary>
    /// The configured default power is only sent to the hardware during Connect.
    /// </summary>
    internal ReaderService(BridgeConfig value) { config = value; power = config.default_power; disconnectCallback = OnSdkDisconnected; }

    /// <summary>
    /// CompareExchange with equal values is used as an atomic read of readErrors.
    /// </summary>
    internal Dictionary<string, object> Status() {
        lock (actionLock) return new Dictionary<string, object> {
            { "connected", connected }, { "inventory", inventory }, { "link_id", linkId },
            { "device_id", connected ? deviceId.ToString() : "" },
            { "power", power }, { "read_only", false }, { "single_tag_epc_write", true }, { "last_error", lastError },
            { "read_errors", Interlocked.CompareExchange(ref readErrors, 0, 0) },
            { "buffer_unavailable_polls", Interlocked.Read(ref bufferUnavailablePolls) },
            { "read_health_policy", "latched-link-faults-and-fresh-reader-ack-v1" }
        };
    }

    internal Dictionary<string, object> Connect() {
        lock (actionLock) {
            // Any previous session is torn down first; if the old worker cannot be stopped, that
            // throws before a new USB open is attempted.
            DisconnectInternal();
            int code;
            lock (nativeLock) code = Native.UsbOpen();
            if (code != 0) throw new InvalidOperationException("R1 USB 打开失败（返回码 " + code + "）。请关闭原厂 UHFAPP、重新插拔 USB 后再试。");
            Thread.Sleep(350);
            try {
                linkId = FindConnectedUsbLink();
                if (linkId < 0) throw new InvalidOperationException("没有发现已连接的 R1 USB 设备。请检查数据线和 Windows 设备识别状态。");
                lock (nativeLock) code = Native.LinkSelect(linkId);
                if (code != 0) throw new InvalidOperationException("选择 R1 USB 设备失败（返回码 " + code + "）。");
                // A failed disconnect-callback registration aborts the connect, so no session runs
                // without the SDK being able to report link loss.
                lock (nativeLock) code = Native.SetDisconnectCallback(disconnectCallback);
                if (code != 0) throw new InvalidOperationException("R1断线监控未登记，停止连接，不开放写签");
                int id = 0;
                lock (nativeLock) code = Native.UHFGetDeviceID(ref id);
                if (code != 0) throw new InvalidOperationException("读取 R1 设备ID失败（返回码 " + code + "）。");
                deviceId = id;
                lock (nativeLock) code = Native.UHFSetEPCTIDUSERMode(0, 1, 0, 0);
                if (code != 0) throw new InvalidOperationException("设置 EPC+TID 只读模式失败（返回码 " + code + "）。");
                // The beep call's return code is not checked, so a failure here does not stop the
                // connect.
                lock (nativeLock) Native.UHFSetBeep(0);
                SetPowerNative(power);
                // Set before starting inventory because StartInventoryInternal throws while not
                // connected.
                connected = true;
                lastError = "";
                StartInventoryInternal();
                return Status();
            } catch {
                try { lock (nativeLock) Native.UsbClose(); } catch { }
                connected = false; inventory = false; linkId = -1;
                throw;
            }
        }
    }

    /// <summary>
    /// Asks the SDK for its link list as ASCII JSON in a 100 KB buffer, strips NUL padding and
    /// deserializes it. It counts the entries marked connected that have an id and a type
    /// containing "USB". Returns that id only when exactly one entry qualifies; for example, two
    /// connected USB readers give -1.
    /// </summary>
    private int FindConnectedUsbLink() {
        byte[] buffer = new byte[102400];
        int written;
        lock (nativeLock) written = Native.LinkGetInfo(buffer, buffer.Length);
        // A non-positive or oversized byte count is treated as no link rather than parsed.
        if (written <= 0 || written > buffer.Length) return -1;
        string json = Encoding.ASCII.GetString(buffer, 0, Math.Min(written, buffer.Length)).Replace("\0", "");
        object parsed = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json);
        System.Collections.IEnumerable links = parsed as System.Collections.IEnumerable;
        if (links == null) return -1;
        int selected = -1; int connectedUsb = 0;
        foreach (object entry in links) {
            Dictionary<string, object> link = entry as Dictionary<string, object>;
            if (link == null) continue;
            // An entry without a "connected" key counts as disconnected; Convert exceptions on
            // malformed values propagate to the caller.
            bool isConnected = link.ContainsKey("connected") && Convert.ToBoolean(link["connected"]);
            if (!isConnected || !link.ContainsKey("id")) continue;
            int id = Convert.ToInt32(link["id"]);
            string kind = link.ContainsKey("type") ? Convert.ToString(link["type"]) : "";
            if (kind.IndexOf("USB", StringComparison.OrdinalIgnoreCase) < 0) continue;
            selected = id; connectedUsb++;
        }
        // Never guess among multiple connected devices.
        return connectedUsb == 1 ? selected : -1;
    }

    /// <summary>
    /// Any call here invalidates every AssertReadBoundary snapshot taken earlier, even if the fault
    /// is later recovered from.
    /// </summary>
    private void HardFault(string message) {
        lastError = message;
        Interlocked.Increment(ref readErrors);
    }
    /// <summary>
    /// Runs on the SDK's callback thread; it only flips flags and does not close USB, so the next
    /// DisconnectInternal or Connect does the cleanup.
    /// </summary>
    private void OnSdkDisconnected(int nativeValue) {
        HardFault("R1连接中断；原请求保留，不能当作标签移开");
        connected = false; inventory = false; stopWorker = true;
    }
    /// <summary>
    /// Re-enumerates links and requires the single connected USB link to still be linkId; plugging
    /// in a second reader also fails this because enumeration then returns -1.
    /// </summary>
    private void CheckHostLink() {
        if (linkId < 0 || FindConnectedUsbLink() != linkId)
            throw new InvalidOperationException("原R1 USB连接已变化，停止本次办理");
        Interlocked.Exchange(ref hostLinkCheckedTicks, DateTime.UtcNow.Ticks);
    }
    /// <summary>
    /// Throws if the link dropped, a new fault was recorded since the snapshot, or the USB link
    /// changed. When reading is true, it also requires inventory to be running, the worker thread
    /// to be alive and a poll to have happened within 500 ms. Callers pass false in the windows
    /// where they deliberately stopped inventory.
    /// </summary>
    private void AssertReadBoundary(int expectedFaults, bool reading) {
        if (!connected || Interlocked.CompareExchange(ref readErrors, 0, 0) != expectedFaults)
            throw new InvalidOperationException("R1连接或数据读取已中断，保留原请求，不能当作标签移开");
        CheckHostLink();
        if (reading && (!inventory || worker == null || !worker.IsAlive ||
                DateTime.UtcNow.Ticks - Interlocked.Read(ref workerHeartbeatTicks) > TimeSpan.FromMilliseconds(500).Ticks))
            throw new InvalidOperationException("没有新鲜盘存采样，停止核验，不把缓存过期当作空场");
    }

    internal Dictionary<string, object> Disconnect() {
        lock (actionLock) { DisconnectInternal(); return Status(); }
    }

    /// <summary>
    /// If stopping the worker throws, the finally block still closes USB and resets state before
    /// the exception propagates.
    /// </summary>
    private void DisconnectInternal() {
        try { StopInventoryInternal(); }
        finally {
            if (connected || linkId >= 0) {
                try { lock (nativeLock) Native.UsbClose(); } catch { }
            }
            connected = false; inventory = false; linkId = -1; deviceId = 0;
        }
    }

    internal Dictionary<string, object> StartInventory() {
        lock (actionLock) { StartInventoryInternal(); return Status(); }
    }
    /// <summary>
    /// A no-op while inventory is already running. Otherwise it verifies the link and empties stale
    /// frames from the SDK buffer. The table is cleared before starting, so every row afterwards
    /// comes from this inventory run.
    /// </summary>
    private void StartInventoryInternal() {
        if (!connected) throw new InvalidOperationException("R1 尚未连接。");
        if (inventory) return;
        CheckHostLink();
        DrainStoppedBuffer();
        ClearTags();
        int code; lock (nativeLock) code = Native.UHFInventoryById(linkId);
        if (code != 0) throw new InvalidOperationException("启动标签读取失败（返回码 " + code + "）。");
        inventory = true;
        // The heartbeat is stamped before the thread starts so an AssertReadBoundary right after
        // this call does not see the previous run's old timestamp.
        Interlocked.Exchange(ref workerHeartbeatTicks, DateTime.UtcNow.Ticks);
        stopWorker = false;
        worker = new Thread(ReadLoop) { IsBackground = true, Name = "Bralalia-R1-TagReader" };
        worker.Start();
    }

    internal Dictionary<string, object> StopInventory() {
        lock (actionLock) { StopInventoryInternal(); return Status(); }
    }
    /// <summary>
    /// Signals the loop and waits up to 800 ms for it. On timeout it faults and throws with worker
    /// left set and inventory still true. UHFStopById is sent only when inventory was flagged, and
    /// inventory is cleared only after it succeeds.
    /// </summary>
    private void StopInventoryInternal() {
        stopWorker = true;
        Thread active = worker;
        // The ReferenceEquals check keeps the worker thread from trying to join itself.
        if (active != null && !ReferenceEquals(active, Thread.CurrentThread) && active.IsAlive && !active.Join(800)) {
            HardFault("读取线程未能停止，禁止进入标签存储区操作");
            throw new InvalidOperationException(lastError);
        }
        worker = null;
        if (inventory && linkId >= 0) {
            int code; lock (nativeLock) code = Native.UHFStopById(linkId);
            if (code != 0) {
                HardFault("停止盘存未确认（返回码 " + code + "），禁止写签或绑定");
                throw new InvalidOperationException(lastError);
            }
        }
        inventory = false;
    }

    /// <summary>
    /// Distinguishes an SDK return of -1 that left the zeroed buffer untouched from one that wrote
    /// data into it.
    /// </summary>
    private static bool BufferChanged(byte[] buffer) {
        foreach (byte b in buffer) if (b != 0) return true;
        return false;
    }
    /// <summary>
    /// Discards up to 500 leftover frames. It returns on 0, or on -1 with an untouched buffer (each
    /// pass allocates a fresh zeroed one). Out-of-range counts, or -1 with data, fault immediately;
    /// still having frames after 500 reads also faults.
    /// </summary>
    private void DrainStoppedBuffer() {
        for (int i = 0; i < 500; i++) {
            byte[] buffer = new byte[150];
            int read;
            lock (nativeLock) read = Native.UHFGetTagData(buffer, buffer.Length);
            if (read > buffer.Length || read < -1 || (read == -1 && BufferChanged(buffer))) {
                HardFault("旧盘存缓存格式异常，停止新读取"); throw new InvalidOperationException(lastError);
            }
            if (read <= 0) return;
        }
        HardFault("旧盘存缓存尚未排空，不能核实新鲜读取"); throw new InvalidOperationException(lastError);
    }

    internal Dictionary<string, object> SetPower(int requested) {
        lock (actionLock) {
            // Both bounds are inclusive.
            if (requested < config.min_power || requested > config.max_power)
                throw new ArgumentOutOfRangeException("requested", "功率必须在 " + config.min_power + "～" + config.max_power + " dBm 之间。");
            bool wasInventory = inventory;
            if (wasInventory) StopInventoryInternal();
            // power is updated only after the hardware accepts the value; inventory is restarted
            // even if setting fails, provided the link is still up.
            try { SetPowerNative(requested); power = requested; }
            finally { if (wasInventory && connected) StartInventoryInternal(); }
            return Status();
        }
    }
    private void SetPowerNative(int requested) {
        int code; lock (nativeLock) code = Native.UHFSetAntennaPower(0, 1, (byte)requested, (byte)requested);
        if (code != 0) throw new InvalidOperationException("设置 R1 功率失败（返回码 " + code + "）。");
    }

    /// <summary>
    /// Exceptions inside a pass become HardFault entries plus a 60 ms pause, and the loop continues
    /// until stopWorker. A failed link check skips the poll and its heartbeat, so the heartbeat
    /// goes stale after 500 ms and reading checks start failing.
    /// </summary>
    private void ReadLoop() {
        byte[] buffer = new byte[150];
        while (!stopWorker) {
            try {
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref hostLinkCheckedTicks) > TimeSpan.FromMilliseconds(100).Ticks) CheckHostLink();
                // Clearing before each poll is what lets BufferChanged tell an untouched -1 from a
                // written one.
                Array.Clear(buffer, 0, buffer.Length);
                int length; lock (nativeLock) length = Native.UHFGetTagData(buffer, buffer.Length);
                Interlocked.Exchange(ref workerHeartbeatTicks, DateTime.UtcNow.Ticks);
                if (length > buffer.Length) throw new InvalidOperationException("SDK标签帧长度越界");
                if (length > 0) ParseTag(buffer, length);
                else if (length == -1 && !BufferChanged(buffer)) { Interlocked.Increment(ref bufferUnavailablePolls); Thread.Sleep(20); }
                else { if (length < 0) throw new InvalidOperationException("SDK标签缓存异常，返回码 " + length); Thread.Sleep(6); }
            } catch (Exception ex) { HardFault(ex.Message); Thread.Sleep(60); }
        }
    }

    /// <summary>
    /// A frame that fails to decode empties the whole table before the exception propagates, so
    /// rows gathered before the bad frame are not reported. Each good frame either creates a row
    /// stamped with FirstSeen or refreshes an existing one, setting LastSeen and incrementing
    /// Reads.
    /// </summary>
    private void ParseTag(byte[] buffer, int length) {
        R1TagFrame frame;
        try { frame = R1TagFrame.Decode(buffer, length); }
        catch { lock (tagLock) tags.Clear(); throw; }
        string key = frame.Epc + "|" + frame.Tid;
        long now = DateTime.UtcNow.Ticks;
        lock (tagLock) {
            TagObservation observation;
            if (!tags.TryGetValue(key, out observation)) {
                observation = new TagObservation { Epc = frame.Epc, Tid = frame.Tid, FirstSeenUtcTicks = now };
                tags[key] = observation;
            }
            observation.Rssi = frame.Rssi; observation.Antenna = frame.Antenna; observation.Pc = frame.Pc; observation.EpcLayout = frame.Layout; observation.LastSeenUtcTicks = now; observation.Reads++;
        }
    }
    /// <summary>
    /// Two uppercase digits per byte; for example {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    private static string Hex(byte[] value, int start, int count) {
        StringBuilder sb = new StringBuilder(count * 2);
        for (int i = 0; i < count; i++) sb.Append(value[start + i].ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// Rows seen within presence_ms are returned, and rows older than eight times that are deleted.
    /// With presence_ms = 500, a row last seen 600 ms ago is kept but hidden, and one seen 4100 ms
    /// ago is removed. Output is newest LastSeen first, with ties going to the higher RSSI.
    /// </summary>
    internal List<Dictionary<string, object>> CurrentTags() {
        long now = DateTime.UtcNow.Ticks;
        long presence = TimeSpan.FromMilliseconds(config.presence_ms).Ticks;
        long forget = TimeSpan.FromMilliseconds(config.presence_ms * 8).Ticks;
        var rows = new List<TagObservation>();
        var remove = new List<string>();
        var output = new List<Dictionary<string, object>>();
        lock (tagLock) {
            foreach (var pair in tags) {
                long age = now - pair.Value.LastSeenUtcTicks;
                if (age <= presence) rows.Add(pair.Value);
                if (age > forget) remove.Add(pair.Key);
            }
            foreach (string key in remove) tags.Remove(key);
            // Sorted and copied under tagLock, so the reader thread cannot change a row meanwhile.
            rows.Sort(delegate(TagObservation left, TagObservation right) {
                int value = right.LastSeenUtcTicks.CompareTo(left.LastSeenUtcTicks);
                return value == 0 ? right.Rssi.CompareTo(left.Rssi) : value;
            });
            foreach (TagObservation row in rows) output.Add(row.ToDictionary());
        }
        return output;
    }

    /// <summary>
    /// Takes actionLock too; since monitors are reentrant, the operations that already hold
    /// actionLock can call it.
    /// </summary>
    internal void ClearTags() { lock (actionLock) lock (tagLock) tags.Clear(); }

    /// <summary>
    /// The text must have even length between minBytes*2 and maxBytes*2 characters; with 12 and 12
    /// that means exactly 24 hex characters.
    /// </summary>
    private static byte[] ParseHex(string text, int minBytes, int maxBytes, string name) {
        if (string.IsNullOrWhiteSpace(text) || text.Length % 2 != 0 || text.Length < minBytes * 2 || text.Length > maxBytes * 2)
            throw new ArgumentException(name + " 长度无效");
        byte[] bytes = new byte[text.Length / 2];
        for (int i = 0; i < bytes.Length; i++) {
            try { bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16); }
            catch (FormatException) { throw new ArgumentException(name + " 必须是十六进制字符"); }
        }
        return bytes;
    }

    /// <summary>
    /// Makes no write. It restarts a clean inventory and polls 30 times at 150 ms (about 4.5 s) for
    /// exactly one row whose EPC and TID both match and whose read count is at least 3. It then
    /// stops inventory to read the full TID three times and restarts inventory.
    /// </summary>
    internal Dictionary<string, object> ObserveOriginalForRecovery(string oldEpc, string tid) {
        // The parsed bytes are discarded; the call only validates the old EPC's format.
        ParseHex(oldEpc, 2, 64, "原EPC");
        tid = StandardIdentity.Tid(tid);
        byte[] expected = ParseHex(tid, 12, 12, "TID");
        lock (actionLock) {
            if (!connected) throw new InvalidOperationException("R1未连接，不能核实原标签");
            ClearTags();
            if (!inventory) StartInventoryInternal();
            int faultsBefore = Interlocked.CompareExchange(ref readErrors, 0, 0);
            for (int i = 0; i < 30; i++) {
                Thread.Sleep(150); AssertReadBoundary(faultsBefore, true);
                List<Dictionary<string, object>> rows = CurrentTags();
                // Any second tag in the field aborts immediately instead of waiting for it to
                // leave.
                if (rows.Count > 1) throw new InvalidOperationException("恢复前读到多枚标签，须只保留原标签");
                if (rows.Count == 0) continue;
                if (!string.Equals(Convert.ToString(rows[0]["epc"]), oldEpc, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Convert.ToString(rows[0]["tid"]), tid, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("恢复前实读双码已变化，禁止换签、换号或重写");
                int reads = Convert.ToInt32(rows[0]["reads"]);
                if (reads < 3) continue;
                StopInventoryInternal();
                try { ReadFullTid(expected); AssertReadBoundary(faultsBefore, false); }
                finally { ClearTags(); if (connected) StartInventoryInternal(); }
                return new Dictionary<string, object> { { "protocol", 2 }, { "old_epc", oldEpc.ToUpperInvariant() }, { "tid", tid }, { "stable_reads", reads }, { "confirmed_single_tag", true } };
            }
            throw new InvalidOperationException("原标签未稳定读到，保留原请求；本步骤没有写芯片");
        }
    }

    /// <summary>
    /// The old EPC, TID and new EPC are validated before taking the lock, and the new EPC must be
    /// exactly 12 bytes. Inventory must already be running with a single matching tag read at least
    /// 3 times. Inventory is stopped for the TID check and write, then restarted for readback.
    /// </summary>
    internal Dictionary<string, object> WriteSingleEpc(string oldEpc, string tid, string newEpc) {
        ParseHex(oldEpc, 2, 64, "原 EPC"); tid = StandardIdentity.Tid(tid); newEpc = StandardIdentity.Epc(newEpc);
        byte[] expectedTid = ParseHex(tid, 12, 12, "TID");
        byte[] newBytes = ParseHex(newEpc, 12, 12, "新 EPC");
        if (string.Equals(oldEpc, newEpc, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("原 EPC 与新 EPC 相同，无需写入");
        lock (actionLock) {
            if (!connected || !inventory) throw new InvalidOperationException("R1 未连接或未在读签，不能写入");
            int faultsBefore = Interlocked.CompareExchange(ref readErrors, 0, 0);
            AssertReadBoundary(faultsBefore, true);
            List<Dictionary<string, object>> live = CurrentTags();
            if (live.Count != 1 || !string.Equals(Convert.ToString(live[0]["epc"]), oldEpc, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Convert.ToString(live[0]["tid"]), tid, StringComparison.OrdinalIgnoreCase) ||
                Convert.ToInt32(live[0]["reads"]) < 3)
                throw new InvalidOperationException("写入前必须稳定读到恰好一枚、原 EPC/TID 完全匹配的标签");
            byte[] data = new byte[newBytes.Length + 2];
            // The first two bytes form a header whose high byte is the EPC length in 16-bit words
            // shifted left by 3, as in the Gen2 PC word. For 12 bytes that is 6<<3 = 0x30, and
            // data.Length / 2 = 7 words are written.
            data[0] = (byte)((newBytes.Length / 2) << 3); data[1] = 0;
            Array.Copy(newBytes, 0, data, 2, newBytes.Length);
            AssertReadBoundary(faultsBefore, true);
            StopInventoryInternal();
            try {
                ReadFullTid(expectedTid);
                AssertReadBoundary(faultsBefore, false);
                int code;
                // The expected TID is passed along with its length in bits (12 × 8 = 96).
                lock (nativeLock) code = Native.UHFWriteData(new byte[4], 2, 0, expectedTid.Length * 8, expectedTid, 1, 1, (byte)(data.Length / 2), data);
                if (code != 0) throw new InvalidOperationException("SDK 写入返回 " + code + "；结果可能不明，禁止自动重试，请隔离标签核对");
            } finally {
                // Runs even when the write throws, so inventory resumes with an empty table before
                // the error reaches the caller.
                ClearTags();
                if (connected) StartInventoryInternal();
            }
            // Polls 20 times at 200 ms (about 4 s) for one row carrying the new EPC and the same
            // TID with at least 3 reads; a second tag aborts immediately.
            for (int i = 0; i < 20; i++) {
                Thread.Sleep(200); AssertReadBoundary(faultsBefore, true);
                List<Dictionary<string, object>> rows = CurrentTags();
                if (rows.Count > 1) throw new InvalidOperationException("写后读到多枚标签；结果不明，停止绑定并隔离核对");
                if (rows.Count == 1 && string.Equals(Convert.ToString(rows[0]["epc"]), newEpc, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Convert.ToString(rows[0]["tid"]), tid, StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(rows[0]["reads"]) >= 3) {
                    return new Dictionary<string, object> { { "written", true }, { "needs_remove_and_reread", true }, { "old_epc", oldEpc.ToUpperInvariant() }, { "readback_epc", newEpc.ToUpperInvariant() }, { "readback_tid", tid.ToUpperInvariant() }, { "reader_id", deviceId.ToString() } };
                }
            }
            throw new InvalidOperationException("未能稳定回读新 EPC 与同一 TID；结果不明，禁止自动重写或绑定");
        }
    }

    /// <summary>
    /// This is not a retry: all three reads must return exactly 12 bytes equal to expected, and the
    /// first mismatch or error code throws.
    /// </summary>
    private void ReadFullTid(byte[] expected) {
        for (int attempt = 0; attempt < 3; attempt++) {
            byte[] output = new byte[64]; int length = 0; int code;
            lock (nativeLock) code = Native.UHFReadData(new byte[4], 2, 0, 96, expected, 2, 0, 6, output, ref length);
            if (code != 0 || length != 12 || Hex(output, 0, length) != Hex(expected, 0, expected.Length))
                throw new InvalidOperationException("完整TID存储区三次读取不一致或长度不足，禁止写签/绑定");
        }
    }

    /// <summary>
    /// Requires running inventory. It stops inventory and queries antenna power, accepting only a
    /// 3-byte reply whose power bytes equal the current setting. It keeps RF off for 600 ms and
    /// restarts inventory with a cleared table. It then lets a FreshReadbackTracker judge rows for
    /// up to 20 s before confirming the full TID.
    /// </summary>
    internal Dictionary<string, object> FreshCycleReread(string epc, string tid) {
        lock (actionLock) {
            if (!connected || !inventory) throw new InvalidOperationException("R1未连接，不能核对原标签");
            epc = StandardIdentity.Epc(epc); tid = StandardIdentity.Tid(tid);
            int faultsBefore = Interlocked.CompareExchange(ref readErrors, 0, 0);
            AssertReadBoundary(faultsBefore, true); StopInventoryInternal(); AssertReadBoundary(faultsBefore, false);
            Stopwatch offElapsed = Stopwatch.StartNew();
            byte[] check = new byte[192]; int[] checkLength = new int[1];
            int checkCode; lock (nativeLock) checkCode = Native.UHFGetAntennaPower(check, checkLength);
            // The power comparison proves the reader answered with its current state rather than
            // just returning success.
            if (checkCode != 0 || checkLength[0] != 3 || check[1] != power || check[2] != power) {
                HardFault("原位回读未得到读卡器新鲜响应，停止绑定"); throw new InvalidOperationException(lastError);
            }
            Thread.Sleep(600); AssertReadBoundary(faultsBefore, false);
            // Measured from the stop to the restart, so it includes the power query as well as the
            // 600 ms sleep.
            int rfOffMs = (int)offElapsed.ElapsedMilliseconds;
            long inventoryStarted = DateTime.UtcNow.Ticks;
            StartInventoryInternal();
            FreshReadbackTracker tracker = new FreshReadbackTracker(epc, tid, inventoryStarted);
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 20000) {
                AssertReadBoundary(faultsBefore, true);
                List<Dictionary<string, object>> rows = CurrentTags();
                if (tracker.Observe(rows, DateTime.UtcNow.Ticks)) {
                    StopInventoryInternal();
                    try { ReadFullTid(ParseHex(tid, 12, 12, "TID")); AssertReadBoundary(faultsBefore, false); }
                    finally { if (connected) StartInventoryInternal(); }
                    // A final reading check makes sure inventory really resumed before success is
                    // reported.
                    AssertReadBoundary(faultsBefore, true);
                    return new Dictionary<string, object> {
                        { "epc", epc }, { "tid", tid }, { "verification_mode", "fresh-rf-cycle-v1" },
                        { "inventory_restarted", true }, { "reader_ack_verified", true }, { "rf_off_ms", rfOffMs },
                        { "fresh_window_ms", tracker.FreshWindowMs }, { "last_seen_age_ms", tracker.LastSeenAgeMs },
                        { "matching_samples", tracker.MatchingSamples }, { "full_tid_samples", 3 }
                    };
                }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("原位回读未获得本次完整双码的新鲜稳定读数，保留原请求，禁止重写");
        }
    }

    /// <summary>
    /// Watches for up to 60 s while a ReadbackTracker is fed elapsed milliseconds. An empty table
    /// alone is not accepted while the tracker's phase is 1; ConfirmFreshAbsence must first show
    /// emptiness through a freshly restarted inventory.
    /// </summary>
    internal Dictionary<string, object> RemoveAndReread(string epc, string tid) {
        lock (actionLock) {
            if (!connected || !inventory) throw new InvalidOperationException("R1未连接，不能核对原标签");
            ReadbackTracker tracker = new ReadbackTracker(epc, tid);
            Stopwatch sw = Stopwatch.StartNew();
            int faultsBefore = Interlocked.CompareExchange(ref readErrors, 0, 0);
            while (sw.ElapsedMilliseconds < 60000) {
                AssertReadBoundary(faultsBefore, true);
                List<Dictionary<string, object>> rows = CurrentTags();
                if (rows.Count == 0 && tracker.Phase == 1) {
                    ConfirmFreshAbsence(tracker, sw, faultsBefore);
                    continue;
                }
                if (tracker.Observe(rows, sw.ElapsedMilliseconds)) {
                    StopInventoryInternal();
                    try { ReadFullTid(ParseHex(tid, 12, 12, "TID")); AssertReadBoundary(faultsBefore, false); }
                    finally { if (connected) StartInventoryInternal(); }
                    return new Dictionary<string, object> { { "epc", StandardIdentity.Epc(epc) }, { "tid", StandardIdentity.Tid(tid) }, { "removed_samples", tracker.RemovedSamples }, { "absence_ms", tracker.AbsenceMs }, { "matching_samples", tracker.MatchingSamples } };
                }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("未完成看到目标签、移开空场及放回稳定回读；原请求隔离，禁止重写");
        }
    }

    /// <summary>
    /// Stops inventory and requires the same power-query reply as FreshCycleReread, so a silent
    /// reader is not mistaken for an empty field. It restarts with a cleared table and resets the
    /// tracker's absence candidate. For up to 1500 ms it feeds samples to the tracker, returning
    /// when any tag appears or the tracker reaches phase 2.
    /// </summary>
    private void ConfirmFreshAbsence(ReadbackTracker tracker, Stopwatch elapsed, int faultsBefore) {
        AssertReadBoundary(faultsBefore, true); StopInventoryInternal(); AssertReadBoundary(faultsBefore, false);
        byte[] check = new byte[192]; int[] checkLength = new int[1]; int checkCode;
        lock (nativeLock) checkCode = Native.UHFGetAntennaPower(check, checkLength);
        if (checkCode != 0 || checkLength[0] != 3 || check[1] != power || check[2] != power) {
            HardFault("空场核验未得到读写器新鲜响应，不能把读取失败当作标签移开"); throw new InvalidOperationException(lastError);
        }
        AssertReadBoundary(faultsBefore, false); StartInventoryInternal();
        tracker.ResetAbsenceCandidate(); long started = elapsed.ElapsedMilliseconds;
        while (elapsed.ElapsedMilliseconds - started < 1500) {
            Thread.Sleep(100); AssertReadBoundary(faultsBefore, true);
            List<Dictionary<string, object>> after = CurrentTags();
            if (after.Count != 0) { tracker.Observe(after, elapsed.ElapsedMilliseconds); return; }
            tracker.Observe(after, elapsed.ElapsedMilliseconds);
            if (tracker.Phase == 2) return;
        }
        // Reached when the window ends with the table still empty and the phase not yet 2.
        throw new InvalidOperationException("新盘存空场窗口未完成，保留原请求，不绑定");
    }

    /// <summary>
    /// Takes actionLock so disposal cannot interleave with an operation in progress.
    /// </summary>
    public void Dispose() { lock (actionLock) DisconnectInternal(); }
}
}
