/*
 * Validates a RIFF/WAVE buffer and returns a copy of its data chunk. Chunks are walked from offset
 * 12, and each declared size must fit in the remaining bytes. A fmt chunk describing PCM mono
 * 24000 Hz 16-bit must come before data, and any other chunks are skipped.
 */
using System.Buffers.Binary;
using System.IO;

namespace LiveTranslate.Infrastructure;

/// <summary>Extracts only PCM data after validating every WAV chunk boundary.</summary>
public static class WavePcm24k
{
    public static byte[] Extract(ReadOnlySpan<byte> wav)
    {
        // The RIFF size field at offset 4 is not checked.
        if (wav.Length < 44 || !wav[..4].SequenceEqual("RIFF"u8) || !wav.Slice(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Âm thanh không phải WAV hợp lệ.");
        bool seenFormat = false;
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var id = wav.Slice(offset, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(wav.Slice(offset + 4, 4));
            var payload = offset + 8;
            // Comparing as uint against the remaining length avoids overflow when a header
            // declares a huge size.
            if (size > (uint)wav.Length - payload) throw new InvalidDataException("WAV bị cắt hoặc sai kích thước.");
            if (id.SequenceEqual("fmt "u8))
            {
                // This checks format tag 1, one channel, 24000 Hz, and 16 bits at payload offset
                // 14. Byte rate and block align are not checked.
                if (size < 16 ||
                    BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(payload, 2)) != 1 ||
                    BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(payload + 2, 2)) != 1 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(wav.Slice(payload + 4, 4)) != 24_000 ||
                    BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(payload + 14, 2)) != 16)
                    throw new InvalidDataException("WAV không phải PCM mono 24 kHz 16 bit.");
                seenFormat = true;
            }
            if (id.SequenceEqual("data"u8))
            {
                // An odd length cannot hold whole 16-bit samples.
                if (!seenFormat || size == 0 || size % 2 != 0) throw new InvalidDataException("WAV thiếu định dạng hoặc dữ liệu PCM.");
                return wav.Slice(payload, (int)size).ToArray();
            }
            // Odd-sized chunks carry one pad byte: size 5 at offset 12 moves to 26.
            offset = checked(payload + (int)size + ((int)size & 1));
        }
        throw new InvalidDataException("WAV không có dữ liệu PCM.");
    }
}
