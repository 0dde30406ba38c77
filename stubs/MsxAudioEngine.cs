// Plain stand-in for the outside MSX library's playback (Garmetix.MsxAudio.Playback and
// Garmetix.MsxAudio.MonoGame, also imported as Wagenheimer.MsxAudio.*): the sound chip and the
// audio device are not rebuilt here. The engine keeps the song state the game reads, playing
// time advancing as frames are rendered, and renders silence; the player renders the
// frames that pass on the clock, with no device behind it.
using System.Diagnostics;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Playback
{
    public sealed class MsxAudioEngine(MsxAudioLibrary library, AudioProfile profile, int sampleRate) : IDisposable
    {
        private long _songLeft;
        private bool _loop;

        public AudioProfile Profile => profile;
        public int SampleRate => sampleRate;
        public string? CurrentSongId { get; private set; }
        public bool IsPlaying => CurrentSongId is not null;

        /// <summary>Checks that every clip's stream is in the package.</summary>
        public void PreloadSamples()
        {
            foreach (var clip in library.Clips) library.LoadVgm(clip);
        }

        public void PlaySong(string id, bool loop)
        {
            var song = library.Find(id) ?? throw new ArgumentException("The audio package has no song " + id, nameof(id));
            CurrentSongId = id;
            _loop = loop;
            _songLeft = (long)(song.Seconds * sampleRate);
        }

        public void PlaySample(string id)
        {
            if (library.Find(id) is null) throw new ArgumentException("The audio package has no sample " + id, nameof(id));
        }

        public void StopSong() => CurrentSongId = null;
        public void StopAllSamples() { }

        /// <summary>Fills frames stereo frames with silence and moves playing time on by them.</summary>
        public void Render(float[] interleaved, int frames)
        {
            Array.Clear(interleaved, 0, Math.Min(interleaved.Length, frames * 2));
            if (CurrentSongId is not null && !_loop && (_songLeft -= frames) <= 0) CurrentSongId = null;
        }

        public void Dispose() { }
    }
}

namespace Garmetix.MsxAudio.MonoGame
{
    using Garmetix.MsxAudio.Playback;

    public sealed class MsxAudioPlayer(MsxAudioEngine engine, int chunkFrames) : IDisposable
    {
        private readonly float[] _chunk = new float[chunkFrames * 2];
        private readonly Stopwatch _clock = new();
        private long _rendered;

        public int QueuedBuffers { get; set; } = 2;

        public void Start() => _clock.Start();

        /// <summary>Renders, chunk by chunk, the frames the clock has passed since the last update.</summary>
        public void Update()
        {
            long due = (long)(_clock.Elapsed.TotalSeconds * engine.SampleRate);
            for (; _rendered + chunkFrames <= due; _rendered += chunkFrames) engine.Render(_chunk, chunkFrames);
        }

        public void PlaySong(string id, bool loop) => engine.PlaySong(id, loop);
        public void PlaySample(string id) => engine.PlaySample(id);
        public void StopSong() => engine.StopSong();
        public void StopAllSamples() => engine.StopAllSamples();
        public void Dispose() => _clock.Stop();
    }
}
