/*
 * Collects JPEG photos from two sources into one list inside a window loaded from an embedded XAML
 * resource. A chosen camera is opened with MediaCapture, and a dispatcher timer polls its frame
 * reader every 150 ms, keeping the latest frame so a click can encode it. A phone session built
 * from the relay text box shows a QR code of its link until pairing, then passes each received
 * JPEG to the same AddPhoto. AddPhoto enforces a total size cap and enables Done, which sets the
 * dialog result to true. Closing sets a flag that pending async steps check after each await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Wizytownik;

sealed class CaptureDialog
{
    internal readonly Window Window;
    /// <summary>
    /// A missing name gives null; an element of another type makes the cast throw.
    /// </summary>
    T Get<T>(string name) where T : class => (T)Window.FindName(name);
    internal readonly List<Photo> Photos = new();
    MediaCapture? capture;
    MediaFrameReader? reader;
    readonly DispatcherTimer preview = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Latest frozen preview frame; StopCamera nulls it, so Snap then does nothing.
    /// </summary>
    BitmapSource? last;
    /// <summary>
    /// closed is set once the window closes; starting blocks reentry into StartCamera and tells the
    /// Closed handler to leave camera cleanup to StartCamera's finally block.
    /// </summary>
    bool closed, starting;
    CancellationTokenSource? phoneCancel;
    string? pairLink;

    internal CaptureDialog(Window owner)
    {
        using (var stream = typeof(Editor).Assembly.GetManifestResourceStream("Camera.xaml")!)
            Window = (Window)System.Windows.Markup.XamlReader.Load(stream);
        Window.Owner = owner;
        Window.Loaded += async (_, _) => await ListCameras();
        // Disposing the camera while StartCamera awaits is avoided; its finally sees closed and
        // stops it. The phone loop ends through its token.
        Window.Closed += (_, _) => { closed = true; if (!starting) StopCamera(); StopPhone(); };
        Get<Button>("StartCamera").Click += async (_, _) => await StartCamera();
        Get<Button>("Snap").Click += (_, _) =>
        {
            if (last is null) return;
            // AddPhoto throws past the size cap, and that message lands in the status text.
            var encoder = new JpegBitmapEncoder { QualityLevel = 93 };
            encoder.Frames.Add(BitmapFrame.Create(last));
            try { using var memory = new MemoryStream(); encoder.Save(memory); AddPhoto("Kamera", memory.ToArray()); }
            catch (Exception ex) { Get<TextBlock>("CaptureStatus").Text = ex.GetBaseException().Message; }
        };
        Get<Button>("Done").Click += (_, _) => Window.DialogResult = true;
        preview.Tick += (_, _) => Preview();
        SetupPhone();
    }

    async Task ListCameras()
    {
        try
        {
            var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            // Enumeration can outlast the window, so controls are left untouched after closing.
            if (closed) return;
            var box = Get<ComboBox>("Devices"); box.ItemsSource = cameras.ToList(); box.SelectedIndex = cameras.Count > 0 ? 0 : -1;
            if (cameras.Count == 0) Get<TextBlock>("CameraHint").Text = "Nie wykryto kamery. Podłącz ją i otwórz ponownie okno aparatu.";
            Get<Button>("StartCamera").IsEnabled = cameras.Count > 0;
        }
        catch (Exception ex) { Get<TextBlock>("CameraHint").Text = "Nie udało się odczytać listy kamer. " + ex.GetBaseException().Message; }
    }

    async Task StartCamera()
    {
        // Ignores clicks with no selected camera or during a start, and releases any previous
        // device first.
        if (Get<ComboBox>("Devices").SelectedItem is not DeviceInformation camera || starting) return;
        StopCamera(); starting = true; Get<Button>("StartCamera").IsEnabled = false;
        Get<TextBlock>("CameraHint").Text = "Uruchamiam podgląd…";
        try
        {
            capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = camera.Id, StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            // Returning after any await once closed leaves cleanup to the finally block.
            if (closed) return;
            // Only colour streams, preview streams first.
            var source = capture.FrameSources.Values
                .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                .OrderByDescending(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview ? 1 : 0)
                .FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview || s.Info.MediaStreamType == MediaStreamType.VideoRecord)
                ?? throw new InvalidOperationException("Kamera nie udostępnia strumienia obrazu.");
            // Keeps formats up to 2560×1920 and takes the largest area: 1920×1080 (2,073,600 px)
            // beats 1280×720, and 3840×2160 is excluded. Multiplying as long avoids overflow; a
            // failed SetFormatAsync keeps the default format.
            var format = source.SupportedFormats.Where(f => f.VideoFormat is { Width: <= 2560, Height: <= 1920 })
                .OrderByDescending(f => (long)f.VideoFormat.Width * f.VideoFormat.Height).FirstOrDefault();
            if (format is not null) { try { await source.SetFormatAsync(format); } catch (Exception) { } }
            if (closed) return;
            // Bgra8 frames let Preview copy bytes straight into a Bgra32 bitmap.
            reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success) throw new InvalidOperationException("Sterownik nie uruchomił podglądu.");
            if (!closed) preview.Start();
        }
        catch (Exception ex)
        {
            StopCamera(); Get<TextBlock>("CameraHint").Text = "Sprawdź połączenie i dostęp do kamery w ustawieniach Windows. " + ex.GetBaseException().Message;
        }
        finally
        {
            starting = false;
            // Also runs after success, so pressing the button again restarts the camera.
            if (closed) StopCamera(); else Get<Button>("StartCamera").IsEnabled = true;
        }
    }

    void Preview()
    {
        try
        {
            // Runs only while the timer is started, which happens after reader is set; no new
            // frame means a quiet return.
            using var frame = reader!.TryAcquireLatestFrame();
            using var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            // Four bytes per pixel: 1920×1080 needs 8,294,400 bytes with a stride of 7680. checked
            // turns overflow into an exception, which stops the camera.
            var pixels = new byte[checked(width * height * 4)];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            last = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            // Frozen, the same bitmap can be shown live and later encoded by Snap.
            last.Freeze();
            Get<Image>("Live").Source = last;
            Get<TextBlock>("CameraHint").Visibility = Visibility.Collapsed;
            Get<Button>("Snap").IsEnabled = true;
        }
        catch (Exception ex) { StopCamera(); Get<TextBlock>("CameraHint").Text = "Utracono obraz z kamery. " + ex.GetBaseException().Message; }
    }

    void StopCamera()
    {
        // The timer stops before the reader is disposed, so no tick reaches a disposed reader;
        // repeated calls are harmless because every field is null-checked and nulled.
        preview.Stop(); last = null;
        Get<Image>("Live").Source = null;
        Get<TextBlock>("CameraHint").Visibility = System.Windows.Visibility.Visible;
        Get<Button>("Snap").IsEnabled = false;
        reader?.Dispose(); reader = null;
        capture?.Dispose(); capture = null;
    }

    void AddPhoto(string source, byte[] bytes)
    {
        // The cap is 160 << 20 = 167,772,160 bytes across all photos including the new one;
        // throwing leaves Photos unchanged.
        if (Photos.Sum(p => (long)p.Jpeg.Length) + bytes.Length > 160L << 20)
            throw new InvalidOperationException("Dodaj dotychczasowe zdjęcia do tabeli, a potem rozpocznij kolejną serię.");
        Photos.Add(new Photo { Source = source, Jpeg = bytes });
        Get<Button>("Done").Content = "Dodaj zdjęcia (" + Photos.Count + ")";
        Get<Button>("Done").IsEnabled = true;
        Get<TextBlock>("CaptureStatus").Text = "Dodano zdjęcie · " + source;
    }

    /// <summary>
    /// The embedded ZXing.dll bytes are loaded once, on the first QR request.
    /// </summary>
    static readonly Lazy<Assembly> QrLibrary = new(() =>
    {
        using var resource = typeof(Editor).Assembly.GetManifestResourceStream("ZXing.dll")!;
        using var bytes = new MemoryStream();
        resource.CopyTo(bytes);
        return Assembly.Load(bytes.ToArray());
    });

    /// <summary>
    /// encode is reached by reflection because the library is loaded at runtime, and its matrix is
    /// read as bits[x, y] through dynamic. Set modules become black Gray8 pixels and the rest
    /// white, giving a 216×216 image with stride 216.
    /// </summary>
    internal static BitmapSource Qr(string text)
    {
        var library = QrLibrary.Value;
        var format = library.GetType("ZXing.BarcodeFormat")!;
        var writer = Activator.CreateInstance(library.GetType("ZXing.QrCode.QRCodeWriter")!)!;
        var encode = writer.GetType().GetMethod("encode", new[] { typeof(string), format, typeof(int), typeof(int) })!;
        dynamic bits = encode.Invoke(writer, new object[] { text, Enum.Parse(format, "QR_CODE"), 216, 216 })!;
        var pixels = new byte[216 * 216];
        for (int y = 0; y < 216; y++)
            for (int x = 0; x < 216; x++)
                pixels[y * 216 + x] = (bool)bits[x, y] ? (byte)0 : (byte)255;
        var result = BitmapSource.Create(216, 216, 96, 96, System.Windows.Media.PixelFormats.Gray8,
            null, pixels, 216);
        result.Freeze();
        return result;
    }

    void SetupPhone()
    {
        Get<Button>("Pair").Click += async (_, _) =>
        {
            // phoneCancel is non-null while a session runs, so a second click cancels it instead
            // of starting another.
            if (phoneCancel is not null) { StopPhone(); return; }
            await PairPhone();
        };
        Get<Button>("CopyPair").Click += (_, _) =>
        {
            try { if (pairLink is not null) System.Windows.Clipboard.SetText(pairLink); }
            catch (Exception ex) { Get<TextBlock>("PairInfo").Text = ex.Message; }
        };
    }

    void StopPhone() { phoneCancel?.Cancel(); }

    void UpdatePairLink(PhoneSession session)
    {
        // The link is shown only until the phone pairs; comparing with pairLink skips rebuilding
        // the QR on every receive.
        string? link = session.IsPaired ? null : session.Link;
        if (link == pairLink) return;
        pairLink = link;
        Get<System.Windows.Controls.Image>("PairQr").Source = link is null ? null : Qr(link);
        Get<Button>("CopyPair").IsEnabled = link is not null;
    }

    async Task PairPhone()
    {
        Action<byte[]> received = bytes => AddPhoto("Telefon", bytes);
        var status = Get<TextBlock>("PairInfo");
        var pairButton = Get<Button>("Pair");
        // Kept in the field so the Pair button and window close can cancel this loop.
        var cancel = phoneCancel = new CancellationTokenSource();
        PhoneSession? session = null; bool started = false;
        try
        {
            session = new PhoneSession(Get<TextBox>("RelayUrl").Text);
            pairButton.Content = "Zakończ połączenie";
            status.Text = "Łączenie z serwerem…";
            await session.Start(cancel.Token);
            // Start succeeded, so Close is sent at the end.
            started = true;
            cancel.Token.ThrowIfCancellationRequested();
            UpdatePairLink(session);
            status.Text = "Zeskanuj kod aparatem telefonu.";
            var seen = new HashSet<string>();
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // seen goes to every call and its count is shown as the number received. A
                    // received photo polls again at once; otherwise, and after a network error
                    // or timeout, the loop waits 1.5 s.
                    string? photo = await session.Receive(seen, received, cancel.Token);
                    UpdatePairLink(session);
                    status.Text = session.IsPaired ? "Telefon połączony. Odebrano: " + seen.Count + "." : "Zeskanuj kod aparatem telefonu.";
                    if (photo is not null) continue;
                }
                catch (HttpRequestException ex) { status.Text = ex.Message + " Ponawiam połączenie…"; }
                catch (TaskCanceledException) { if (cancel.IsCancellationRequested) throw; status.Text = "Przekroczono czas oczekiwania. Ponawiam…"; }
                await Task.Delay(1500, cancel.Token);
            }
        }
        catch (OperationCanceledException) { status.Text = "Połączenie zakończone."; }
        catch (Exception ex) { status.Text = "Nie udało się połączyć lub odebrać zdjęcia. " + ex.GetBaseException().Message; }
        finally
        {
            // Runs on every exit, clearing the QR and phoneCancel so the next click starts a new
            // session.
            pairLink = null;
            Get<System.Windows.Controls.Image>("PairQr").Source = null;
            Get<Button>("CopyPair").IsEnabled = false;
            phoneCancel = null;
            cancel.Dispose();
            pairButton.Content = "Połącz telefon";
        }
        // Close is awaited only after a successful Start; Dispose always runs.
        if (session is not null) { if (started) await session.Close(); session.Dispose(); }
    }
}
