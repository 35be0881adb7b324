/*
 * Holds one contact as six text fields that start empty, and fixes one column order shared by
 * Labels, Fields and FromFields.
 */
namespace Wizytownik
{
    public sealed class Contact
    {
        public string First { get; set; }
        public string Last { get; set; }
        public string Company { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }

        public Contact()
        {
            First = Last = Company = Phone = Address = Email = "";
        }

        public static readonly string[] Labels =
        {
            "Imię", "Nazwisko", "Firma", "Telefon", "Adres pocztowy", "E-mail"
        };

        public string[] Fields
        {
            get { return new[] { First, Last, Company, Phone, Address, Email }; }
        }

        /// <summary>
        /// Reads entries by position in the Labels order; an array shorter than six throws, and
        /// extra entries are ignored.
        /// </summary>
        internal static Contact FromFields(string[] fields)
        {
            return new Contact
            {
                First = fields[0], Last = fields[1], Company = fields[2],
                Phone = fields[3], Address = fields[4], Email = fields[5]
            };
        }
    }
}
