/*
 * Checks a firmware image on disk before use: a size limit, the .bin extension, and a CRC-32
 * stored in the last 8 bytes. ValidateFile and ComputeTransportCrc32 both take the CRC over
 * everything except those trailing 8 bytes through the shared table-driven CalculateCrc32.
 * ValidateFile reports each failure as a ValidationResult message instead of throwing.
 */
using System.IO;

namespace Dashboard.Services.Firmware;

public readonly record struct ValidationResult(bool Ok, string Error)
{
    public static ValidationResult Success => new(true, null);
    public static ValidationResult Fail(string error) => new(false, error);
}

public sealed class FirmwareFileValidator
{
    public bool IsFirmwareSmallerThan400KB(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        var size = new FileInfo(filePath).Length;
        // Strict limit of 409600 bytes; a missing or blank path counts as not smaller.
        return size < 400 * 1024;
    }

    public ValidationResult ValidateFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return ValidationResult.Fail("no file selected");

        if (!File.Exists(filePath))
            return ValidationResult.Fail("file is not present.");

        if (!string.Equals(Path.GetExtension(filePath), ".bin", StringComparison.OrdinalIgnoreCase))
            return ValidationResult.Fail("its not a binary (*.bin) file");

        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            if (fs.Length < 8)
                return ValidationResult.Fail("CRC Error");

            fs.Seek(-8, SeekOrigin.End);
            var footer = new byte[8];
            fs.ReadExactly(footer, 0, 8);
            // Only the first 4 footer bytes hold the compared CRC, read in the machine's byte
            // order by BitConverter; for a 1000-byte file, bytes 992–995 are the CRC and bytes
            // 0–991 the payload.
            uint storedCrc = BitConverter.ToUInt32(footer, 0);

            fs.Seek(0, SeekOrigin.Begin);
            var payload = new byte[fs.Length - 8];
            fs.ReadExactly(payload, 0, payload.Length);

            uint calculatedCrc = CalculateCrc32(payload);
            if (calculatedCrc != storedCrc)
                return ValidationResult.Fail("CRC is not correct!");

            return ValidationResult.Success;
        }
        catch (Exception ex)
        {
            // Read errors such as a locked file become a failed result carrying the exception
            // message.
            return ValidationResult.Fail("An Error occured " + ex.Message);
        }
    }

    /// <summary>
    /// Same payload CRC as ValidateFile but without the path and extension checks; returns null for
    /// files under 8 bytes or on any error, including a null path.
    /// </summary>
    public uint? ComputeTransportCrc32(string filePath)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            if (fs.Length < 8)
                return null;
            var body = new byte[fs.Length - 8];
            fs.ReadExactly(body, 0, body.Length);
            return CalculateCrc32(body);
        }
        catch
        {
            return null;
        }
    }

    private static uint CalculateCrc32(byte[] data)
    {
        var table = BuildTable();
        // Reflected CRC-32: start at all ones, fold each byte in through the table, and complement
        // at the end, so empty input yields 0.
        uint crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            var index = (byte)((crc ^ value) & 0xFF);
            crc = (crc >> 8) ^ table[index];
        }

        return ~crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint value = i;
            for (int bit = 8; bit > 0; bit--)
                value = (value & 1) == 1 ? (value >> 1) ^ 0xEDB88320u : value >> 1;

            table[i] = value;
        }

        return table;
    }
}
