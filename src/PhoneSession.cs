/*
 * Runs the desktop end of one phone-pairing session over an HTTPS relay. The constructor creates a
 * random AES key and random tokens, and checks the site address. Start registers the tokens with
 * the server, and Receive then polls for one photo at a time through WithAccess. Each photo is
 * authenticated and decrypted, checked as a JPEG, passed to a callback and acknowledged.
 * WithAccess rotates the refresh, access and invite tokens every 12 minutes or after a 401, so
 * those fields change during the session. Start must precede Receive, and Close precedes Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography.Core;

namespace Wizytownik
{
    sealed class PhoneSession : IDisposable
    {
        readonly HttpClient http;
        /// <summary>
        /// 32-byte AES key. The only place it leaves the process is the URL fragment of Link, and
        /// browsers do not send fragments in HTTP requests.
        /// </summary>
        readonly byte[] key;
        readonly string id;
        string invite;
        string refresh;
        string access;
        /// <summary>
        /// Tokens proposed by a rotation the server has not yet confirmed. They are kept after a
        /// failure so the retry proposes the same values.
        /// </summary>
        string[] pending;
        DateTime renewAt;
        readonly Uri site;
        internal bool IsPaired { get; private set; }
        internal string Link
        {
            get { return site.AbsoluteUri + "#" + id + "." + invite + "." + Token(key); }
        }

        internal PhoneSession(string address)
        {
            // Redirects are off, so a 3xx reply is not followed and Request reports it as a failed
            // status.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 8388636 };
            key = Random(32);
            id = Token(Random(16));
            invite = Token(Random(24));
            refresh = Token(Random(32));
            access = Token(Random(32));
            // A single trailing slash is forced so that "api/" resolves under the given path: /wiz
            // becomes /wiz/, and requests go to /wiz/api/ instead of replacing the last path
            // segment.
            if (!Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out site) || site.Scheme != "https" || site.UserInfo.Length != 0 || site.Query.Length != 0 || site.Fragment.Length != 0) throw new ArgumentException("Wpisz adres HTTPS strony telefonu, bez hasła ani parametrów.");
            // The OR adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        static byte[] Random(int size)
        {
            byte[] value = new byte[size];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return value;
        }
        /// <summary>
        /// Base64url without padding. For example, 16 bytes give 22 characters, the length Receive
        /// expects for photo ids, and 32 bytes give 43.
        /// </summary>
        static string Token(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>
        /// Every failed status disposes the response and becomes an exception, and the check order
        /// matters. A 401 on next, ack or close becomes UnauthorizedAccessException, which
        /// WithAccess treats as a signal to renew. A 401 on any other op means the session has
        /// ended.
        /// </summary>
        async Task<HttpResponseMessage> Request(string op, string auth, byte[] body, CancellationToken cancel, string photo = null)
        {
            Uri url = new Uri(site, "api/?op=" + op + "&s=" + id + (photo == null ? "" : "&p=" + Uri.EscapeDataString(photo)));
            using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url))
            {
                request.Headers.Add("X-Wiz-Protocol", "2");
                if (auth != null) request.Headers.Add("X-Wiz-Key", auth);
                if (body != null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); }
                HttpResponseMessage response = await http.SendAsync(request, cancel).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) {
                    HttpStatusCode status = response.StatusCode;
                    response.Dispose();
                    if (op == "start" && (status == HttpStatusCode.NotFound || status == HttpStatusCode.UpgradeRequired || status == HttpStatusCode.Forbidden)) throw new InvalidOperationException("Serwer nie obsługuje automatycznego parowania. Sprawdź wersję pakietu PHP.");
                    if ((op == "next" || op == "ack"||op=="close") && status == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Klucz wymaga odnowienia.");
                    if (status == HttpStatusCode.Gone || status == HttpStatusCode.NotFound || status == HttpStatusCode.Forbidden || status == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Sesja wygasła lub została zakończona. Kliknij ponownie „Połącz telefon”.");
                    if (status == (HttpStatusCode)429) throw new HttpRequestException("Wszystkie miejsca są obecnie zajęte. Spróbuj ponownie za chwilę.");
                    throw new HttpRequestException("Serwer zwrócił HTTP " + (int)status + ".");
                }
                IEnumerable<string> paired;
                // IsPaired is updated only when a successful response carries this header.
                if (response.Headers.TryGetValues("X-Wiz-Paired", out paired)) IsPaired = paired.FirstOrDefault() == "1";
                return response;
            }
        }
        internal async Task Start(CancellationToken cancel)
        {
            // The server must answer 201 with protocol 2, and the first renewal is scheduled 12
            // minutes later.
            using (HttpResponseMessage response = await Request("start", null, Encoding.ASCII.GetBytes(invite + "\n" + refresh + "\n" + access), cancel))
            {
                IEnumerable<string> value;
                if (response.StatusCode != HttpStatusCode.Created || !response.Headers.TryGetValues("X-Wiz-Protocol", out value) || !value.Contains("2")) throw new InvalidOperationException("Pod tym adresem nie odpowiada serwer Wizytownika.");
                renewAt = DateTime.UtcNow.AddMinutes(12);
            }
        }
        async Task Renew(CancellationToken cancel)
        {
            if (pending == null) pending = new[] { Token(Random(32)), Token(Random(32)), Token(Random(24)) };
            // The new tokens are adopted only after the server accepts them with the old refresh
            // token. The invite is replaced only while unpaired, and Link reflects the change.
            using (HttpResponseMessage response = await Request("rotate-read", refresh, Encoding.ASCII.GetBytes(string.Join("\n", pending)), cancel)) { refresh = pending[0]; access = pending[1]; if (!IsPaired) invite = pending[2]; pending = null; renewAt = DateTime.UtcNow.AddMinutes(12); }
        }
        async Task<HttpResponseMessage> WithAccess(string op, byte[] body, CancellationToken cancel, string photo = null)
        {
            // Renews first if a rotation is unfinished or due.
            if (pending != null || DateTime.UtcNow >= renewAt) await Renew(cancel);
            try { return await Request(op, access, body, cancel, photo); }
            catch (UnauthorizedAccessException) { await Renew(cancel); return await Request(op, access, body, cancel, photo); }
        }

        internal static byte[] Decrypt(byte[] secret, string session, string photo, byte[] payload)
        {
            // The layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag, so a length
            // of 28 or less leaves no ciphertext. The associated data binds the payload to session
            // and photo id, so a payload served under another id fails authentication.
            if (payload.Length <= 28 || payload.Length > 8388636) throw new InvalidDataException("Niepoprawny rozmiar przesyłki.");
            SymmetricKeyAlgorithmProvider provider = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesGcm);
            return CryptographicEngine.DecryptAndAuthenticate(provider.CreateSymmetricKey(secret.AsBuffer()), payload.AsBuffer(12, payload.Length - 28), payload.AsBuffer(0, 12), payload.AsBuffer(payload.Length - 16, 16), Encoding.ASCII.GetBytes(session + "/" + photo).AsBuffer()).ToArray();
        }

        internal async Task<string> Receive(HashSet<string> received, Action<byte[]> add, CancellationToken cancel)
        {
            using (HttpResponseMessage response = await WithAccess("next", null, cancel))
            {
                // 204 means nothing is waiting, so null is returned and nothing is acknowledged.
                if (response.StatusCode == HttpStatusCode.NoContent) return null;
                // Single throws if the header is missing or repeated.
                string photo = response.Headers.GetValues("X-Photo-Id").Single();
                if (!Regex.IsMatch(photo, "^[A-Za-z0-9_-]{22}$")) throw new InvalidDataException("Niepoprawny numer zdjęcia.");
                // A photo received before is not decoded again but is still acknowledged, which
                // repeats an acknowledgement that may have been lost.
                if (!received.Contains(photo))
                {
                    byte[] payload = await response.Content.ReadAsByteArrayAsync();
                    // Decryption and image decoding run on the thread pool.
                    byte[] data = await Task.Run(() => ValidateJpeg(Decrypt(key, id, photo, payload)));
                    // After cancellation, nothing is passed to add.
                    cancel.ThrowIfCancellationRequested();
                    add(data);
                    // The photo is recorded only after add returns, so if add throws, the photo is
                    // neither recorded nor acknowledged.
                    received.Add(photo);
                }
                using (HttpResponseMessage acknowledge = await WithAccess("ack", new byte[0], cancel, photo)) { }
                return photo;
            }
        }

        internal static byte[] ValidateJpeg(byte[] data)
        {
            // The cast to long keeps the pixel product from overflowing: 50000 × 50000 is 2.5
            // billion, beyond the int range. Images over 16,000,000 pixels or not in JPEG format
            // are rejected.
            using (MemoryStream stream = new MemoryStream(data)) using (Image image = Image.FromStream(stream, true, true)) if (image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid || (long)image.Width * image.Height > 16000000) throw new InvalidDataException("Zdjęcie musi być plikiem JPEG do 16 megapikseli.");
            return data;
        }
        internal async Task Close()
        {
            // Uses CancellationToken.None so the close request itself cannot be cancelled, and
            // ignores all errors.
            try { using (await WithAccess("close", new byte[0], CancellationToken.None)) { } }
            catch { }
        }
        /// <summary>
        /// Zeroes the key bytes. The token strings stay in memory.
        /// </summary>
        public void Dispose() { http.Dispose(); Array.Clear(key, 0, key.Length); }
    }
}
