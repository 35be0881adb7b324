/*
 * Holds one row of the review table: a card read from a frame of a page, the contact kept from the
 * form, or one record of a loaded address book. The grid binds Include, Data, Location and
 * HasDuplicate; HasDuplicate tells the grid of its change, because UpdateDuplicates sets it after
 * edits without refreshing the rows. MergedInto links a row hidden by a merge to the row that took
 * its data.
 */
using System.ComponentModel;
using System.Drawing;

namespace Wizytownik
{
    public sealed class ReviewRow : INotifyPropertyChanged
    {
        private bool hasDuplicate;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Include { get; set; }
        public Contact Data { get; set; }

        public bool HasDuplicate
        {
            get { return hasDuplicate; }
            set
            {
                if (hasDuplicate == value) return;
                hasDuplicate = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasDuplicate)));
            }
        }

        /// <summary>
        /// The row's place, read after "wizytówkę" or "wiersz" in messages and alone in the Źródło
        /// columns: "nr 3 ze strony 2", or "nr 1" for a row from no page, such as the kept form
        /// contact; a loaded book's record gives "zapisany kontakt N", as the source title does.
        /// </summary>
        public string Location
        {
            get { return Record != null ? "zapisany kontakt " + Number : "nr " + Number + (FilePage > 0 ? " ze strony " + FilePage : ""); }
        }

        /// <summary>
        /// The fields as last read or loaded; a row whose Data differs from them has been edited.
        /// </summary>
        internal string[] OriginalFields;
        internal BookRecord Record;
        internal AddressBook Book;
        internal ReviewRow MergedInto;
        /// <summary>
        /// Index of the page in the batch, or -1 for a row that belongs to no page.
        /// </summary>
        internal int Page;
        internal Rectangle Box;
        internal int Number;
        internal int FilePage;
        internal string FileName;
        internal string FilePath;
        internal string Text;
        /// <summary>
        /// JPEG bytes of the card's picture.
        /// </summary>
        internal byte[] Thumbnail;
        internal int QuarterTurns;
    }
}
