/*
 * Replaces keyboard, mouse and gamepad input with a scripted demo when KV1_DEMO names a JSON array
 * of steps, or records held keys into such a script when KV1_RECORD_INPUT is set and no demo
 * plays. Callers read input through Keyboard, Mouse and Pad, call Tick once per frame to advance
 * the script, draw the synthetic cursor with DrawCursor and call SaveRecording to write a
 * recording. Run reports whether a step is done; while it returns false, the static fields
 * _stepFrame, _phase, _to, _optional and _skipped hold the step's progress, and Tick resets them
 * when the step completes.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace KingsValley1.Desktop;

internal static class DemoInput
{
    private static readonly string? ScriptPath = Environment.GetEnvironmentVariable("KV1_DEMO");
    private static readonly string? MarkersPath = Environment.GetEnvironmentVariable("KV1_DEMO_MARKERS");
    private static readonly string? RecordPath = Environment.GetEnvironmentVariable("KV1_RECORD_INPUT");

    /// <summary>
    /// Synthetic cursor position, which is also where the first glide starts from.
    /// </summary>
    private static Vector2 _cursor = new(640, 360);
    private static bool _cursorVisible = true;
    /// <summary>
    /// Keys reported while the demo runs; Tick clears them every frame, so a key stays down only
    /// while a step keeps setting it.
    /// </summary>
    private static Keys[] _keys = [];

    /// <summary>
    /// Text and Int fall back to null or the given default when a property is missing or of another
    /// JSON kind, so "wait": "5" waits one frame; Has checks presence only.
    /// </summary>
    private sealed record Step(JsonElement Json)
    {
        public string? Text(string name)
            => Json.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

        public int Int(string name, int fallback)
            => Json.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number ? item.GetInt32() : fallback;

        public bool Has(string name) => Json.TryGetProperty(name, out _);
    }

    private static List<Step>? _steps;
    /// <summary>
    /// _stepFrame counts frames spent in the current step, including frames spent waiting for a
    /// target; _phase is the sub-stage of a click or drag.
    /// </summary>
    private static int _index, _stepFrame, _phase, _frame;
    private static Vector2 _from;
    /// <summary>
    /// Null until the current glide has resolved its target.
    /// </summary>
    private static Vector2? _to;
    private static bool _left, _right, _optional, _skipped, _announced;
    private static int _wheel;
    private static Texture2D? _cursorTexture;
    /// <summary>
    /// The whole list is rewritten to the markers file on every mark.
    /// </summary>
    private static readonly List<object> Markers = new();
    /// <summary>
    /// Run-length list: each entry is a sorted key set and the number of consecutive frames it was
    /// held.
    /// </summary>
    private static readonly List<(string Held, int Frames)> Recorded = new();

    public static int Ticks => _frame;
    public static bool Active => !string.IsNullOrWhiteSpace(ScriptPath);
    public static bool Recording => !string.IsNullOrWhiteSpace(RecordPath);
    public static bool Finished { get; private set; }

    /// <summary>Resolves a named demo target to a screen point.</summary>
    public static Func<string, Point?>? Resolver { get; set; }

    public static KeyboardState Keyboard()
        => Active ? new KeyboardState(_keys) : Microsoft.Xna.Framework.Input.Keyboard.GetState();

    public static MouseState Mouse()
        => Active ? new MouseState(
            (int)MathF.Round(_cursor.X), (int)MathF.Round(_cursor.Y), _wheel,
            _left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
            _right ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released)
            : Microsoft.Xna.Framework.Input.Mouse.GetState();

    /// <summary>
    /// During a demo the pad reports its default state, so nothing on it is pressed.
    /// </summary>
    public static GamePadState Pad()
        => Active ? default : GamePad.GetState(PlayerIndex.One);

    /// <summary>Feeds the script into the same input surface the game already reads.</summary>
    public static void Tick()
    {
        // Counted on every call, even with no demo, and exposed as Ticks.
        _frame++;
        if (Recording && !Active)
            Record(Microsoft.Xna.Framework.Input.Keyboard.GetState());
        if (!Active || Finished)
            return;
        // The script is loaded on the first active tick, so a bad file throws here.
        _steps ??= Load(ScriptPath!);
        _keys = [];
        // Instant steps (mark, hideCursor, showCursor, end) chain within one frame, at most 64 per
        // tick, but a timed step ends the loop once it completes, so the next timed step starts on
        // the following frame.
        for (int guard = 0; guard < MaxInstantSteps && _index < _steps.Count && !Finished; guard++)
        {
            if (!_announced)
            {
                _announced = true;
                Console.WriteLine($"[Demo] frame {_frame} step {_index}: {_steps[_index].Json.GetRawText()}");
            }

            var step = _steps[_index];
            // False means the step needs more frames; its state is kept and it resumes next tick.
            if (!Run(step))
                return;
            _announced = false;
            _index++;
            _stepFrame = 0;
            _to = null;
            _phase = 0;
            _optional = _skipped = false;
            if (!IsInstant(step))
                break;
        }
        if (_index >= _steps.Count)
            Finish();
    }

    private static bool IsInstant(Step step)
        => step.Text("mark") != null || step.Has("hideCursor") || step.Has("showCursor") || step.Has("end");

    private static List<Step> Load(string path)
    {
        var steps = new List<Step>();
        // The root must be an array; trailing commas and comments are accepted, and Clone keeps
        // each element usable after the document is disposed.
        using var document = JsonDocument.Parse(File.ReadAllText(path),
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        foreach (var element in document.RootElement.EnumerateArray())
            steps.Add(new Step(element.Clone()));
        Console.WriteLine($"[Demo] {steps.Count} steps from {path}");
        return steps;
    }

    private static bool Run(Step step)
    {
        // Checks run in this order, so a step carrying several verbs is handled by the first that
        // matches.
        if (step.Text("mark") is { } label)
        {
            // Markers record the capture frame counter, not this class's tick count.
            Markers.Add(new { label, frame = FrameCapture.Frame });
            if (MarkersPath != null)
                File.WriteAllText(MarkersPath, JsonSerializer.Serialize(Markers, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        if (step.Has("wait"))
            return ++_stepFrame >= step.Int("wait", 1);
        if (step.Has("hideCursor")) { _cursorVisible = false; return true; }
        if (step.Has("showCursor")) { _cursorVisible = true; return true; }
        if (step.Has("end")) { Finish(); return true; }

        if (step.Json.TryGetProperty("hold", out var hold))
        {
            _keys = KeyNames(hold);
            return ++_stepFrame >= step.Int("frames", 1);
        }
        if (step.Text("key") is { } key)
            return Press([ParseKey(key)]);
        if (step.Json.TryGetProperty("keys", out var keys))
            return Press(KeyNames(keys));

        // The delta (default -120) is added once to the running wheel value on the first frame,
        // and the step completes on the second frame.
        if (step.Has("wheel"))
        {
            if (_stepFrame++ == 0)
                _wheel += step.Int("wheel", -120);
            return _stepFrame > 1;
        }
        if (step.Text("move") is { } move)
            return Glide(move, step.Int("frames", 30));
        // Phase 0 glides to the target; an optional click whose target never appears ends without
        // clicking.
        if (step.Text("click") is { } click)
        {
            _optional = step.Has("optional");
            if (_phase == 0)
            {
                if (!Glide(click, step.Int("frames", 24)))
                    return false;
                if (_skipped)
                    return true;
                _phase = 1;
                return false;
            }
            // Phases 1 and 2 hold the left button and phases 3 and 4 release it, so a click is two
            // frames down and two frames up before the step completes.
            _left = _phase is 1 or 2;
            if (++_phase < ClickPhases)
                return false;
            _phase = 0;
            return true;
        }
        if (step.Text("drag") is { } drag)
            return Drag(drag, step.Text("to") ?? drag, step.Int("frames", 45), right: false);
        if (step.Text("rdrag") is { } rdrag)
            return Drag(rdrag, step.Text("to") ?? rdrag, step.Int("frames", 45), right: true);

        throw new InvalidDataException($"Unknown demo step: {step.Json}");
    }

    /// <summary>
    /// Keys are set on the first two frames; on the third they stay cleared and the step completes.
    /// </summary>
    private static bool Press(Keys[] keys)
    {
        _stepFrame++;
        if (_stepFrame <= 2)
            _keys = keys;
        return _stepFrame >= 3;
    }

    private static Keys[] KeyNames(JsonElement array)
        => array.EnumerateArray().Select(k => ParseKey(k.GetString() ?? "")).ToArray();

    private static Keys ParseKey(string name)
        => Enum.TryParse<Keys>(name, true, out var key) ? key
            : throw new InvalidDataException($"Unknown key in demo script: {name}");

    private const int ClickPhases = 5;
    private const int MaxInstantSteps = 64;
    private const int TargetWaitFrames = 180;

    /// <summary>
    /// Until the target resolves, frames are counted up to TargetWaitFrames; then an optional click
    /// is skipped and anything else throws.
    /// </summary>
    private static bool Glide(string target, int frames)
    {
        if (_to == null)
        {
            var point = Resolve(target);
            if (point == null)
            {
                if (++_stepFrame < TargetWaitFrames)
                    return false;
                if (_optional) { _skipped = true; Console.WriteLine("[Demo] optional target not shown, skipped: " + target); return true; }
                throw new InvalidDataException($"Demo target not found: {target}");
            }
            _from = _cursor;
            _to = point.Value.ToVector2();
            // Restarting the count keeps frames spent waiting from shortening the glide.
            _stepFrame = 0;
        }
        _stepFrame++;
        // Smoothstep easing: with 30 frames, frame 6 gives t = 0.2 and eased 0.104, and frame 15
        // gives 0.5.
        float t = frames <= 0 ? 1 : Math.Min(1f, _stepFrame / (float)frames);
        float eased = t * t * (3 - 2 * t);
        _cursor = Vector2.Lerp(_from, _to.Value, eased);
        return t >= 1f;
    }

    /// <summary>
    /// Phase 0 glides to the start in a fixed 18 frames, phase 1 presses the button, phase 2 glides
    /// to the end with it held, and the last phase releases it and completes; drags are never
    /// optional, so a missing target throws.
    /// </summary>
    private static bool Drag(string from, string to, int frames, bool right)
    {
        if (_phase == 0)
        {
            if (!Glide(from, 18))
                return false;
            _phase = 1;
            // Clearing _to makes the second glide resolve its own target.
            _to = null;
            _stepFrame = 0;
            return false;
        }
        if (_phase == 1) { SetButton(right, true); _phase = 2; return false; }
        if (_phase == 2)
        {
            if (!Glide(to, frames))
                return false;
            _phase = 3;
            return false;
        }
        SetButton(right, false);
        return true;
    }

    private static void SetButton(bool right, bool down)
    {
        if (right) _right = down;
        else _left = down;
    }

    private static Point? Resolve(string target)
    {
        if (target.StartsWith("px:", StringComparison.Ordinal))
        {
            var parts = target[3..].Split(',');
            // "px:x,y" gives an exact screen point; malformed numbers throw.
            return new Point(int.Parse(parts[0]), int.Parse(parts[1]));
        }
        // A missing Resolver or a null result counts as not found, and Glide keeps retrying.
        return Resolver?.Invoke(target);
    }

    private static void Finish()
    {
        // Repeated calls are ignored, so the log line appears once.
        if (Finished)
            return;
        Finished = true;
        Console.WriteLine($"[Demo] finished at frame {_frame}");
    }

    /// <summary>
    /// '#' becomes black, '.' white and any other character transparent; shorter rows are padded
    /// with transparent pixels.
    /// </summary>
    private static readonly string[] Arrow =
    [
        "#", "##", "#.#", "#..#", "#...#", "#....#", "#.....#", "#......#", "#.......#",
        "#........#", "#.....#####", "#..#..#", "#.# #..#", "##  #..#", "#    #..#",
        "     #..#", "      ##",
    ];

    public static void DrawCursor(GraphicsDevice device, SpriteBatch batch)
    {
        if (!Active || !_cursorVisible)
            return;
        _cursorTexture ??= BuildCursor(device);
        // Integer scaling from the backbuffer height, at least 1: a height of 1080 gives scale 2;
        // the image's top-left corner sits on the cursor point.
        int scale = Math.Max(1, device.PresentationParameters.BackBufferHeight / 540);
        batch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend);
        batch.Draw(_cursorTexture, new Rectangle((int)_cursor.X, (int)_cursor.Y,
            _cursorTexture.Width * scale, _cursorTexture.Height * scale), Color.White);
        batch.End();
    }

    private static Texture2D BuildCursor(GraphicsDevice device)
    {
        int width = Arrow.Max(row => row.Length), height = Arrow.Length;
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < Arrow[y].Length; x++)
                pixels[y * width + x] = Arrow[y][x] switch
                {
                    '#' => Color.Black, '.' => Color.White, _ => Color.Transparent,
                };
        var texture = new Texture2D(device, width, height);
        texture.SetData(pixels);
        return texture;
    }

    private static void Record(KeyboardState keys)
    {
        // Sorting the key names makes the same set compare equal however the keys were reported.
        var held = string.Join(",", keys.GetPressedKeys().Select(k => k.ToString()).Order());
        if (Recorded.Count > 0 && Recorded[^1].Held == held)
            Recorded[^1] = (held, Recorded[^1].Frames + 1);
        else
            Recorded.Add((held, 1));
    }

    /// <summary>Writes the recorded session as a script the demo runner replays.</summary>
    public static void SaveRecording()
    {
        // Only writes when recording without a demo and at least one frame was captured.
        if (!Recording || Active || Recorded.Count == 0)
            return;
        // Empty key sets become wait steps and others become hold steps, which Run replays for the
        // same frame counts.
        var steps = Recorded.Select<(string Held, int Frames), object>(row
            => row.Held.Length == 0 ? new { wait = row.Frames }
                : new { hold = row.Held.Split(','), frames = row.Frames });
        File.WriteAllText(RecordPath!, JsonSerializer.Serialize(steps, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"[Demo] recorded {_frame} frames of input to {RecordPath}");
    }
}
