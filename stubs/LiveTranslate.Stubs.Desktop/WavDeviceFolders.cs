// Stand-in for the Windows audio endpoints (WASAPI) on systems without them: the folders under the
// data folder that hold the WAV-file devices, and the endpoint ids that name them.
//   <data folder>/audio-devices/inputs/*.wav     each file is one capture endpoint
//   <data folder>/audio-devices/outputs/<name>/  each folder is one render endpoint; every opened
//                                                output writes a new WAV file into it
using LiveTranslate.Core;

namespace LiveTranslate.Stubs.Desktop;

internal static class WavDeviceFolders
{
    private const string InputPrefix = "wav-in:";
    private const string OutputPrefix = "wav-out:";
    private const string DefaultOutput = "Speakers";

    internal static string Inputs(string dataFolder) => Path.Combine(dataFolder, "audio-devices", "inputs");
    internal static string Outputs(string dataFolder) => Path.Combine(dataFolder, "audio-devices", "outputs");

    /// <summary>
    /// Lists the inputs and outputs as they are on disk now. Unless create is false, both folders are
    /// created when missing, and an outputs folder without any device folder gets a "Speakers" one,
    /// so there is always an output to choose. A WAV file whose encoding cannot be read is listed as
    /// inactive.
    /// </summary>
    internal static IReadOnlyList<AudioEndpoint> Enumerate(string dataFolder, bool create = true)
    {
        var inputs = new DirectoryInfo(Inputs(dataFolder));
        var outputs = new DirectoryInfo(Outputs(dataFolder));
        if (create)
        {
            inputs.Create();
            outputs.Create();
            if (!outputs.EnumerateDirectories().Any()) outputs.CreateSubdirectory(DefaultOutput);
        }
        var endpoints = new List<AudioEndpoint>();
        var caseInsensitive = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var file in inputs.EnumerateFiles("*.wav", caseInsensitive).OrderBy(file => file.Name, StringComparer.Ordinal))
        {
            bool active;
            try
            {
                using var stream = file.OpenRead();
                WavFile.ReadHeader(stream);
                active = true;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                or ArgumentException)
            {
                active = false;
            }
            endpoints.Add(new AudioEndpoint(InputPrefix + file.Name,
                Path.GetFileNameWithoutExtension(file.Name) + " (WAV)", true, active));
        }
        foreach (var folder in outputs.EnumerateDirectories().OrderBy(folder => folder.Name, StringComparer.Ordinal))
            endpoints.Add(new AudioEndpoint(OutputPrefix + folder.Name, folder.Name + " (WAV)", false, true));
        return endpoints;
    }

    internal static string InputFile(string dataFolder, string endpointId)
    {
        var path = Path.Combine(Inputs(dataFolder), Name(endpointId, InputPrefix));
        return File.Exists(path) ? path : throw new IOException($"The WAV input '{endpointId}' does not exist.");
    }

    internal static string OutputFolder(string dataFolder, string endpointId)
    {
        var path = Path.Combine(Outputs(dataFolder), Name(endpointId, OutputPrefix));
        return Directory.Exists(path) ? path : throw new IOException($"The WAV output '{endpointId}' does not exist.");
    }

    /// <summary>
    /// The part after the prefix must be a bare file or folder name, so an id cannot reach outside
    /// its folder.
    /// </summary>
    private static string Name(string endpointId, string prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        var name = endpointId.StartsWith(prefix, StringComparison.Ordinal) ? endpointId[prefix.Length..] : "";
        if (name.Length == 0 || name is "." or ".." || Path.GetFileName(name) != name)
            throw new ArgumentException($"'{endpointId}' is not a WAV device id.", nameof(endpointId));
        return name;
    }
}
