/*
 * Declares an abstraction for a duplex ASIO driver and a statistics struct for a native echo
 * processor.
 */
using System.Runtime.InteropServices;

namespace LiveTranslate.Audio.Windows;

internal interface IAsioDuplexDriver : IDisposable
{
    AsioDriverInfo Info { get; }
    event Action<Exception>? Failed;
    void Initialize(NAudio.Wave.IWaveProvider output, Action<float[], int> input);
    void Start();
    void Stop();
}
/// <summary>
/// Sequential layout with 8-byte packing fixes every field's offset, so fields may not be reordered
/// or resized without changing the native side too.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct WebRtcNativeStatsV1
{
    public uint SizeBytes, AbiVersion, Present, Reserved;
    public double EchoReturnLoss, EchoReturnLossEnhancement, DivergentFilterFraction, ResidualEchoLikelihood, ResidualEchoLikelihoodRecentMax;
    public int DelayMedianMs, DelayStandardDeviationMs, DelayMs, VoiceDetected;
}
