/*
 * Appends one contact as a semicolon-separated row to a UTF-8 CSV file with a byte order mark,
 * writing the mark and header first when the file is empty. An existing file must start with the
 * exact header, and a failed write truncates the file back to its earlier length.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wizytownik
{
    internal static class ContactCsv
    {
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(true, true);

        /// <summary>
        /// Trims, quotes and doubles inner quotes. A value starting with =, +, - or @ gets a
        /// leading apostrophe, unless it is a list of plus-prefixed numbers such as "+48 600 123
        /// 456".
        /// </summary>
        private static string Escape(string value)
        {
            value = value.Trim();
            // Do not let Excel interpret copied text as a formula. Phone numbers
            // starting with "+" are left as they are.
            if (value.Length > 0 && "=+-@".Contains(value[0]) &&
                !Regex.IsMatch(value, @"^\+[\d ()-]+(?:,\s*\+?[\d ()-]+)*$"))
                value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        // FileShare.Read keeps other writers out while a row is appended.
        public static void Append(string path, string[] fields)
        {
            string header = string.Join(";", Contact.Labels.Select(Escape));

            using (var stream = new FileStream(path, FileMode.OpenOrCreate,
                                               FileAccess.ReadWrite, FileShare.Read))
            {
                long original = stream.Length;
                if (original > 0)
                {
                    using (var reader = new StreamReader(stream, Utf8, true, 4096, true))
                    {
                        // The reader leaves the stream open. A file whose first line differs from
                        // the header, or whose byte order mark names another encoding, is refused.
                        if (reader.ReadLine() != header ||
                            reader.CurrentEncoding.CodePage != Utf8.CodePage)
                        {
                            throw new IOException("Ten plik ma inny układ kolumn lub kodowanie. " +
                                                  "Wybierz nowy plik CSV albo plik utworzony przez Wizytownik.");
                        }
                    }
                }
                // Moves back to the end, because the reader moved the position while buffering.
                stream.Position = original;
                try
                {
                    string prefix = "";

                    if (original == 0)
                    {
                        byte[] bom = Utf8.GetPreamble();
                        stream.Write(bom, 0, bom.Length);
                        prefix = header + "\r\n";
                    }
                    else
                    {
                        stream.Seek(-1, SeekOrigin.End);
                        // Starts the new row on its own line when the file does not already end
                        // with a line feed.
                        if (stream.ReadByte() != '\n') prefix = "\r\n";
                    }

                    byte[] data = Utf8.GetBytes(prefix + string.Join(";", fields.Select(Escape)) + "\r\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                catch
                {
                    // Roll back a partial write so the file stays valid.
                    stream.SetLength(original);
                    throw;
                }
            }
        }
    }
}
