// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest for local audio files, decoded for real
// (WAV, OGG through NVorbis, MP3 through NLayer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

    readonly string m_url;
    readonly AudioType m_type;
    internal AudioClip m_clip;
    public Result result { get; private set; }
    public string error { get; private set; }

    internal UnityWebRequest(string url, AudioType type) { m_url = url; m_type = type; }

    // Reads and decodes the file at once
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var path = m_url.StartsWith("file:///") ? m_url.Substring(8) : m_url;
        try
        {
            m_clip = AudioDecoder.Load(path, m_type);
            result = Result.Success;
        }
        catch (Exception e)
        {
            result = e is IOException || e is UnauthorizedAccessException ? Result.ConnectionError : Result.DataProcessingError;
            error = e.Message;
        }
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    public void Dispose() { }
}

public class UnityWebRequestAsyncOperation : AsyncOperation { }

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
}

public sealed class DownloadHandlerAudioClip
{
    public static AudioClip GetContent(UnityWebRequest www) =>
        www.m_clip ?? throw new InvalidOperationException("No audio clip: " + www.error);
}

static class AudioDecoder
{
    internal static AudioClip Load(string path, AudioType type)
    {
        var bytes = File.ReadAllBytes(path);
        float[] data;
        int channels, rate;
        if (type == AudioType.WAV) data = Wav(bytes, out channels, out rate);
        else if (type == AudioType.OGGVORBIS)
        {
            using var r = new NVorbis.VorbisReader(new MemoryStream(bytes), true);
            (channels, rate, data) = (r.Channels, r.SampleRate, ReadAll(r.ReadSamples));
        }
        else
        {
            using var m = new NLayer.MpegFile(new MemoryStream(bytes));
            (channels, rate, data) = (m.Channels, m.SampleRate, ReadAll(m.ReadSamples));
        }
        if (channels <= 0 || rate <= 0 || data.Length < channels) throw new InvalidDataException("No audio data in " + path);
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static float[] ReadAll(Func<float[], int, int, int> read)
    {
        var all = new List<float>();
        var buffer = new float[65536];
        int n;
        while ((n = read(buffer, 0, buffer.Length)) > 0) all.AddRange(new ArraySegment<float>(buffer, 0, n));
        return all.ToArray();
    }

    // Integer or float PCM, from the "fmt " and "data" chunks
    static float[] Wav(byte[] b, out int channels, out int rate)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE file");
        int format = 0, bits = 0;
        channels = rate = 0;
        for (var p = 12; p + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, p, 4);
            var size = BitConverter.ToInt32(b, p + 4);
            p += 8;
            if (size < 0 || size > b.Length - p) size = b.Length - p;
            if (id == "fmt " && size >= 16)
            {
                (format, channels, rate, bits) = (BitConverter.ToUInt16(b, p), BitConverter.ToUInt16(b, p + 2), BitConverter.ToInt32(b, p + 4), BitConverter.ToUInt16(b, p + 14));
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, p + 24);   // WAVE_FORMAT_EXTENSIBLE
            }
            else if (id == "data" && channels > 0)
            {
                var step = Math.Max(1, bits / 8);
                var s = new float[size / step];
                for (int i = 0, q = p; i < s.Length; i++, q += step)
                    s[i] = (format, bits) switch
                    {
                        (3, 32) => BitConverter.ToSingle(b, q),
                        (3, 64) => (float)BitConverter.ToDouble(b, q),
                        (1, 8) => (b[q] - 128) / 128f,
                        (1, 16) => BitConverter.ToInt16(b, q) / 32768f,
                        (1, 24) => (b[q] | b[q + 1] << 8 | (sbyte)b[q + 2] << 16) / 8388608f,
                        (1, 32) => BitConverter.ToInt32(b, q) / 2147483648f,
                        _ => throw new NotSupportedException($"WAV format {format} with {bits} bits"),
                    };
                return s;
            }
            p += size + (size & 1);
        }
        throw new InvalidDataException("WAV without format or data");
    }
}
