/*
 * Keeps the app's fixed addresses and its per-device settings in one private Android
 * shared-preferences file, and builds the page address the app opens at launch. The stored
 * settings are the app mode, the printer address and name, and the last version for which the
 * WebView cache was cleared. Every read and write goes through GetPrefs, so each method needs a
 * Context, and writes use Apply. The launch address depends on the stored mode and the installed
 * version name, so switching mode or installing a new build changes both the page and its query
 * string.
 */
using Android.Content;

namespace JalvaTro;

internal static class AppSettings
{
    public const string HomeUrl = "https://portal.example/";
    public const string FixedServerUrl = "https://portal.example/login";
    public const string ThumbKioskPath = "/hr/thumb-kiosk";
    public const string VersionCheckUrl = "https://portal.example/site/downloads/version.json";
    public const string ApkDownloadUrl = "https://portal.example/site/downloads/ElrarenOnCloud.apk";
    public const string ModePos = "pos";
    public const string ModeKiosk = "kiosk";
    private const string PrefsName = "elraren_android_print";
    private const string KeyPrinterAddress = "printer_address";
    private const string KeyPrinterName = "printer_name";
    private const string KeyAppMode = "app_mode";
    private const string KeyCacheClearedVersion = "cache_cleared_version";

    /// <summary>
    /// Returns exactly what GetLaunchUrl returns, including the mode-dependent path and the version
    /// query.
    /// </summary>
    public static string GetServerUrl(Context context) => GetLaunchUrl(context);

    /// <summary>Loads thumb kiosk in kiosk mode, login in POS mode — plus cache-bust query per app version.</summary>
    public static string GetLaunchUrl(Context context)
    {
        // The trailing slash is trimmed because both paths start with '/'. For example, version
        // "2.3" in POS mode gives home + "/login?_ixApp=2.3", and the version is escaped so names
        // with spaces or symbols stay valid in the query.
        var home = HomeUrl.TrimEnd('/');
        var path = IsKioskMode(context) ? ThumbKioskPath : "/login";
        var version = GetAppDisplayVersion(context);
        return $"{home}{path}?_ixApp={Uri.EscapeDataString(version)}";
    }

    /// <summary>
    /// Falls back to "0" when the package info or its version name is missing, or when the lookup
    /// throws, so callers always get a non-null string.
    /// </summary>
    public static string GetAppDisplayVersion(Context context)
    {
        try
        {
            var info = context.PackageManager?.GetPackageInfo(context.PackageName ?? "", 0);
            return info?.VersionName ?? "0";
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>True once per new app version.</summary>
    public static bool ShouldClearWebViewCache(Context context)
    {
        var version = GetAppDisplayVersion(context);
        var prefs = GetPrefs(context);
        // On first run the stored marker defaults to "", so any version differs and the method
        // returns true. The marker is written before the caller does any clearing, so a second
        // call for the same version returns false.
        if (string.Equals(prefs.GetString(KeyCacheClearedVersion, "") ?? "", version, StringComparison.Ordinal))
            return false;

        prefs.Edit()?.PutString(KeyCacheClearedVersion, version)?.Apply();
        return true;
    }

    public static bool IsKioskMode(Context context) =>
        string.Equals(GetAppMode(context), ModeKiosk, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns kiosk until a mode has been stored.
    /// </summary>
    public static string GetAppMode(Context context) =>
        GetPrefs(context).GetString(KeyAppMode, DefaultAppMode) ?? DefaultAppMode;

    public static void SetAppMode(Context context, string mode)
    {
        var editor = GetPrefs(context).Edit();
        // Only "pos" in any letter case is stored as POS. Any other value, including null or a
        // typo, stores the default kiosk mode.
        editor?.PutString(KeyAppMode,
            string.Equals(mode, ModePos, StringComparison.OrdinalIgnoreCase)
                ? ModePos
                : DefaultAppMode);
        editor?.Apply();
    }

    /// <summary>
    /// Flips between the two modes: kiosk becomes POS, and anything else becomes kiosk.
    /// </summary>
    public static void ToggleAppMode(Context context) =>
        SetAppMode(context, IsKioskMode(context) ? ModePos : DefaultAppMode);

    public const string DefaultAppMode = ModeKiosk;

    public static string GetPrinterAddress(Context context) =>
        GetPrefs(context).GetString(KeyPrinterAddress, "") ?? "";

    public static string GetPrinterName(Context context) =>
        GetPrefs(context).GetString(KeyPrinterName, "") ?? "";

    public static void Save(Context context, string printerAddress, string? printerName)
    {
        var editor = GetPrefs(context).Edit();
        if (editor is null) return;
        // Null values become empty strings and both values are trimmed, so IsConfigured treats a
        // whitespace-only address as not configured.
        editor.PutString(KeyPrinterAddress, (printerAddress ?? "").Trim())
              .PutString(KeyPrinterName, (printerName ?? "").Trim())
              .Apply();
    }

    public static bool IsConfigured(Context context) =>
        !string.IsNullOrWhiteSpace(GetPrinterAddress(context));

    private static ISharedPreferences GetPrefs(Context context) =>
        context.GetSharedPreferences(PrefsName, FileCreationMode.Private)!;
}
