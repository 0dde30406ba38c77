/*
 * Lets the game trigger sounds by numeric original ids on top of an MSX audio package and engine.
 * Each request goes through a streaming player, or straight to the engine when frame capture is
 * active. The constructor loads the package, checks it against the cartridge hash, builds the
 * engine and starts the player only outside capture. Play and Update share _resumeStageMusic: some
 * ids set it, and Update restarts looping id 11 once the engine falls silent. In capture mode,
 * fixed blocks per tick are collected and written out as a 16-bit stereo WAV.
 */
using System.Diagnostics;

using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.MonoGame;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;

namespace KingsValley1.Desktop;

internal sealed class GameAudio : IDisposable
{
    private readonly MsxAudioLibrary _library;
    private readonly MsxAudioEngine _engine;
    private readonly MsxAudioPlayer? _player;
    /// <summary>
    /// Static, so samples from every instance and tick build up into one recording until
    /// SaveCaptureMix writes it.
    /// </summary>
    private static readonly List<short> CaptureMix = [];
    /// <summary>
    /// One tick of interleaved stereo: 800 frames times two channels is 1600 floats.
    /// </summary>
    private static readonly float[] CaptureBlock = new float[1600];
    /// <summary>
    /// Set by id 20, or by id 13 when resumeAfterMusic is true; cleared by id 0 or by turning music
    /// off.
    /// </summary>
    private bool _resumeStageMusic;

    private const int SampleRate = 48000;
    private const int ChunkFrames = 512;
    private const int QueueBuffers = 3;
    private const int CaptureFramesPerTick = 800;
    /// <summary>
    /// With these constants: 3 * 512 * 1000 / 48000 = 32 ms of buffered audio.
    /// </summary>
    public double QueueMilliseconds => QueueBuffers * ChunkFrames * 1000.0 / SampleRate;
    public double MaxUpdateMilliseconds { get; private set; }
    public double MaxDispatchMilliseconds { get; private set; }
    public int Updates { get; private set; }
    public Dictionary<int, int> Played { get; } = [];
    public Dictionary<int, double> MaxDispatchBySound { get; } = [];
    public string? CurrentSong => _engine.CurrentSongId;
    public bool MusicPlaying => _engine.IsPlaying;
    public bool MusicEnabled { get; private set; } = true;
    public bool SoundEffectsEnabled { get; private set; } = true;

    public GameAudio(string packagePath, string sourceSha1, string? profileName = null, bool musicEnabled = true, bool soundEffectsEnabled = true)
    {
        MusicEnabled = musicEnabled;
        SoundEffectsEnabled = soundEffectsEnabled;
        _library = MsxAudioLibrary.Load(packagePath);
        try
        {
            // The package must carry a complete identity whose ROM SHA-1 equals the given hash, or
            // construction fails.
            if (_library.Manifest.Identity is not { Complete: true } identity || identity.RomSha1 != sourceSha1)
                throw new InvalidDataException("The audio package must match the selected cartridge.");
            _engine = new MsxAudioEngine(_library, AudioProfile.ByName(profileName ?? Environment.GetEnvironmentVariable("KINGSVALLEY1_AUDIO_PROFILE") ?? "original"), SampleRate);
            _engine.PreloadSamples();
            // Without a player, the helpers below call the engine directly and RenderCaptureFrame
            // pulls its output.
            if (!FrameCapture.Active)
            {
                _player = new MsxAudioPlayer(_engine, ChunkFrames) { QueuedBuffers = QueueBuffers };
                _player.Start();
            }
        }
        catch
        {
            // Releases whatever was built before the failure and rethrows; _engine can still be
            // null here.
            _player?.Dispose();
            _engine?.Dispose();
            _library.Dispose();
            throw;
        }
        Console.WriteLine($"Audio ready: shared MSX audio engine/player, {_engine.Profile.Name} profile, {_library.Songs.Count} music entries and {_library.Clips.Count} effects; queue={QueueMilliseconds:F1} ms.");
    }
    public void SetMusicEnabled(bool enabled)
    {
        MusicEnabled = enabled;
        if (!enabled)
        {
            _resumeStageMusic = false;
            StopSong();
        }
    }

    public void SetSoundEffectsEnabled(bool enabled)
    {
        SoundEffectsEnabled = enabled;
        if (!enabled)
            StopAllSamples();
    }

    public void Play(int originalId, bool resumeAfterMusic = true)
    {
        // Id 0 silences music and effects and cancels any pending stage-music resume.
        if (originalId == 0)
        {
            _resumeStageMusic = false;
            StopSong();
            StopAllSamples();
            return;
        }

        var started = Stopwatch.GetTimestamp();
        // Id 2 only stops effects; it is counted but not timed.
        if (originalId == 2)
        {
            StopAllSamples();
            Played[2] = Played.GetValueOrDefault(2) + 1;
            return;
        }

        var song = _library.FindByOriginalId(originalId) ?? throw new InvalidDataException($"The audio package is missing native sound {originalId}.");
        if (song.Music)
        {
            if (!MusicEnabled) return;

            // Avoids restarting the stage loop when it already plays, or when "start_game" plays
            // with a resume pending.
            if (originalId == 11 && _engine.IsPlaying && (_engine.CurrentSongId == song.Id || (_resumeStageMusic && _engine.CurrentSongId == "start_game")))
                return;

            // Example: Play(13) sets the flag, so once that song ends Update calls Play(11), which
            // loops.
            _resumeStageMusic = originalId == 20 || (originalId == 13 && resumeAfterMusic);
            StopAllSamples();
            PlaySong(song.Id, loop: originalId == 11);
        }
        else
        {
            if (!SoundEffectsEnabled) return;

            StopAllSamples();
            PlaySample(song.Id);
        }

        var dispatch = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        MaxDispatchMilliseconds = Math.Max(MaxDispatchMilliseconds, dispatch);
        MaxDispatchBySound[originalId] = Math.Max(MaxDispatchBySound.GetValueOrDefault(originalId), dispatch);
        Played[originalId] = Played.GetValueOrDefault(originalId) + 1;
    }

    public void Update()
    {
        var started = Stopwatch.GetTimestamp();
        // Resumes stage music as soon as a flagged song has finished.
        if (_resumeStageMusic && !_engine.IsPlaying) Play(11);
        _player?.Update();
        Updates++;
        MaxUpdateMilliseconds = Math.Max(MaxUpdateMilliseconds, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    private void StopSong()
    {
        if (_player != null) _player.StopSong();
        else _engine.StopSong();
    }

    private void StopAllSamples()
    {
        if (_player != null) _player.StopAllSamples();
        else _engine.StopAllSamples();
    }

    private void PlaySong(string id, bool loop)
    {
        if (_player != null) _player.PlaySong(id, loop);
        else _engine.PlaySong(id, loop);
    }

    private void PlaySample(string id)
    {
        if (_player != null) _player.PlaySample(id);
        else _engine.PlaySample(id);
    }

    public static void RenderCaptureFrame(GameAudio? audio)
    {
        if (!FrameCapture.Active) return;
        if (audio != null)
            audio._engine.Render(CaptureBlock, CaptureFramesPerTick);
        else
            Array.Clear(CaptureBlock);
        // The engine is rendered every tick so its timing advances, but only saved frames join the
        // mix.
        if (!FrameCapture.SavesCurrentFrame) return;
        // Each float is scaled by 32767 and clamped, so 0.5 becomes 16383 and values beyond ±1
        // saturate.
        foreach (var sample in CaptureBlock)
            CaptureMix.Add((short)Math.Clamp(sample * short.MaxValue, short.MinValue, short.MaxValue));
    }

    public static void SaveCaptureMix()
    {
        if (!FrameCapture.Active || CaptureMix.Count == 0) return;
        var path = Path.Combine(FrameCapture.OutputDirectory, "audio.wav");
        using var w = new BinaryWriter(File.Create(path));
        // Each 16-bit sample takes two bytes.
        var bytes = CaptureMix.Count * 2;
        w.Write("RIFF"u8); w.Write(36 + bytes);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        // PCM format 1, two channels, 48000 Hz, byte rate 48000 * 4 = 192000, block align 4, 16
        // bits per sample.
        w.Write((short)1); w.Write((short)2); w.Write(SampleRate); w.Write(SampleRate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(bytes);
        foreach (var sample in CaptureMix) w.Write(sample);
        // Duration divides the sample count by two channels and by the sample rate.
        Console.WriteLine($"[Capture] sound written: {path} ({CaptureMix.Count / 2 / (double)SampleRate:F2} s)");
    }

    /// <summary>
    /// The player goes first because it drives the engine, which reads from the library.
    /// </summary>
    public void Dispose() { _player?.Dispose(); _engine.Dispose(); _library.Dispose(); }
}
