/*
 * Opens a native loopback capture for one target. It activates a client and wraps it, together
 * with a lifetime built from the target's id and start ticks, in a wave-in. If activation fails or
 * cancellation is requested, the client and lifetime are disposed. A failed cleanup is raised as
 * uncertain with both errors; otherwise the original error is rethrown.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

public sealed partial class WindowsProcessLoopbackCatalog
{
    private static async Task<NAudio.Wave.IWaveIn> OpenNativeAsync(
        WindowsProcessLoopbackRequest request,
        WindowsAudioApplication target,
        CancellationToken token)
    {
        var lifetime = new WindowsProcessLoopbackLifetime(target.ProcessId, target.StartTimeUtcTicks);
        IProcessLoopbackClient? client = null;
        try
        {
            client = await ProcessLoopbackActivation.OpenAsync(request, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var source = new ProcessLoopbackWaveIn(client, lifetime);
            // Clearing the local hands ownership to the wave-in, so a later failure cannot dispose
            // a client the returned source now owns.
            client = null;
            return source;
        }
        catch (Exception error)
        {
            try
            {
                try
                {
                    client?.Dispose();
                }
                finally { lifetime.Dispose(); }
            }
            catch (Exception cleanup)
            {
                throw new AudioInputCleanupUncertainException("Không xác nhận đóng nguồn âm thanh Windows sau lỗi khởi tạo.", new AggregateException(error, cleanup));
            }
            throw;
        }
    }
}
