// Stand-in for Unity's audio and its UnityWebRequest file loading: files are decoded for real
// (WAV with NAudio.Core, Ogg Vorbis with NVorbis, MP3 with NLayer) and a source plays its clip by
// moving its time on each frame; no sound device is used.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Dsp;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { MPEG, OGGVORBIS, WAV }
    public enum FFTWindow { BlackmanHarris }

    public class AudioClip : Object
    {
        internal float[] data; // interleaved samples
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public int samples => data.Length / channels;
        public float length => (float)samples / frequency;
    }

    public class AudioSource : Component
    {
        private AudioClip _clip;
        private float _time;
        private bool _paused;

        public bool loop;
        public float volume = 1f;
        public bool isPlaying { get; private set; }

        // A new clip stops the source, as in Unity.
        public AudioClip clip
        {
            get => _clip;
            set { Stop(); _clip = value; }
        }

        public float time
        {
            get => _time;
            set => _time = _clip == null ? 0f : Math.Clamp(value, 0f, _clip.length);
        }

        public void Play() => isPlaying = _clip != null;

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            _paused = true;
        }

        public void UnPause()
        {
            if (_paused) isPlaying = true;
            _paused = false;
        }

        public void Stop()
        {
            isPlaying = _paused = false;
            _time = 0f;
        }

        // A clip that reaches its end stops the source.
        internal void Advance(float step)
        {
            if (!isPlaying) return;
            _time += step;
            if (_time >= _clip.length) Stop();
        }

        // The magnitude spectrum of the channel's samples just before the current time, from an
        // FFT of twice as many samples as there are bins, scaled by the volume: the bins run from
        // 0 Hz to half the sample rate.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            int size = samples.Length * 2;
            var fft = new Complex[size];
            int end = _clip == null ? 0 : (int)(_time * _clip.frequency);
            for (int i = 0; i < size; i++)
            {
                int frame = end - size + i;
                if (isPlaying && frame >= 0 && frame < _clip.samples)
                    fft[i].X = _clip.data[frame * _clip.channels + channel] * (float)FastFourierTransform.BlackmannHarrisWindow(i, size);
            }
            FastFourierTransform.FFT(true, (int)Math.Log2(size), fft);
            for (int k = 0; k < samples.Length; k++)
                samples[k] = volume * MathF.Sqrt(fft[k].X * fft[k].X + fft[k].Y * fft[k].Y);
        }
    }
}

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path);
    }

    public class UploadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _audioType;
        public bool streamAudio;
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string url, AudioType audioType) => _audioType = audioType;

        // Decodes the whole file by its AudioType into a clip of interleaved float samples.
        internal override void Receive(string path)
        {
            using Stream stream = File.OpenRead(path);
            var clip = new AudioClip { name = Path.GetFileName(path) };
            Func<float[], int, int, int> read;
            switch (_audioType)
            {
                case AudioType.WAV:
                    var wav = new WaveFileReader(stream);
                    (clip.channels, clip.frequency) = (wav.WaveFormat.Channels, wav.WaveFormat.SampleRate);
                    read = wav.ToSampleProvider().Read;
                    break;
                case AudioType.MPEG:
                    var mp3 = new MpegFile(stream);
                    (clip.channels, clip.frequency) = (mp3.Channels, mp3.SampleRate);
                    read = mp3.ReadSamples;
                    break;
                default:
                    var ogg = new VorbisReader(stream, false);
                    (clip.channels, clip.frequency) = (ogg.Channels, ogg.SampleRate);
                    read = ogg.ReadSamples;
                    break;
            }
            var data = new List<float>();
            var buffer = new float[4096];
            for (int count; (count = read(buffer, 0, buffer.Length)) > 0;)
                data.AddRange(new ArraySegment<float>(buffer, 0, count));
            clip.data = data.ToArray();
            audioClip = clip;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly string _url;
        private readonly DownloadHandler _downloadHandler;
        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            _url = url;
            _downloadHandler = downloadHandler;
        }

        // Reads the file that the file:// URL names and hands it to the download handler at once;
        // the coroutine that yields the operation goes on at the next frame.
        public AsyncOperation SendWebRequest()
        {
            string path = _url.Substring("file://".Length);
            try
            {
                _downloadHandler.Receive(path);
                result = Result.Success;
            }
            catch (Exception)
            {
                result = File.Exists(path) ? Result.DataProcessingError : Result.ConnectionError;
            }
            return new AsyncOperation();
        }

        public void Dispose() { }
    }
}
