/*
 * Plain stand-in, compiled off Windows only, for the Windows Runtime camera members that
 * CaptureDialog calls (device enumeration, MediaCapture and its frame reader). A camera is a
 * device, and this machine has none: FindAllAsync answers with no device, and opening one fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { All = 0, AudioCapture = 1, AudioRender = 2, PortableStorageDevice = 3, VideoCapture = 4 }

    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Always answers with an empty list in this stub, whatever the device class, unlike
        /// Windows, which lists the devices present.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(new DeviceInformation[0]);
    }
}

namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode { AudioAndVideo = 0, Audio = 1, Video = 2 }
    public enum MediaCaptureMemoryPreference { Auto = 0, Cpu = 1 }
    public enum MediaStreamType { VideoPreview = 0, VideoRecord = 1, Audio = 2, Photo = 3 }

    public sealed class MediaCaptureInitializationSettings
    {
        public string VideoDeviceId { get; set; }
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
        public MediaCaptureMemoryPreference MemoryPreference { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources { get; } = new Dictionary<string, MediaFrameSource>();

        /// <summary>
        /// Always throws in this stub, so no capture ever starts, unlike Windows, which opens the
        /// camera named by VideoDeviceId.
        /// </summary>
        public Task InitializeAsync(MediaCaptureInitializationSettings settings) =>
            throw new InvalidOperationException("Brak kamery o identyfikatorze " + settings.VideoDeviceId + ".");

        public Task<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source, string subtype) =>
            throw new InvalidOperationException("Brak kamery.");

        public void Dispose() { }
    }
}

namespace Windows.Media.Capture.Frames
{
    public enum MediaFrameSourceKind { Custom = 0, Infrared = 1, Color = 2, Depth = 3 }
    public enum MediaFrameReaderStartStatus { Success = 0, UnknownFailure = 1, DeviceNotAvailable = 2, OutputFormatNotSupported = 3, ExclusiveControlNotAvailable = 4 }

    public sealed class MediaFrameSourceInfo
    {
        public MediaFrameSourceKind SourceKind { get; }
        public Windows.Media.Capture.MediaStreamType MediaStreamType { get; }
    }

    public sealed class VideoMediaFrameFormat
    {
        public uint Width { get; }
        public uint Height { get; }
    }

    public sealed class MediaFrameFormat
    {
        public VideoMediaFrameFormat VideoFormat { get; }
    }

    public sealed class MediaFrameSource
    {
        public MediaFrameSourceInfo Info { get; }
        public IReadOnlyList<MediaFrameFormat> SupportedFormats { get; } = new MediaFrameFormat[0];
        public Task SetFormatAsync(MediaFrameFormat format) => Task.CompletedTask;
    }

    public sealed class VideoMediaFrame
    {
        public SoftwareBitmap SoftwareBitmap { get; }
    }

    public sealed class MediaFrameReference : IDisposable
    {
        public VideoMediaFrame VideoMediaFrame { get; }
        public void Dispose() { }
    }

    public sealed class MediaFrameReader : IDisposable
    {
        /// <summary>
        /// Always reports DeviceNotAvailable in this stub, unlike Windows, which starts reading
        /// frames from a working source.
        /// </summary>
        public Task<MediaFrameReaderStartStatus> StartAsync() => Task.FromResult(MediaFrameReaderStartStatus.DeviceNotAvailable);
        public MediaFrameReference TryAcquireLatestFrame() => null;
        public void Dispose() { }
    }
}

namespace Windows.Media.MediaProperties
{
    public static class MediaEncodingSubtypes
    {
        public static string Bgra8 => "ARGB32";
    }
}
