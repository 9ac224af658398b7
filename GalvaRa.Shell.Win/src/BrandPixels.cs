/*
 * Loads brand bitmaps from assembly resources named by a fixed prefix, a name, a pixel size and
 * ".png", and turns them into tray icons. Sizes lists the sizes a name has, Fit picks one for a
 * target slot, Load copies it out of its stream, and IconFrom wraps the bitmap in a one-entry ICO
 * container. TrayIconFollower rebuilds the tray icon on the owner's UI thread whenever taskbar
 * lightness, high contrast or the small-icon size changes, and disposes the icon it replaced.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Boyut başına hazırlanmış marka bitmap'leri; gömülü kaynaklardan okunur.
/// </summary>
internal static class BrandPixels
{
    private const string Prefix = "GalvaRa.Shell.Win.Assets.Brand.px.";

    // Her iş parçacığı kendi örneğini bir kez kopyalar; bitmap iş parçacıkları arasında paylaşılmaz.
    [ThreadStatic] private static Dictionary<string, Bitmap>? _shared;

    internal static int[] Sizes(string name)
    {
        // The span between the stem and ".png" must parse as an integer, so "tepsi-acik-24.png"
        // gives 24. A resource for a longer name that shares this start fails the parse and is
        // skipped.
        var stem = Prefix + name + "-";
        var sizes = new List<int>();
        foreach (var resource in typeof(BrandPixels).Assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(stem, StringComparison.Ordinal)) continue;
            if (!resource.EndsWith(".png", StringComparison.Ordinal)) continue;
            if (int.TryParse(resource.AsSpan(stem.Length, resource.Length - stem.Length - 4), out var size))
                sizes.Add(size);
        }
        // Ascending order is what Fit relies on.
        sizes.Sort();
        return sizes.ToArray();
    }

    internal static Bitmap? Load(string name, int size)
    {
        using var stream = typeof(BrandPixels).Assembly.GetManifestResourceStream($"{Prefix}{name}-{size}.png");
        if (stream is null) return null;
        using var source = new Bitmap(stream);
        return new Bitmap(source); // kaynak akışın ömründen bağımsız yaşasın
    }

    /// <summary>Paylaşılan bitmap; çağıran kopyalamadan okur.</summary>
    internal static Bitmap? Shared(string file)
    {
        // A ThreadStatic field starts out null on every thread, so each thread creates its own
        // dictionary here; a field initializer would run for only one thread.
        _shared ??= new Dictionary<string, Bitmap>(StringComparer.Ordinal);
        if (_shared.TryGetValue(file, out var bitmap)) return bitmap;
        using var stream = typeof(BrandPixels).Assembly.GetManifestResourceStream(Prefix + file + ".png");
        if (stream is not null)
        {
            using var source = new Bitmap(stream);
            bitmap = new Bitmap(source);
        }

        _shared[file] = bitmap!; // bulunamayan da önbelleğe yazılır; dosya yokluğu tekrar aranmaz
        return bitmap;
    }

    /// <summary>Verilen yuvaya sığan en büyük boyut; çok küçükse en küçüğü.</summary>
    internal static int Fit(int[] sizes, int slot)
    {
        // Zero means no size exists, and CreateTrayIcon treats it as no picture. Since sizes
        // ascend, the loop ends on the largest size not above slot: with 16, 20, 24 and 32, slot
        // 24 gives 24 and slot 18 gives 16, while slot 12 fits nothing and keeps the first, 16.
        if (sizes.Length == 0) return 0;
        var fitted = sizes[0];
        foreach (var size in sizes)
            if (size <= slot) fitted = size;
        return fitted;
    }

    /// <summary>
    /// Görev çubuğu zeminine uygun tepsi simgesi. Marka paketi bulunamazsa
    /// <see cref="BrandIdentity"/> simgesine döner.
    /// </summary>
    internal static Icon CreateTrayIcon(bool lightTaskbar, int slot)
    {
        var file = lightTaskbar ? "tepsi-acik" : "tepsi-koyu";
        var size = Fit(Sizes(file), slot);
        // Both size zero and a missing resource give null, which falls back to BrandIdentity's
        // icon.
        using var picture = size == 0 ? null : Load(file, size);
        if (picture is null) return BrandIdentity.CreateIcon();
        if (picture.Width == slot) return IconFrom(picture);

        // Yedek: verilen boyutta çizimi olmayan pakette kenara yaslanmasın diye ortalanır.
        using var padded = new Bitmap(slot, slot, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The picture is drawn at its own size, centred on a transparent canvas of slot size. A
        // 16-pixel picture in a 20-pixel slot sits at offset 2, while a 20-pixel picture in a
        // 16-pixel slot gets offset -2 and loses two pixels on each edge.
        using (var canvas = Graphics.FromImage(padded))
            canvas.DrawImage(picture, new Rectangle((slot - picture.Width) / 2, (slot - picture.Height) / 2,
                picture.Width, picture.Height));
        return IconFrom(padded);
    }

    /// <summary>
    /// Kareyi PNG gövdeli, tek girdili bir simge kabına yazar ve standart yoldan yükler.
    /// </summary>
    internal static Icon IconFrom(Bitmap picture)
    {
        using var png = new MemoryStream();
        picture.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        using var container = new MemoryStream();
        using (var writer = new BinaryWriter(container, Encoding.ASCII, leaveOpen: true))
        {
            // ICO header: a reserved zero, type 1 for icon, and one image.
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            // Width and height are single bytes where 0 stands for 256; the next two bytes are the
            // colour count and a reserved byte.
            writer.Write((byte)(picture.Width >= 256 ? 0 : picture.Width));
            writer.Write((byte)(picture.Height >= 256 ? 0 : picture.Height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            // One plane, 32 bits per pixel, then the byte length of the PNG body.
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write((int)png.Length);
            // The image data starts after the 6-byte header and the 16-byte entry written above.
            writer.Write(22);
            // GetBuffer can be longer than the data written, so only png.Length bytes are copied.
            writer.Write(png.GetBuffer(), 0, (int)png.Length);
        }

        container.Position = 0;
        // The loaded icon is disposed on return, so the caller gets a clone, which it then owns.
        using var standard = new Icon(container, picture.Width, picture.Height);
        return (Icon)standard.Clone();
    }
}

/// <summary>
/// Görev çubuğu zemin açıklığını ve küçük simge boyunu tepsi simgesine yansıtır.
/// </summary>
internal sealed class TrayIconFollower : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly Control _owner;
    private Icon? _icon;
    private bool _light;
    private int _slot;
    private bool _disposed;
    private readonly WindowsThemeWatcher? _watcher;

    internal TrayIconFollower(NotifyIcon tray, Control owner)
    {
        _tray = tray;
        _owner = owner;
        // Forcing builds the first icon even though _light and _slot still hold their defaults.
        Apply(force: true);
        SystemEvents.UserPreferenceChanged += OnPreference;
        SystemEvents.DisplaySettingsChanged += OnDisplay;
        _watcher = WindowsThemeWatcher.Shared;
        if (_watcher is not null) _watcher.Changed += OnWatcher;
    }

    private void OnWatcher(WindowsThemeSnapshot _) => Post();

    internal Icon? Current => _icon;
    internal bool ShowsLight => _light;

    private void OnPreference(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color
            or UserPreferenceCategory.VisualStyle)
            Post();
    }

    private void OnDisplay(object? sender, EventArgs e) => Post();

    private void Post()
    {
        // Events can arrive off the UI thread, so the work goes to the owner's thread and is
        // dropped when there is no live handle. The handle can be lost between the check and
        // BeginInvoke, so that exception is swallowed.
        if (_disposed || _owner.IsDisposed || !_owner.IsHandleCreated) return;
        try { _owner.BeginInvoke(() => Apply(force: false)); } catch (InvalidOperationException) { }
    }

    private void Apply(bool force)
    {
        if (_disposed) return;
        var light = DesktopTheme.TaskbarUsesLight() && !SystemInformation.HighContrast;
        var slot = SystemInformation.SmallIconSize.Width;
        // Unforced calls rebuild only when lightness or slot changed.
        if (!force && light == _light && slot == _slot) return;
        var fresh = BrandPixels.CreateTrayIcon(light, slot);
        var previous = _icon;
        // The tray gets the new icon before the old one is disposed, so it never holds a disposed
        // icon.
        _tray.Icon = _icon = fresh;
        _light = light;
        _slot = slot;
        previous?.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so that an Apply posted earlier returns at once. Only the icon
        // made here is disposed; the tray and owner stay with the caller.
        _disposed = true;
        SystemEvents.UserPreferenceChanged -= OnPreference;
        SystemEvents.DisplaySettingsChanged -= OnDisplay;
        if (_watcher is not null) _watcher.Changed -= OnWatcher;
        _icon?.Dispose();
        _icon = null;
    }
}
