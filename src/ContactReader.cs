/*
 * Turns pasted contact text into a Contact in two passes. Lines splits the text into logical lines
 * and rejoins a phone number that was wrapped over several lines. Parse then sorts each line:
 * e-mails are taken from anywhere, address-like lines go to the addresses, and phones are
 * collected. Other lines become name or company candidates, unless they hold a phone, URL or phone
 * label. Both candidate searches use the given-name set, e-mail local parts and domains, all
 * compared through Fold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Wizytownik
{
    internal static class ContactReader
    {
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Spaces are allowed around dots and the at sign, so a spaced address still matches; Parse
        /// strips the whitespace from each match.
        /// </summary>
        private static readonly Regex Mail = new Regex(
            @"[\p{L}\d_%+'-]+(?:\s*\.\s*[\p{L}\d_%+'-]+)*\s*@\s*[\p{L}\d-]+(?:\s*\.\s*[\p{L}\d-]+)*\s*\.\s*[\p{L}]{2,24}\b",
            I);
        /// <summary>
        /// Matches seven or more digits, optionally after a plus and an opening bracket, separated
        /// only by spaces, brackets, dots or hyphens, and touching no letter or digit on either
        /// side.
        /// </summary>
        private static readonly Regex Tel = new Regex(
            @"(?<![\p{L}\d])(?:\+\s*)?\(?\d(?:[\s().-]*\d){6,}(?![\p{L}\d])");
        private static readonly Regex PhoneOnly = new Regex(@"^\+?[\d ()/.-]+$");
        /// <summary>
        /// Matches a two-digit area code, optionally after +48 or 0048 and in brackets, then a
        /// slash and exactly seven more digits. Parse keeps the code and turns the slash into a
        /// space, so "22/ 123 45 67" becomes "22 123 45 67".
        /// </summary>
        private static readonly Regex AreaSlash = new Regex(
            @"(?<![\p{L}\d])((?:(?:\+|00)\s*48[ -]*)?\(?\d{2}\)?)\s*/\s*(?=\d(?:[ .-]*\d){6}(?![ .-]*\d))");
        private static readonly Regex TelLabel = new Regex(@"\b(?:tel(?:efon)?|kom(?:órka)?|mobile|phone|mob|fax)\b\.?", I);
        private static readonly Regex BusinessId = new Regex(@"\b(?:NIP|REGON|KRS|VAT|IBAN)\b\s*[:.]?\s*(?:PL\s*)?[\d -]+", I);
        private static readonly Regex Legal = new Regex(@"\b(?:sp(?:ółka)?\s*[. ]*\s*z\s*[. ]*\s*o\s*[. ]*\s*o\b|s\s*\.\s*a\b|sp\s*\.\s*[kj]\b|s\s*\.\s*c\b|SA|GmbH|Ltd|Inc|LLC)\b", I);
        private static readonly Regex Brand = new Regex(@"\b(?:firma|spółka|pracownia|studio|biuro|agencja|zakład|centrum|kancelaria|hurtownia|grupa|gabinet|fundacja|serwis|usługi|consulting|solutions|group|technologies|services|partners|systems|digital|design)\b", I);
        private static readonly Regex Role = new Regex(@"\b(?:dyrektor\w*|kierownik\w*|kierownicz\w*|manager|prezes|właściciel\w*|specjalist\w*|doradc\w*|przedstawiciel\w*|asystent\w*|projektant\w*|architekt\w*|adwokat|radca|account|director|CEO|CTO|CFO|owner|sales|marketing|engineer|partner zarządzający|dział\w*|członek|handlowiec)\b", I);
        private static readonly Regex Postcode = new Regex(@"\b\d{2}\s*[-–]\s*\d{3}\b");
        private static readonly Regex Street = new Regex(@"(?:^|\s)(?:(?:ulica|aleja|aleje|plac|rondo|osiedle|street|road|avenue)\b|ul\.|ul |al\.|pl\.|os\.)\s*", I);
        private static readonly Regex StreetNumber = new Regex(@"^[\p{L}][\p{L}\p{M} .'-]{1,60}\s+\d{1,4}[A-Za-z]?(?:/\d+[A-Za-z]?)?[,\.]?$");
        private static readonly Regex Url = new Regex(@"(?:https?://|www\.|\b[\p{L}\d-]+\.(?:pl|com|net|org|eu|de|io)\b)", I);

        private static readonly HashSet<string> Given = new HashSet<string>(
            ("adam adrian agata agnieszka aleksander aleksandra alicja amelia aneta anita anna antoni arkadiusz artur " +
             "barbara bartlomiej bartosz beata blazej bożena celina cezary dagmara damian daniel dariusz dawid dominik dorota edyta eliza elzbieta emilia ewa " +
             "filip franciszek gabriela grzegorz halina hanna hubert igor irena iwona izabela jacek jadwiga jakub jan janusz jaroslaw joanna jolanta " +
             "józef julia julian justyna kacper kajetan kamil kamila karol karolina katarzyna kazimierz klaudia krystian krystyna krzysztof " +
             "leszek lidia lucyna lukasz maciej magda magdalena maja malgorzata marcel marcin marek maria mariusz marta martyna mateusz michal michalina mikolaj milena monika " +
             "natalia norbert olga olivier patrycja patryk paulina pawel piotr przemyslaw " +
             "rafal renata robert roman roza ryszard sebastian stanislaw stefan sylwia szymon " +
             "tadeusz teresa tomasz urszula weronika wiktor wiktoria witold wojciech zbigniew zofia zuzanna " +
             "andrew david emma james jane john julie laura mark mary michael peter sarah thomas")
            .Split(' ').Select(Fold));

        /// <summary>
        /// Lower-cases the text, maps ł to l because ł has no decomposition, splits off accents and
        /// keeps only letters and digits. So "Łukasz" gives "lukasz", and "jan.kowalski" gives
        /// "jankowalski".
        /// </summary>
        private static string Fold(string value)
        {
            return new string(value.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD)
                .Where(c => char.IsLetterOrDigit(c)).ToArray());
        }

        /// <summary>
        /// The loop rejoins wrapped phone numbers. The final split then also breaks on '|', '•' and
        /// a spaced '·', collapses whitespace and drops empty pieces.
        /// </summary>
        private static string[] Lines(string text)
        {
            var raw = Regex.Split(text, @"\r\n|\n|\r");
            var lines = new List<string>();
            for (int i = 0; i < raw.Length; i++)
            {
                var line = raw[i].Trim();
                var phoneLabel = TelLabel.Match(line);
                var value = phoneLabel.Success ? line.Substring(phoneLabel.Index + phoneLabel.Length).TrimStart(' ', ':') : line;
                value = Regex.Replace(value, @"[\u2010-\u2015\u2212]", "-");
                var foreignPrefix = Regex.IsMatch(value, @"^(?:\+|00)\s*48");
                int currentDigits = value.Count(char.IsDigit);
                // A complete number has 9 digits locally, 11 with +48 and 13 with 0048. Only a
                // line with fewer digits than that can start a wrapped number.
                int maximumDigits = foreignPrefix ? (value.StartsWith("00") ? 13 : 11) : 9;
                // The value must be phone-only with at least 3 digits, or 2 after a label or +48.
                // It must carry no prefix other than +48 or 0048 and, unless labelled, must not
                // look like a postcode.
                if (PhoneOnly.IsMatch(value) && currentDigits >= (phoneLabel.Success || foreignPrefix ? 2 : 3) && currentDigits < maximumDigits &&
                    (foreignPrefix || (!value.StartsWith("+") && !value.StartsWith("00"))) &&
                    (phoneLabel.Success || !Postcode.IsMatch(value)))
                {
                    // Following lines join only while they stay phone-only, hold digits, lack a
                    // plus and look unlike a postcode. For example, "tel. 600 123" then "456"
                    // gives 6 + 3 = 9 digits and becomes "tel. 600 123 456".
                    for (int j = i + 1; j < raw.Length; j++)
                    {
                        var continuation = raw[j].Trim();
                        if (!PhoneOnly.IsMatch(continuation) || continuation.StartsWith("+") ||
                            Postcode.IsMatch(continuation) || !continuation.Any(char.IsDigit))
                        {
                            break;
                        }
                        currentDigits += continuation.Count(char.IsDigit);
                        // Lines merge only when the digits add up exactly to the complete count.
                        // Overshooting, or running out of continuation lines first, leaves every
                        // line as it was.
                        if (currentDigits > maximumDigits)
                        {
                            break;
                        }
                        if (currentDigits == maximumDigits)
                        {
                            line = string.Join(" ", raw.Skip(i).Take(j - i + 1));
                            i = j;
                            break;
                        }
                    }
                }
                lines.Add(line);
            }
            return Regex.Split(string.Join("\n", lines), @"[\r\n|•]+|\s+[·]\s+")
                        .Select(s => Regex.Replace(s, @"\s+", " ").Trim(' ', '|', '•'))
                        .Where(s => s.Length > 0).ToArray();
        }

        /// <summary>
        /// Returns the value without its label when it is a phone-only number shorter than a
        /// complete Polish one, and null otherwise. It needs 7 digits without a label and 3 with
        /// one, and rejects any prefix but +48 or 0048. "tel. 600 123" returns "600 123".
        /// </summary>
        internal static string ShortPhone(string line)
        {
            var label = TelLabel.Match(line);
            var value = (label.Success ? line.Substring(label.Index + label.Length) : line).Trim(' ', ':', '.');
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (!PhoneOnly.IsMatch(value) || digits.Length < (label.Success ? 3 : 7) ||
                (Postcode.IsMatch(value) && !label.Success))
            {
                return null;
            }
            bool foreignPrefix = value.StartsWith("+") || value.StartsWith("00");
            if (foreignPrefix && !Regex.IsMatch(value, @"^(?:\+|00)\s*48"))
            {
                return null;
            }
            int maximumDigits = foreignPrefix ? (value.StartsWith("00") ? 13 : 11) : 9;
            return digits.Length < maximumDigits ? value : null;
        }

        /// <summary>
        /// Each line is classified on its own, except that a neighbouring postcode line can make it
        /// an address. Phones, addresses and e-mails keep their order of appearance and are joined
        /// with ", " once duplicates are removed.
        /// </summary>
        public static Contact Parse(string text)
        {
            var contact = new Contact();
            string[] lines = Lines(text);
            var phones = new List<string>();
            var addresses = new List<string>();
            var email = new List<string>();
            var companyCandidates = new List<string>();

            for (int index = 0; index < lines.Length; index++)
            {
                string original = lines[index];
                // E-mails are read from the original line, then blanked out together with tax and
                // registry numbers, so their digits never become phones or name words.
                foreach (Match m in Mail.Matches(original)) email.Add(Regex.Replace(m.Value, @"\s", ""));
                string line = Mail.Replace(original, " ");
                line = BusinessId.Replace(line, " ").Trim();
                Match label = TelLabel.Match(line);
                bool contextMatchesPostcode = (index + 1 < lines.Length && Postcode.IsMatch(lines[index + 1])) ||
                    (index > 0 && Postcode.IsMatch(lines[index - 1]));
                string prefix = label.Success ? line.Substring(0, label.Index) : line;
                bool phoneStart = PhoneOnly.IsMatch(Regex.Replace(prefix, @"[\u2010-\u2015\u2212]", "-")) && prefix.Count(char.IsDigit) >= 7;
                // A line is an address if it has a street word, a postcode before any phone label,
                // a street-and-number form next to a postcode line, or an "adres:" label.
                bool address = Street.IsMatch(line) || (Postcode.IsMatch(prefix) && !phoneStart) ||
                    (contextMatchesPostcode && StreetNumber.IsMatch(line)) ||
                    Regex.IsMatch(line, @"^adres(?:\s+pocztowy)?\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // In an address line, only the text from the phone label onward is searched, so
                // house and postal numbers never become phones.
                string candidate = address ? (label.Success ? line.Substring(label.Index) : "") : line;
                candidate = AreaSlash.Replace(Regex.Replace(candidate, @"[\u2010-\u2015\u2212]", "-"), "$1 ");
                foreach (Match m in Tel.Matches(candidate))
                {
                    int digits = m.Value.Count(char.IsDigit);
                    if (digits > (m.Value.StartsWith("00") ? 17 : 15)) continue;
                    // Shorter matches need support: 9 or more digits, a phone label on the line,
                    // or a leading plus. A bare "1234567" is dropped.
                    if (digits >= 9 || label.Success || m.Value.StartsWith("+")) phones.Add(m.Value.Trim());
                }
                if (address)
                {
                    string value = label.Success ? line.Substring(0, label.Index) : line;
                    value = Regex.Replace(value, @"^adres(?:\s+pocztowy)?\s*:\s*", "",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim(' ', ',', ';');
                    if (value.Length > 0) addresses.Add(value);
                }
                // A line that held an e-mail stays a candidate only when two or more plain words
                // remain, such as a name, and not a label such as "E-mail:".
                else if (line.Length > 0 && (!Mail.IsMatch(original) || Regex.IsMatch(line, @"^[\p{L}’'-]+(?: [\p{L}’'-]+)+$")) && !Tel.IsMatch(line) && !Url.IsMatch(line) && !TelLabel.IsMatch(line))
                {
                    companyCandidates.Add(line);
                }
            }

            contact.Email = string.Join(", ", email.Distinct(StringComparer.OrdinalIgnoreCase));
            contact.Phone = string.Join(", ", phones.Distinct());
            contact.Address = string.Join(", ", addresses.Distinct(StringComparer.OrdinalIgnoreCase));

            string[] localNames = email.Select(e => Fold(e.Split('@')[0])).ToArray();
            string[] emailTokens = email.Select(e => Fold(e.Split('@')[1].Split('.')[0])).Where(s => s.Length >= 3).ToArray();
            // A candidate must score strictly above the current best, starting from 0. So a line
            // scoring 0 or less is never chosen, and ties keep the earlier line.
            int best = 0; string bestLine = null;
            foreach (string candidate in companyCandidates)
            {
                if (Legal.IsMatch(candidate) || Brand.IsMatch(candidate) || Role.IsMatch(candidate)) continue;

                string name = Regex.Replace(candidate, @"^(?:(?:prof|dr|mgr|inż|lek|med)\.?\s+)+|^(?:imię i nazwisko|kontakt|name)\s*:\s*", "",
                                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                string[] words = name.Split(' ');
                if (words.Length < 2 || words.Length > 4 || !words.All(w => Regex.IsMatch(w, @"^[\p{L}][\p{L}’'-]+$")))
                    continue;

                // With two words where only the second is a given name, the surname comes first:
                // "Kowalski Jan" gives First "Jan" and Last "Kowalski".
                bool swapped = words.Length == 2 && !Given.Contains(Fold(words[0])) && Given.Contains(Fold(words[1]));
                // With three or four words where the first two are given names, both go to First:
                // "Anna Maria Nowak" gives "Anna Maria" and "Nowak".
                int first = words.Length >= 3 && Given.Contains(Fold(words[0])) && Given.Contains(Fold(words[1])) ? 2 : 1;
                string candidateFirst = swapped ? words[1] : string.Join(" ", words.Take(first));
                string candidateLast = swapped ? words[0] : string.Join(" ", words.Skip(first));

                bool corroborated = localNames.Any(local => local.Contains(Fold(words[words.Length - 1])) ||
                                                            local.Contains(Fold(words[0])));
                int score = (Given.Contains(Fold(swapped ? words[1] : words[0])) ? 8 : 0) +
                            (corroborated ? 5 : 0) +
                            (candidate != name ? 6 : 0) +
                            (words.All(w => char.IsUpper(w[0])) ? 1 : 0);

                // A line that contains the mail domain is more likely a company name.
                if (emailTokens.Any(d => Fold(name).Contains(d)) && !corroborated)
                    score -= 4;

                if (score > best)
                {
                    best = score;
                    bestLine = candidate;
                    contact.First = candidateFirst;
                    contact.Last = candidateLast;
                }
            }

            // Every line that passes the filter scores at least 1, so Company is set whenever one
            // passes, and the earliest line wins ties.
            int companyBest = 0;
            foreach (string candidate in companyCandidates)
            {
                if (candidate == bestLine || candidate.Length < 2 || !candidate.Any(char.IsLetter) ||
                    (Role.IsMatch(candidate) && !Legal.IsMatch(candidate) && !Brand.IsMatch(candidate)))
                    continue;
                int score = 1 + (Legal.IsMatch(candidate) ? 12 : 0) + (Brand.IsMatch(candidate) ? 7 : 0) +
                            (emailTokens.Any(d => Fold(candidate).Contains(d)) ? 5 : 0) +
                            (candidate == companyCandidates.First() ? 1 : 0);
                if (score > companyBest)
                {
                    companyBest = score;
                    contact.Company = Regex.Replace(candidate, @"^(?:firma|company)\s*:\s*", "",
                                                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
            }
            return contact;
        }
    }
}
