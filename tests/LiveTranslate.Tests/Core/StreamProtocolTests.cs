/*
 * Round-trips frames through the two stream protocols over a MemoryStream: each test writes frames
 * with WriteAsync, rewinds, and reads them back with ReadAsync drained by Collect. The theory
 * feeds hand-built byte sequences to either reader. It checks that a stream cut short raises
 * EndOfStreamException and that any other malformed input raises InvalidDataException.
 */
using System.Text;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class StreamProtocolTests
{
    /// <summary>
    /// Drains an async frame sequence into a list, so an exception from a reader surfaces when the
    /// returned task is awaited.
    /// </summary>
    private static async Task<List<T>> Collect<T>(IAsyncEnumerable<T> frames)
    {
        var result = new List<T>();
        await foreach (var frame in frames) result.Add(frame);
        return result;
    }

    [Fact]
    public async Task Tts_frames_round_trip_in_order()
    {
        using var stream = new MemoryStream();
        await TtsStreamProtocol.WriteAsync(stream, TtsStreamFrameKind.Start, "{}"u8.ToArray(), default);
        await TtsStreamProtocol.WriteAsync(stream, TtsStreamFrameKind.Audio, TtsStreamProtocol.Audio(0, new byte[] { 1, 2, 3, 4 }), default);
        await TtsStreamProtocol.WriteAsync(stream, TtsStreamFrameKind.Complete, TtsStreamProtocol.Complete(1, 4), default);
        // Without rewinding, the reader would start at the end of the written data and find no
        // frames.
        stream.Position = 0;

        var frames = await Collect(TtsStreamProtocol.ReadAsync(stream, default));

        Assert.Equal(new[] { TtsStreamFrameKind.Start, TtsStreamFrameKind.Audio, TtsStreamFrameKind.Complete }, frames.Select(f => f.Kind));
        // Audio(0, ...) puts four bytes ahead of the samples; with 0 they are all zero, giving
        // 0,0,0,0 followed by 1,2,3,4.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 2, 3, 4 }, frames[1].Payload);
        // Complete(1, 4) encodes its two values into a 12-byte payload.
        Assert.Equal(12, frames[2].Payload!.Length);
    }

    [Fact]
    public async Task Contextual_text_stream_yields_first_text_then_the_completed_response_and_stops()
    {
        using var stream = new MemoryStream();
        await ContextualTextStreamProtocol.WriteAsync(stream, ContextualTextFrameKind.FirstText, new byte[] { 1 }, default);
        await ContextualTextStreamProtocol.WriteAsync(stream, ContextualTextFrameKind.Complete, "Xin chào"u8.ToArray(), default);
        // This Error frame follows Complete, so the expected kinds below hold only if the reader
        // stops after the completed response and never reads it.
        await ContextualTextStreamProtocol.WriteAsync(stream, ContextualTextFrameKind.Error, "ignored"u8.ToArray(), default);
        stream.Position = 0;

        var frames = await Collect(ContextualTextStreamProtocol.ReadAsync(stream, default));

        Assert.Equal(new[] { ContextualTextFrameKind.FirstText, ContextualTextFrameKind.Complete }, frames.Select(f => f.Kind));
        Assert.Equal("Xin chào", Encoding.UTF8.GetString(frames[1].Payload));
    }

    /// <summary>
    /// Rows marked as truncated end in the middle of a frame. Every other row is complete but
    /// breaks a rule of the format, such as the kind, the length, the version or the order of
    /// frames.
    /// </summary>
    [Theory]
    [InlineData(true, new byte[] { 9, 4, 0, 0, 0, 1, 2, 3, 4 }, false)]               // unknown kind
    [InlineData(true, new byte[] { 1, 0x88, 0x13, 0, 0 }, false)]                     // 5000-byte metadata frame
    [InlineData(true, new byte[] { 2, 0xFF, 0xFF, 0xFF, 0xFF }, false)]               // negative length
    [InlineData(true, new byte[] { 2, 8, 0, 0, 0, 1, 2, 3 }, true)]                   // truncated audio
    [InlineData(false, new byte[] { 1, 1, 0, 0, 0, 2 }, false)]                       // unsupported version
    [InlineData(false, new byte[] { 1, 1, 0, 0, 0, 1, 1, 1, 0, 0, 0, 1 }, false)]     // second first-text
    [InlineData(false, new byte[] { 1, 2, 0, 0, 0, 1, 1 }, false)]                    // first-text longer than one byte
    [InlineData(false, new byte[] { 1, 1, 0, 0, 0, 1 }, true)]                        // ends before the response
    public async Task Readers_refuse_malformed_or_truncated_frames(bool tts, byte[] bytes, bool truncated)
    {
        using var stream = new MemoryStream(bytes);
        // Record.ExceptionAsync returns null when nothing is thrown, and Assert.IsType then fails;
        // the cast to Task lets two Collect calls with different result types share one
        // conditional.
        var error = await Record.ExceptionAsync(() => tts
            ? (Task)Collect(TtsStreamProtocol.ReadAsync(stream, default))
            : Collect(ContextualTextStreamProtocol.ReadAsync(stream, default)));
        Assert.IsType(truncated ? typeof(EndOfStreamException) : typeof(InvalidDataException), error);
    }
}
