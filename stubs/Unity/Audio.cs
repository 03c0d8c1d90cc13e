// Stand-in for the Unity engine (UnityEngine): AudioClip, AudioSource, AudioType.
using System;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

public sealed class AudioClip : Object
{
    float[] m_data = Array.Empty<float>();      // interleaved, samples * channels
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    AudioClip() { }

    /// <summary>
    /// The stream flag is ignored and all samples are kept in memory; in Unity it makes a streamed
    /// clip fed by a reader callback.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
    {
        m_name = name, samples = lengthSamples, channels = channels, frequency = frequency,
        m_data = new float[lengthSamples * channels],
    };

    public bool SetData(float[] data, int offsetSamples)
    {
        var at = offsetSamples * channels;
        Array.Copy(data, 0, m_data, at, Math.Min(data.Length, m_data.Length - at));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    public AudioClip clip;
    public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
    public bool loop, playOnAwake = true;
    public AudioMixerGroup outputAudioMixerGroup;
    bool m_playing;
    float m_startedAt;

    public void Play()
    {
        m_playing = clip != null;
        m_startedAt = Time.time;
    }

    public void Stop() => m_playing = false;

    public bool isPlaying => m_playing && clip && gameObject.activeInHierarchy && (loop || Time.time - m_startedAt < clip.length);
}
