using Dashboard.Services.Firmware;
using Xunit;

namespace Dashboard.Tests;

/// <summary>Controller firmware: online check and cache, file check, flash through the bootloader stand-in.</summary>
[Collection("update server")]
public class FirmwareTests(UpdateServer server)
{
    /// <summary>
    /// The updater caches downloads under ApplicationData/TaldaLor/fw.
    /// </summary>
    static string Cache(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaLor", "fw", name);
    string Served => Path.Combine(server.Root, "firmware", "jalnera", "stable", "jalnera_fw_5_99_1.bin");

    [Fact]
    public async Task Check_downloads_a_newer_firmware_once_and_reuses_it_while_length_and_crc_match()
    {
        server.Point();
        var cache = Cache("jalnera_fw_5_99_1.bin");
        // With no cache file, the first check has to download.
        if (File.Exists(cache)) File.Delete(cache);
        var up = new FirmwareUpdater();
        // Version 5_20 build 70211 is older than the served 5_99 build 1.
        var r = await up.CheckAsync("5_20", 70211, "jalnera", "stable");
        Assert.Equal((FirmwareCheckKind.UpdateAvailable, cache, "5_99 (build 1)"), (r.Kind, r.FilePath, r.LatestVersion));
        var served = File.ReadAllBytes(Served);
        Assert.Equal(served, File.ReadAllBytes(cache));

        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An old timestamp shows whether the next check rewrites the file; it must not while
        // length and CRC still match.
        File.SetLastWriteTimeUtc(cache, stamp);
        await up.CheckAsync("5_20", 70211, "jalnera", "stable");
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(cache));

        var damaged = served.ToArray();
        // Flipping one byte keeps the length but breaks the CRC, so the next check downloads
        // again.
        damaged[100] ^= 0xFF;
        File.WriteAllBytes(cache, damaged);
        await up.CheckAsync("5_20", 70211, "jalnera", "stable");
        Assert.Equal(served, File.ReadAllBytes(cache));
    }

    [Fact]
    public async Task Check_compares_version_and_build_and_takes_old_boards_to_the_legacy_image()
    {
        server.Point();
        var up = new FirmwareUpdater();
        Assert.Equal(FirmwareCheckKind.UpToDate, (await up.CheckAsync("5_99", 1, "jalnera", "stable")).Kind);
        // A newer board version is up to date unless an offer on any difference is forced.
        Assert.Equal(FirmwareCheckKind.UpToDate, (await up.CheckAsync("6_00", 0, "jalnera", "stable")).Kind);
        Assert.Equal(FirmwareCheckKind.UpdateAvailable, (await up.CheckAsync("6_00", 0, "jalnera", "stable", forceOfferOnDiff: true)).Kind);
        // No release on the testing channel.
        Assert.Equal(FirmwareCheckKind.Unknown, (await up.CheckAsync("5_20", 0, "jalnera", "Testing")).Kind);
        // 4_xx below 41: the single legacy image; other 4_xx boards are not checked.
        Directory.CreateDirectory(Path.Combine(server.Root, "firmware", "pcb2"));
        File.Copy(Served, Path.Combine(server.Root, "firmware", "pcb2", "fw_pcb2_latest.bin"), true);
        var legacy = await up.CheckAsync("4_30", 0, "jalnera", "stable");
        Assert.Equal((FirmwareCheckKind.UpdateAvailable, "legacy", Cache("fw_pcb2_latest.bin")), (legacy.Kind, legacy.LatestVersion, legacy.FilePath));
        var old = await up.CheckAsync("4_45", 0, "jalnera", "stable");
        // A 4_xx board at 41 or above is reported with its own version.
        Assert.Equal((FirmwareCheckKind.UpToDate, "4_45"), (old.Kind, old.LatestVersion));
    }

    /// <summary>One run of FlashService against the bootloader stand-in on a pty (Linux only).</summary>
    async Task<(byte[] Image, List<int> Progress, FlashService Flasher)> FlashThroughBootloader(string file, params string[] args)
    {
        var outFile = Path.Combine(Directory.CreateTempSubdirectory("dash-boot").FullName, "flashed.bin");
        // With --once the stub exits after one flash, which the WaitForExit below relies on.
        using var boot = UpdateServer.Python(["stubs/bootloader/bootloader.py", "--out", outFile, "--once", .. args]);
        try
        {
            var progress = new List<int>();
            // The stub's first output line is passed to FlashService as its port.
            var flasher = new FlashService(boot.StandardOutput.ReadLine()!, FlashDeviceType.Unknown, true);
            flasher.OnProgress += progress.Add;
            await flasher.FlashAsync(file, TimeSpan.FromSeconds(10), []);
            Assert.True(boot.WaitForExit(5000));
            return (File.ReadAllBytes(outFile), progress, flasher);
        }
        finally { if (!boot.HasExited) boot.Kill(); }
    }

    [Fact]
    public async Task Flash_writes_the_file_through_the_bootloader_block_by_block()
    {
        // The stub runs on a pty, so other systems skip the test.
        if (!OperatingSystem.IsLinux()) return;
        var (image, progress, flasher) = await FlashThroughBootloader(Served, "--device", "stm32");
        var file = File.ReadAllBytes(Served);
        // The written image is padded to the next multiple of 512: a 1000-byte file gives 1024
        // bytes.
        Assert.Equal(file.Length + 511 & ~511, image.Length);
        Assert.Equal(file, image[..file.Length]);
        Assert.Equal((FlashDeviceType.STM32, 100), (flasher.DetectedDevice, progress[^1]));
        // A block the device refuses stops the run.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => FlashThroughBootloader(Served, "--max-size", "1024"));
        // With a 1024-byte limit the device refuses a block and the run ends with this error.
        Assert.StartsWith("Command 0xB5 failed", refused.Message);
    }

    [Fact]
    public void Validator_accepts_only_a_bin_whose_footer_holds_the_crc32_of_the_rest()
    {
        var dir = Directory.CreateTempSubdirectory("dash-fw").FullName;
        string Write(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
        var good = File.ReadAllBytes(Served);
        var v = new FirmwareFileValidator();
        Assert.Equal(ValidationResult.Success, v.ValidateFile(Write("good.bin", good)));
        var damaged = good.ToArray();
        damaged[7] ^= 1;
        Assert.Equal("CRC is not correct!", v.ValidateFile(Write("damaged.bin", damaged)).Error);
        // A file too short for a footer gets a different message from a wrong CRC.
        Assert.Equal("CRC Error", v.ValidateFile(Write("short.bin", [1, 2, 3])).Error);
        Assert.Equal("its not a binary (*.bin) file", v.ValidateFile(Write("good.hex", good)).Error);
        Assert.Equal("file is not present.", v.ValidateFile(Path.Combine(dir, "none.bin")).Error);
    }

    [Fact]
    public void Parser_reads_frames_split_over_chunks_and_skips_bytes_before_a_frame()
    {
        var got = new List<FlashResponse>();
        var parser = new FlashFrameParser();
        parser.OnFrameParsed += got.Add;
        // The two leading bytes are skipped, and the first frame is split over the two chunks.
        parser.AddBytes([0x00, 0x13, 0xFF, 0xB2]);
        parser.AddBytes([0x0F, 0xFF, 0xB5, 0x01]);
        Assert.Equal([(0xB2, 0x0F), (0xB5, 0x01)], got.Select(r => ((int)r.Command, (int)r.Status)));
        Assert.Equal((true, FlashDeviceType.STM32), (got[0].IsBootloaderResponse, got[0].GetDeviceType()));
        Assert.Equal((false, false, FlashDeviceType.Unknown), (got[1].IsBootloaderResponse, got[1].IsCommandSuccess, got[1].GetDeviceType()));
    }
}
