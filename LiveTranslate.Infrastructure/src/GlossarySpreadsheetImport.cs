/*
 * Turns an uploaded glossary file into CSV text. A .csv file is decoded as strict UTF-8, and an
 * .xlsx file has the used range of its first worksheet rewritten as fully quoted CSV rows. Input
 * and generated text are both capped at 5 MB, and every rejection or read failure surfaces as
 * InvalidDataException.
 */
using System.Text;
using ClosedXML.Excel;

namespace LiveTranslate.Infrastructure;

public static class GlossarySpreadsheetImport
{
    public static string ReadAsCsv(byte[] content, string fileName)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The cap is 5 * 1024 * 1024 = 5,242,880 bytes, and an empty array is rejected as well.
        if (content.Length == 0 || content.Length > 5 * 1024 * 1024)
            throw new InvalidDataException("Tệp thuật ngữ trống hoặc vượt quá 5 MB.");
        if (fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // The second argument makes malformed byte sequences throw instead of being replaced
            // silently, which the catch turns into InvalidDataException.
            try { return new UTF8Encoding(false, true).GetString(content); }
            catch (DecoderFallbackException ex) { throw new InvalidDataException("File CSV không phải UTF-8 hợp lệ.", ex); }
        }
        if (!fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Chỉ hỗ trợ file CSV hoặc XLSX.");
        try
        {
            using var workbook = new XLWorkbook(new MemoryStream(content, writable: false));
            var sheet = workbook.Worksheets.FirstOrDefault()
                ?? throw new InvalidDataException("File Excel không có trang tính.");
            var rows = sheet.LastRowUsed()?.RowNumber() ?? 0;
            var columns = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            // An empty sheet gives 0 rows and is rejected, as is a sheet whose used range is a
            // single column.
            if (rows is < 1 or > 20_001 || columns is < 2 or > 64)
                throw new InvalidDataException("File Excel vượt giới hạn số dòng hoặc cột.");
            var output = new StringBuilder();
            for (var row = 1; row <= rows; row++)
            {
                for (var column = 1; column <= columns; column++) {
                    if (column > 1) output.Append(',');
                    var cell = sheet.Cell(row, column);
                    // Formula cells stop the whole import rather than being evaluated or copied.
                    if (cell.HasFormula) throw new InvalidDataException($"Công thức Excel ở dòng {row} không được nhập làm thuật ngữ.");
                    // Every field is quoted and inner quotes are doubled, so a cell holding a"b
                    // becomes "a""b".
                    output.Append('"').Append(cell.GetString().Replace("\"", "\"\"")).Append('"');
                }
                output.AppendLine();
                // The check runs after each row, so the text can pass the limit by at most one row
                // before the throw.
                if (output.Length > 5 * 1024 * 1024) throw new InvalidDataException("Nội dung Excel vượt quá 5 MB sau khi đọc.");
            }
            return output.ToString();
        }
        catch (InvalidDataException) { throw; } catch (Exception ex) when (ex is not OutOfMemoryException) { throw new InvalidDataException("File Excel không hợp lệ hoặc không đọc được.", ex); }
    }
}
