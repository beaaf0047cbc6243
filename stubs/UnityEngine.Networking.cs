// Stand-in for UnityEngine.Networking: a web request that reads the file a file:// URI names and
// makes an AudioClip of it. A .wav must have a RIFF/WAVE header, which gives the clip's length;
// other formats are read but not decoded, so their clips have no length.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly string _uri;
        private readonly AudioType _type;
        internal AudioClip Clip;

        internal UnityWebRequest(string uri, AudioType type)
        {
            _uri = uri;
            _type = type;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public object SendWebRequest()
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(new Uri(_uri).LocalPath);
            }
            catch (Exception e)
            {
                return Fail(Result.ConnectionError, "Cannot read file: " + e.Message);
            }

            float length = 0f;
            if (_type == AudioType.WAV && !TryWavLength(data, out length))
                return Fail(Result.DataProcessingError, "Not a RIFF/WAVE file");
            Clip = new AudioClip { length = length };
            result = Result.Success;
            return null;
        }

        private object Fail(Result failure, string message)
        {
            result = failure;
            error = message;
            return null;
        }

        // Walks the chunks after the header: "fmt " gives bytes per second, "data" the size of the samples.
        private static bool TryWavLength(byte[] d, out float length)
        {
            length = 0f;
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                return false;
            int bytesPerSecond = 0, size;
            for (var i = 12; i + 8 <= d.Length && (size = BitConverter.ToInt32(d, i + 4)) >= 0 && size <= d.Length; i += 8 + size + (size & 1))
            {
                var id = Encoding.ASCII.GetString(d, i, 4);
                if (id == "fmt " && i + 20 <= d.Length)
                    bytesPerSecond = BitConverter.ToInt32(d, i + 16);
                else if (id == "data" && bytesPerSecond > 0)
                {
                    length = (float)size / bytesPerSecond;
                    return true;
                }
            }
            return false;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.Clip;
    }
}
