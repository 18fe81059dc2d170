using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class GlossaryCsvImportTests
{
    [Fact]
    public void Preview_reads_quoted_fields_and_reports_invalid_duplicate_and_conflicting_rows()
    {
        // Starts with a byte order mark the header check must tolerate; rows cover a quoted field
        // with a comma and doubled quotes, an empty target, case and spacing variants of earlier
        // sources, and a source already in the glossary.
        const string csv = "\uFEFFSource,Target,Note\r\n" +
                           "\"bill of lading\",vận đơn,\"B/L, shipping \"\"doc\"\"\"\r\n" +
                           "FOB,Giao lên tàu,\r\n" +
                           "CIF,,\r\n" +
                           "Bill  of LADING,vận đơn,\r\n" +
                           "fob,FOB,\r\n" +
                           " Incoterms ,Điều kiện giao hàng,\r\n";

        var preview = GlossaryCsvImport.Preview(csv, existingSources: ["incoterms"]);

        Assert.Equal(new GlossaryCsvRow[]
        {
            new(2, "bill of lading", "vận đơn", "term", "B/L, shipping \"doc\""),
            new(3, "FOB", "Giao lên tàu", "term", ""),
        }, preview.ValidRows);
        Assert.Equal(4, Assert.Single(preview.InvalidRows).SourceRow);
        // Row 5 differs from row 2 only in case and spacing, row 6 matches FOB with a different
        // target and so also conflicts, and row 7 matches the existing source once trimmed and
        // lower-cased.
        Assert.Equal(new[] { 5, 6, 7 }, preview.DuplicateRows.Select(issue => issue.SourceRow));
        Assert.Equal(6, Assert.Single(preview.ConflictingRows).SourceRow);
    }

    [Theory]
    [InlineData("")]
    [InlineData("term,translation\na,b")]
    [InlineData("source,target\na\"b,c")]
    [InlineData("source,target\n\"open,c")]
    [InlineData("source,target\n\"a\"x,b")]
    public void Malformed_files_are_refused(string csv) =>
        Assert.Throws<InvalidDataException>(() => GlossaryCsvImport.Preview(csv));
}
