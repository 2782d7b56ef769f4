// Stand-in for Android.Media and Android.Hardware: players, recorders, the audio settings and sensors keep plain
// state; no sound is played or recorded (a recorder reads silence, in real time). Worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Runtime;
using AndroidStandIn;

namespace Android.Media
{
    public enum Mode { Invalid = -2, Current = -1, Normal = 0, Ringtone = 1, InCall = 2, InCommunication = 3 }
    public enum RingerMode { Silent = 0, Vibrate = 1, Normal = 2 }
    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }
    public enum AudioSource { Default = 0, Mic = 1, VoiceCommunication = 7 }
    public enum ChannelIn { Mono = 16, Stereo = 12 }
    public enum Encoding { Pcm16bit = 2, Pcm8bit = 3 }
    public enum State { Uninitialized = 0, Initialized = 1 }
    public enum MediaError { Unknown = 1, ServerDied = 100 }
    public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4, All = 7 }

    public class AudioManager : Java.Lang.Object
    {
        public Mode Mode { get; set; } = Mode.Normal;
        public RingerMode RingerMode { get; set; } = RingerMode.Normal;
        public bool SpeakerphoneOn { get; set; }
        public bool MicrophoneMute { get; set; }
        public bool BluetoothScoOn { get; set; }
        /// <summary>
        /// A fixed value in this stub, unlike Android, which reports whether a wired headset is
        /// plugged in.
        /// </summary>
        public bool WiredHeadsetOn => false;
        /// <summary>
        /// This stub gives every stream a fixed volume of 5 out of a fixed maximum of 7, whatever
        /// the stream; Android reports the real per-stream levels.
        /// </summary>
        public int GetStreamVolume(Stream streamType) => 5;
        public int GetStreamMaxVolume(Stream streamType) => 7;
    }

    public class AudioAttributes : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public AudioAttributes Build() => new AudioAttributes();
            /// <summary>
            /// The usage and content type are dropped here, so Build gives attributes without them,
            /// unlike Android.
            /// </summary>
            public Builder SetUsage(AudioUsageKind usage) => this;
            public Builder SetContentType(AudioContentType contentType) => this;
        }
    }

    public enum AudioUsageKind { Notification = 5, NotificationRingtone = 6, VoiceCommunication = 2 }
    public enum AudioContentType { Sonification = 4, Speech = 1 }

    public class AudioRecord : Java.Lang.Object
    {
        readonly int bytesPerSecond;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            int channels = channelConfig == ChannelIn.Stereo ? 2 : 1;
            bytesPerSecond = Math.Max(1, sampleRateInHz * channels * (audioFormat == Encoding.Pcm8bit ? 1 : 2));
            SampleRate = sampleRateInHz;
            // This stub is always Initialized and ignores the source and buffer size; Android may
            // leave a recorder Uninitialized when it cannot open the input.
            State = State.Initialized;
        }

        public int SampleRate { get; }
        public State State { get; private set; }

        /// <summary>
        /// 8000 Hz mono gives 8000 / 50 * 1 * 2 = 320 bytes here, ignoring the encoding; Android
        /// returns a hardware-dependent size or a negative error code.
        /// </summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat)
            => sampleRateInHz / 50 * (channelConfig == ChannelIn.Stereo ? 2 : 1) * 2;

        public void StartRecording() { }
        public void Stop() { }
        public void Release() { State = State.Uninitialized; }

        // Silence, delivered at the pace a microphone would deliver it.
        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State != State.Initialized) return -3;
            Array.Clear(audioData, offsetInBytes, sizeInBytes);
            Thread.Sleep((int)(1000L * sizeInBytes / bytesPerSecond));
            return sizeInBytes;
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        IOnPreparedListener prepared;
        IOnCompletionListener completion;
        IOnErrorListener error;
        DateTime startedAt;
        int startPosition;
        Timer endTimer;
        Android.Net.Uri source;

        public MediaPlayer() { }

        public bool IsPlaying { get; private set; }
        public bool Looping { get; set; }
        public int Duration { get; private set; }
        public int CurrentPosition => IsPlaying ? Math.Min(Duration, startPosition + (int)(DateTime.UtcNow - startedAt).TotalMilliseconds) : startPosition;
        public Android.Net.Uri DataSource => source;

        IDictionary<string, string> headers;
        public void SetDataSource(Context context, Android.Net.Uri uri, IDictionary<string, string> headers) { source = uri; this.headers = headers; }
        public void SetDataSource(Context context, Android.Net.Uri uri) { source = uri; }
        public void SetDataSource(string path) { source = Android.Net.Uri.Parse(path); }
        public void SetAudioStreamType(Stream streamtype) { }
        public void SetOnPreparedListener(IOnPreparedListener listener) { prepared = listener; }
        public void SetOnCompletionListener(IOnCompletionListener listener) { completion = listener; }
        public void SetOnErrorListener(IOnErrorListener listener) { error = listener; }

        public void Prepare()
        {
            if (source == null) throw new Java.Lang.IllegalStateException("no data source");
            Duration = Host.MediaDuration(Fetched());
        }

        // An http(s) source is downloaded (with the headers given), as a player streams it; a failed download is an IOException.
        Android.Net.Uri Fetched()
        {
            if (source.Scheme != "http" && source.Scheme != "https") return source;
            string path = System.IO.Path.Combine(Host.DataDir, "mediaplayer-" + Guid.NewGuid().ToString("N"));
            try
            {
                var req = System.Net.WebRequest.Create(source.ToString());
                if (headers != null) foreach (var h in headers) req.Headers[h.Key] = h.Value;
                using (var resp = req.GetResponse())
                using (var f = System.IO.File.Create(path)) resp.GetResponseStream().CopyTo(f);
            }
            catch (System.Net.WebException e) { throw new Java.IO.IOException(e.Message); }
            Host.Log("media player: GET " + source);
            return Android.Net.Uri.Parse("file://" + path);
        }

        public void PrepareAsync()
        {
            if (source == null) throw new Java.Lang.IllegalStateException("no data source");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Prepare(); Host.Post(() => prepared?.OnPrepared(this)); }
                catch (System.IO.IOException) { Host.Post(() => error?.OnError(this, MediaError.Unknown, 0)); }
            });
        }

        public void Start()
        {
            if (IsPlaying) return;
            IsPlaying = true;
            startedAt = DateTime.UtcNow;
            endTimer?.Dispose();
            // The end timer never looks at Looping, so a looping player still stops and calls the
            // completion listener, unlike Android, which restarts without calling it.
            endTimer = new Timer(_ => Host.Post(Complete), null, Math.Max(0, Duration - startPosition), Timeout.Infinite);
        }

        void Complete()
        {
            if (!IsPlaying) return;
            IsPlaying = false;
            startPosition = Duration;
            completion?.OnCompletion(this);
        }

        public void Pause()
        {
            if (!IsPlaying) return;
            startPosition = CurrentPosition;
            IsPlaying = false;
            endTimer?.Dispose();
        }

        public void SeekTo(int msec)
        {
            bool playing = IsPlaying;
            if (playing) Pause();
            startPosition = Math.Max(0, Math.Min(Duration, msec));
            if (playing) Start();
        }

        public void Stop() { Pause(); startPosition = 0; }
        public void Reset() { Stop(); source = null; Duration = 0; }
        public void Release() { Reset(); }

        public interface IOnPreparedListener : IJavaObject { void OnPrepared(MediaPlayer mp); }
        public interface IOnCompletionListener : IJavaObject { void OnCompletion(MediaPlayer mp); }
        public interface IOnErrorListener : IJavaObject { bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra); }
    }

    public class Ringtone : Java.Lang.Object
    {
        internal Ringtone(Android.Net.Uri uri) { Uri = uri; }
        public Android.Net.Uri Uri { get; }
        public bool IsPlaying { get; private set; }
        public void Play() { IsPlaying = true; Host.Log("ringtone plays: " + Uri); }
        public void Stop() { if (IsPlaying) Host.Log("ringtone stops: " + Uri); IsPlaying = false; }
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type)
            => Android.Net.Uri.Parse("content://settings/system/" + (type == RingtoneType.Notification ? "notification_sound" : "ringtone"));
        public static Ringtone GetRingtone(Context context, Android.Net.Uri ringtoneUri) => new Ringtone(ringtoneUri);
    }
}

namespace Android.Hardware
{
    public enum SensorType { Accelerometer = 1, Light = 5, Proximity = 8 }
    public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }
    public enum SensorStatus { Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

    public class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type) { Type = type; }
        public SensorType Type { get; }
        public float MaximumRange => 5f;
        public string Name => Type + " sensor";
    }

    public class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, IList<float> values) { Sensor = sensor; Values = values; }
        public Sensor Sensor { get; }
        public IList<float> Values { get; }
    }

    public interface ISensorEventListener : IJavaObject
    {
        void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    public class SensorManager : Java.Lang.Object
    {
        readonly List<(ISensorEventListener listener, Sensor sensor)> listeners = new List<(ISensorEventListener, Sensor)>();

        /// <summary>
        /// This stub never returns null; Android returns null when the device has no such sensor.
        /// </summary>
        public Sensor GetDefaultSensor(SensorType type) => new Sensor(type);

        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs)
        {
            // The sampling period is ignored and registration always succeeds here.
            lock (listeners) listeners.Add((listener, sensor));
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (listeners) listeners.RemoveAll(l => l.listener == listener);
        }

        // A reading, as the device reports it (e.g. proximity 0 = near, 5 = far), to the listeners of that sensor type.
        public void Report(SensorType type, params float[] values)
        {
            (ISensorEventListener listener, Sensor sensor)[] now;
            lock (listeners) now = listeners.ToArray();
            foreach (var l in now)
                if (l.sensor.Type == type) l.listener.OnSensorChanged(new SensorEvent(l.sensor, values));
        }
    }
}
