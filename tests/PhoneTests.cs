/*
 * The phone job: PhoneSession against the relay stand-in stubs/relay/server.js, with
 * stubs/relay/phone.js doing what the phone's page does; then the photos and addresses that
 * PhoneSession refuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Wizytownik.Tests
{
    /// <summary>
    /// Each test that opens a session starts its own node server process. Dispose stops it and
    /// deletes the certificate folder and the pictures.
    /// </summary>
    public sealed class PhoneTests : IDisposable
    {
        static readonly string Relay = FindRelay();
        readonly List<string> files = new List<string>();
        Process server;
        string certificate;

        /// <summary>
        /// Walks up from the test binaries' folder until one holding stubs/relay is found.
        /// </summary>
        static string FindRelay()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "relay"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "relay");
        }

        static string Quote(string value) { return "\"" + value + "\""; }

        /// <summary>Starts server.js on a free loopback port, opens a session on it and makes the session's client trust the certificate the server printed.</summary>
        PhoneSession OpenSession()
        {
            // The server must print "site …" and then "certificate …" as its first two lines, in
            // that order.
            server = Process.Start(new ProcessStartInfo("node", Quote(Path.Combine(Relay, "server.js")) + " 0") { UseShellExecute = false, RedirectStandardOutput = true });
            string site = server.StandardOutput.ReadLine().Substring("site ".Length);
            certificate = server.StandardOutput.ReadLine().Substring("certificate ".Length);
            // Drops the PEM armour lines and decodes the base64 body into DER bytes, for the exact
            // comparison below.
            byte[] der = Convert.FromBase64String(string.Concat(File.ReadAllLines(certificate).Where(line => !line.StartsWith("-----"))));
            var session = new PhoneSession(site);
            // Mono's HttpClient ignores ServicePointManager's callback, so the session's own handler
            // gets one (HttpClientHandler.ServerCertificateCustomValidationCallback).
            var client = (HttpMessageInvoker)typeof(PhoneSession).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);
            // Reads private fields by reflection: PhoneSession's "http", then the invoker's only
            // field of type HttpMessageHandler. Renaming the first field breaks this.
            var handler = (HttpClientHandler)typeof(HttpMessageInvoker).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).First(field => field.FieldType == typeof(HttpMessageHandler)).GetValue(client);
            // Accepts exactly the server's certificate by its raw bytes and ignores chain errors.
            handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => cert.GetRawCertData().SequenceEqual(der);
            return session;
        }

        /// <summary>
        /// Writes a 40x30 filled picture to a temp file and records it so Dispose deletes it.
        /// </summary>
        string Picture(ImageFormat format)
        {
            string path = Path.GetTempFileName();
            files.Add(path);
            using (var bitmap = new Bitmap(40, 30))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
                bitmap.Save(path, format);
            }
            return path;
        }

        /// <summary>Runs phone.js with the session's link and returns the photo id it uploaded.</summary>
        string Phone(PhoneSession session, string file, string option = "")
        {
            // The option is appended as given, so callers include its leading space.
            var info = new ProcessStartInfo("node", Quote(Path.Combine(Relay, "phone.js")) + " " + Quote(session.Link) + " " + Quote(file) + option) { UseShellExecute = false, RedirectStandardOutput = true };
            // Makes node trust the server's certificate.
            info.EnvironmentVariables["NODE_EXTRA_CA_CERTS"] = certificate;
            using (Process phone = Process.Start(info))
            {
                try
                {
                    // Gives phone.js 20 seconds; the finally kills it if an assertion fails while
                    // it still runs.
                    Assert.True(phone.WaitForExit(20000));
                    Assert.Equal(0, phone.ExitCode);
                    return phone.StandardOutput.ReadToEnd().Trim();
                }
                finally { if (!phone.HasExited) phone.Kill(); }
            }
        }

        [Fact]
        public async Task PhonePhotoArrivesOnceAndCloseEndsTheSession()
        {
            using (PhoneSession session = OpenSession())
            {
                await session.Start(CancellationToken.None);
                string jpeg = Picture(ImageFormat.Jpeg);
                string photo = Phone(session, jpeg);
                var received = new HashSet<string>();
                var added = new List<byte[]>();
                // The first Receive returns the uploaded id and hands over its bytes. The second
                // call, with the same received set, returns null and adds nothing.
                Assert.Equal(photo, await session.Receive(received, added.Add, CancellationToken.None));
                Assert.Null(await session.Receive(received, added.Add, CancellationToken.None));
                Assert.Equal(File.ReadAllBytes(jpeg), Assert.Single(added));
                Assert.True(session.IsPaired);
                await session.Close();
                // A closed session refuses further Receive calls.
                await Assert.ThrowsAsync<InvalidOperationException>(() => session.Receive(received, added.Add, CancellationToken.None));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task RefusesPhotoSealedForAnotherIdOrNotJpeg(bool otherId)
        {
            using (PhoneSession session = OpenSession())
            {
                await session.Start(CancellationToken.None);
                Phone(session, Picture(otherId ? ImageFormat.Jpeg : ImageFormat.Png), otherId ? " --other-id" : "");
                var added = new List<byte[]>();
                // ThrowsAnyAsync also accepts derived exception types.
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => session.Receive(new HashSet<string>(), added.Add, CancellationToken.None));
                // A failed authentication throws the crypto library's own type; a PNG fails ValidateJpeg.
                if (otherId) Assert.False(error is HttpRequestException || error is InvalidOperationException || error is InvalidDataException, error.ToString());
                else Assert.IsType<InvalidDataException>(error);
                // A refused photo never reaches the add callback.
                Assert.Empty(added);
            }
        }

        /// <summary>
        /// Plain http and an address with a query string are refused by the constructor.
        /// </summary>
        [Theory]
        [InlineData("http://127.0.0.1/wiz")]
        [InlineData("https://127.0.0.1/wiz?s=1")]
        public void RefusesWrongSiteAddress(string address)
        {
            Assert.Throws<ArgumentException>(() => new PhoneSession(address));
        }

        public void Dispose()
        {
            // Server is null when no session was opened, as in RefusesWrongSiteAddress.
            if (server != null)
            {
                if (!server.HasExited) server.Kill();
                server.WaitForExit();
                server.Dispose();
                if (certificate != null) Directory.Delete(Path.GetDirectoryName(certificate), true);
            }
            // Runs even when a test failed, so no picture outlives its test.
            foreach (string file in files) File.Delete(file);
        }
    }
}
