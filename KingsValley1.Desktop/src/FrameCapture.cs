using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace KingsValley1.Desktop;

/// <summary>Frame dumper (KV1_CAPTURE_DIR): frames are written as numbered PNGs within a
/// configured frame range.</summary>
internal static class FrameCapture
{
    private static readonly string? Directory = Environment.GetEnvironmentVariable("KV1_CAPTURE_DIR");
    /// <summary>
    /// Unset or unparsable bounds fall back to the whole run. Both ends are inclusive.
    /// </summary>
    private static readonly int From = ReadInt("KV1_CAPTURE_FROM", 0);
    private static readonly int To = ReadInt("KV1_CAPTURE_TO", int.MaxValue);

    private static Texture2D? _texture;
    private static Color[]? _pixels;

    public static bool Active => !string.IsNullOrWhiteSpace(Directory);

    /// <summary>Deterministic capture or a scripted demo both drive the game from here.</summary>
    public static bool Deterministic => Active || DemoInput.Active;

    /// <summary>True while capturing and the current frame lies inside the [from, to] range.</summary>
    public static bool SavesCurrentFrame => Active && Frame >= From && Frame <= To;

    public static string? OutputDirectory => Directory;
    public static int Frame { get; private set; }

    /// <summary>Off-screen target the size of the backbuffer that frames are drawn into while capturing.</summary>
    private static RenderTarget2D? _screen;

    /// <summary>Routes all drawing into the backbuffer-sized capture target.</summary>
    public static void BeginFrame(GraphicsDevice device)
    {
        if (!Active)
            return;
        int width = device.PresentationParameters.BackBufferWidth;
        int height = device.PresentationParameters.BackBufferHeight;
        // Recreated when the backbuffer size changes, so captures always match the window.
        if (_screen == null || _screen.Width != width || _screen.Height != height)
        {
            _screen?.Dispose();
            _screen = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None,
                0, RenderTargetUsage.PreserveContents);
        }
        device.SetRenderTarget(_screen);
    }

    /// <summary>Binds where the frame is drawn: the capture target while capturing, else the backbuffer.</summary>
    public static void BindScreen(GraphicsDevice device)
        => device.SetRenderTarget(Active ? _screen : null);

    /// <summary>Call once per 60 Hz frame: saves the frame when inside the [from, to] range.</summary>
    public static void Capture(GraphicsDevice device, SpriteBatch batch)
    {
        // The counter advances on every frame, captured or not, so file numbers and demo markers
        // count from the first frame.
        int index = Frame++;
        if (!Active || _screen == null)
            return;
        // The copy runs on every frame, including those outside the range, so the window keeps
        // showing the game.
        device.SetRenderTarget(null);
        // Opaque, unscaled copy of the capture target onto the backbuffer.
        batch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.Opaque);
        batch.Draw(_screen, Vector2.Zero, Color.White);
        batch.End();
        if (index < From || index > To)
            return;
        int width = _screen.Width;
        int height = _screen.Height;
        if (_texture == null || _texture.Width != width || _texture.Height != height)
        {
            _texture?.Dispose();
            _texture = new Texture2D(device, width, height);
            // The pixel buffer is reused while the size stays the same.
            _pixels = new Color[width * height];
        }
        _screen.GetData(_pixels);
        // Alpha-blended drawing can leave alpha below 255. Forcing it opaque stops the PNG from
        // turning partly transparent.
        for (int i = 0; i < _pixels!.Length; i++)
            _pixels[i].A = 255;
        _texture.SetData(_pixels);
        System.IO.Directory.CreateDirectory(Directory!);
        // Six-digit names keep files in frame order, for example frame 42 becomes frame000042.png.
        using var stream = System.IO.File.Create(System.IO.Path.Combine(Directory!, $"frame{index:000000}.png"));
        _texture.SaveAsPng(stream, width, height);
    }

    /// <summary>
    /// Nulls the fields so the next BeginFrame and Capture build new resources.
    /// </summary>
    public static void Release()
    {
        _screen?.Dispose();
        _screen = null;
        _texture?.Dispose();
        _texture = null;
        _pixels = null;
    }

    private static int ReadInt(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;
}
