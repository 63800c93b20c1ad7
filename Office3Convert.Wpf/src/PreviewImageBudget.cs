/*
 * Sizes and admits decoded preview bitmaps into one process-wide weighted LRU cache. Entries are
 * keyed by an owner GUID plus a string, with a 64 MiB default capacity. DemandGeometry rejects a
 * page before rendering when its estimate alone exceeds capacity. Scope registers images under its
 * own GUID, flags the selected key and removes its entries on Dispose. Both estimates use 4 bytes
 * per pixel plus 4096 per image, and cache-touching calls verify they run on the application
 * dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
///     WPF allocation endpoint for the shared weighted preview cache. The bounded core code owns
///     keys, priority, scope and eviction; this class only estimates BGRA32 cost and decodes.
/// </summary>
public static class PreviewImageBudget
{
    private static readonly WeightedLruCache<(Guid Owner, string Key)> Cache = new(64L * 1024 * 1024);
    public static long Bytes => Cache.Bytes;
    public static long Capacity => Cache.Capacity;
    public static int Count => Cache.Count;
    public static long Evictions => Cache.Evictions;
    public static void ConfigureMegabytes(int megabytes)
    {
        Application.Current.Dispatcher.VerifyAccess();
        // The product is computed in long, so 256 gives 268,435,456 bytes without int overflow.
        if (megabytes is < 8 or > 256)
            throw new ArgumentOutOfRangeException(nameof(megabytes), UiText.T("预览预算须为8～256MiB。"));
        Cache.Configure(megabytes * 1024L * 1024L);
    }

    public static BitmapSource Decode(string path)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads every pixel during EndInit, so disposing the stream on return is harmless.
        // Freeze makes the bitmap immutable and usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public static void DemandGeometry(double widthPoints, double heightPoints, int dpi)
    {
        // Converts points to pixels at dpi/72. Example: 595 × 842 pt at 144 dpi gives 1190 × 1684
        // px, or 8,019,936 bytes, which is under the default. The check compares against total
        // capacity, not free space.
        var width = Math.Ceiling(widthPoints * dpi / 72d);
        var height = Math.Ceiling(heightPoints * dpi / 72d);
        var bytes = width * height * 4 + 4096;
        if (double.IsNaN(bytes) || double.IsInfinity(bytes) || width <= 0 || height <= 0 || bytes > Capacity)
            throw new InvalidOperationException(UiText.T("页面尺寸超过预览预算，未创建大型位图；可按页号继续处理或调整预算。"));
    }

    public sealed class Scope : IDisposable
    {
        private readonly Guid _owner = Guid.NewGuid();
        private readonly HashSet<string> _keys = new();
        private bool _disposed;
        private string? _selected;

        public void Register(string key, IReadOnlyList<BitmapSource> images, Action release, bool pinned = false)
        {
            Application.Current.Dispatcher.VerifyAccess();
            if (_disposed) throw new ObjectDisposedException(nameof(Scope));
            // `checked` catches unsafe decoded geometry rather than wrapping into a small cache cost.
            var cost = images.Sum(image => checked((long)image.PixelWidth * image.PixelHeight * 4 + 4096));
            if (!Cache.TryAdd((_owner, key), cost, release, pinned))
                throw new InvalidOperationException(UiText.T("预览超出共享预算，请关闭部分预览或提高预算。"));
            // The key is recorded only after TryAdd succeeds, so Dispose removes only entries this
            // scope added.
            _keys.Add(key);
        }

        public void Select(string key)
        {
            Application.Current.Dispatcher.VerifyAccess();
            var previous = _selected;
            // The previous key is touched with false and the new one with true. Reselecting the
            // same key skips the false call.
            if (previous is not null && previous != key) Cache.Touch((_owner, previous), false);
            Cache.Touch((_owner, key), true);
            _selected = key;
        }

        public void Dispose()
        {
            Application.Current.Dispatcher.VerifyAccess();
            if (_disposed) return;
            foreach (var key in _keys) Cache.Remove((_owner, key));
            _keys.Clear();
            _disposed = true;
        }
    }
}
