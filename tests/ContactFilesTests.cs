/*
 * The single-contact jobs as Editor joins them: pasted or recognised text goes through
 * ContactReader.Parse into a Contact, which is appended to a vCard book (read back by AddressBook)
 * or a CSV table; refused files stay as they were. Then the reader's rules for wrapped phone lines
 * and for choosing the name and the company.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Wizytownik.Tests
{
    public class ContactFilesTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wiz-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void ParsedContactsAreAppendedToVCardAndReadBack()
        {
            var first = ContactReader.Parse("dr Jan Kowalski\nKowalski Projekt sp. z o.o.\ntel. 600 123\n456\njan.kowalski@kowalski.pl\nul. Polna 1\n12-345 Kraków");
            var second = ContactReader.Parse("Nowak Anna\n+48 22 123 45 67\nanna@nowak.eu");
            Assert.Equal(new[] { "Jan", "Kowalski", "Kowalski Projekt sp. z o.o.", "600 123 456", "ul. Polna 1, 12-345 Kraków", "jan.kowalski@kowalski.pl" }, first.Fields);
            Assert.Equal(new[] { "Anna", "Nowak", "", "+48 22 123 45 67", "", "anna@nowak.eu" }, second.Fields);
            string path = Path.Combine(folder, "kontakty.vcf");
            VCardFile.Append(path, first);
            VCardFile.Append(path, second);

            var book = AddressBook.Open(path);
            Assert.Equal(2, book.Records.Count);
            Assert.Equal(first.Fields, book.Records[0].Original);
            Assert.Equal(second.Fields, book.Records[1].Original);
        }

        [Fact]
        public void ContactsAreAppendedToCsvWithOneHeader()
        {
            string path = Path.Combine(folder, "kontakty.csv");
            ContactCsv.Append(path, new[] { "Jan", "Kowalski", "=SUMA(A1)", "+48 600 123 456", "", "jan@example.com" });
            ContactCsv.Append(path, new[] { "Anna", "Nowak", "Biuro \"Nowak\"", "600 123 457", "", "" });

            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal(
                "\"Imię\";\"Nazwisko\";\"Firma\";\"Telefon\";\"Adres pocztowy\";\"E-mail\"\r\n" +
                "\"Jan\";\"Kowalski\";\"'=SUMA(A1)\";\"+48 600 123 456\";\"\";\"jan@example.com\"\r\n" +
                "\"Anna\";\"Nowak\";\"Biuro \"\"Nowak\"\"\";\"600 123 457\";\"\";\"\"\r\n",
                Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void ForeignFilesAreRefusedAndLeftAlone()
        {
            var contact = new Contact { First = "Jan", Phone = "600 123 456" };
            string csv = Path.Combine(folder, "inny.csv"), vcf = Path.Combine(folder, "inny.vcf");
            File.WriteAllText(csv, "Name;Phone\r\nJan;600\r\n");
            File.WriteAllText(vcf, "BEGIN:VCARD\r\nVERSION:2.1\r\nFN:Jan\r\nEND:VCARD\r\n");
            byte[] csvBefore = File.ReadAllBytes(csv), vcfBefore = File.ReadAllBytes(vcf);

            Assert.Throws<IOException>(() => ContactCsv.Append(csv, contact.Fields));
            Assert.Throws<InvalidDataException>(() => VCardFile.Append(vcf, contact));
            Assert.Equal(csvBefore, File.ReadAllBytes(csv));
            Assert.Equal(vcfBefore, File.ReadAllBytes(vcf));
        }

        [Theory]
        // A wrapped number joins when its digits add up to a whole number, with or without a label.
        [InlineData("tel. 600 123\n456", "600 123 456")]
        [InlineData("600 12\n3 456", "600 12 3 456")]
        [InlineData("+48 600\n123 456", "+48 600 123 456")]
        // Too many digits, or a postcode on the next line, leave the lines apart.
        [InlineData("tel. 600 123\n4567", "")]
        [InlineData("tel. 600 123 45\n12-345 Kraków", "600 123 45")]
        // A number shorter than nine digits needs a label or a plus.
        [InlineData("tel. 22 123 45\nfax 22 123 46", "22 123 45, 22 123 46")]
        [InlineData("1234567", "")]
        public void WrappedPhoneLinesAreRejoined(string text, string phone)
        {
            Assert.Equal(phone, ContactReader.Parse(text).Phone);
        }

        [Theory]
        [InlineData("Kowalski Jan\nBiuro Rachunkowe", "Jan", "Kowalski", "Biuro Rachunkowe")]
        [InlineData("Anna Maria Nowak\nDyrektor handlowy", "Anna Maria", "Nowak", "")]
        [InlineData("Zielony Ogród\nPiotr Zieliński\npiotr@zielonyogrod.pl", "Piotr", "Zieliński", "Zielony Ogród")]
        [InlineData("Acme Solutions\nmgr inż. Xawery Wąs", "Xawery", "Wąs", "Acme Solutions")]
        [InlineData("Hurtownia Stal\nMarek Stal S.A.", "", "", "Marek Stal S.A.")]
        // A surname that begins with a street word, and a name on the e-mail's line.
        [InlineData("Jan Placek\nul. Polna 1", "Jan", "Placek", "")]
        [InlineData("Jan Kowalski jan.kowalski@example.com\nE-mail: biuro@example.com", "Jan", "Kowalski", "")]
        public void NameAndCompanyAreChosen(string text, string first, string last, string company)
        {
            var contact = ContactReader.Parse(text);
            Assert.Equal(new[] { first, last, company }, new[] { contact.First, contact.Last, contact.Company });
        }
    }
}
