/*
 * Serialises all driver and mixer work onto one background STA thread that runs queued actions in
 * order. Invoke queues a function and blocks for its result, or runs it inline when already on
 * that thread. Post queues fire-and-forget actions whose exceptions are swallowed. GetMixer
 * creates one AsioMixer per driver name on demand and shares it among capture and playback
 * channels. CloseUnused disposes and removes a mixer once it has no leases. Drivers whose creation
 * or disposal threw are recorded in poisonedDrivers, then skipped when listing and refused when
 * opening, for the manager's lifetime.
 */
using System.Collections.Concurrent;
using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Owns every COM/ASIO object on one long-lived STA thread.
/// </summary>
internal sealed class AsioDeviceManager : IDisposable
{
    /// <summary>
    /// Lazy builds the process-wide instance once, on first use, over NAudio's driver name list.
    /// </summary>
    private static readonly Lazy<AsioDeviceManager> shared = new(() =>
        new AsioDeviceManager(AsioOut.GetDriverNames, name => new NAudioAsioDriver(name)));
    private readonly Func<string[]> names;
    private readonly Func<string, IAsioDuplexDriver> create;
    private readonly BlockingCollection<Action> commands = new();
    /// <summary>
    /// Both dictionaries use ordinal driver-name keys. Every path that reads or changes them runs
    /// inside a command on the owner thread.
    /// </summary>
    private readonly Dictionary<string, AsioMixer> mixers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Exception> poisonedDrivers = new(StringComparer.Ordinal);
    private readonly Thread thread;
    private bool disposed;

    public static AsioDeviceManager Shared => shared.Value;

    internal AsioDeviceManager(Func<string[]> names, Func<string, IAsioDuplexDriver> create)
    {
        this.names = names; this.create = create;
        // The loop ends only after CompleteAdding has been called and the queue is empty.
        thread = new Thread(() => { foreach (var action in commands.GetConsumingEnumerable()) action(); })
        { IsBackground = true, Name = "LiveTranslate ASIO driver owner" };
        // The apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal T Invoke<T>(Func<T> action)
    {
        // Running inline avoids deadlock when a command on the owner thread calls Invoke again.
        if (ReferenceEquals(Thread.CurrentThread, thread)) return action();
        // Adding after CompleteAdding makes BlockingCollection.Add throw
        // InvalidOperationException, so this check comes first.
        ObjectDisposedException.ThrowIf(commands.IsAddingCompleted, this);
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        commands.Add(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception error) { completion.SetException(error); }
        });
        // Blocks the caller until the command has run, and rethrows the action's exception here.
        return completion.Task.GetAwaiter().GetResult();
    }

    internal void Post(Action action)
    {
        // Actions are dropped silently after shutdown. The catch below covers CompleteAdding
        // happening between the check and Add.
        if (commands.IsAddingCompleted) return;
        try { commands.Add(() => { try { action(); } catch { } }); }
        catch (InvalidOperationException) { }
    }

    public IReadOnlyList<AudioEndpoint> Enumerate() => Invoke(() =>
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var endpoints = new List<AudioEndpoint>();
        string[] drivers;
        // If the driver names cannot be read, an empty list is returned.
        try { drivers = names(); } catch { return endpoints; }
        foreach (var driver in drivers.Distinct(StringComparer.Ordinal))
        {
            if (poisonedDrivers.ContainsKey(driver)) continue;
            try
            {
                AsioDriverInfo info;
                if (mixers.TryGetValue(driver, out var opened))
                {
                    // An opened mixer supplies its info instead of the driver being opened a
                    // second time. Mixers that have failed are left out.
                    if (opened.Failure != null) continue;
                    info = opened.Info;
                }
                else
                {
                    // A driver that is not open is opened briefly to read its channel names. If
                    // closing it fails, the driver is poisoned and the outer catch skips it.
                    var temporary = CreateDriver(driver);
                    try { info = temporary.Info; }
                    finally
                    {
                        try { temporary.Dispose(); }
                        catch (Exception error) { poisonedDrivers[driver] = error; throw; }
                    }
                }
                // Mono inputs come first, then mono outputs, then overlapping adjacent stereo
                // pairs. For example, 4 inputs give the pairs 1/2, 2/3 and 3/4.
                for (var i = 0; i < info.Inputs.Length; i++)
                    endpoints.Add(new AudioEndpoint(
                        new AsioChannelEndpoint(driver, true, i).Id,
                        $"ASIO · {driver} · Đầu vào {i + 1} ({info.Inputs[i]})", true, true));
                for (var o = 0; o < info.Outputs.Length; o++)
                    endpoints.Add(new AudioEndpoint(
                        new AsioChannelEndpoint(driver, false, o).Id,
                        $"ASIO · {driver} · Đầu ra {o + 1} ({info.Outputs[o]})", false, true));
                for (var i = 0; i + 1 < info.Inputs.Length; i++)
                    endpoints.Add(new AudioEndpoint(
                        new AsioChannelEndpoint(driver, true, i, 2).Id,
                        $"ASIO · {driver} · Đầu vào {i + 1}/{i + 2} · Stereo ({info.Inputs[i]} / {info.Inputs[i + 1]})", true, true));
                for (var o = 0; o + 1 < info.Outputs.Length; o++)
                    endpoints.Add(new AudioEndpoint(
                        new AsioChannelEndpoint(driver, false, o, 2).Id,
                        $"ASIO · {driver} · Đầu ra {o + 1}/{o + 2} · Stereo ({info.Outputs[o]} / {info.Outputs[o + 1]})", false, true));
            }
            catch { }
        }
        return endpoints;
    });

    private AsioMixer GetMixer(AsioChannelEndpoint endpoint)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A poisoned driver is refused, and the exception it recorded is passed on as the inner
        // exception.
        if (poisonedDrivers.TryGetValue(endpoint.Driver, out var poisoned))
            throw new IOException("Driver ASIO chưa đóng an toàn; hãy khởi động lại ứng dụng.", poisoned);
        if (!mixers.TryGetValue(endpoint.Driver, out var mixer))
        {
            // The mixer is added before Initialize so that CloseUnused can remove it if Initialize
            // throws.
            mixer = new AsioMixer(CreateDriver(endpoint.Driver), this);
            mixers.Add(endpoint.Driver, mixer);
            try { mixer.Initialize(); }
            catch (Exception error) { mixer.RecordInitializationFailure(error); CloseUnused(mixer); throw; }
        }
        // A cached mixer that recorded a failure is refused every time.
        if (mixer.Failure != null) throw new IOException("Driver ASIO chưa sẵn sàng hoặc chưa đóng an toàn.", mixer.Failure);
        return mixer;
    }

    private IAsioDuplexDriver CreateDriver(string name)
    {
        // Only AudioInputCleanupUncertainException poisons the name. Other exceptions propagate
        // without being recorded.
        try { return create(name); }
        catch (AudioInputCleanupUncertainException error) { poisonedDrivers[name] = error; throw; }
    }

    public AsioCaptureChannel OpenCapture(AsioChannelEndpoint endpoint) => Invoke(() =>
    {
        if (!endpoint.IsInput) throw new ArgumentException("Cần chọn kênh ASIO đầu vào.");
        var mixer = GetMixer(endpoint);
        // If the channel cannot be opened, the mixer is closed when no other channel holds it.
        try { return mixer.OpenCapture(endpoint.Channel, endpoint.ChannelCount); }
        catch { CloseUnused(mixer); throw; }
    });

    public AsioPlaybackChannel OpenPlayback(AsioChannelEndpoint endpoint) => Invoke(() =>
    {
        if (endpoint.IsInput) throw new ArgumentException("Cần chọn kênh ASIO đầu ra.");
        var mixer = GetMixer(endpoint);
        try { return mixer.OpenPlayback(endpoint.Channel, endpoint.ChannelCount); }
        catch { CloseUnused(mixer); throw; }
    });

    /// <summary>
    /// Detaching and closing run as one command, so no other open can run between them.
    /// </summary>
    internal void Release(AsioMixer mixer, Action detach) => Invoke(() => { detach(); CloseUnused(mixer); return true; });
    private void CloseUnused(AsioMixer mixer)
    {
        if (!mixer.HasLeases)
        {
            mixer.Dispose();
            // The mixer is removed under its Info.Name.
            mixers.Remove(mixer.Info.Name);
        }
    }

    public void Dispose()
    {
        if (commands.IsAddingCompleted) return;
        Invoke(() =>
        {
            if (disposed) return false;
            // Throwing here, before CompleteAdding, leaves the manager running and usable while
            // any channel is still open.
            if (mixers.Values.Any(static mixer => mixer.HasLeases))
                throw new InvalidOperationException("Các kênh ASIO vẫn đang được sử dụng.");
            foreach (var mixer in mixers.Values) mixer.Dispose();
            mixers.Clear();
            disposed = true;
            return true;
        });
        // Once the mixers are closed, the queue is completed and the thread joined. Later Invoke
        // calls throw ObjectDisposedException.
        commands.CompleteAdding();
        thread.Join();
    }
}
