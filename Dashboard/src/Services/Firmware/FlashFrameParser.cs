/*
 * Turns a raw byte stream from the flash link into responses. FlashFrameParser cuts three-byte
 * frames starting at 0xFF and raises OnFrameParsed for each, and FlashResponse reads command and
 * status, mapping command 178 with status 0 or 15 to a device type.
 */
namespace Dashboard.Services.Firmware;

public sealed class FlashResponse
{
    public byte Command { get; init; }
    public byte Status { get; init; }

    public bool IsCommandSuccess => Status == 0;

    public bool IsBootloaderResponse =>
        Command == 178 &&
        (Status == 0 ||
         Status == 15);

    public FlashDeviceType GetDeviceType()
    {
        if (Command != 178)
            return FlashDeviceType.Unknown;

        return Status switch
        {
            0 => FlashDeviceType.SAM_E70,
            15 => FlashDeviceType.STM32,
            _ => FlashDeviceType.Unknown
        };
    }
}

/// <summary>FW-Flash frame parser for 0xFF [cmd] [resp].</summary>
internal sealed class FlashFrameParser
{
    /// <summary>
    /// Holds bytes between AddBytes calls, so a frame split across two reads completes on the next
    /// call.
    /// </summary>
    private readonly List<byte> _buffer = new();

    public event Action<FlashResponse> OnFrameParsed;

    public void AddBytes(byte[] data)
    {
        if (data == null || data.Length == 0)
            return;

        _buffer.AddRange(data);

        while (true)
        {
            int headerIndex = _buffer.IndexOf((byte)0xFF);
            if (headerIndex < 0)
            {
                // Without any 0xFF in the buffer everything is discarded; bytes before a header
                // are dropped below.
                _buffer.Clear();
                break;
            }

            if (headerIndex > 0)
                _buffer.RemoveRange(0, headerIndex);

            if (_buffer.Count < 3)
                break;

            var frame = new FlashResponse
            {
                Command = _buffer[1],
                Status = _buffer[2]
            };

            _buffer.RemoveRange(0, 3);
            OnFrameParsed?.Invoke(frame);
        }
    }
}
