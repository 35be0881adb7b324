/*
 * The frame proposal of the batch job: CardDetector.Detect on sheets drawn with System.Drawing,
 * as Editor.ShowSheetPage and ReadTable call it: white cards on a darker lid, print on white paper,
 * and sheets with nothing of card size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Wizytownik.Tests
{
    public class CardDetectorTests
    {
        // Listed in reading order: the second card sits a little higher than the first, yet shares
        // its row.
        private static readonly Rectangle[] Cards =
        {
            new Rectangle(200, 200, 850, 500), new Rectangle(1350, 170, 850, 500), new Rectangle(700, 950, 850, 500)
        };

        /// <summary>
        /// A 2400x1600 sheet; each card gets the given number of dark text lines, 45 px apart and
        /// each shorter than the one above.
        /// </summary>
        private static Bitmap Sheet(Color background, bool whiteCards, int lines)
        {
            var sheet = new Bitmap(2400, 1600, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(sheet);
            graphics.Clear(background);
            foreach (var card in Cards)
            {
                if (whiteCards) graphics.FillRectangle(Brushes.White, card);
                for (int i = 0; i < lines; i++)
                    graphics.FillRectangle(Brushes.Black, card.X + 80, card.Y + 80 + i * 45, 600 - i * 100, 28);
            }
            return sheet;
        }

        private static void AssertNear(Rectangle expected, Rectangle actual)
        {
            Assert.True(System.Math.Abs(expected.Left - actual.Left) <= 4 && System.Math.Abs(expected.Top - actual.Top) <= 4
                && System.Math.Abs(expected.Right - actual.Right) <= 4 && System.Math.Abs(expected.Bottom - actual.Bottom) <= 4,
                "expected " + expected + ", found " + actual);
        }

        [Fact]
        public void WhiteCardsOnAGreyLidGiveOneFrameEachInReadingOrder()
        {
            using var sheet = Sheet(Color.Gray, true, 4);
            List<Rectangle> frames = CardDetector.Detect(sheet);
            Assert.Equal(Cards.Length, frames.Count);
            for (int i = 0; i < Cards.Length; i++) AssertNear(Cards[i], frames[i]);
        }

        /// <summary>
        /// On white paper only the print differs from the background: lines close together join
        /// into one frame around a card's text, while a lone line is a speck too small for a card,
        /// and a blank sheet has nothing.
        /// </summary>
        [Theory]
        [InlineData(4, 3)]
        [InlineData(1, 0)]
        [InlineData(0, 0)]
        public void PrintOnWhitePaperCountsOnlyInCardSizedBlocks(int lines, int expected)
        {
            using var sheet = Sheet(Color.White, false, lines);
            List<Rectangle> frames = CardDetector.Detect(sheet);
            Assert.Equal(expected, frames.Count);
            for (int i = 0; i < expected; i++)
                AssertNear(new Rectangle(Cards[i].X + 80, Cards[i].Y + 80, 600, (lines - 1) * 45 + 28), frames[i]);
        }
    }
}
