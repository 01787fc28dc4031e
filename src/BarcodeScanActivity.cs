/*
 * Runs a portrait camera screen that reads one barcode and hands it back to the calling activity
 * as its result. OnCreate builds an ML Kit scanner for a fixed set of formats and asks CameraX for
 * its provider. When the provider arrives on the main thread, BindCamera attaches a live preview
 * and a frame analyzer to this activity's lifecycle. Frames are analyzed on one background thread,
 * one ML Kit request at a time, and the first nonblank value is posted back to the UI thread. The
 * shared _done flag lets only one of OnBarcode and FinishCanceled set a result.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Tasks;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Camera.Core;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.View;
using AndroidX.Core.Content;
using Google.Common.Util.Concurrent;
using Java.Util.Concurrent;
using Xamarin.Google.MLKit.Vision.BarCode;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using Xamarin.Google.MLKit.Vision.Common;

namespace JalvaTro;

[Activity(
    Theme = "@style/Theme.AppCompat.NoActionBar",
    ScreenOrientation = ScreenOrientation.Portrait,
    Exported = false,
    HardwareAccelerated = true,
    Label = "Scan barcode")]
public sealed class BarcodeScanActivity : AppCompatActivity
{
    /// <summary>
    /// The key under which OnBarcode stores the trimmed value, and which callers use to read it
    /// back.
    /// </summary>
    public const string ExtraBarcode = "barcode";
    PreviewView? _preview;
    IBarcodeScanner? _scanner;
    IExecutorService? _cameraExecutor;
    ProcessCameraProvider? _cameraProvider;
    /// <summary>
    /// Set once a result is chosen. The finish paths, the analyzer and the success listener all
    /// check it, so later frames or a second tap cannot replace or repeat the result.
    /// </summary>
    bool _done;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.activity_barcode_scan);

        _preview = FindViewById<PreviewView>(Resource.Id.preview);
        var cancel = FindViewById<Button>(Resource.Id.cancelScan);
        if (cancel is not null)
            cancel.Click += (_, _) => FinishCanceled();

        // With a single worker thread, Analyze calls never overlap. ML Kit's callbacks arrive
        // separately, which is why the analyzer also keeps its own busy flag.
        _cameraExecutor = Executors.NewSingleThreadExecutor();
        var options = new BarcodeScannerOptions.Builder()
            .SetBarcodeFormats(
                Barcode.FormatCode128,
                Barcode.FormatCode39,
                Barcode.FormatCode93,
                Barcode.FormatEan13,
                Barcode.FormatEan8,
                Barcode.FormatUpcA,
                Barcode.FormatUpcE,
                Barcode.FormatItf,
                Barcode.FormatQrCode,
                Barcode.FormatDataMatrix,
                Barcode.FormatPdf417)
            .Build();
        _scanner = BarcodeScanning.GetClient(options);

        var cameraProviderFuture = ProcessCameraProvider.GetInstance(this);
        // The listener runs on the main executor, where CameraX binding is done. Any failure in
        // getting the provider or in binding ends the screen as canceled.
        cameraProviderFuture.AddListener(
            new Java.Lang.Runnable(() =>
            {
                try
                {
                    _cameraProvider = cameraProviderFuture.Get() as ProcessCameraProvider;
                    BindCamera();
                }
                catch
                {
                    FinishCanceled();
                }
            }),
            ContextCompat.GetMainExecutor(this)
        );
    }

    void BindCamera()
    {
        if (_cameraProvider is null || _preview is null)
            return;

        var preview = new Preview.Builder()
            .Build();
        preview.SetSurfaceProvider(
            ContextCompat.GetMainExecutor(this),
            _preview.SurfaceProvider
        );

        // KeepOnlyLatest drops older frames while one is still held, so a slow ML Kit request
        // skips frames instead of queuing them.
        var analysis = new ImageAnalysis.Builder()
            .SetBackpressureStrategy(ImageAnalysis.StrategyKeepOnlyLatest)
            .Build();
        // _cameraExecutor is set in OnCreate before this listener can run, and the null-forgiving
        // operator relies on that.
        analysis.SetAnalyzer(_cameraExecutor!, new BarcodeFrameAnalyzer(this));

        // Clearing earlier bindings first stops a repeated BindCamera from binding the same use
        // cases twice.
        _cameraProvider.UnbindAll();
        _cameraProvider.BindToLifecycle(
            this,
            CameraSelector.DefaultBackCamera,
            preview,
            analysis
        );
    }

    /// <summary>
    /// Blank values return without setting _done, so scanning goes on. Otherwise the value is
    /// trimmed (" 0123 " becomes "0123"), stored with Result.Ok, and the activity finishes.
    /// </summary>
    internal void OnBarcode(string value)
    {
        if (_done || string.IsNullOrWhiteSpace(value))
            return;

        _done = true;
        var result = new Intent();
        result.PutExtra(ExtraBarcode, value.Trim());
        SetResult(Result.Ok, result);
        Finish();
    }

    void FinishCanceled()
    {
        if (_done)
            return;

        _done = true;
        SetResult(Result.Canceled);
        Finish();
    }

    /// <summary>
    /// Each release step has its own try block, so a failure in one still lets the others and
    /// base.OnDestroy run.
    /// </summary>
    protected override void OnDestroy()
    {
        try
        {
            _cameraProvider?.UnbindAll();
        }
        catch
        {
            // ignore
        }

        try
        {
            _scanner?.Close();
        }
        catch
        {
            // ignore
        }

        try
        {
            _cameraExecutor?.Shutdown();
        }
        catch
        {
            // ignore
        }

        base.OnDestroy();
    }

    sealed class BarcodeFrameAnalyzer : Java.Lang.Object, ImageAnalysis.IAnalyzer
    {
        readonly BarcodeScanActivity _owner;
        /// <summary>
        /// True while an ML Kit request is in flight; frames that arrive meanwhile are closed at
        /// once.
        /// </summary>
        bool _busy;

        public BarcodeFrameAnalyzer(BarcodeScanActivity owner)
        {
            _owner = owner;
        }

        public void Analyze(IImageProxy? image)
        {
            // Every early exit closes the image, because CameraX delivers no further frames to the
            // analyzer until the current one is closed.
            if (image is null || _owner._done || _busy)
            {
                image?.Close();
                return;
            }

            var media = image.Image;
            var scanner = _owner._scanner;
            if (media is null || scanner is null)
            {
                image.Close();
                return;
            }

            _busy = true;
            var input = InputImage.FromMediaImage(media, image.ImageInfo.RotationDegrees);
            // The image stays open here. The complete listener closes it and clears _busy after
            // success and failure alike, so one failed request does not stop scanning.
            scanner.Process(input)
                .AddOnSuccessListener(new BarcodeSuccessListener(_owner))
                .AddOnCompleteListener(new BarcodeCompleteListener(image, () => _busy = false));
        }

        sealed class BarcodeSuccessListener : Java.Lang.Object, IOnSuccessListener
        {
            readonly BarcodeScanActivity _owner;

            public BarcodeSuccessListener(BarcodeScanActivity owner)
            {
                _owner = owner;
            }

            public void OnSuccess(Java.Lang.Object? result)
            {
                if (result is null || _owner._done)
                    return;

                Java.Util.IList? barcodes = null;
                try
                {
                    // A failed cast leaves barcodes null, and the frame is then skipped.
                    barcodes = result.JavaCast<Java.Util.IList>();
                }
                catch
                {
                    // ignore
                }

                if (barcodes is null || barcodes.Size() == 0)
                    return;

                for (var i = 0; i < barcodes.Size(); i++)
                {
                    var raw = barcodes.Get(i);
                    if (raw is null)
                        continue;

                    Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode? barcode = null;
                    try
                    {
                        barcode = raw.JavaCast<Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode>();
                    }
                    catch
                    {
                        // ignore
                    }

                    // RawValue is used unless it is null. The first entry in list order with a
                    // nonblank value wins: for an empty code followed by "ABC", the result is
                    // "ABC".
                    var value = barcode?.RawValue ?? barcode?.DisplayValue;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _owner.RunOnUiThread(() => _owner.OnBarcode(value!));
                        return;
                    }
                }
            }
        }

        sealed class BarcodeCompleteListener : Java.Lang.Object, IOnCompleteListener
        {
            readonly IImageProxy _image;
            readonly System.Action _done;

            public BarcodeCompleteListener(IImageProxy image, System.Action done)
            {
                _image = image;
                _done = done;
            }

            /// <summary>
            /// Runs whether the task succeeded or failed, and releases the frame before clearing
            /// the busy flag.
            /// </summary>
            public void OnComplete(Android.Gms.Tasks.Task task)
            {
                try
                {
                    _image.Close();
                }
                catch
                {
                    // ignore
                }
                _done();
            }
        }
    }
}
