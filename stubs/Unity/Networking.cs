// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest decoding local WAV, OGG and MP3 files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { Success, ConnectionError, DataProcessingError }

    readonly string m_url;
    readonly AudioType m_type;
    internal AudioClip m_clip;
    public Result result { get; private set; }
    public string error { get; private set; }

    internal UnityWebRequest(string url, AudioType type) { m_url = url; m_type = type; }

    /// <summary>
    /// Decodes the whole file before returning, so the operation is already done; Unity sends the
    /// request asynchronously and the operation finishes on a later frame.
    /// </summary>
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

    /// <summary>
    /// Does nothing here, whereas Unity's Dispose frees the request's native resources.
    /// </summary>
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

    // 16-bit PCM or 32-bit float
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
                (format, channels, rate, bits) = (BitConverter.ToUInt16(b, p), BitConverter.ToUInt16(b, p + 2), BitConverter.ToInt32(b, p + 4), BitConverter.ToUInt16(b, p + 14));
            else if (id == "data" && channels > 0)
            {
                var isFloat = (format, bits) == (3, 32);
                if (!isFloat && (format, bits) != (1, 16)) throw new NotSupportedException($"WAV format {format} with {bits} bits");
                var s = new float[size / (bits / 8)];
                for (var i = 0; i < s.Length; i++)
                    s[i] = isFloat ? BitConverter.ToSingle(b, p + 4 * i) : BitConverter.ToInt16(b, p + 2 * i) / 32768f;
                return s;
            }
            p += size + (size & 1);
        }
        throw new InvalidDataException("WAV without format or data");
    }
}
