/*
 * The address-book job as Editor joins it: a vCard book is loaded into review rows beside a read
 * card, DuplicateFinder finds and suggests the merge, and BookExport writes the book back under its
 * fingerprint. Then the keys and the grouping that duplicate finding rests on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Wizytownik.Tests
{
    /// <summary>
    /// Each test gets a new instance and so its own folder; Dispose deletes the folder recursively
    /// with everything the test wrote.
    /// </summary>
    public class AddressBookTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wiz-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Builds an included row with no Record, so it takes part in duplicate finding the way a
        /// card read from a sheet does.
        /// </summary>
        private static ReviewRow Row(string phone, string email = "", string first = "") =>
            new ReviewRow { Include = true, Data = new Contact { First = first, Phone = phone, Email = email } };

        [Fact]
        public void DuplicateIsMergedIntoTheBook()
        {
            // The saved file must still start with this exact text, so a card outside the merge is
            // written back unchanged, its item1 group and label included.
            const string anna = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Nowak;Anna;;;\r\nFN:Anna Nowak\r\nitem1.TEL;TYPE=CELL:601 000 111\r\nitem1.X-ABLabel:prywatny\r\nEND:VCARD\r\n";
            const string piotr = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Zieliński;Piotr;;;\r\nFN:Piotr Zieliński\r\nEMAIL;TYPE=INTERNET:piotr@example.com\r\nEND:VCARD\r\n";
            string path = Path.Combine(folder, "książka.vcf");
            // Jan's book phone "+48 600 123 456" and the read card's "600-123-456" both key to
            // 600123456, which is what pairs them.
            File.WriteAllText(path, anna + "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Kowalski;Jan;;;\r\nFN:Jan Kowalski\r\nTEL;TYPE=WORK:+48 600 123 456\r\nNOTE:stały klient\r\nEND:VCARD\r\n" + piotr);
            var book = AddressBook.Open(path);
            // Rows made as Editor.ImportBook makes them, then one card read from a sheet.
            var review = book.Records.Select((record, i) => new ReviewRow {
                Record = record, Book = book, Data = Contact.FromFields(record.Original), OriginalFields = record.Original,
                Include = true, Page = -1, Number = i + 1, FileName = Path.GetFileName(path), FilePath = path }).ToList();
            // Page 0 and no Record mark the card read from a sheet.
            var read = new ReviewRow { Include = true, Page = 0, Number = 1, FilePage = 1,
                Data = new Contact { First = "Jan", Last = "Kowalski", Company = "Kowalski i Syn", Phone = "600-123-456, 22 111 22 33", Email = "jan@kowalski.pl" } };
            review.Add(read);

            // False sorts before true, so book rows come first and the stable sort keeps their
            // order; the group therefore lists review[1] before the read card.
            var groups = DuplicateFinder.Find(review.OrderBy(r => r.Record == null).ToList());
            Assert.Equal(new[] { review[1], read }, Assert.Single(groups).Rows);
            // As Editor.MergeRows applies the dialog's result.
            var result = DuplicateFinder.Suggest(groups[0].Rows);
            // Book phone plus the read card's second number: "600-123-456" adds nothing because it
            // keys the same as the book's phone, and the company comes from the read card.
            Assert.Equal(new[] { "Jan", "Kowalski", "Kowalski i Syn", "+48 600 123 456, 22 111 22 33", "", "jan@kowalski.pl" }, result.Fields);
            read.MergedInto = review[1];
            review[1].Data = result;
            // Passes the fingerprint taken when the book was opened.
            BookExport.Save(path, review, book, book.Fingerprint);

            string text = File.ReadAllText(path);
            Assert.StartsWith(anna, text);
            Assert.EndsWith(piotr, text);
            var saved = AddressBook.Open(path);
            // Still three cards, because the read row is merged into review[1] rather than added
            // as a new card.
            Assert.Equal(3, saved.Records.Count);
            Assert.Equal(result.Fields, saved.Records[1].Original);
            // The NOTE line is kept even though Contact carries no note field.
            Assert.Contains(saved.Records[1].Properties, p => p.Raw == "NOTE:stały klient");

            // The file changed after the first load, so the old fingerprint no longer holds.
            Assert.Throws<IOException>(() => BookExport.Save(path, review, book, book.Fingerprint));
            // The refused save leaves the file's text as it was and no extra file beside it.
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void KeysIgnoreHowNumbersAndAddressesAreWritten()
        {
            // Prefixes "+48", "0048" and "(+48)" and any separators all reduce to the same
            // nine-digit key.
            Assert.Equal(new[] { "600123456" }, new[] { "+48 600 123 456", "0048 600-123-456", "600123456", "(+48) 600.123.456" }.Select(DuplicateFinder.PhoneKey).Distinct());
            Assert.Equal("4930123456", DuplicateFinder.PhoneKey("+49 30 123456"));
            // An extension after "wew." stays in the key as "w" plus its digits, so it does not
            // match the bare number.
            Assert.Equal("221234567w12", DuplicateFinder.PhoneKey("22 123 45 67 wew. 12"));
            Assert.NotEqual(DuplicateFinder.PhoneKey("22 123 45 67 wew. 12"), DuplicateFinder.PhoneKey("22 123 45 67"));
            // Too few digits, or digits inside a street line, give no key.
            Assert.Null(DuplicateFinder.PhoneKey("123 45"));
            Assert.Null(DuplicateFinder.PhoneKey("ul. Polna 12345678"));
            Assert.Equal("jan@example.com", DuplicateFinder.MailKey("  Jan@Example.COM "));
            Assert.Null(DuplicateFinder.MailKey("jan.example.com"));
        }

        [Fact]
        public void RowsAreGroupedThroughSharedKeys()
        {
            // b is linked to a by 600123456, to c by its e-mail ignoring case, and to d by 22 111
            // 22 33, so all four form one group. The "alone" row's phone differs from a's by one
            // digit, and the two empty rows share no key.
            var a = Row("600 123 456");
            var b = Row("+48 600 123 456, 22 111 22 33", "b@example.com");
            var alone = Row("600 123 457", "c@example.com");
            var c = Row("", "B@example.com");
            var d = Row("22 111 22 33");
            var groups = DuplicateFinder.Find(new List<ReviewRow> { a, b, alone, c, d, Row(""), Row("") });
            Assert.Equal(new[] { a, b, c, d }, Assert.Single(groups).Rows);
        }
    }
}
