/*
 * Builds and parses the JSON messages of a live transcription session. CreateSetup checks the
 * vocabulary, resume-handle and silence limits before serializing the setup. Audio frames, stream
 * end and the input PCM format are delegated to GeminiTranslationProtocol. Parse turns one server
 * message into an ordered event list: setup complete, resume handle, interim text, final text,
 * then go-away. An error field short-circuits the list to a single remote-error event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LiveTranslate.Core;
namespace LiveTranslate.Providers.Gemini;
public abstract record GeminiTranscriptionEvent;
public sealed record GeminiTranscriptionSetupComplete:GeminiTranscriptionEvent;
public sealed record GeminiTranscriptionText(string Text,bool IsFinal):GeminiTranscriptionEvent;
public sealed record GeminiTranscriptionRemoteError(int?Code):GeminiTranscriptionEvent;
public sealed record GeminiTranscriptionGoAway:GeminiTranscriptionEvent;
public sealed record GeminiTranscriptionResumeHandle(string?Handle):GeminiTranscriptionEvent;
public static class GeminiTranscriptionProtocol
{
    public const string Model="gemini-3.5-transcribe-live";
    public const int MaximumCustomVocabularyItems=1000;
    public const int MaximumCustomVocabularyItemLength=160;
    public static PcmFormat InputFormat=>GeminiTranslationProtocol.InputFormat;
    public static byte[] CreateSetup(TranscriptionSetup setup,string?resumeHandle=null)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // Exactly 1000 items are accepted and 1001 are rejected. A single blank entry, or one
        // longer than 160 characters, rejects the whole setup.
        if(setup.CustomVocabulary.Count>MaximumCustomVocabularyItems||setup.CustomVocabulary.Any(value=>string.IsNullOrWhiteSpace(value)||value.Length>MaximumCustomVocabularyItemLength))throw new ArgumentException("Custom vocabulary vượt giới hạn của provider.",nameof(setup));
        if(resumeHandle is not null&&resumeHandle.Length>4096)throw new ArgumentException("Resume handle quá dài.",nameof(resumeHandle));
        // The bounds are inclusive, so 100 and 2000 pass and 99 throws.
        if(setup.AutomaticEndSilenceMilliseconds is int silence&&silence is<100 or>2000)throw new ArgumentOutOfRangeException(nameof(setup),"Automatic end silence must be between100and2000ms.");
        // With no handle, sessionResumption is an empty object. With a blank source language,
        // languageCodes is an empty array.
        var raw=JsonSerializer.SerializeToUtf8Bytes(new{setup=new{model="models/"+Model,sessionResumption=resumeHandle is null?(object)new{}:new{handle=resumeHandle},generationConfig=new{responseModalities=new[]{"TEXT"}},inputAudioTranscription=new{languageCodes=string.IsNullOrWhiteSpace(setup.SourceLanguage)?Array.Empty<string>():new[]{LanguageHint(setup.SourceLanguage)},customVocabulary=setup.CustomVocabulary.ToArray(),transcriptHandling="VERBATIM"}}});
        if(setup.AutomaticEndSilenceMilliseconds is not int value)return raw;
        // The setup is reparsed as a JsonNode so realtimeInputConfig is added only when a silence
        // value exists. For example, 500 adds disabled false and silenceDurationMs 500.
        var root=System.Text.Json.Nodes.JsonNode.Parse(raw)!.AsObject();
        root["setup"]!["realtimeInputConfig"]=new System.Text.Json.Nodes.JsonObject{["automaticActivityDetection"]=new System.Text.Json.Nodes.JsonObject{["disabled"]=false,["silenceDurationMs"]=value}};
        return JsonSerializer.SerializeToUtf8Bytes(root);
    }
    public static byte[]CreateAudioInput(AudioFrame frame)=>GeminiTranslationProtocol.CreateAudioInput(frame);
    public static byte[]CreateAudioStreamEnd()=>GeminiTranslationProtocol.CreateAudioStreamEnd();
    public static IReadOnlyList<GeminiTranscriptionEvent>Parse(ReadOnlyMemory<byte>message)
    {
        // The 2 MiB limit is checked before any JSON parsing.
        if(message.Length>2_097_152)throw new GeminiProtocolException("Thông điệp transcription vượt giới hạn.");
        // GeminiProtocolException thrown inside this try is not matched by the catch filter, so it
        // keeps its own message.
        try{using var document=JsonDocument.Parse(message,new JsonDocumentOptions{MaxDepth=32});var root=document.RootElement;if(root.ValueKind!=JsonValueKind.Object)throw new GeminiProtocolException("Thông điệp transcription không hợp lệ.");var events=new List<GeminiTranscriptionEvent>();
            // A code that is not a 32-bit integer, such as a string, yields Code null.
            if(root.TryGetProperty("error",out var error))return[new GeminiTranscriptionRemoteError(error.TryGetProperty("code",out var code)&&code.TryGetInt32(out var value)?value:null)];
            if(root.TryGetProperty("setupComplete",out _))events.Add(new GeminiTranscriptionSetupComplete());
            // A handle is taken only when resumable is missing or true and newHandle exists.
            // Otherwise a ResumeHandle(null) event is still added. A non-boolean resumable throws
            // InvalidOperationException, which the catch turns into a protocol error.
            if(root.TryGetProperty("sessionResumptionUpdate",out var update)){var handle=(!update.TryGetProperty("resumable",out var resumable)||resumable.GetBoolean())&&update.TryGetProperty("newHandle",out var next)?next.GetString():null;if(handle?.Length>4096)throw new GeminiProtocolException("Resume handle vượt giới hạn.");events.Add(new GeminiTranscriptionResumeHandle(handle));}
            // When both transcriptions are present, the interim one is added before the final one.
            if(root.TryGetProperty("serverContent",out var content)){AddText(content,"interimInputTranscription",false,events);AddText(content,"inputTranscription",true,events);}
            if(root.TryGetProperty("goAway",out _))events.Add(new GeminiTranscriptionGoAway());return events;}catch(Exception ex)when(ex is JsonException or InvalidOperationException or FormatException){throw new GeminiProtocolException("Không đọc được thông điệp transcription.");}
    }
    private static void AddText(JsonElement content,string field,bool final,List<GeminiTranscriptionEvent>events)
    {
        // A missing field, a missing text property or a null text is skipped silently.
        if(!content.TryGetProperty(field,out var value)||!value.TryGetProperty("text",out var textElement)||textElement.GetString()is not{}text)return;
        // The length limit runs before the whitespace check, so an overlong whitespace-only text
        // still throws.
        if(text.Length>16384)throw new GeminiProtocolException("Transcript vượt giới hạn.");
        if(!string.IsNullOrWhiteSpace(text))events.Add(new GeminiTranscriptionText(text,final));
    }
    /// <summary>
    /// Falls back to the raw code when the catalog has no entry or no transcription code for it.
    /// </summary>
    private static string LanguageHint(string language)=>SupportedLanguageCatalog.ByCode(language)?.TranscriptionCode??language;
}
