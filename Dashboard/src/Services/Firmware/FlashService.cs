/*
 * Flashes a firmware file to a controller over a serial bootloader. FlashAsync runs the steps in a
 * fixed order: connect (manual port, else auto-detect with a hard timeout), a second handshake,
 * erase plus AES init, block-wise writing, then reset. Each request goes through SendAndWaitAsync,
 * which writes bytes and waits until the DataReceived handler feeds the parser and OnFrameParsed
 * completes the shared _responseTcs and stores _lastResponse. Only one request may be outstanding
 * at a time, because that completion source and last response are shared fields. ConnectAsync must
 * succeed first, since it sets the port and the flash start address that the later steps use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Dashboard.Services.Firmware;

public sealed class FlashService
{
    /// <summary>
    /// Only reported in the handshake log; a detected device that differs from this does not stop
    /// flashing.
    /// </summary>
    private readonly FlashDeviceType _expectedDevice;
    private readonly bool _useEncryption;

    private FlashDeviceType _detectedDevice;
    private int _flashAddress;
    private string _portName;
    private SerialPort _port;
    /// <summary>
    /// Ports that already existed before the bootloader appeared; DetectPortAsync probes ports
    /// outside this set first.
    /// </summary>
    private IReadOnlyCollection<string> _baselinePorts = Array.Empty<string>();

    /// <summary>
    /// Replaced for every request in SendAndWaitAsync and completed from the serial event thread by
    /// OnFrameParsed.
    /// </summary>
    private TaskCompletionSource<bool> _responseTcs;
    private FlashResponse _lastResponse;
    private readonly FlashFrameParser _parser = new();
    public FlashDeviceType DetectedDevice => _detectedDevice;


    public event Action<string> OnStatus;
    public event Action<int> OnProgress;
    public event Action<string> OnLog;
    public event Action OnCompleted;

    public FlashService(string portName, FlashDeviceType expectedDevice, bool useEncryption)
    {
        _portName = portName;
        _expectedDevice = expectedDevice;
        _useEncryption = useEncryption;

        // Every parsed frame, requested or not, overwrites _lastResponse and completes the current
        // wait.
        _parser.OnFrameParsed += OnFrameParsed;
    }

    public async Task FlashAsync(
        string filePath,
        TimeSpan connectTimeout,                          // hartes Zeitlimit für die Verbindung
        IReadOnlyCollection<string> baselinePorts,
        CancellationToken ct = default)
    {
        // A null baseline counts as empty, so every present port is treated as newly appeared.
        _baselinePorts = baselinePorts ?? Array.Empty<string>();
        OnStatus?.Invoke("Starting...");

        try
        {
            // Verbindung mit hartem Zeitlimit (greift auch im Auto-Erkennungsmodus).
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The timeout covers only ConnectAsync, including the auto-detect polling loop;
                // the later steps are bounded only by ct and their per-command timeouts.
                connectCts.CancelAfter(connectTimeout);
                try
                {
                    await ConnectAsync(connectCts.Token);
                }
                catch (Exception) when (connectCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        $"Controller did not enter bootloader mode within {(int)connectTimeout.TotalSeconds} s.");
                }
            }

            // Sends the same handshake again on the now-open port; only its success check in
            // SendAndWaitAsync matters here.
            await EnterBootloader(ct);
            await EraseAsync(ct);
            await FlashFileAsync(filePath, ct);
            await ResetAsync(ct);

            OnStatus?.Invoke("Flash completed successfully");
            OnCompleted?.Invoke();
        }
        finally
        {
            // Close errors are logged and not thrown, so they cannot replace an exception already
            // leaving the try block.
            try
            {
                if (_port != null && _port.IsOpen)
                    _port.Close();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("ERROR closing port: " + ex);
            }
        }
    }
    private bool IsAutoPort()
    {
        // Normalises the stored name as a side effect; null becomes an empty string and is treated
        // as automatic.
        _portName = _portName?.Trim() ?? "";

        return string.IsNullOrWhiteSpace(_portName) ||
               string.Equals(_portName, "Auto", StringComparison.OrdinalIgnoreCase);
    }

    private void OpenPort(string portName)
    {
        _port = new SerialPort(portName, 115200)
        {
            ReadTimeout = 2000,
            WriteTimeout = 2000
        };

        // The receive handler is attached before Open, so no early bytes arrive without a handler.
        _port.DataReceived += OnDataReceived;
        _port.Open();
    }

    private void SafeClosePort()
    {
        try
        {
            if (_port != null)
            {
                if (_port.IsOpen)
                    _port.Close();

                _port.Dispose();
                // Nulling the field lets later checks such as the finally block in FlashAsync see
                // that no port is open.
                _port = null;
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("Error closing port: " + ex.Message);
        }
    }
    // Setzt _port / _portName / _flashAddress.
    public async Task ConnectAsync(CancellationToken ct)
    {
        bool isAutoPort = IsAutoPort();
        Exception lastException = null;


        // A named port is tried first; on failure its exception is kept and auto-detection runs
        // anyway.
        if (!isAutoPort)
        {
            try
            {
                OnStatus?.Invoke("Opening port " + _portName + "...");
                OpenPort(_portName);
                await ValidateBootloaderAsync(ct);
                SetFlashAddress();
                OnStatus?.Invoke("Device ready");
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                OnLog?.Invoke("Manual port failed: " + ex.Message);
                SafeClosePort();
            }
        }

        try
        {
            OnStatus?.Invoke("Auto-detecting port...");

            _portName = await DetectPortAsync(ct);

            OnStatus?.Invoke("Opening port " + _portName + "...");
            OpenPort(_portName);

            await ValidateBootloaderAsync(ct);

            SetFlashAddress();

            OnStatus?.Invoke("Device ready");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("Auto-detect failed: " + ex.Message);
            SafeClosePort();

            // The inner exception is the manual-port failure when there was one, otherwise the
            // auto-detect failure.
            throw new Exception("Failed to connect via manual port and auto-detect.", lastException ?? ex);
        }
    }
    private async Task ValidateBootloaderAsync(CancellationToken ct)
    {
        OnStatus?.Invoke("Checking bootloader...");

        var response = await SendAndWaitAsync(
            new byte[] { 0xFF, 0xB2, 0xB2 }, 0xB2, ct, 5000);

        // Validation fails only for Unknown; any other device type, even one different from the
        // expected one, continues.
        _detectedDevice = response.GetDeviceType();

        // Diagnose-Detail: hilft, ohne Port-Logging-Tool sofort zu sehen ob ein
        // Flash-Fehlschlag an Verbindung, am Bootloader-Handshake oder an der
        // Geraete-Typ-Zuordnung liegt.
        OnLog?.Invoke($"Bootloader-Handshake: cmd 0x{response.Command:X2} status 0x{response.Status:X2} " +
                      $"→ device {_detectedDevice} (erwartet {_expectedDevice}, encryption={_useEncryption})");

        // Das erkannte Geraet muss nicht zum erwarteten passen; nur ein unbekanntes Geraet bricht ab.
        if (_detectedDevice == FlashDeviceType.Unknown)
            throw new Exception("Unknown device detected");

        OnStatus?.Invoke("Detected device: " + _detectedDevice);

    }

    private async Task EnterBootloader(CancellationToken ct)
    {
        OnStatus?.Invoke("Checking bootloader...");

        await SendAndWaitAsync(new byte[] { 0xFF, 0xB2, 0xB2 }, 0xB2, ct, 5000);

        OnStatus?.Invoke("Bootloader detected");
    }

    private async Task EraseAsync(CancellationToken ct)
    {
        OnStatus?.Invoke("Erasing flash...");
        OnLog?.Invoke("Erasing flash...");

        //Erase cmd
        await SendAndWaitAsync(new byte[] { 0xFF, 0xB4, 0x00 }, 0xB4, ct, 25000);

        // AES init
        OnStatus?.Invoke("Init AES...");
        OnLog?.Invoke("Init AES...");
        await SendAndWaitAsync(new byte[] { 0xFF, 0xB3, 0x00, 0x00 }, 0xB3, ct);


        OnStatus?.Invoke("Erase + AES done");
        OnLog?.Invoke("Erase + AES done");
    }
    private async Task FlashFileAsync(string filePath, CancellationToken ct)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException();

        byte[] file = File.ReadAllBytes(filePath);
        int originalLength = file.Length;

        // Block-ausgerichtet auf 512-Byte-Grenze auffuellen (sonst wird uebergroeße
        // Datei bzw. nicht aligned letzter Block nicht uebertragen).
        int alignedLength = ((file.Length + 511) / 512) * 512;
        byte[] aligned = new byte[alignedLength];
        Array.Copy(file, aligned, file.Length);
        file = aligned;

        int totalBlocks = file.Length / 512;
        int address = _flashAddress;

        OnStatus?.Invoke("Flashing...");
        OnLog?.Invoke($"Flashing {Path.GetFileName(filePath)}: {originalLength} B → {totalBlocks} × 512-B-Bloecke " +
                      $"ab 0x{address:X8}, device {_detectedDevice}, encryption={_useEncryption}");

        int lastDecileLogged = -1;
        for (int i = 0; i < totalBlocks; i++)
        {
            ct.ThrowIfCancellationRequested();

            byte[] lower = new byte[256];
            byte[] upper = new byte[256];

            Array.Copy(file, i * 512, lower, 0, 256);
            Array.Copy(file, i * 512 + 256, upper, 0, 256);

            try
            {
                // Each 512-byte block goes out as two 256-byte packets for the same block address:
                // the upper half with 0xB5 first, then the lower half with 0xB6.
                await SendAndWaitAsync(BuildFlashPacket(0xB5, address, upper), 0xB5, ct);
                await SendAndWaitAsync(BuildFlashPacket(0xB6, address, lower), 0xB6, ct);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"FLASH-FEHLER bei Block {i + 1}/{totalBlocks} @ 0x{address:X8}: {ex.Message}");
                throw;
            }

            address += 512;

            // Example: with 3 blocks, progress reads 33, 66, then 100.
            int progress = (int)((i + 1) * 100.0 / totalBlocks);
            OnProgress?.Invoke(progress);

            // Log alle 10 %, nicht jeden Block (sonst wird das Log mehrere Tausend Zeilen lang).
            int decile = progress / 10;
            // Logs the first block that reaches a new tens value, so at most about eleven progress
            // lines appear.
            if (decile != lastDecileLogged)
            {
                lastDecileLogged = decile;
                // The address here has already been advanced, so the log shows where the next
                // block would start.
                OnLog?.Invoke($"  …{progress}% (Block {i + 1}/{totalBlocks} @ 0x{address:X8})");
            }
        }

        // Reports 100 even when there were zero blocks and the loop never ran.
        OnProgress?.Invoke(100);
        OnLog?.Invoke("Flash-Daten komplett uebertragen.");
    }
    private async Task ResetAsync(CancellationToken ct)
    {
        OnStatus?.Invoke("Reset device...");

        // The reset frame is written without waiting for a reply; if there is no port, nothing is
        // sent.
        _port?.Write(new byte[] { 0xFF, 0xB1, 0x00 }, 0, 3);

        await Task.Delay(500, ct);
    }
    private async Task<FlashResponse> SendAndWaitAsync(
        byte[] data,
        byte expectedCommand,
        CancellationToken ct,
        int timeoutMs = 3000)
    {
        // A fresh completion source per call keeps a late frame from an earlier request from
        // completing this wait before its own bytes are written.
        _responseTcs = new TaskCompletionSource<bool>();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        _port.Write(data, 0, data.Length);

        // If ct is cancelled, the delay task ends cancelled and wins the race, so the caller sees
        // a TimeoutException, not an OperationCanceledException.
        var completed = await Task.WhenAny(
            _responseTcs.Task,
            Task.Delay(timeoutMs, ct));
        sw.Stop();

        if (completed != _responseTcs.Task)
        {
            OnLog?.Invoke($"Timeout CMD 0x{expectedCommand:X2} after {sw.ElapsedMilliseconds} ms");
            throw new TimeoutException($"Timeout waiting for response 0x{expectedCommand:X2}");
        }

        if (_lastResponse == null)
            throw new Exception($"Invalid response (no frame) for cmd 0x{expectedCommand:X2}");

        // Response rules: the handshake must be a bootloader response, erase never throws, and any
        // other command throws on a non-success status.
        if (expectedCommand == 0xB2)
        {
            if (!_lastResponse.IsBootloaderResponse)
                throw new Exception($"Invalid bootloader response (resp cmd 0x{_lastResponse.Command:X2} " +
                                    $"status 0x{_lastResponse.Status:X2})");
        }
        else if (expectedCommand == 0xB4)
        {
            // Pruefe Status, wenn Fehler assumiere pcb 1.XX Controller der kein Erase unterstützt, mache aber weiter mit dem flash
            if (_lastResponse.IsCommandSuccess)
                OnLog?.Invoke($"Flash erase success! (status 0x{_lastResponse.Status:X2}, {sw.ElapsedMilliseconds} ms)");
            else
                OnLog?.Invoke($"Erase failed reported (status 0x{_lastResponse.Status:X2}), assume pcb 1.xx board! continue...");
        }
        else if (!_lastResponse.IsCommandSuccess)
        {
            throw new Exception($"Command 0x{expectedCommand:X2} failed: device returned status 0x{_lastResponse.Status:X2} " +
                                $"(resp cmd 0x{_lastResponse.Command:X2}, {sw.ElapsedMilliseconds} ms)");
        }

        return _lastResponse;
    }
    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Reads everything currently buffered and hands it to the parser, which assembles
            // frames across several events.
            int bytesToRead = _port.BytesToRead;

            byte[] buffer = new byte[bytesToRead];
            _port.Read(buffer, 0, bytesToRead);

            _parser.AddBytes(buffer);
        }
        catch
        {
            // Port may close asynchronously
        }
    }
    private void OnFrameParsed(FlashResponse response)
    {
        _lastResponse = response;
        // TrySetResult ignores any frames after the first, so extra frames for the same request do
        // nothing.
        _responseTcs?.TrySetResult(true);
    }
    private byte[] BuildFlashPacket(byte command, int address, byte[] data)
    {
        // Layout: 0xFF, the command, a 4-byte big-endian address, an encryption flag of 1 or 0,
        // then the data. Example: address 0x0040C000 gives bytes 00 40 C0 00, and 256 data bytes
        // make a 263-byte packet.
        byte[] package = new byte[7 + data.Length];

        package[0] = 0xFF;
        package[1] = command;

        package[2] = (byte)((address >> 24) & 0xFF);
        package[3] = (byte)((address >> 16) & 0xFF);
        package[4] = (byte)((address >> 8) & 0xFF);
        package[5] = (byte)(address & 0xFF);

        package[6] = (byte)(_useEncryption != false ? 1 : 0);

        Array.Copy(data, 0, package, 7, data.Length);

        return package;
    }
    /// <summary>
    /// Probes a port with its own SerialPort and parser, so it never touches _port or the shared
    /// response state. It returns true only if a bootloader handshake reply arrives within
    /// timeoutMs. Open or write errors, a timeout, or cancellation all return false instead of
    /// throwing.
    /// </summary>
    private async Task<bool> TryPortAsync(string portName, CancellationToken ct, int timeoutMs)
    {
        var testPort = new SerialPort(portName, 115200)
        {
            ReadTimeout = 1500,
            WriteTimeout = 1500
        };

        var parser = new FlashFrameParser();
        var tcs = new TaskCompletionSource<bool>();

        void onFrameParsed(FlashResponse resp)
        {
            // Bootloader-Handshake liefert 0xB2/0xB2.
            if (resp.Command == 0xB2 &&
                resp.IsBootloaderResponse)
            {
                tcs.TrySetResult(true);
            }
        }

        void onDataReceived(object s, SerialDataReceivedEventArgs e)
        {
            try
            {
                int n = testPort.BytesToRead;
                byte[] buf = new byte[n];
                testPort.Read(buf, 0, n);
                parser.AddBytes(buf);
            }
            catch
            {
                // Port may close while reading. Ignore.
            }
        }

        parser.OnFrameParsed += onFrameParsed;
        testPort.DataReceived += onDataReceived;

        try
        {
            testPort.Open();

            byte[] handshake = new byte[] { 0xFF, 0xB2, 0xB2 };
            testPort.Write(handshake, 0, handshake.Length);

            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, ct));
            return completed == tcs.Task;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                testPort.DataReceived -= onDataReceived;

                if (testPort.IsOpen)
                    testPort.Close();
            }
            catch { }
        }
    }
    public async Task<string> DetectPortAsync(CancellationToken ct)
    {
        var baseline = new HashSet<string>(_baselinePorts, StringComparer.OrdinalIgnoreCase);
        // Remembers when each port was last probed, in TickCount64 milliseconds, for the cooldown.
        var lastProbed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        OnStatus?.Invoke("Waiting for bootloader port…");

        // Reihenfolge:
        //  1 Port nicht in der Baseline (frisch aufgetaucht) — eindeutig der Bootloader.
        //  2 Port in der Baseline, erneut probiert.
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var now = SerialPort.GetPortNames() ?? Array.Empty<string>();
            var nowSet = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);

            // Verschwundene Ports aus lastProbed entfernen, damit sie nach dem Wiederauftauchen
            // sofort erneut probiert werden.
            var removed = new List<string>();
            foreach (var existing in lastProbed.Keys)
                if (!nowSet.Contains(existing))
                    removed.Add(existing);
            foreach (var gone in removed)
                lastProbed.Remove(gone);

            // Pass 0 probes only ports outside the baseline and pass 1 only baseline ports, so a
            // newly appeared port is always tried before known ones in the same scan.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (string portName in now)
                {
                    ct.ThrowIfCancellationRequested();

                    bool inBaseline = baseline.Contains(portName);
                    if (pass == 0 && inBaseline) continue;   // Pass 1: nur frische Ports
                    if (pass == 1 && !inBaseline) continue;  // Pass 2: nur bekannte Ports

                    // Cooldown gegen Busy-Loop gegen passiv offen gehaltene COMs.
                    if (lastProbed.TryGetValue(portName, out var lastTick) &&
                        (Environment.TickCount64 - lastTick) < 1500)
                        continue;
                    lastProbed[portName] = Environment.TickCount64;

                    OnStatus?.Invoke("Probing " + portName + "…");
                    bool ok = await TryPortAsync(portName, ct, timeoutMs: 1000);
                    if (ok)
                    {
                        OnStatus?.Invoke("Device found on " + portName);
                        return portName;
                    }
                }
            }

            // The loop ends only when a port answers or ct is cancelled; in FlashAsync that
            // cancellation comes from the connect timeout.
            await Task.Delay(150, ct);
        }
    }

    private void SetFlashAddress()
    {
        // The start address depends on the detected device; Unknown was already rejected during
        // validation, so the throwing branch covers only other unmapped types.
        _flashAddress = _detectedDevice switch
        {
            FlashDeviceType.SAM_E70 => 0x0040C000,

            FlashDeviceType.STM32 => 0x08080000,


            _ => throw new Exception("Unknown device type for flash address")
        };
        OnLog?.Invoke("Flash address set to 0x" + _flashAddress.ToString("X"));
    }
}
