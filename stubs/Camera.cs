// Stand-in for CameraX (AndroidX.Camera.*), Guava's ListenableFuture, Android.Media.Image,
// Google Play services tasks and ML Kit barcode scanning. While an ImageAnalysis is bound, the
// camera sees the image file the host names (binary PGM or PPM) and hands a frame to the
// analyzer about every 100 ms, once the last frame is closed. ML Kit's scanner hands on to
// ZXing.Net and completes its task on the main thread.
using Android.Content;
using Android.Media;
using Android.OS;
using AndroidX.Camera.Core;
using Java.Util.Concurrent;
using JalvaTro.StandIn;
using ZXing;
using ZXing.Common;

namespace Google.Common.Util.Concurrent
{
    public interface IListenableFuture
    {
        void AddListener(Java.Lang.IRunnable listener, IExecutor executor);
        Java.Lang.Object? Get();
    }
}

namespace Android.Media
{
    /// <summary>A camera frame: its luminance, one byte a pixel.</summary>
    public sealed class Image : Java.Lang.Object
    {
        internal Image(int width, int height, byte[] luminance) { Width = width; Height = height; Luminance = luminance; }
        internal int Width { get; }
        internal int Height { get; }
        internal byte[] Luminance { get; }

        /// <summary>Reads a binary PGM (P5) or PPM (P6) file with 8-bit samples.</summary>
        internal static Image Load(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var pos = 0;
            string Token()
            {
                while (char.IsWhiteSpace((char)bytes[pos]) || bytes[pos] == '#')
                    if (bytes[pos] == '#') while (bytes[pos] != '\n') pos++;
                    else pos++;
                var start = pos;
                while (!char.IsWhiteSpace((char)bytes[pos])) pos++;
                return System.Text.Encoding.ASCII.GetString(bytes, start, pos - start);
            }
            var magic = Token();
            int width = int.Parse(Token()), height = int.Parse(Token()), max = int.Parse(Token());
            pos++;
            var channels = magic switch { "P5" => 1, "P6" => 3, _ => throw new InvalidDataException(path + ": not a binary PGM or PPM") };
            if (max > 255) throw new InvalidDataException(path + ": 16-bit samples");
            var luminance = new byte[width * height];
            for (var i = 0; i < luminance.Length; i++)
            {
                var p = pos + i * channels;
                luminance[i] = channels == 1 ? bytes[p] : (byte)((bytes[p] * 299 + bytes[p + 1] * 587 + bytes[p + 2] * 114) / 1000);
            }
            return new Image(width, height, luminance);
        }
    }
}

namespace AndroidX.Camera.Core
{
    public abstract class UseCase : Java.Lang.Object { }

    public sealed class CameraSelector : Java.Lang.Object
    {
        public static CameraSelector DefaultBackCamera { get; } = new();
    }

    public sealed class Preview : UseCase
    {
        public interface ISurfaceProvider { }
        /// <summary>
        /// The surface provider is ignored, so no preview is ever shown; CameraX streams the
        /// camera's frames to it.
        /// </summary>
        public void SetSurfaceProvider(IExecutor executor, ISurfaceProvider? surfaceProvider) { }

        public sealed class Builder : Java.Lang.Object
        {
            public Preview Build() => new();
        }
    }

    public interface IImageInfo { int RotationDegrees { get; } }

    public interface IImageProxy
    {
        Image? Image { get; }
        IImageInfo ImageInfo { get; }
        void Close();
    }

    public sealed class ImageAnalysis : UseCase
    {
        public const int StrategyKeepOnlyLatest = 0;
        internal IExecutor? Executor;
        internal IAnalyzer? Analyzer;

        public interface IAnalyzer { void Analyze(IImageProxy image); }

        public void SetAnalyzer(IExecutor executor, IAnalyzer analyzer)
        {
            Executor = executor;
            Analyzer = analyzer;
        }

        public sealed class Builder : Java.Lang.Object
        {
            /// <summary>
            /// The strategy is ignored, though the stub's camera thread still hands over a new
            /// frame only once the last one is closed.
            /// </summary>
            public Builder SetBackpressureStrategy(int strategy) => this;
            public ImageAnalysis Build() => new();
        }
    }

    sealed class ImageProxy : Java.Lang.Object, IImageProxy, IImageInfo
    {
        readonly Action _closed;
        public ImageProxy(Image image, Action closed) { Image = image; _closed = closed; }
        public Image? Image { get; }
        public IImageInfo ImageInfo => this;
        /// <summary>
        /// Always 0 in this stub, whereas CameraX reports the frame's rotation relative to the
        /// display.
        /// </summary>
        public int RotationDegrees => 0;
        public void Close() => _closed();
    }
}

namespace AndroidX.Camera.View
{
    public class PreviewView : Android.Widget.FrameLayout
    {
        public PreviewView(Context? context) : base(context) { }
        public Preview.ISurfaceProvider SurfaceProvider { get; } = new Surface();
        sealed class Surface : Java.Lang.Object, Preview.ISurfaceProvider { }
    }
}

namespace AndroidX.Camera.Lifecycle
{
    public sealed class ProcessCameraProvider : Java.Lang.Object
    {
        static readonly ProcessCameraProvider Instance = new();
        int _binding;

        public static Google.Common.Util.Concurrent.IListenableFuture GetInstance(Context context) => new Ready();

        public void UnbindAll() => Interlocked.Increment(ref _binding);

        /// <summary>Starts the camera: each analysis use case gets frames of what it sees.</summary>
        public void BindToLifecycle(AndroidX.Lifecycle.ILifecycleOwner owner, CameraSelector selector, params UseCase[] useCases)
        {
            // The owner and selector are ignored, so frames stop only when UnbindAll is called,
            // unlike CameraX, which also stops the use cases when the owner's lifecycle is
            // destroyed.
            var binding = _binding;
            foreach (var analysis in useCases.OfType<ImageAnalysis>())
            {
                var frameOpen = 0;
                new Thread(() =>
                {
                    while (binding == _binding)
                    {
                        Thread.Sleep(100);
                        if (Device.CameraFile is not { } file || Interlocked.CompareExchange(ref frameOpen, 1, 0) != 0) continue;
                        var frame = new ImageProxy(Image.Load(file), () => frameOpen = 0);
                        analysis.Executor!.Execute(new Java.Lang.Runnable(() => analysis.Analyzer!.Analyze(frame)));
                    }
                }) { IsBackground = true, Name = "camera" }.Start();
            }
        }

        sealed class Ready : Java.Lang.Object, Google.Common.Util.Concurrent.IListenableFuture
        {
            public void AddListener(Java.Lang.IRunnable listener, IExecutor executor) => executor.Execute(listener);
            public Java.Lang.Object? Get() => Instance;
        }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener { void OnSuccess(Java.Lang.Object? result); }

    public interface IOnCompleteListener { void OnComplete(Task task); }

    /// <summary>A task whose listeners run on the main thread once it completes, in the order added.</summary>
    public class Task : Java.Lang.Object
    {
        readonly List<Action> _waiting = new();
        bool _complete;
        Java.Lang.Object? _result;
        bool _successful;

        public Task AddOnSuccessListener(IOnSuccessListener listener) =>
            When(() => { if (_successful) listener.OnSuccess(_result); });

        public Task AddOnCompleteListener(IOnCompleteListener listener) => When(() => listener.OnComplete(this));

        Task When(Action action)
        {
            lock (_waiting)
            {
                if (_complete) Looper.MainLooper!.Post(action);
                else _waiting.Add(action);
            }
            return this;
        }

        internal void Complete(Java.Lang.Object? result, bool successful)
        {
            lock (_waiting)
            {
                _result = result;
                _successful = successful;
                _complete = true;
                foreach (var action in _waiting) Looper.MainLooper!.Post(action);
                _waiting.Clear();
            }
        }
    }
}

namespace Xamarin.Google.MLKit.Vision.Common
{
    public sealed class InputImage : Java.Lang.Object
    {
        InputImage(Image image) { Image = image; }
        internal Image Image { get; }
        /// <summary>
        /// The rotation is dropped here, whereas ML Kit uses it to turn the image upright before
        /// scanning.
        /// </summary>
        public static InputImage FromMediaImage(Image image, int rotationDegrees) => new(image);
    }
}

namespace Xamarin.Google.MLKit.Vision.Barcode.Common
{
    public class Barcode : Java.Lang.Object
    {
        public const int FormatCode128 = 1, FormatCode39 = 2, FormatCode93 = 4, FormatDataMatrix = 16, FormatEan13 = 32,
            FormatEan8 = 64, FormatItf = 128, FormatQrCode = 256, FormatUpcA = 512, FormatUpcE = 1024, FormatPdf417 = 2048;

        internal Barcode(string? rawValue, string? displayValue) { RawValue = rawValue; DisplayValue = displayValue; }
        public string? RawValue { get; }
        public string? DisplayValue { get; }
    }
}

namespace Xamarin.Google.MLKit.Vision.BarCode
{
    using Xamarin.Google.MLKit.Vision.Barcode.Common;
    using Xamarin.Google.MLKit.Vision.Common;

    public sealed class BarcodeScannerOptions : Java.Lang.Object
    {
        internal int Formats;

        public sealed class Builder : Java.Lang.Object
        {
            readonly BarcodeScannerOptions _options = new();

            public Builder SetBarcodeFormats(int format, params int[] moreFormats)
            {
                _options.Formats = moreFormats.Aggregate(format, (all, f) => all | f);
                return this;
            }

            public BarcodeScannerOptions Build() => _options;
        }
    }

    public interface IBarcodeScanner
    {
        Android.Gms.Tasks.Task Process(InputImage image);
        void Close();
    }

    public static class BarcodeScanning
    {
        public static IBarcodeScanner GetClient(BarcodeScannerOptions options) => new Scanner(options.Formats);

        /// <summary>Decodes with ZXing.Net, only in the formats the options name.</summary>
        sealed class Scanner : Java.Lang.Object, IBarcodeScanner
        {
            static readonly (int MlKit, BarcodeFormat ZXing)[] Formats =
            {
                (Barcode.FormatCode128, BarcodeFormat.CODE_128), (Barcode.FormatCode39, BarcodeFormat.CODE_39),
                (Barcode.FormatCode93, BarcodeFormat.CODE_93), (Barcode.FormatDataMatrix, BarcodeFormat.DATA_MATRIX),
                (Barcode.FormatEan13, BarcodeFormat.EAN_13), (Barcode.FormatEan8, BarcodeFormat.EAN_8),
                (Barcode.FormatItf, BarcodeFormat.ITF), (Barcode.FormatQrCode, BarcodeFormat.QR_CODE),
                (Barcode.FormatUpcA, BarcodeFormat.UPC_A), (Barcode.FormatUpcE, BarcodeFormat.UPC_E),
                (Barcode.FormatPdf417, BarcodeFormat.PDF_417),
            };
            readonly BarcodeReaderGeneric _reader;

            public Scanner(int formats)
            {
                _reader = new BarcodeReaderGeneric
                {
                    Options = new DecodingOptions
                    {
                        TryHarder = true,
                        PossibleFormats = Formats.Where(f => (formats & f.MlKit) != 0).Select(f => f.ZXing).ToList(),
                    },
                };
            }

            public Android.Gms.Tasks.Task Process(InputImage image)
            {
                var task = new Android.Gms.Tasks.Task();
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var source = new RGBLuminanceSource(image.Image.Luminance, image.Image.Width, image.Image.Height,
                            RGBLuminanceSource.BitmapFormat.Gray8);
                        Result[] found;
                        lock (_reader) found = _reader.DecodeMultiple(source) ?? Array.Empty<Result>();
                        task.Complete(new Java.Util.ArrayList(found.Select(r => new Barcode(r.Text, r.Text))), true);
                    }
                    catch (Exception)
                    {
                        task.Complete(null, false);
                    }
                });
                return task;
            }

            public void Close() { }
        }
    }
}
