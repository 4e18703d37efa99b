using System;
using System.IO;
using Xunit;

namespace Bralalia.R1Bridge.Tests {
/// <summary>
/// Runs against the stand-in of the R1 SDK (stubs/), whose field file is named by R1_FIELD_FILE.
/// The stand-in is one reader per process, so these tests stay in one class and run in turn.
/// </summary>
public class ReaderTests {
    [Fact]
    public void ConnectIsRefusedWhenNoReaderIsPluggedIn() {
        Environment.SetEnvironmentVariable("R1_FIELD_FILE", Path.Combine(Samples.TempDirectory(), "field.txt"));
        using (var reader = new ReaderService(BridgeConfig.Load(Samples.TempDirectory()))) {
            var error = Assert.Throws<InvalidOperationException>(() => reader.Connect());
            Assert.Contains("没有发现已连接的 R1 USB 设备", error.Message);
            Assert.Equal(false, reader.Status()["connected"]);
        }
    }
}
}
