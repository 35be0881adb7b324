/*
 * The single-card job end to end: a card drawn with System.Drawing is read by Recognition (through
 * the OCR stand-in off Windows) and sorted into fields by ContactReader, as Editor.Read joins them.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Threading.Tasks;
using Xunit;

namespace Wizytownik.Tests
{
    public class RecognitionTests
    {
        [Fact]
        public async Task DrawnCardIsReadIntoFields()
        {
            using var card = new Bitmap(1400, 800);
            using (var graphics = Graphics.FromImage(card))
            using (var font = new Font(FontFamily.GenericSansSerif, 40))
            {
                graphics.Clear(Color.White);
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                string[] lines = { "Anna Nowak", "tel. 600 123 456", "anna.nowak@example.com", "ul. Polna 1, 12-345 Kraków" };
                for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 80, 80 + i * 150);
            }
            string text = await Recognition.Read(card);
            var contact = ContactReader.Parse(text);
            Assert.Equal("Anna", contact.First);
            Assert.Equal("Nowak", contact.Last);
            Assert.Equal("600 123 456", contact.Phone);
            Assert.Equal("anna.nowak@example.com", contact.Email);
        }
    }
}
