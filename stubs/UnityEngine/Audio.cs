// Stand-in for Unity's audio and web-request types (AudioClip, AudioSource, UnityWebRequest, UnityWebRequestMultimedia,
// DownloadHandlerAudioClip). No sound device: an AudioSource records what it plays; a request reads the file its uri names.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, WAV, OGGVORBIS }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public List<(AudioClip clip, float volume)> StandInOneShots { get; } = new List<(AudioClip, float)>();
        /// <summary>
        /// This only sets isPlaying, which stays true until Stop. Unity clears it when a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) => StandInOneShots.Add((clip, volumeScale));
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal readonly string uri;
        internal byte[] data;
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string uri) { this.uri = uri; }
        /// <summary>
        /// The file is read at once and the returned operation is already done. In Unity the
        /// request completes over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try { data = File.ReadAllBytes(new Uri(uri).LocalPath); result = Result.Success; }
            catch (Exception ex) { result = Result.ConnectionError; error = "Cannot connect to destination host: " + ex.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public sealed class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.result != UnityWebRequest.Result.Success ? null : new AudioClip { name = Path.GetFileNameWithoutExtension(new Uri(www.uri).LocalPath) };
    }
}
