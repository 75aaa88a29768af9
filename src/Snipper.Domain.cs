using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Snipper.Domain.Models
{
    public sealed class ActivationResponse
    {
        public bool IsSuccess { get; init; }

        public bool IsAlreadyActive { get; init; }

        public bool IsDeviceLimitReached { get; init; }

        public string ErrorMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// The base of every annotation drawn on a screenshot. Its bounds raise
    /// PropertyChanged so a bound view follows edits, moves and undo.
    /// </summary>
    public abstract class Annotation : INotifyPropertyChanged
    {
        private double _x;
        private double _y;
        private double _width;
        private double _height;

        /// <summary>Raised when a property's value changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Left edge, or the start point's X for lines and arrows.</summary>
        public double X
        {
            get => _x;
            set
            {
                if (_x != value)
                {
                    _x = value;
                    OnPropertyChanged(nameof(X));
                }
            }
        }

        /// <summary>Top edge, or the start point's Y for lines and arrows.</summary>
        public double Y
        {
            get => _y;
            set
            {
                if (_y != value)
                {
                    _y = value;
                    OnPropertyChanged(nameof(Y));
                }
            }
        }

        /// <summary>Width of the annotation's bounds.</summary>
        public double Width
        {
            get => _width;
            set
            {
                if (_width != value)
                {
                    _width = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
        }

        /// <summary>Height of the annotation's bounds.</summary>
        public double Height
        {
            get => _height;
            set
            {
                if (_height != value)
                {
                    _height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
        }

        /// <summary>Raises PropertyChanged for the named property.</summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BlurAnnotation : Annotation
    {
        public int BlurStrength { get; set; } = 10;

        public BlurAnnotation(double x, double y, double width, double height, int blurStrength = 10)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            BlurStrength = blurStrength;
        }
    }
}

namespace Snipper.Domain.Services
{
    public static class BlurStrengthCalculator
    {
        public const double MinimumBlockSize = 4.0;

        // Each unit of blur strength contributes this many source pixels to a
        // block. The downscale target is derived from the source's true size,
        // never from the annotation rectangle.
        public const double BlockSizePerUnitStrength = 1.35;

        /// <summary>Source pixels represented by each rendered block.</summary>
        public static double GetBlockSize(int blurStrength)
        {
            // Low strengths are raised to a block of 4 source pixels. Strength 2 gives 2.7, so 4
            // is used. Zero or negative strength also lands at 4.
            return Math.Max(MinimumBlockSize, blurStrength * BlockSizePerUnitStrength);
        }

        /// <summary>
        /// The roughly-uniform-block render resolution for a source of the given
        /// dimensions at the given strength, independent of any annotation
        /// rectangle.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when either source dimension is not positive.</exception>
        public static (int Width, int Height) GetDownscaleTarget(int sourceWidth, int sourceHeight, int blurStrength)
        {
            if (sourceWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceWidth));
            }

            if (sourceHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceHeight));
            }

            var blockSize = GetBlockSize(blurStrength);

            // Rounds to the nearest whole number and never goes below 1. For example, 1920 wide at
            // strength 10 gives a block size of 13.5 and a target width of 142. A source narrower
            // than one block still gets 1.
            var targetWidth = (int)Math.Max(1, Math.Round(sourceWidth / blockSize));
            var targetHeight = (int)Math.Max(1, Math.Round(sourceHeight / blockSize));

            return (targetWidth, targetHeight);
        }

        // Safety bound on the downscale ladder. Halving from roughly 8K resolution
        // (~8192px) reaches a 1px block within 13 steps, so 24 leaves comfortable
        // headroom while still guaranteeing the loop terminates even for inputs
        // that are not a power-of-two apart from the block size.
        private const int MaxLadderSteps = 24;

        /// <summary>
        /// The ordered series of render resolutions used to downscale a source
        /// region to its blocked target.
        ///
        /// Each step is either the previous resolution halved (never below the
        /// target, so no single step collapses pixels with more than a 2x ratio)
        /// or, once halving would dip below the target, the target itself. The
        /// final entry is always exactly <see cref="GetDownscaleTarget"/>.
        ///
        /// The ladder depends only on the source and strength, never on any drag
        /// rectangle.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when either source dimension is not positive.</exception>
        public static IReadOnlyList<(int Width, int Height)> GetDownscaleLadder(
            int sourceWidth,
            int sourceHeight,
            int blurStrength)
        {
            // Throws before any ladder work when a source dimension is zero or negative, so an
            // empty result list can never be returned.
            var (targetWidth, targetHeight) = GetDownscaleTarget(sourceWidth, sourceHeight, blurStrength);

            var ladder = new List<(int Width, int Height)>();
            var currentWidth = sourceWidth;
            var currentHeight = sourceHeight;

            while (ladder.Count < MaxLadderSteps)
            {
                // Integer halving rounds down, e.g. 1001 becomes 500. The max() keeps each axis
                // from going below its target.
                var nextWidth = Math.Max(targetWidth, currentWidth / 2);
                var nextHeight = Math.Max(targetHeight, currentHeight / 2);

                // The max() clamp applies per axis, so a wide source can already
                // be at its width target while its height is still halving. That
                // axis must stop at its target or further steps would silently
                // pass degenerate zero-width dimensions to the downscaler.
                if ((nextWidth == currentWidth && nextHeight == currentHeight)
                    || (nextWidth <= targetWidth && nextHeight <= targetHeight))
                {
                    break;
                }

                ladder.Add((nextWidth, nextHeight));
                currentWidth = nextWidth;
                currentHeight = nextHeight;
            }

            // Added outside the loop so the last entry is always the target. A source already at
            // or below its target gives a one-entry ladder.
            ladder.Add((targetWidth, targetHeight));
            return ladder;
        }
    }
}

namespace Snipper.Domain.Models
{
    public class InverseBlurAnnotation : Annotation
    {
        public int BlurStrength { get; set; } = 10;

        public InverseBlurAnnotation(double x, double y, double width, double height, int blurStrength = 10)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            BlurStrength = blurStrength;
        }
    }

    public sealed class LicenseInfo
    {
        public required string LicenseId { get; init; }

        public required string LicenseType { get; init; }

        public required int DeviceLimit { get; init; }
    }

    public class Screenshot
    {
        private const int ReadAttempts = 3;
        private const int ReadRetryDelayMs = 40;
        private readonly string _backingFilePath;

        public Screenshot(string name, byte[] baseImage)
        {
            // Empty image data is refused so a backing file with no content is never written.
            if (baseImage == null || baseImage.Length == 0)
            {
                throw new ArgumentException("A screenshot must be created with image bytes.", nameof(baseImage));
            }

            Id = Guid.NewGuid();
            Name = name;
            CreatedAt = DateTime.UtcNow;

            // The image is written to disk right away, so the constructor can throw I/O errors.
            // The file is named after the new Id, which keeps names unique.
            Directory.CreateDirectory(CacheDirectory);
            _backingFilePath = Path.Combine(CacheDirectory, $"{Id}.png");
            File.WriteAllBytes(_backingFilePath, baseImage);
        }

        private static string? _cacheDirectoryOverride;

        /// <summary>
        /// Test hook: relocate the cache to an isolated directory so cache
        /// behaviour can be exercised without touching the user's real one.
        /// </summary>
        internal static void OverrideCacheDirectoryForTesting(string path)
        {
            _cacheDirectoryOverride = path;
            Directory.CreateDirectory(path);
        }

        public Guid Id { get; }

        public string Name { get; set; }

        public DateTime CreatedAt { get; }

        /// <summary>
        /// The override replaces the default for every instance. Existing screenshots keep the path
        /// they were created with.
        /// </summary>
        public static string CacheDirectory => _cacheDirectoryOverride ?? DefaultCacheDirectory;

        public ObservableCollection<Annotation> Annotations { get; } = [];

        /// <summary>
        /// Each access reads the file from disk again, so callers should read it once and keep the
        /// result.
        /// </summary>
        public byte[] BaseImage => ReadBackingFile();

        public bool IsDataAvailable => File.Exists(_backingFilePath);

        /// <summary>
        /// Reads the backing file, retrying briefly on transient I/O errors so
        /// that a momentary lock is not reported as lost image data.
        /// </summary>
        private byte[] ReadBackingFile()
        {
            Exception? lastException = null;

            for (var attempt = 1; attempt <= ReadAttempts; attempt++)
            {
                try
                {
                    // A FileNotFoundException or DirectoryNotFoundException is caught before the
                    // general IOException handler below, because they derive from it. Keep that
                    // order, or lost data would be retried as if it were a transient lock.
                    return File.ReadAllBytes(_backingFilePath);
                }
                catch (FileNotFoundException ex)
                {
                    // The data is genuinely gone; no number of retries will
                    // bring it back, so surface it now.
                    throw new Exceptions.ScreenshotDataUnavailableException(
                        Id,
                        _backingFilePath,
                        $"The image data for screenshot '{Name}' is no longer on disk.",
                        ex);
                }
                catch (DirectoryNotFoundException ex)
                {
                    throw new Exceptions.ScreenshotDataUnavailableException(
                        Id,
                        _backingFilePath,
                        $"The image cache directory for screenshot '{Name}' no longer exists.",
                        ex);
                }
                catch (IOException ex)
                {
                    lastException = ex;
                    // No sleep after the last attempt. At most two 40 ms waits happen before the
                    // final exception is thrown.
                    if (attempt < ReadAttempts)
                    {
                        Thread.Sleep(ReadRetryDelayMs);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastException = ex;
                    if (attempt < ReadAttempts)
                    {
                        Thread.Sleep(ReadRetryDelayMs);
                    }
                }
            }

            // Reached only when every attempt failed with an I/O or access error. The last of
            // those errors is kept as the inner exception.
            throw new Exceptions.ScreenshotDataUnavailableException(
                Id,
                _backingFilePath,
                $"The image data for screenshot '{Name}' could not be read after {ReadAttempts} attempts.",
                lastException);
        }

        /// <summary>
        /// Deletes the file only. Once it is gone, BaseImage throws
        /// ScreenshotDataUnavailableException.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (File.Exists(_backingFilePath))
                {
                    File.Delete(_backingFilePath);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Deletes cache files left behind by a previous run that ended without a
        /// clean shutdown (force-close, crash, or reboot), returning how many
        /// were removed.
        ///
        /// Only files written before this process started are eligible, so an
        /// instance launched while this one is still running can never have its
        /// captures ripped out from under it.
        /// </summary>
        public static int PurgeOrphanedCache()
        {
            DateTime startedAtUtc;
            try
            {
                // If the process start time can't be read, nothing is deleted. Without a cut-off,
                // files from a running instance could be removed.
                startedAtUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            }
            catch
            {
                return 0;
            }

            return PurgeCache(writtenBefore: startedAtUtc);
        }

        /// <summary>
        /// Deletes every cache file unconditionally, returning how many were
        /// removed.
        /// </summary>
        public static int PurgeEntireCache()
        {
            return PurgeCache(writtenBefore: null);
        }

        private static int PurgeCache(DateTime? writtenBefore)
        {
            var removed = 0;

            try
            {
                if (!Directory.Exists(CacheDirectory))
                {
                    return 0;
                }

                // Only .png files are enumerated, which matches the names the constructor writes.
                foreach (var file in Directory.EnumerateFiles(CacheDirectory, "*.png"))
                {
                    try
                    {
                        // Only files written at or after the cut-off are kept. A null cut-off
                        // means every .png file in the cache is deleted.
                        if (writtenBefore.HasValue
                            && File.GetLastWriteTimeUtc(file) >= writtenBefore.Value)
                        {
                            continue;
                        }

                        File.Delete(file);
                        removed++;
                    }
                    catch
                    {
                        // Ignore individual deletion errors
                    }
                }
            }
            catch
            {
                // Ignore enumeration errors
            }

            return removed;
        }

        public static string DefaultCacheDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Snipper",
            "cache");
    }

    public class ShapeAnnotation : Annotation
    {
        private string _outlineColor = "#FF0000";
        private string _fillColor = "Transparent";
        private double _thickness = 4;
        private double _opacity = 1.0;
        private ShapeType _shapeType;
        private double _endX;
        private double _endY;

        public ShapeType ShapeType
        {
            get => _shapeType;
            set
            {
                if (_shapeType != value)
                {
                    _shapeType = value;
                    OnPropertyChanged(nameof(ShapeType));
                }
            }
        }

        public string OutlineColor
        {
            get => _outlineColor;
            set
            {
                if (_outlineColor != value)
                {
                    _outlineColor = value;
                    OnPropertyChanged(nameof(OutlineColor));
                }
            }
        }

        public string FillColor
        {
            get => _fillColor;
            set
            {
                if (_fillColor != value)
                {
                    _fillColor = value;
                    OnPropertyChanged(nameof(FillColor));
                }
            }
        }

        public double Thickness
        {
            get => _thickness;
            set
            {
                if (_thickness != value)
                {
                    _thickness = value;
                    OnPropertyChanged(nameof(Thickness));
                }
            }
        }

        public double Opacity
        {
            get => _opacity;
            set
            {
                if (_opacity != value)
                {
                    _opacity = value;
                    OnPropertyChanged(nameof(Opacity));
                }
            }
        }

        public double EndX
        {
            get => _endX;
            set
            {
                if (_endX != value)
                {
                    _endX = value;
                    OnPropertyChanged(nameof(EndX));
                }
            }
        }

        public double EndY
        {
            get => _endY;
            set
            {
                if (_endY != value)
                {
                    _endY = value;
                    OnPropertyChanged(nameof(EndY));
                }
            }
        }

        public ShapeAnnotation(ShapeType type, double startX, double startY, double endX, double endY,
                               string outlineColor, string fillColor, double thickness)
        {
            // The default ShapeType is Line, so a Line passed in here raises no change
            // notification.
            ShapeType = type;
            
            // Normalize bounds
            // For Lines and Arrows, we preserve vertex ordering (Start -> End). For Boxes/Circles, we normalize to top-left -> bottom-right.
            if (type == ShapeType.Line || type == ShapeType.Arrow)
            {
                X = startX;
                Y = startY;
                EndX = endX;
                EndY = endY;
                Width = Math.Abs(endX - startX);
                Height = Math.Abs(endY - startY);
            }
            else
            {
                X = Math.Min(startX, endX);
                Y = Math.Min(startY, endY);
                Width = Math.Abs(endX - startX);
                Height = Math.Abs(endY - startY);
            }

            OutlineColor = outlineColor;
            FillColor = fillColor;
            Thickness = thickness;
        }
    }
}

namespace Snipper.Domain.Exceptions
{
    /// <summary>
    /// Thrown when a screenshot's image data can no longer be located on disk,
    /// so callers can tell genuine loss apart from a transient read failure.
    /// </summary>
    public class ScreenshotDataUnavailableException : Exception
    {
        public Guid ScreenshotId { get; }

        public string BackingFilePath { get; }

        public ScreenshotDataUnavailableException(Guid screenshotId, string backingFilePath, string message, Exception? inner = null)
            : base(message, inner)
        {
            ScreenshotId = screenshotId;
            BackingFilePath = backingFilePath;
        }
    }
}

namespace Snipper.Domain.Features
{
    public static class EditionPolicy
    {
        public const int MaxRecentScreenshots = 2;
        public const bool IsLiveCaptureEnabled = false;
        public const bool IsInverseBlurEnabled = false;
        public const bool IsPrivacyBlurEnabled = false;
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface ILicenseState
    {
        bool IsPro { get; }

        bool IsLiveCaptureEnabled { get; }

        bool IsInverseBlurEnabled { get; }

        bool IsPrivacyBlurEnabled { get; }

        int MaxStoredScreenshots { get; }

        int MaxGhostTrayScreenshots { get; }

        string LicenseStatusText { get; }

        event Action? StateChanged;
    }
}

namespace Snipper.Domain.Services
{
    using Snipper.Domain.Features;

    public sealed class LicenseManager : Snipper.Domain.Interfaces.ILicenseState
    {
        private Snipper.Domain.Models.LicenseInfo? _licenseInfo;

        /// <summary>
        /// Any license that has been set counts as Pro. Its type and device limit are not checked
        /// here.
        /// </summary>
        public bool IsPro => _licenseInfo != null;

        public bool IsLiveCaptureEnabled => IsPro;

        public bool IsInverseBlurEnabled => IsPro;

        public bool IsPrivacyBlurEnabled => IsPro;

        /// <summary>
        /// Free users get the EditionPolicy limit of 2, and Pro users get 10.
        /// </summary>
        public int MaxStoredScreenshots => IsPro ? 10 : EditionPolicy.MaxRecentScreenshots;

        public int MaxGhostTrayScreenshots => IsPro ? 5 : 2;

        public string LicenseStatusText => IsPro ? "Pro active" : "Free";

        public event Action? StateChanged;

        /// <summary>
        /// StateChanged is raised even when the same license is set again.
        /// </summary>
        public void SetLicense(Snipper.Domain.Models.LicenseInfo licenseInfo)
        {
            _licenseInfo = licenseInfo;
            StateChanged?.Invoke();
        }

        public void ClearLicense()
        {
            _licenseInfo = null;
            StateChanged?.Invoke();
        }
    }
}

namespace Snipper.Domain.Services
{
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;

    public sealed class LicenseValidator : Snipper.Domain.Interfaces.ILicenseValidator
    {
        private readonly string _publicKeyPem;

        public LicenseValidator(string? publicKeyPem = null)
        {
            // A null or blank key falls back to the embedded resource. That load throws if the
            // resource is missing, so construction fails rather than every later check.
            _publicKeyPem = string.IsNullOrWhiteSpace(publicKeyPem)
                ? LoadEmbeddedPublicKey()
                : publicKeyPem;
        }

        public bool TryValidateLicenseKey(string licenseKey, out Snipper.Domain.Models.LicenseInfo? licenseInfo)
        {
            licenseInfo = null;

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return false;
            }

            // Splits on the first dot only, so any later dots stay in the signature part. A key
            // with no dot is rejected.
            var parts = licenseKey.Split('.', 2);
            if (parts.Length != 2)
            {
                return false;
            }

            try
            {
                var payloadBytes = DecodeBase64Url(parts[0]);
                var signatureBytes = DecodeBase64Url(parts[1]);

                using var rsa = RSA.Create();
                rsa.ImportFromPem(_publicKeyPem);

                // The signature covers the base64url text of the payload exactly as it was sent,
                // not the decoded bytes. The signer has to sign that same string.
                var signatureValid = rsa.VerifyData(
                    Encoding.UTF8.GetBytes(parts[0]),
                    signatureBytes,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                if (!signatureValid)
                {
                    return false;
                }

                // The JSON is read only after the signature checks out. Property names must match
                // the short lowercase names of LicensePayload.
                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
                // A key whose JSON has no id, no type, or a device limit of zero or less is
                // rejected even when the signature is valid.
                if (payload == null || string.IsNullOrWhiteSpace(payload.id) || payload.dl <= 0 || string.IsNullOrWhiteSpace(payload.t))
                {
                    return false;
                }

                licenseInfo = new Snipper.Domain.Models.LicenseInfo
                {
                    LicenseId = payload.id,
                    DeviceLimit = payload.dl,
                    LicenseType = payload.t
                };

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] DecodeBase64Url(string value)
        {
            var normalized = value.Replace('-', '+').Replace('_', '/');
            // Base64url leaves out the '=' padding. This pads the text back to a multiple of 4,
            // e.g. length 10 gets "==". A remainder of 1 can't be valid and makes FromBase64String
            // throw.
            var padding = normalized.Length % 4;
            if (padding > 0 && padding < 4)
            {
                normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');
            }

            return Convert.FromBase64String(normalized);
        }

        private static string LoadEmbeddedPublicKey()
        {
            using var stream = typeof(LicenseValidator).Assembly.GetManifestResourceStream("Snipper.Domain.Keys.public.pem");
            if (stream == null)
            {
                throw new InvalidOperationException("Embedded public key resource was not found.");
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private sealed class LicensePayload
        {
            public string id { get; set; } = string.Empty;

            public int dl { get; set; }

            public string t { get; set; } = string.Empty;
        }
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface ILicenseValidator
    {
        bool TryValidateLicenseKey(string licenseKey, out Snipper.Domain.Models.LicenseInfo? licenseInfo);
    }

    public interface IDeviceFingerprintService
    {
        string GetDeviceFingerprint();
    }

    public interface IActivationService
    {
        Task<Models.ActivationResponse> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);

        Task<Models.ActivationResponse> DeactivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    }
}

namespace Snipper.Domain.Models
{
    public enum ShapeType
    {
        Line,
        Arrow,
        Box,
        Circle
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface ILoggingService
    {
        void Debug(string message);
        void Information(string message);
        void Warning(string message);
        void Error(string message, Exception? ex = null);
        void Fatal(string message, Exception? ex = null);
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface INamingService
    {
        /// <summary>
        /// Gets the next screenshot name in the sequence and increments the counter.
        /// </summary>
        string GetNextName();

        /// <summary>
        /// Resets the naming sequence.
        /// </summary>
        void ResetSequence();
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface ISettingsService
    {
        /// <summary>
        /// Global hotkey modifier keys (MOD_ALT | MOD_CONTROL | MOD_SHIFT | MOD_WIN).
        /// </summary>
        string HotkeyModifier { get; set; }

        /// <summary>
        /// Global hotkey key code.
        /// </summary>
        uint HotkeyKey { get; set; }

        /// <summary>
        /// User-friendly hotkey display string (e.g. "Ctrl + Shift + S").
        /// </summary>
        string HotkeyDisplayString { get; }

        /// <summary>
        /// Auto-copy screenshots to clipboard on capture completion.
        /// </summary>
        bool AutoCopyToClipboard { get; set; }

        /// <summary>
        /// Keep Live Capture mode active across restarts.
        /// </summary>
        bool UseLiveCaptureMode { get; set; }

        /// <summary>
        /// Auto-save screenshots to the default folder on capture completion.
        /// </summary>
        bool AutoSaveToFolder { get; set; }

        /// <summary>
        /// Custom default directory folder for saved screenshots.
        /// </summary>
        string DefaultSaveFolder { get; set; }

        /// <summary>
        /// Theme preference string.
        /// </summary>
        string ThemePreference { get; set; }

        /// <summary>
        /// Sets the application to launch with Windows.
        /// </summary>
        bool StartWithWindows { get; set; }

        /// <summary>
        /// Edge used for the screenshots tray popout.
        /// </summary>
        string TrayDockSide { get; set; }

        /// <summary>
        /// Stored license key.
        /// </summary>
        string? LicenseKey { get; set; }

        /// <summary>
        /// Saves current settings to disk.
        /// </summary>
        void Save();

        /// <summary>
        /// Loads settings from disk into memory.
        /// </summary>
        void Load();
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface IScreenshotRepository
    {
        event Action<Models.Screenshot>? ScreenshotAdded;
        event Action<Guid>? ScreenshotRemoved;

        void Add(Models.Screenshot screenshot);
        IEnumerable<Models.Screenshot> GetAll();
        void Remove(Guid id);
        void Clear();
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface IUndoableAction
    {
        /// <summary>
        /// Description of the action (e.g. "Move Annotation")
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Executes or re-executes the change in application state.
        /// </summary>
        void Execute();

        /// <summary>
        /// Reverses the change.
        /// </summary>
        void Undo();
    }
}

namespace Snipper.Domain.Interfaces
{
    public interface IUndoService
    {
        /// <summary>
        /// Raised when CanUndo may have changed.
        /// </summary>
        event EventHandler? CanUndoChanged;

        /// <summary>
        /// Raised when CanRedo may have changed.
        /// </summary>
        event EventHandler? CanRedoChanged;

        /// <summary>
        /// Whether there is an action to undo.
        /// </summary>
        bool CanUndo { get; }

        /// <summary>
        /// Whether there is an undone action to redo.
        /// </summary>
        bool CanRedo { get; }

        /// <summary>
        /// Records an action that has already been applied, and clears the redo history.
        /// </summary>
        void Record(IUndoableAction action);

        /// <summary>
        /// Reverses the most recent action.
        /// </summary>
        void Undo();

        /// <summary>
        /// Re-applies the most recently undone action.
        /// </summary>
        void Redo();

        /// <summary>
        /// Empties both histories.
        /// </summary>
        void Clear();

        /// <summary>
        /// Hands out both histories, leaving the service empty.
        /// </summary>
        object SaveState();

        /// <summary>
        /// Puts back histories that SaveState handed out.
        /// </summary>
        void RestoreState(object state);
    }
}

namespace Snipper.Domain.Services
{
    using Snipper.Domain.Interfaces;

    public class UndoService : IUndoService
    {
        private readonly Stack<IUndoableAction> _undoStack = new();
        private readonly Stack<IUndoableAction> _redoStack = new();

        public event EventHandler? CanUndoChanged;
        public event EventHandler? CanRedoChanged;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        public void Record(IUndoableAction action)
        {
            // A new action clears the redo history, because redoing past it would apply changes
            // out of order.
            _undoStack.Push(action);
            _redoStack.Clear();
            RaiseStateChanged();
        }

        public void Undo()
        {
            if (_undoStack.Count == 0) return;

            // The action is moved to the other stack only after its Undo returns. If Undo throws,
            // the action is lost from both stacks.
            var action = _undoStack.Pop();
            action.Undo();
            _redoStack.Push(action);
            RaiseStateChanged();
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;

            var action = _redoStack.Pop();
            action.Execute();
            _undoStack.Push(action);
            RaiseStateChanged();
        }

        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            RaiseStateChanged();
        }

        /// <summary>
        /// Hands back both histories and leaves this service empty. The result is meant only for
        /// RestoreState.
        /// </summary>
        public object SaveState()
        {
            // Stack.ToArray returns items from the top down, so index 0 is the most recent action.
            var state = (_undoStack.ToArray(), _redoStack.ToArray());
            _undoStack.Clear();
            _redoStack.Clear();
            RaiseStateChanged();
            return state;
        }

        public void RestoreState(object state)
        {
            _undoStack.Clear();
            _redoStack.Clear();

            // An object of any other shape leaves both stacks empty instead of throwing.
            if (state is ITuple tuple && tuple.Length == 2
                && tuple[0] is IUndoableAction[] undos
                && tuple[1] is IUndoableAction[] redos)
            {
                // Pushing from the end back to the start restores the original order, with index 0
                // on top again.
                for (int i = undos.Length - 1; i >= 0; i--) _undoStack.Push(undos[i]);
                for (int i = redos.Length - 1; i >= 0; i--) _redoStack.Push(redos[i]);
            }
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            CanUndoChanged?.Invoke(this, EventArgs.Empty);
            CanRedoChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Snipper.Domain.Services.Actions
{
    using Snipper.Domain.Interfaces;
    using Snipper.Domain.Models;

    /// <summary>
    /// Undoable action to add an annotation.
    /// </summary>
    public class AddAnnotationAction : IUndoableAction
    {
        private readonly IList<Annotation>[] _collections;
        private readonly Annotation _annotation;

        public string Description => "Add Annotation";

        public AddAnnotationAction(Annotation annotation, params IList<Annotation>[] collections)
        {
            _annotation = annotation;
            _collections = collections;
        }

        public void Execute()
        {
            foreach (var collection in _collections)
            {
                // Checks Contains before adding so that a repeated Execute, or a list that already
                // holds the annotation, does not add it twice.
                if (!collection.Contains(_annotation))
                    collection.Add(_annotation);
            }
        }

        public void Undo()
        {
            foreach (var collection in _collections)
            {
                collection.Remove(_annotation);
            }
        }
    }

    /// <summary>
    /// Undoable action to delete an annotation.
    /// </summary>
    public class DeleteAnnotationAction : IUndoableAction
    {
        private readonly IList<Annotation>[] _collections;
        private readonly Annotation _annotation;

        public string Description => "Delete Annotation";

        public DeleteAnnotationAction(Annotation annotation, params IList<Annotation>[] collections)
        {
            _annotation = annotation;
            _collections = collections;
        }

        public void Execute()
        {
            foreach (var collection in _collections)
            {
                collection.Remove(_annotation);
            }
        }

        public void Undo()
        {
            foreach (var collection in _collections)
            {
                if (!collection.Contains(_annotation))
                    collection.Add(_annotation);
            }
        }
    }

    /// <summary>
    /// Undoable action to record an annotation move or resize.
    /// </summary>
    public class MoveAnnotationAction : IUndoableAction
    {
        private readonly Annotation _annotation;
        private readonly double _oldX, _oldY;
        private readonly double _newX, _newY;
        private readonly double _oldEndX, _oldEndY;
        private readonly double _newEndX, _newEndY;
        private readonly double _oldWidth, _oldHeight;
        private readonly double _newWidth, _newHeight;

        public string Description => "Move Annotation";

        /// <summary>
        /// The new position is read from the annotation at construction time. Create this after the
        /// move or resize has been applied.
        /// </summary>
        public MoveAnnotationAction(Annotation annotation, double oldX, double oldY, double oldWidth, double oldHeight, double oldEndX, double oldEndY)
        {
            _annotation = annotation;
            _oldX = oldX;
            _oldY = oldY;
            _newX = annotation.X;
            _newY = annotation.Y;
            _oldWidth = oldWidth;
            _oldHeight = oldHeight;
            _newWidth = annotation.Width;
            _newHeight = annotation.Height;

            // The end points are used only for shapes. For other annotations, oldEndX and oldEndY
            // are ignored.
            if (annotation is ShapeAnnotation sa)
            {
                _oldEndX = oldEndX;
                _oldEndY = oldEndY;
                _newEndX = sa.EndX;
                _newEndY = sa.EndY;
            }
        }

        public void Execute()
        {
            _annotation.X = _newX;
            _annotation.Y = _newY;
            _annotation.Width = _newWidth;
            _annotation.Height = _newHeight;

            if (_annotation is ShapeAnnotation sa)
            {
                sa.EndX = _newEndX;
                sa.EndY = _newEndY;
            }
        }

        public void Undo()
        {
            _annotation.X = _oldX;
            _annotation.Y = _oldY;
            _annotation.Width = _oldWidth;
            _annotation.Height = _oldHeight;

            if (_annotation is ShapeAnnotation sa)
            {
                sa.EndX = _oldEndX;
                sa.EndY = _oldEndY;
            }
        }
    }
}
