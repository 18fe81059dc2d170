/*
 * Tests for local storage and documents. They cover the settings file with backup recovery and
 * validation, and the per-account workspace repository holding revisioned domain profiles and
 * cached script audio. They also cover the rolling, gzip-compressed diagnostic log with redaction,
 * text extraction from DOCX and PDF, XLSX glossary import as CSV, and transcript export. Each test
 * works inside a TempFolder that its using statement removes. The Docx, Pdf and Xlsx helpers build
 * minimal documents in memory for the extraction tests.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using static LiveTranslate.Tests.Infrastructure.Infra;

namespace LiveTranslate.Tests.Infrastructure;

public sealed class LocalStorageTests
{
    static readonly SavedOutput Output = new(Guid.NewGuid(), "Hall", "English", "en", "endpoint", "Speakers", true, 80, false);

    [Fact]
    public void Settings_live_under_the_data_folder_and_a_damaged_file_falls_back_to_the_backup()
    {
        using var folder = new TempFolder();
        var paths = new LiveTranslateDataPaths(folder.Path);
        Assert.Equal(Path.Combine(folder.Path, "secrets"), paths.Secrets);
        // Even a relative root yields a fully qualified settings path.
        Assert.True(Path.IsPathFullyQualified(new LiveTranslateDataPaths("relative-root").SettingsFile));
        var repository = new JsonSettingsRepository(paths.SettingsFile);
        // On an empty folder Load reports no settings instead of throwing.
        Assert.Null(repository.Load().Settings);

        var first = new ApplicationSettings(1, "vi", null, [Output]);
        repository.Save(first);
        // After two saves the main file holds the second; the recovery at the end returns "vi", so
        // the backup holds the previous save.
        repository.Save(first with { SourceLanguage = "en", SelectedAiProvider = AiProvider.OpenAI });
        var loaded = repository.Load();
        Assert.Equal(("en", AiProvider.OpenAI, false), (loaded.Settings.SourceLanguage, loaded.Settings.SelectedAiProvider, loaded.RecoveredFromBackup));

        // Corrupts only the main file, so Load has to fall back to the backup and set
        // RecoveredFromBackup.
        File.WriteAllText(paths.SettingsFile, "{ broken");
        var recovered = repository.Load();
        Assert.Equal(("vi", true, Output), (recovered.Settings.SourceLanguage, recovered.RecoveredFromBackup, recovered.Settings.Outputs.Single()));
    }

    [Theory]
    [InlineData("schema")]
    [InlineData("provider")]
    [InlineData("duplicate-output")]
    [InlineData("volume")]
    public void Settings_that_fail_validation_are_not_saved(string fault)
    {
        using var folder = new TempFolder();
        // Each case breaks exactly one rule: schema version 2, an out-of-range provider cast from
        // 7, two outputs sharing one Id that differ only by alias, or volume 101.
        var settings = new ApplicationSettings(fault == "schema" ? 2 : 1, "vi", null, fault switch
        {
            "duplicate-output" => [Output, Output with { Alias = "Other" }],
            "volume" => [Output with { Volume = 101 }],
            _ => [Output]
        }, SelectedAiProvider: fault == "provider" ? (AiProvider)7 : AiProvider.Google);
        var repository = new JsonSettingsRepository(Path.Combine(folder.Path, "settings.json"));
        var failure = Record.Exception(() => repository.Save(settings));
        Assert.IsType(fault == "schema" ? typeof(UnsupportedSettingsVersionException) : typeof(InvalidDataException), failure);
        // A rejected save must not leave a settings file behind.
        Assert.False(File.Exists(Path.Combine(folder.Path, "settings.json")));
    }

    /// <summary>
    /// Gives a new Id on every call, with one glossary entry and empty lists elsewhere.
    /// </summary>
    static DomainTranslationProfile Profile() => new(Guid.NewGuid(), "Cardiology", "medical", "vi",
        [new DomainGlossaryEntry(Guid.NewGuid(), "nhịp tim", "heart rate", "en")], [], [], [], [],
        new DomainAdvancedSettings(), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Workspace_saves_domain_profiles_under_revisions_and_refuses_stale_or_deleted_ones()
    {
        using var folder = new TempFolder();
        var repository = new JsonTranslationWorkspaceRepository(folder.Path);
        var profile = Profile();
        var saved = repository.SaveDomainProfile("user-1", profile);
        // Padding around the account id still finds the profile, so the id is trimmed before
        // lookup.
        var loaded = repository.LoadDomainProfiles(" user-1 ").Single();
        Assert.Equal((profile.Id, saved.WorkspaceRevision), (loaded.Id, loaded.WorkspaceRevision));
        // The quality filter excludes this profile.
        Assert.Empty(repository.LoadDomainProfiles("user-1", DomainTranslationQuality.HighAccuracy));

        // Re-saving the record from before the first save is refused; the loaded copy saves once,
        // after which that copy is stale.
        Assert.Throws<InvalidDataException>(() => repository.SaveDomainProfile("user-1", profile));
        repository.SaveDomainProfile("user-1", loaded with { Name = "Cardiology 2" });
        Assert.Throws<InvalidDataException>(() => repository.SaveDomainProfile("user-1", loaded with { Name = "Stale" }));

        // The account's folder is the only directory under the root; its name is not checked.
        var account = Directory.GetDirectories(folder.Path).Single();
        // A corrupt profile file is skipped by the load and reported once through TakeLoadIssues.
        File.WriteAllText(Path.Combine(account, "domain", Guid.NewGuid().ToString("N") + ".json"), "{ broken");
        Assert.Single(repository.LoadDomainProfiles("user-1"));
        Assert.Single(repository.TakeLoadIssues("user-1"));

        // Deleting the profile does not allow the old record to be saved again.
        repository.DeleteDomainProfile("user-1", profile.Id);
        Assert.Throws<InvalidDataException>(() => repository.SaveDomainProfile("user-1", profile));
    }

    [Fact]
    public async Task Script_audio_cache_returns_pcm_only_for_the_exact_key_and_untampered_bytes()
    {
        using var folder = new TempFolder();
        var cache = new JsonTranslationWorkspaceRepository(folder.Path);
        // The key includes script, target, text, voice, provider and format, so changing the voice
        // or the account misses.
        var key = new ScriptAudioCacheKey(Guid.NewGuid(), Guid.NewGuid(), "en", "Hello", 1, "Kore", "google-gemini-tts/1",
            new PcmFormat(24_000, 1, PcmEncoding.Signed16LittleEndian));
        await cache.SaveAsync("user-1", key, Pcm(100, 7), default);

        Assert.Equal(Pcm(100, 7), cache.TryRead("user-1", key));
        Assert.Null(cache.TryRead("user-1", key with { VoiceId = "Puck" }));
        Assert.Null(cache.TryRead("user-2", key));
        // A 3-byte payload, not a multiple of the 2-byte sample size, is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.SaveAsync("user-1", key, new byte[3], default));

        var file = Directory.GetFiles(folder.Path, "*.pcm", SearchOption.AllDirectories).Single();
        // Overwrites the file with bytes of the same length but different content, so the validity
        // check has to look at the content and not just the size.
        await File.WriteAllBytesAsync(file, Pcm(100, 8));
        Assert.False(cache.HasValidAudio("user-1", key));
        await cache.SaveAsync("user-1", key, Pcm(100, 7), default);
        // Deleting target "EN" removes the entry saved under "en".
        cache.DeleteTarget("user-1", key.ScriptId, "EN");
        Assert.Null(cache.TryRead("user-1", key));
    }

    [Fact]
    public async Task Diagnostic_log_rolls_files_at_the_size_limit_compresses_them_and_redacts_secrets()
    {
        using var folder = new TempFolder();
        // About 600 lines of roughly 330 bytes is close to 200 KB, which forces at least three
        // files at 64 KiB each; disposal closes the log before the files are read.
        await using (var log = new PersistentDiagnosticLog(folder.Path, maximumFileBytes: 65_536))
        {
            log.Write(DiagnosticLogLevel.Warning, "auth.sign_in", new Dictionary<string, object?>
            {
                ["apiKey"] = "k-123", ["inputTokens"] = 120, ["note"] = "sent Bearer abc.def", ["Bad Name"] = 1, ["ratio"] = double.NaN
            });
            for (var index = 0; index < 600; index++)
                log.Write(DiagnosticLogLevel.Information, "audio.level", new Dictionary<string, object?> { ["index"] = index, ["padding"] = new string('x', 300) });
            // An invalid event name is logged as diagnostic.invalid_event_name rather than
            // dropped.
            log.Write(DiagnosticLogLevel.Debug, "Bad Event!");
        }

        // After disposal every file, including the last one, is compressed; no .jsonl file
        // remains.
        Assert.Empty(Directory.GetFiles(folder.Path, "*.jsonl", SearchOption.AllDirectories));
        var files = Directory.GetFiles(folder.Path, "*.gz", SearchOption.AllDirectories).Select(path =>
        {
            using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var text = new MemoryStream();
            gzip.CopyTo(text);
            return text.ToArray();
        }).ToArray();
        Assert.True(files.Length >= 3);
        Assert.All(files, file => Assert.InRange(file.Length, 1, 65_536));
        var lines = files.SelectMany(file => Encoding.UTF8.GetString(file).Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        // 1 sign-in + 600 level lines + 1 invalid-name line = 602, so no line is lost across a
        // roll.
        Assert.Equal(602, lines.Length);
        var signIn = lines.Single(line => line.Contains("auth.sign_in"));
        // Key names are checked against the expected output: apiKey is redacted, the numeric token
        // count is kept, a Bearer token inside text is masked, "Bad Name" becomes invalidProperty,
        // and NaN is written as a string.
        Assert.Contains("\"apiKey\":\"[redacted]\"", signIn);
        Assert.Contains("\"inputTokens\":120", signIn);
        Assert.Contains("Bearer [redacted]", signIn);
        Assert.Contains("\"invalidProperty\":1", signIn);
        Assert.Contains("\"ratio\":\"NaN\"", signIn);
        Assert.Contains(lines, line => line.Contains("diagnostic.invalid_event_name"));
    }

    /// <summary>A minimal DOCX: a zip holding only word/document.xml.</summary>
    static byte[] Docx(params (string? Style, string Text)[] paragraphs)
    {
        // Text is XML-escaped, and the pStyle element is emitted only when a style is given.
        var xml = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            string.Concat(paragraphs.Select(paragraph => "<w:p>" +
                (paragraph.Style is null ? "" : $"<w:pPr><w:pStyle w:val=\"{paragraph.Style}\"/></w:pPr>") +
                $"<w:r><w:t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(paragraph.Text)}</w:t></w:r></w:p>")) +
            "</w:body></w:document>";
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable; the zip must be disposed before ToArray so the
        // archive is complete.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write(xml);
        return stream.ToArray();
    }

    static byte[] Pdf(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            // An empty string gives a page with no text, which is how "scan.pdf" models a page
            // without a text layer.
            if (text.Length > 0) page.AddText(text, 12, new PdfPoint(25, 700), font);
        }
        return builder.Build();
    }

    static byte[] Xlsx(Action<IXLWorksheet> fill)
    {
        using var workbook = new XLWorkbook();
        fill(workbook.AddWorksheet("Terms"));
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task Documents_give_sections_from_docx_and_pdf_and_glossary_csv_from_xlsx()
    {
        var extractor = new LocalDocumentTextExtractor();
        // The upper-case extension still maps to type "docx"; DOCX has no page count.
        var docx = await extractor.ExtractAsync(new MemoryStream(Docx(("Heading1", "Dosage"), (null, "Take  two\ttablets."), (null, ""), (null, "Daily."))), "guide.DOCX");
        Assert.Equal(("guide.DOCX", "docx", (int?)null), (docx.FileName, docx.FileType, docx.PageCount));
        // Text collapses runs of whitespace, but the offsets follow the raw lengths plus one
        // between paragraphs: 7 + 18 = 25, and the empty paragraph moves the next start from 26 to
        // 27.
        Assert.Equal([("Dosage", 0, 6), ("Take two tablets.", 7, 25), ("Daily.", 27, 33)],
            docx.Sections.Select(section => (section.Text, section.StartOffset, section.EndOffset)));
        // Every section, the heading paragraph included, carries the most recent heading.
        Assert.All(docx.Sections, section => Assert.Equal("Dosage", section.Heading));

        var pdf = await extractor.ExtractAsync(new MemoryStream(Pdf("Heart rate", "Blood pressure")), "notes.pdf");
        Assert.Equal(2, pdf.PageCount);
        // PDF sections are one per page, numbered from 1.
        Assert.Equal([(1, "Heart rate"), (2, "Blood pressure")], pdf.Sections.Select(section => (section.PageNumber ?? 0, section.Text)));

        var csv = GlossarySpreadsheetImport.ReadAsCsv(Xlsx(sheet =>
        {
            sheet.Cell(1, 1).Value = "Source"; sheet.Cell(1, 2).Value = "Target";
            sheet.Cell(2, 1).Value = "heart, rate"; sheet.Cell(2, 2).Value = "nhịp \"tim\"";
        }), "terms.xlsx");
        // Every cell is quoted and embedded quotes are doubled; line endings are normalised before
        // comparing.
        Assert.Equal("\"Source\",\"Target\"\n\"heart, rate\",\"nhịp \"\"tim\"\"\"\n", csv.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("scan.pdf")]
    [InlineData("notes.odt")]
    [InlineData("long.docx")]
    [InlineData("broken.docx")]
    [InlineData("formula.xlsx")]
    [InlineData("one-column.xlsx")]
    public async Task Unreadable_or_oversized_documents_are_refused_as_invalid_data(string name)
    {
        // In order: a PDF page with no text, an unsupported extension, text over the 10-character
        // limit, bytes that are not a zip, a formula cell, and a sheet with a single column.
        var content = name switch
        {
            "scan.pdf" => Pdf(""),
            "long.docx" => Docx((null, "more than ten characters")),
            "formula.xlsx" => Xlsx(sheet => { sheet.Cell(1, 1).Value = "a"; sheet.Cell(1, 2).FormulaA1 = "1+1"; }),
            "one-column.xlsx" => Xlsx(sheet => sheet.Cell(1, 1).Value = "a"),
            _ => Encoding.UTF8.GetBytes("not a document")
        };
        // The synchronous spreadsheet import is wrapped in Task.Run so one async assertion covers
        // both paths.
        await Assert.ThrowsAsync<InvalidDataException>(() => name.EndsWith(".xlsx")
            ? Task.Run(() => GlossarySpreadsheetImport.ReadAsCsv(content, name))
            : new LocalDocumentTextExtractor(new DocumentExtractionOptions(MaximumCharacters: 10)).ExtractAsync(new MemoryStream(content), name));
    }

    [Fact]
    public async Task Transcript_export_writes_text_with_segments_before_entries_or_camel_case_json()
    {
        using var folder = new TempFolder();
        var stream = Guid.NewGuid();
        var document = new TranscriptExportDocument(1, DateTimeOffset.UnixEpoch, "openai", "gpt", "Chưa xác minh", false,
            [new TranscriptExportEntry(3, stream, "en", false, "en", "entry text")]);
        var textPath = Path.Combine(folder.Path, "transcript.txt");

        await TranscriptExportFile.WriteAsync(textPath, document, TranscriptExportFormat.Text);
        Assert.Contains("entry text", File.ReadAllText(textPath));
        Assert.Contains($"/ gpt", File.ReadAllText(textPath));
        // Once segments are present, the text export writes them instead of the entries.
        await TranscriptExportFile.WriteAsync(textPath, document with
        {
            Segments = [new TranscriptExportSegment(stream, "en", true, "vi", "seg-1", 2, "final", "audio", 1.5, "segment text")]
        }, TranscriptExportFormat.Text);
        var text = File.ReadAllText(textPath);
        Assert.Contains("segment text", text);
        Assert.DoesNotContain("entry text", text);

        var jsonPath = Path.Combine(folder.Path, "transcript.json");
        await TranscriptExportFile.WriteAsync(jsonPath, document, TranscriptExportFormat.Json);
        var json = JsonDocument.Parse(File.ReadAllBytes(jsonPath)).RootElement;
        // JSON uses camelCase names, and this document's root has no finality property.
        Assert.Equal(("openai", "entry text", false), (json.GetProperty("provider").GetString(),
            json.GetProperty("entries")[0].GetProperty("text").GetString(), json.TryGetProperty("finality", out _)));
        // Only the two exports remain in the folder; no temporary file is left behind.
        Assert.Equal(["transcript.json", "transcript.txt"], Directory.GetFiles(folder.Path).Select(Path.GetFileName).Order());
        // A relative output path is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => TranscriptExportFile.WriteAsync("relative.txt", document, TranscriptExportFormat.Text));
    }
}
