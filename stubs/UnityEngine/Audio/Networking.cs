// Stand-in for the Unity engine: UnityEngine.Networking as src uses it, loading an audio clip from a file address.
// The file is read when the request is sent: WAV (PCM 8/16/24/32-bit, float 32/64-bit) by the reader below, Ogg
// Vorbis through NVorbis. A missing, unreadable or undecodable file ends the request with a network error and its
// message. There is no network: other addresses fail the same way.
using System;
using System.IO;
using System.Text;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        internal readonly string m_url;
        internal readonly AudioType m_audioType;
        internal bool m_sent, m_done, m_disposed;
        internal string m_error;
        internal AudioClip m_clip;

        internal UnityWebRequest(string url, AudioType audioType)
        {
            m_url = url;
            m_audioType = audioType;
        }

        // Reads the file at once; the operation handed back is already done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_disposed) throw new ObjectDisposedException("UnityWebRequest");
            if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its dispatch cannot be repeated.");
            m_sent = true;
            try { m_clip = AudioFile.Load(m_url, m_audioType); }
            catch (Exception e) { m_error = e.Message; }
            m_done = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        public bool isNetworkError { get { return m_done && m_error != null; } }

        // Files have no HTTP status.
        public bool isHttpError { get { return false; } }

        public string error { get { return m_error; } }

        public void Dispose() { m_disposed = true; }
    }

    // What SendWebRequest hands back for a coroutine to wait on; the file is read by then, so it is done.
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { m_isDone = request.m_done; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public sealed class DownloadHandlerAudioClip
    {
        DownloadHandlerAudioClip() { }

        // The clip a finished request read; null when it failed.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException("www");
            if (!www.m_done) throw new InvalidOperationException("The request has not finished.");
            return www.m_clip;
        }
    }

    // Reads a clip from a file address.
    internal static class AudioFile
    {
        internal static AudioClip Load(string url, AudioType type)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsFile)
                throw new IOException("Cannot connect to " + url + ": only file addresses can be read.");
            string path = uri.LocalPath;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { throw new IOException("Cannot read " + path + ": " + e.Message); }
            string name = Path.GetFileNameWithoutExtension(path);
            if (type == AudioType.UNKNOWN) type = Sniff(bytes);
            try
            {
                if (type == AudioType.WAV) return Wav(name, bytes);
                if (type == AudioType.OGGVORBIS) return Ogg(name, bytes);
            }
            catch (Exception e) { throw new InvalidDataException("Cannot decode " + path + " as " + type + ": " + e.Message); }
            throw new InvalidDataException("Cannot decode " + path + ": unsupported audio type " + type + ".");
        }

        static AudioType Sniff(byte[] b)
        {
            if (b.Length >= 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WAVE") return AudioType.WAV;
            if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "OggS") return AudioType.OGGVORBIS;
            return AudioType.UNKNOWN;
        }

        static AudioClip Make(string name, float[] data, int channels, int rate)
        {
            int frames = data.Length / channels;
            if (frames <= 0) throw new InvalidDataException("no samples.");
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // RIFF/WAVE: the "fmt " chunk gives the encoding, the "data" chunk the interleaved frames.
        static AudioClip Wav(string name, byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file.");
            int format = 0, channels = 0, rate = 0, bits = 0, blockAlign = 0;
            int dataAt = -1, dataLength = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                long size = BitConverter.ToUInt32(b, pos + 4);
                int body = pos + 8;
                long available = b.Length - body;
                if (id == "fmt ")
                {
                    if (size < 16 || available < 16) throw new InvalidDataException("short fmt chunk.");
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = (int)BitConverter.ToUInt32(b, body + 4);
                    blockAlign = BitConverter.ToUInt16(b, body + 12);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID.
                    if (format == 0xFFFE && size >= 40 && available >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    // A streamed file may leave the size unset; the data then runs to the end.
                    dataLength = (int)Math.Min(size, available);
                    if (format != 0) break;
                }
                if (size > available) break;
                pos = body + (int)size + (int)(size & 1);
            }
            if (format == 0) throw new InvalidDataException("no fmt chunk.");
            if (dataAt < 0) throw new InvalidDataException("no data chunk.");
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("bad channel count or sample rate.");
            int bytesPer = bits / 8;
            bool pcm = format == 1, ieee = format == 3;
            if (!(pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(ieee && (bits == 32 || bits == 64)))
                throw new InvalidDataException("unsupported encoding (format " + format + ", " + bits + " bits).");
            int frameBytes = Math.Max(blockAlign, bytesPer * channels);
            int frames = dataLength / frameBytes;
            var data = new float[frames * channels];
            for (int f = 0; f < frames; f++)
            {
                for (int c = 0; c < channels; c++)
                {
                    int at = dataAt + f * frameBytes + c * bytesPer;
                    float s;
                    if (ieee) s = bits == 32 ? BitConverter.ToSingle(b, at) : (float)BitConverter.ToDouble(b, at);
                    else if (bits == 8) s = (b[at] - 128) / 128f;
                    else if (bits == 16) s = BitConverter.ToInt16(b, at) / 32768f;
                    else if (bits == 24) s = ((b[at] | (b[at + 1] << 8) | (b[at + 2] << 16)) << 8 >> 8) / 8388608f;
                    else s = BitConverter.ToInt32(b, at) / 2147483648f;
                    data[f * channels + c] = s;
                }
            }
            return Make(name, data, channels, rate);
        }

        // Ogg Vorbis through NVorbis, read to the end.
        static AudioClip Ogg(string name, byte[] b)
        {
            using (var reader = new VorbisReader(new MemoryStream(b), true))
            {
                int channels = reader.Channels, rate = reader.SampleRate;
                if (channels <= 0 || rate <= 0) throw new InvalidDataException("bad channel count or sample rate.");
                var chunk = new float[channels * 4096];
                var all = new float[Math.Max(chunk.Length, (int)Math.Min(int.MaxValue / 2, Math.Max(0L, reader.TotalSamples) * channels))];
                int count = 0, n;
                while ((n = reader.ReadSamples(chunk, 0, chunk.Length)) > 0)
                {
                    if (count + n > all.Length) Array.Resize(ref all, Math.Max(all.Length * 2, count + n));
                    Array.Copy(chunk, 0, all, count, n);
                    count += n;
                }
                count -= count % channels;
                if (count != all.Length) Array.Resize(ref all, count);
                return Make(name, all, channels, rate);
            }
        }
    }
}
