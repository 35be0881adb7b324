/*
 * Serialize turns a Contact into card bytes, escaping and folding each property through AddLine
 * and splitting multi-value phone and e-mail fields with Entries. AppendMany serializes all cards,
 * validates a non-empty file with CheckExisting, then writes everything in one locked pass. On
 * failure it truncates the file back to its old length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Wizytownik
{
    // Appends vCard 3.0 cards to a .vcf address book file.
    internal static class VCardFile
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Reads "street, postcode city, country", where street and country are optional: "ul.
        /// Polna 1, 12-345 Miasto" gives street "ul. Polna 1", code "12-345" and city "Miasto".
        /// </summary>
        private static readonly Regex PolishAddress = new Regex(
            @"^(?:(?<street>.+?)[,\s]+)?(?<code>\d{2}\s*[-–]\s*\d{3})\s+(?<city>[\p{L}][\p{L}\p{M} .’'-]*?)(?:\s*,\s*(?<country>[\p{L}][\p{L}\p{M} .'-]*))?$");

        internal static string Escape(string value)
        {
            // vCard value escaping: backslash, comma, semicolon; LF/CRLF become \n.
            return value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                        .Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
        }

        internal static IEnumerable<string> Entries(string value)
        {
            // CSV display joins multiple phones/emails with commas or semicolons.
            return (value ?? "").Split(',', ';', '\r', '\n').Select(item => item.Trim()).Where(item => item.Length > 0);
        }

        /// <summary>
        /// Fills the seven ADR components: post box, extended, street, locality, region, postal
        /// code and country. An unparsed address goes whole into the street slot, and a postcode
        /// such as "12 – 345" becomes "12-345".
        /// </summary>
        internal static string AddressValue(string value)
        {
            Match match = PolishAddress.Match(Regex.Replace(value, @"\s+", " "));
            if (!match.Success) return ";;" + Escape(value) + ";;;;";

            string post = Regex.Replace(match.Groups["code"].Value.Replace('–', '-'), @"\s", "");
            return string.Join(";", new[] {
                "", "", match.Groups["street"].Value.TrimEnd(',', ' '), match.Groups["city"].Value.Trim(),
                "", post, match.Groups["country"].Value.Trim() }.Select(Escape));
        }

        /// <summary>
        /// Folds one content line so that no physical line exceeds 75 UTF-8 octets, breaking before
        /// a character or surrogate pair that would overflow and never inside one. Ends the line
        /// with CRLF.
        /// </summary>
        private static void AddLine(StringBuilder output, string line)
        {
            int octets = 0;

            for (int index = 0; index < line.Length;)
            {
                int length = char.IsSurrogatePair(line, index) ? 2 : 1;
                int size = Utf8.GetByteCount(line.ToCharArray(), index, length);

                if (octets + size > 75)
                {
                    output.Append("\r\n ");
                    octets = 1; // the folding whitespace is part of the physical line.
                }
                output.Append(line, index, length);
                octets += size;
                index += length;
            }
            output.Append("\r\n");
        }

        /// <summary>
        /// Returns the folded text without its final CRLF.
        /// </summary>
        internal static string Fold(string line)
        {
            StringBuilder folded = new StringBuilder();
            AddLine(folded, line);
            return folded.ToString(0, folded.Length - 2);
        }

        internal static byte[] Serialize(Contact contact)
        {
            string name = (contact.First + " " + contact.Last).Trim();
            string[] labels = { name, contact.Company,
                Entries(contact.Email).FirstOrDefault(),
                Entries(contact.Phone).FirstOrDefault(), contact.Address };
            // FN falls back from the full name to the company, the first e-mail, the first phone
            // and then the address. If all of these are blank, First throws.
            string display = labels.First(s => !string.IsNullOrWhiteSpace(s));
            var card = new StringBuilder();

            card.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            AddLine(card, "N:" + Escape(contact.Last) + ";" + Escape(contact.First) + ";;;");
            AddLine(card, "FN:" + Escape(display));
            if (contact.Company.Length > 0)
            {
                AddLine(card, "ORG:" + Escape(contact.Company));
                // Marks the card to be shown as its company when there is no personal name.
                if (name.Length == 0) AddLine(card, "X-ABShowAs:COMPANY");
            }
            foreach (string item in Entries(contact.Phone)) AddLine(card, "TEL;TYPE=WORK:" + Escape(item));
            foreach (string item in Entries(contact.Email)) AddLine(card, "EMAIL;TYPE=INTERNET,WORK:" + Escape(item));
            if (contact.Address.Length > 0) AddLine(card, "ADR;TYPE=WORK:" + AddressValue(contact.Address));
            card.Append("END:VCARD\r\n");

            return Utf8.GetBytes(card.ToString());
        }

        /// <summary>
        /// Each BEGIN:VCARD must reach VERSION:3.0 before END:VCARD, and blank lines are skipped.
        /// Text outside a card, a nested BEGIN, another VERSION or an early END stops the scan. It
        /// throws if the scan stopped, a card is left open, no complete card exists, or a byte
        /// order mark names another encoding.
        /// </summary>
        private static void CheckExisting(FileStream stream)
        {
            // A vCard book is a sequence of whole cards, not a fixed CSV/CRM schema.
            bool open = false, complete = false, any = false;

            using (var reader = new StreamReader(stream, Utf8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    if (line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) && !open)
                    {
                        open = true;
                        complete = false;
                    }
                    else if (line.Equals("VERSION:3.0", StringComparison.OrdinalIgnoreCase) && open)
                    {
                        complete = true;
                    }
                    else if (line.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase) && open && complete)
                    {
                        open = false;
                        any = true;
                    }
                    else if (!open || line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) ||
                             line.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase) ||
                             line.StartsWith("VERSION:", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
                if (line != null || open || !any || reader.CurrentEncoding.CodePage != Utf8.CodePage)
                    throw new InvalidDataException("Wybierz nowy plik .vcf lub książkę kontaktów vCard 3.0 w kodowaniu UTF-8.");
            }
        }

        public static void Append(string path, Contact contact)
        {
            AppendMany(path, new[] { contact });
        }

        // Serializing every card first makes a batch atomic; the shared lock
        // prevents the normal concurrent drag/drop case from interleaving vCards.
        public static void AppendMany(string path, IEnumerable<Contact> contacts)
        {
            List<byte[]> cards = contacts.Select(Serialize).ToList();
            if (cards.Count == 0) return;

            using (var stream = new FileStream(path, FileMode.OpenOrCreate,
                                               FileAccess.ReadWrite, FileShare.Read))
            {
                long original = stream.Length;
                int last = -1;

                if (original > 0)
                {
                    CheckExisting(stream);
                    stream.Seek(-1, SeekOrigin.End);
                    last = stream.ReadByte();
                }
                try
                {
                    // If the last byte is not a line feed, one is added, preceded by a carriage
                    // return unless the last byte already is one. An empty file (last = -1) gets
                    // nothing.
                    if (last != -1 && last != '\n')
                    {
                        if (last != '\r') stream.WriteByte((byte)'\r');
                        stream.WriteByte((byte)'\n');
                    }
                    foreach (byte[] card in cards) stream.Write(card, 0, card.Length);
                    stream.Flush(true);
                }
                catch
                {
                    // Truncates to the length before this call, removing the separator and any
                    // partly written cards.
                    stream.SetLength(original);
                    throw;
                }
            }
        }
    }
}
