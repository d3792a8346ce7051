// STAND-IN, not the scanner maker's SDK: a small replacement for the members the kiosk's
// FingerprintService calls. The "device" is a folder named by the environment variable
// NORVIVIK_SCANNER_IMAGES; without that folder there is no device. Each GetImage takes (reads and
// deletes) the next binary PGM (P5, 8-bit) image in the folder, in name order, or answers
// ERROR_WRONG_IMAGE when none waits. Quality is computed from the pixels, and CreateTemplate writes
// an ISO 19794-2 style record derived from the image.
using System.Buffers.Binary;
using System.Text;

namespace SecuGen.FDxSDKPro.Windows;

public enum SGFPMError
{
    ERROR_NONE = 0,
    ERROR_INVALID_PARAM = 1,
    ERROR_DEVICE_NOT_FOUND = 2,
    ERROR_WRONG_IMAGE = 3,
    ERROR_NOT_OPEN = 4
}

/// <summary>Device models; AUTO is 0xFF as FingerprintService's comment gives it.</summary>
public enum SGFPMDeviceName
{
    DEV_SG400 = 1,
    DEV_AUTO = 0xFF
}

public enum SGFPMTemplateFormat
{
    ISO19794
}

/// <summary>Finger position details; the kiosk passes none.</summary>
public class SGFPMFingerInfo
{
}

public class SGFPMDeviceInfoParam
{
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public byte[] DeviceSN { get; set; } = [];
}

public class SGFingerPrintManager : IDisposable
{
    public const string ImageFolderVariable = "NORVIVIK_SCANNER_IMAGES";
    private const int DefaultWidth = 260;
    private const int DefaultHeight = 300;
    private const int MaxMinutiae = 60;
    private const int BlockSize = 20;

    private bool _isOpen;
    private int _width = DefaultWidth;
    private int _height = DefaultHeight;
    private int _lastQuality;

    public int NumberOfDevice { get; private set; }

    private static string? DeviceFolder
    {
        get
        {
            string? folder = Environment.GetEnvironmentVariable(ImageFolderVariable);
            return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : null;
        }
    }

    public int EnumerateDevice()
    {
        NumberOfDevice = DeviceFolder == null ? 0 : 1;
        return (int)SGFPMError.ERROR_NONE;
    }

    public int Init(SGFPMDeviceName deviceName)
    {
        return DeviceFolder == null ? (int)SGFPMError.ERROR_DEVICE_NOT_FOUND : (int)SGFPMError.ERROR_NONE;
    }

    public int OpenDevice(int port)
    {
        if (DeviceFolder == null)
        {
            return (int)SGFPMError.ERROR_DEVICE_NOT_FOUND;
        }

        _isOpen = true;
        return (int)SGFPMError.ERROR_NONE;
    }

    public int CloseDevice()
    {
        _isOpen = false;
        return (int)SGFPMError.ERROR_NONE;
    }

    public int GetDeviceInfo(SGFPMDeviceInfoParam info)
    {
        string? folder = DeviceFolder;
        if (!_isOpen || folder == null)
        {
            return (int)SGFPMError.ERROR_DEVICE_NOT_FOUND;
        }

        info.ImageWidth = _width;
        info.ImageHeight = _height;
        // In this stub the serial number is built from the image folder's name, whereas the SDK
        // reports the connected scanner's own serial number.
        info.DeviceSN = Encoding.ASCII.GetBytes("FOLDER-" + Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)));
        return (int)SGFPMError.ERROR_NONE;
    }

    /// <summary>Templates are always ISO 19794-2 style records.</summary>
    public int SetTemplateFormat(SGFPMTemplateFormat format) => (int)SGFPMError.ERROR_NONE;

    /// <summary>Header (24) + finger view header (4) + minutiae (6 each) + extended length (2).</summary>
    public int GetMaxTemplateSize(ref int size)
    {
        size = 24 + 4 + MaxMinutiae * 6 + 2;
        return (int)SGFPMError.ERROR_NONE;
    }

    /// <summary>
    /// The flag is ignored in this stub; in the SecuGen SDK it turns the scanner's automatic
    /// brightness adjustment during capture on or off.
    /// </summary>
    public int EnableSmartCapture(bool enable) => (int)SGFPMError.ERROR_NONE;

    public int BeginGetImage() => _isOpen ? (int)SGFPMError.ERROR_NONE : (int)SGFPMError.ERROR_NOT_OPEN;

    public int EndGetImage() => (int)SGFPMError.ERROR_NONE;

    /// <summary>Takes the next waiting image into the buffer.</summary>
    public int GetImage(byte[] buffer)
    {
        string? folder = DeviceFolder;
        if (!_isOpen || folder == null)
        {
            return (int)SGFPMError.ERROR_DEVICE_NOT_FOUND;
        }

        string? next = Directory.GetFiles(folder, "*.pgm").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        if (next == null)
        {
            return (int)SGFPMError.ERROR_WRONG_IMAGE;
        }

        byte[] file = File.ReadAllBytes(next);
        File.Delete(next);

        if (!TryReadPgm(file, out int width, out int height, out int offset) ||
            width != _width || height != _height || buffer.Length < width * height)
        {
            return (int)SGFPMError.ERROR_WRONG_IMAGE;
        }

        Array.Copy(file, offset, buffer, 0, width * height);
        _lastQuality = ComputeQuality(buffer, width * height);
        return (int)SGFPMError.ERROR_NONE;
    }

    public int GetLastImageQuality(ref int quality)
    {
        quality = _lastQuality;
        return (int)SGFPMError.ERROR_NONE;
    }

    public int GetImageQuality(int width, int height, byte[] image, ref int quality)
    {
        if (image.Length < width * height)
        {
            return (int)SGFPMError.ERROR_INVALID_PARAM;
        }

        quality = ComputeQuality(image, width * height);
        return (int)SGFPMError.ERROR_NONE;
    }

    /// <summary>
    /// Writes an ISO 19794-2 style record: a "FMR" header whose total length sits big-endian in
    /// bytes 8-11, one finger view, and one minutia for every dark, contrasted block of the image.
    /// </summary>
    public int CreateTemplate(SGFPMFingerInfo? fingerInfo, byte[] image, byte[] template)
    {
        int pixelCount = _width * _height;
        if (image.Length < pixelCount)
        {
            return (int)SGFPMError.ERROR_INVALID_PARAM;
        }

        double globalMean = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            globalMean += image[i];
        }

        globalMean /= pixelCount;

        var minutiae = new List<byte[]>();
        for (int top = 0; top + BlockSize <= _height && minutiae.Count < MaxMinutiae; top += BlockSize)
        {
            for (int left = 0; left + BlockSize <= _width && minutiae.Count < MaxMinutiae; left += BlockSize)
            {
                int sum = 0, min = 255, max = 0;
                for (int y = top; y < top + BlockSize; y++)
                {
                    for (int x = left; x < left + BlockSize; x++)
                    {
                        int value = image[y * _width + x];
                        sum += value;
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }
                }

                if (sum / (double)(BlockSize * BlockSize) >= globalMean || max - min < 32)
                {
                    continue;
                }

                int centreX = left + BlockSize / 2, centreY = top + BlockSize / 2;
                var minutia = new byte[6];
                BinaryPrimitives.WriteUInt16BigEndian(minutia, (ushort)(0x4000 | centreX));
                BinaryPrimitives.WriteUInt16BigEndian(minutia.AsSpan(2), (ushort)centreY);
                minutia[4] = (byte)(sum % 180);
                minutia[5] = (byte)((max - min) * 100 / 255);
                minutiae.Add(minutia);
            }
        }

        int length = 24 + 4 + minutiae.Count * 6 + 2;
        if (template.Length < length)
        {
            return (int)SGFPMError.ERROR_INVALID_PARAM;
        }

        Array.Clear(template);
        Encoding.ASCII.GetBytes("FMR\0 20\0").CopyTo(template, 0);
        BinaryPrimitives.WriteInt32BigEndian(template.AsSpan(8), length);
        BinaryPrimitives.WriteUInt16BigEndian(template.AsSpan(14), (ushort)_width);
        BinaryPrimitives.WriteUInt16BigEndian(template.AsSpan(16), (ushort)_height);
        BinaryPrimitives.WriteUInt16BigEndian(template.AsSpan(18), 197);
        BinaryPrimitives.WriteUInt16BigEndian(template.AsSpan(20), 197);
        template[22] = 1;
        template[24] = 2;
        template[26] = (byte)ComputeQuality(image, pixelCount);
        template[27] = (byte)minutiae.Count;
        for (int i = 0; i < minutiae.Count; i++)
        {
            minutiae[i].CopyTo(template, 28 + i * 6);
        }

        return (int)SGFPMError.ERROR_NONE;
    }

    public void Dispose()
    {
        _isOpen = false;
    }

    /// <summary>Contrast of the image: its standard deviation, scaled so 64 grey levels give 100.</summary>
    private static int ComputeQuality(byte[] image, int pixelCount)
    {
        double mean = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            mean += image[i];
        }

        mean /= pixelCount;
        double variance = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            variance += (image[i] - mean) * (image[i] - mean);
        }

        double deviation = Math.Sqrt(variance / pixelCount);
        return (int)Math.Min(100, Math.Round(deviation * 100 / 64));
    }

    /// <summary>Reads the header of a binary PGM with a maximum value of 255.</summary>
    private static bool TryReadPgm(byte[] file, out int width, out int height, out int offset)
    {
        width = height = offset = 0;
        var fields = new List<string>();
        int position = 0;
        while (fields.Count < 4 && position < file.Length)
        {
            if (file[position] == '#')
            {
                while (position < file.Length && file[position] != '\n') position++;
                continue;
            }

            if (char.IsWhiteSpace((char)file[position]))
            {
                position++;
                continue;
            }

            int start = position;
            while (position < file.Length && !char.IsWhiteSpace((char)file[position])) position++;
            fields.Add(Encoding.ASCII.GetString(file, start, position - start));
        }

        offset = position + 1;
        return fields.Count == 4 && fields[0] == "P5" && fields[3] == "255" &&
               int.TryParse(fields[1], out width) && int.TryParse(fields[2], out height) &&
               file.Length >= offset + width * height;
    }
}
