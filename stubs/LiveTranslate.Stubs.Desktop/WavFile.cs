// Stand-in support for the WAV-file audio devices that replace WASAPI endpoints: reads the header of
// an input WAV and writes what an output plays into a WAV file. Only the two encodings Core's
// PcmFormat has are read and written (16-bit PCM and 32-bit float); nothing is converted here.
using System.Buffers.Binary;
using LiveTranslate.Core;

namespace LiveTranslate.Stubs.Desktop;

internal static class WavFile
{
    private const ushort Pcm = 1, IeeeFloat = 3, Extensible = 0xFFFE;

    /// <summary>
    /// Reads the RIFF header and leaves the stream at the first sample. The data length is cut to
    /// what the file really holds (streamed WAVs often carry a placeholder size) and to whole
    /// sample frames.
    /// </summary>
    internal static (PcmFormat Format, long DataLength) ReadHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[12];
        stream.ReadExactly(header);
        if (!header[..4].SequenceEqual("RIFF"u8) || !header[8..].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a RIFF/WAVE file.");
        PcmFormat? format = null;
        Span<byte> chunk = stackalloc byte[8];
        while (true)
        {
            stream.ReadExactly(chunk);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (chunk[..4].SequenceEqual("fmt "u8))
            {
                if (size is < 16 or > 256) throw new InvalidDataException("Invalid fmt chunk.");
                var fmt = new byte[size + (size & 1)];
                stream.ReadExactly(fmt);
                var tag = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                // WAVE_FORMAT_EXTENSIBLE names the real encoding in the first two bytes of its
                // sub-format GUID.
                if (tag == Extensible && size >= 40) tag = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
                var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                var rate = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(4));
                var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                format = (tag, bits) switch
                {
                    (Pcm, 16) => new PcmFormat(rate, channels, PcmEncoding.Signed16LittleEndian),
                    (IeeeFloat, 32) => new PcmFormat(rate, channels, PcmEncoding.Float32LittleEndian),
                    _ => throw new InvalidDataException(
                        $"WAV encoding {tag} with {bits} bits is not supported; use 16-bit PCM or 32-bit float."),
                };
                format.Validate();
            }
            else if (chunk[..4].SequenceEqual("data"u8))
            {
                if (format is null) throw new InvalidDataException("The data chunk comes before the fmt chunk.");
                var length = Math.Min(size, stream.Length - stream.Position);
                return (format, length - length % format.BlockAlign);
            }
            else
            {
                // Chunks are word aligned, so an odd size is followed by one pad byte.
                stream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
    }

    /// <summary>Writes PCM as it arrives; the RIFF and data sizes are filled in on Dispose.</summary>
    internal sealed class Writer : IDisposable
    {
        private readonly FileStream stream;
        private long dataLength;
        private bool disposed;

        public string Path { get; }

        public Writer(string path, PcmFormat format)
        {
            Path = path;
            stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            var header = new byte[44];
            "RIFF"u8.CopyTo(header);
            "WAVE"u8.CopyTo(header.AsSpan(8));
            "fmt "u8.CopyTo(header.AsSpan(12));
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20),
                format.Encoding == PcmEncoding.Float32LittleEndian ? IeeeFloat : Pcm);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), (ushort)format.Channels);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), format.SampleRate);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), format.SampleRate * format.BlockAlign);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), (ushort)format.BlockAlign);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), (ushort)(format.BytesPerSample * 8));
            "data"u8.CopyTo(header.AsSpan(36));
            stream.Write(header);
        }

        public void Write(ReadOnlySpan<byte> pcm)
        {
            stream.Write(pcm);
            dataLength += pcm.Length;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            using (stream)
            {
                // Sizes above the 4 GiB RIFF limit are capped; the samples stay in the file.
                Span<byte> size = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)Math.Min(uint.MaxValue, dataLength + 36));
                stream.Position = 4;
                stream.Write(size);
                BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)Math.Min(uint.MaxValue - 36, dataLength));
                stream.Position = 40;
                stream.Write(size);
            }
        }
    }
}
