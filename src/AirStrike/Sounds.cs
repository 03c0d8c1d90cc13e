/*
 * Provides every sound the air strike uses. Effect clips are synthesized once on first request and
 * cached, either in static fields or in dictionaries keyed by a rounded parameter. A coroutine
 * reads optional voice, music and rotor clips from a folder. All generated samples pass through
 * Clip, which normalises them to a 0.9 peak and makes a mono 44.1 kHz clip. PlayAt spawns a
 * temporary positioned source for each effect, while PlayStrike routes voice and music through one
 * persistent MusicPlayer object that survives scene loads.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace AirStrike;

// Effects are synthesized at first use; voice, music and a rotor recording may come from files.
// Voice lives in its own AudioSource, so if the file is missing the music plays alone.
internal static class Sounds
{
  /// <summary>
  /// Sample rate for all synthesized clips. The hard-coded sample counts in Engine (264600, 22050)
  /// and Rotor (88200) assume this value, so changing it changes those durations and loop points.
  /// </summary>
  private const int Rate = 44100;

  /// <summary>
  /// Set by Load, and null when no matching file was found or every attempt failed.
  /// </summary>
  public static AudioClip? Voice;
  public static AudioClip? Music;
  public static AudioClip? ValkyriesMusic;
  public static AudioClip? RotorRecording;

  /// <summary>
  /// Lazily built caches. The Unity bool test on them also treats a destroyed clip as absent, so it
  /// would be rebuilt.
  /// </summary>
  private static AudioClip? s_engine;
  private static AudioClip? s_rotor;
  private static AudioClip? s_rocket;
  private static AudioClip? s_horn;
  /// <summary>
  /// Created on the first PlayStrike that has something to play, then reused.
  /// </summary>
  private static MusicPlayer? s_player;

  /// <summary>
  /// False until a strike has started music. The Unity check also covers a player whose object was
  /// destroyed.
  /// </summary>
  public static bool MusicPlaying => s_player && s_player.Playing;

  // Optional audio files in the given folder: good_morning, fortunate_son, valkyries and rotor, as .ogg, .wav or .mp3.
  public static IEnumerator Load(string dir)
  {
    // A missing folder ends loading early, so clips loaded earlier keep their values.
    if (!Directory.Exists(dir))
    {
      // Pre-creating the folder makes it obvious where the files go.
      try { Directory.CreateDirectory(dir); } catch { }
      yield break;
    }

    // Cleared before reloading so that a file removed since the last load no longer lingers. The
    // clips then load one request at a time.
    Voice = Music = ValkyriesMusic = RotorRecording = null;
    yield return LoadClip(dir, "good_morning", c => Voice = c);
    yield return LoadClip(dir, "fortunate_son", c => Music = c);
    yield return LoadClip(dir, "valkyries", c => ValkyriesMusic = c);
    yield return LoadClip(dir, "rotor", c => RotorRecording = c);
  }

  private static IEnumerator LoadClip(string dir, string name, System.Action<AudioClip> done)
  {
    // Extensions are tried in this order, with the matching decoder at the same index. With both
    // good_morning.ogg and good_morning.wav present, the .ogg wins; a failed load falls through to
    // the next extension.
    string[] exts = { ".ogg", ".wav", ".mp3" };
    AudioType[] types = { AudioType.OGGVORBIS, AudioType.WAV, AudioType.MPEG };
    for (int k = 0; k < exts.Length; ++k)
    {
      string path = Path.Combine(dir, name + exts[k]);
      if (!File.Exists(path)) continue;
      using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), types[k]);
      yield return req.SendWebRequest();
      if (req.result != UnityWebRequest.Result.Success)
      {
        Plugin.Log.LogWarning($"Could not load {path}: {req.error}");
        continue;
      }
      AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
      clip.name = name;
      // done runs only on success, so the target field stays null when no extension loads.
      done(clip);
      Plugin.Log.LogInfo($"Loaded {name}{exts[k]} ({clip.length:F1} s)");
      yield break;
    }
  }

  /// <summary>
  /// Scales the caller's array in place so the loudest sample reaches 0.9; a peak of 1.8, for
  /// example, gives a factor of 0.5. An all-zero buffer is left untouched rather than divided by
  /// zero.
  /// </summary>
  private static AudioClip Clip(string name, float[] data)
  {
    float peak = 0;
    foreach (float s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
    if (peak > 0.0f) for (int k = 0; k < data.Length; ++k) data[k] *= 0.9f / peak;
    AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
    clip.SetData(data, 0);
    return clip;
  }

  public static AudioClip Engine
  {
    get
    {
      if (s_engine) return s_engine;
      // Six seconds, a whole number of blade cycles, so the tones meet at the same phase at both ends.
      // A crossfade is added afterwards to hide the join in the noise.
      int cycle = 264600;
      int fade = 22050;
      float[] loop = new float[cycle + fade];
      // Fixed seed, so the noise is identical every time the clip is built.
      System.Random rng = new System.Random(7);
      float low = 0, lowMid = 0, presence = 0;
      for (int k = 0; k < loop.Length; ++k)
      {
        float time = k / (float)Rate;
        float rumble = (float)(rng.NextDouble() * 2.0 - 1.0);
        // Three one-pole filters run over the same white noise: a leaky integrator for the deep
        // rumble, and two smoothing stages in series for the mid band.
        low = low * 0.995f + rumble * 0.05f;
        lowMid += (rumble - lowMid) * 0.08f;
        presence += (lowMid - presence) * 0.08f;
        float blade = Mathf.Sin(301.5929f * time) * 0.25f + Mathf.Sin(603.1858f * time + 0.3f) * 0.15f +
                      Mathf.Sin(904.7787f * time) * 0.07f;
        // The whine wobbles by ±8 Hz around 1250 Hz.
        float whine = Mathf.Sin(2.0f * Mathf.PI * (1250.0f + 8.0f * Mathf.Sin(1.8849558f * time)) * time) * 0.015f;
        loop[k] = low * 1.6f + presence * 1.8f + blade * 0.35f + whine;
      }
      float[] data = new float[cycle];
      for (int k = 0; k < cycle; ++k) data[k] = loop[k];
      // Over the first half second the start fades in from 0 while the samples past the cycle fade
      // out from 1. At k = 0 the output is exactly loop[cycle], so the clip's last sample,
      // loop[cycle − 1], flows straight into it when the clip repeats.
      for (int k = 0; k < fade; ++k)
      {
        float t = k / (float)fade;  // blends the samples past the loop's end into its start
        data[k] = loop[k] * t + loop[cycle + k] * (1.0f - t);
      }
      // Peak is measured on the finished buffer: the cross-fade blend can overshoot the parts it mixes.
      return s_engine = Clip("airstrike_engine", data);
    }
  }

  /// <summary>
  /// Keyed by rounds × 1000 plus the interval in milliseconds; see GunBurst.
  /// </summary>
  private static readonly Dictionary<int, AudioClip> s_bursts = new();

  /// <summary>
  /// Keyed by fall time in tenths of a second.
  /// </summary>
  private static readonly Dictionary<int, AudioClip> s_whistles = new();

  // The bomb whistle: a falling tone as long as the fall, cached in tenth-second steps.
  public static AudioClip Whistle(float seconds)
  {
    // For example, 2.34 s and 2.26 s both round to bucket 23 and share one 2.3 s clip.
    int bucket = Mathf.RoundToInt(seconds * 10.0f);
    if (s_whistles.TryGetValue(bucket, out AudioClip clip)) return clip;

    float length = bucket / 10.0f;
    // At least one sample, so even the shortest bucket still creates a clip.
    int n = Mathf.Max(1, (int)(Rate * length));
    float[] data = new float[n];
    System.Random rng = new System.Random(11);
    double phase = 0;
    for (int k = 0; k < n; ++k)
    {
      float time = k / (float)Rate;
      float u = time / length;  // 0..1 through the fall
      // Pitch slides from 1500 Hz to 550 Hz. The 0.8 power makes it fall faster early on (at u =
      // 0.5 it is already 57% of the way), and a 6 Hz, ±1% vibrato rides on top.
      float hz = Mathf.Lerp(1500, 550, Mathf.Pow(u, 0.8f)) * (1.0f + 0.01f * Mathf.Sin(2.0f * Mathf.PI * 6.0f * time));
      // Phase is accumulated per sample, so the sliding pitch stays continuous.
      phase += 2 * System.Math.PI * hz / Rate;
      // Level rises from 0.15 to 1 as the bomb nears the ground. A 1/8 s fade-in keeps the clip
      // from starting with a click.
      float env = Mathf.Lerp(0.15f, 1.0f, u) * Mathf.Clamp01(time * 8.0f);
      data[k] = (float)System.Math.Sin(phase) * env + (float)(rng.NextDouble() * 2.0 - 1.0) * 0.03f * env;
    }
    return s_whistles[bucket] = Clip("airstrike_whistle", data);
  }

  // The start jingle: a brass note and its fifth over filtered noise.
  public static AudioClip Horn
  {
    get
    {
      if (s_horn) return s_horn;
      float length = 2.6f;
      int n = (int)(Rate * length);
      float[] data = new float[n];
      System.Random rng = new System.Random(3);
      double p1 = 0, p2 = 0;
      float blip = 0;
      for (int k = 0; k < n; ++k)
      {
        float time = k / (float)Rate;
        // Attack over 0.2 s and release over the last 0.6 s. At 2.3 s, for example, the release
        // factor is 0.3 / 0.6 = 0.5.
        float env = Mathf.Clamp01(time / 0.2f) * Mathf.Clamp01((length - time) / 0.6f);
        // Pitch starts 6% flat and rises to true over the first quarter second.
        float bend = Mathf.Lerp(0.94f, 1.0f, Mathf.Clamp01(time / 0.25f));
        float hz = 87.3f * bend * (1.0f + 0.006f * Mathf.Sin(2.0f * Mathf.PI * 4.5f * time));  // F2, a classic brass root
        p1 += 2 * System.Math.PI * hz / Rate;
        // The second voice runs at 1.5 times the root, a fifth above.
        p2 += 2 * System.Math.PI * hz * 1.5d / Rate;
        float wave = 0;
        for (int h = 1; h <= 12; ++h)
        {
          // With env below 1, higher harmonics lose more. At env 0.5, harmonic 1 keeps 0.5^0.15 ≈
          // 0.90 and harmonic 12 keeps 0.5^1.8 ≈ 0.29.
          float dark = Mathf.Pow(env, h * 0.15f);  // quieter means darker
          wave += (float)System.Math.Sin(p1 * h) / Mathf.Pow(h, 1.1f) * dark;
          if (h <= 6) wave += (float)System.Math.Sin(p2 * h) / Mathf.Pow(h, 1.2f) * dark * 0.35f;
        }
        // Low-passed noise gives a breathy layer under the tones.
        blip += ((float)(rng.NextDouble() * 2.0 - 1.0) - blip) * 0.05f;
        data[k] = (wave + blip * 0.6f) * env;
      }
      return s_horn = Clip("airstrike_horn", data);
    }
  }

  // A helicopter rotor: a low-passed wash that swells with every blade pass, a decaying ring per pass,
  // and a faint high shimmer generated apart from the noise.
  //
  // A recording wins when the player supplied one.
  public static AudioClip Rotor
  {
    get
    {
      // A loaded recording is returned as it is, without normalisation and without being cached in
      // s_rotor.
      if (RotorRecording) return RotorRecording;
      if (s_rotor) return s_rotor;
      // Two seconds hold a whole number of blade passes, so the loop joins cleanly.
      int n = 88200;
      float[] data = new float[n];
      System.Random rng = new System.Random(5);
      float wash = 0;
      const float revolution = 11.0f;  // blade passes per second
      for (int k = 0; k < n; ++k)
      {
        float time = k / (float)Rate;
        // Seconds since the latest blade pass, from 0 up to 1/11 s. At time 0.1 s, for example,
        // (1.1 % 1) / 11 ≈ 0.0091 s.
        float blade = (time * revolution) % 1.0f / revolution;
        float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
        wash += (noise - wash) * 0.06f;  // low-pass: the broadband wash is most of the level
        // Each pass starts a thump with a 22 ms time constant, raising the wash up to 0.35 + 2.2 =
        // 2.55 times its base.
        float whomp = Mathf.Exp(-blade / 0.022f);
        // A 66 Hz tone restarts at each pass and decays with a 35 ms time constant.
        float ring = Mathf.Sin(2.0f * Mathf.PI * 66.0f * blade) * Mathf.Exp(-blade / 0.035f);
        float shimmer =
          Mathf.Sin(2.0f * Mathf.PI * 1100.0f * time) * 0.012f +
          Mathf.Sin(2.0f * Mathf.PI * 2200.0f * time) * 0.005f;
        data[k] = wash * (0.35f + 2.2f * whomp) + ring * 0.55f + shimmer;
      }
      return s_rotor = Clip("airstrike_rotor", data);
    }
  }

  // rounds shots, interval seconds apart: a crack, a low body, a short tone and a ringing tail.
  public static AudioClip GunBurst(int rounds, float interval)
  {
    // For example, 5 rounds 0.12 s apart give the key 5120.
    int bucket = rounds * 1000 + Mathf.RoundToInt(interval * 1000.0f);
    if (s_bursts.TryGetValue(bucket, out AudioClip clip)) return clip;

    // Room for every shot plus 0.4 s, so the last shot's tail (cut at 0.35 s) fits.
    int n = (int)(Rate * (rounds * interval + 0.4f));
    float[] data = new float[n];
    // One generator serves all shots, so each round gets different noise while the whole burst
    // stays repeatable.
    System.Random rng = new System.Random(9);
    for (int k = 0; k < rounds; ++k)
    {
      // Start sample of this shot. Shots add into the buffer, so close intervals overlap and sum
      // before Clip rescales the total.
      int at = (int)(Rate * k * interval);
      float lp = 0;
      for (int i = at; i < n; ++i)
      {
        float time = (i - at) / (float)Rate;
        if (time > 0.35f) break;
        float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
        lp += (noise - lp) * 0.25f;  // low-pass: a heavy crack, not hiss
        float crack = noise * Mathf.Exp(-time / 0.008f);
        float body = lp * Mathf.Exp(-time / 0.045f);
        float bell = Mathf.Sin(2.0f * Mathf.PI * 110.0f * time) * Mathf.Exp(-time / 0.03f);  // the slam
        float ring = lp * 0.25f * Mathf.Exp(-time / 0.12f);
        data[i] += crack * 0.6f + body * 0.9f + bell * 0.7f + ring;
      }
    }
    return s_bursts[bucket] = Clip("airstrike_gunburst", data);
  }

  public static AudioClip Rocket
  {
    get
    {
      if (s_rocket) return s_rocket;
      // A short low blast at ignition over a longer, brighter roar that fades in quickly and dies away.
      int n = (int)(Rate * 1.6f);
      float[] data = new float[n];
      System.Random rng = new System.Random(13);
      float lp = 0;
      for (int k = 0; k < n; ++k)
      {
        float time = k / (float)Rate;
        float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
        // One low-pass splits the noise: lp is the dark part and noise − lp the bright remainder.
        lp += (noise - lp) * 0.3f;
        float highpass = noise - lp;
        float booster = lp * Mathf.Exp(-time / 0.05f) * 1.5f;  // the blast at ignition
        // The roar reaches full strength after 50 ms and decays with a 0.6 s time constant.
        float tail = (highpass * 0.6f + lp * 0.4f) * Mathf.Clamp01(time / 0.05f) * Mathf.Exp(-time / 0.6f);
        data[k] = booster + tail;
      }
      return s_rocket = Clip("airstrike_rocket", data);
    }
  }

  public static void PlayAt(AudioClip clip, Vector3 pos, float volume, float minDistance)
  {
    // A throwaway object at pos that only carries the source.
    GameObject go = new("airstrike_sfx") { transform = { position = pos } };
    Visuals.NewSource(go, clip, volume, minDistance, 300.0f, false);
    // Destroyed half a second after the clip ends, so the sound is not cut short.
    Object.Destroy(go, clip.length + 0.5f);
  }

  // Voice first, then music for the length of the strike, through one shared player.
  public static void PlayStrike(float seconds, AudioClip? voice, AudioClip? music)
  {
    // Nothing to play, so no player object is created.
    if (!voice && !music) return;
    if (!s_player)
    {
      GameObject go = new("AirStrikeMusic");
      Object.DontDestroyOnLoad(go);
      s_player = go.AddComponent<MusicPlayer>();
    }
    s_player.Begin(seconds, voice, music);
  }

  //-------------------------------------------------------------------

  // Plays the voice through the game's sound mixer and the music through its music mixer,
  // fading the music out once the strike is over.
  private class MusicPlayer : MonoBehaviour
  {
    /// <summary>
    /// Two sources on the same object, so voice and music can overlap and be set up independently.
    /// </summary>
    private AudioSource m_voice = null!;
    private AudioSource m_music = null!;
    /// <summary>
    /// Time.time after which the music starts fading out.
    /// </summary>
    private float m_stopAt;
    /// <summary>
    /// Music waiting for m_musicStart, where −1 means nothing is pending.
    /// </summary>
    private AudioClip? m_next;
    private float m_musicStart = -1.0f;
    /// <summary>
    /// Volume factor, counting down from 1 to 0 during the fade-out.
    /// </summary>
    private float m_fade = 1.0f;

    public bool Playing => m_music && m_music.isPlaying;

    private void Awake()
    {
      m_voice = gameObject.AddComponent<AudioSource>();
      m_music = gameObject.AddComponent<AudioSource>();
      // Fully 2D, so the tracks sound the same wherever the listener is.
      foreach (AudioSource src in new[] { m_voice, m_music })
      {
        src.spatialBlend = 0.0f;
        src.playOnAwake = false;
        src.loop = false;
      }
    }

    public void Begin(float seconds, AudioClip? voice, AudioClip? music)
    {
      float now = Time.time;
      // A strike that arrives while the same track is playing only extends it. With a stop at 30
      // s, now at 20 s and a new 25 s strike, the stop moves to 45 s; a running fade returns to
      // full volume and the voice is not replayed.
      if (Playing && m_music.clip == music)
      {
        m_stopAt = Mathf.Max(m_stopAt, now + seconds);
        m_fade = 1.0f;
      }
      else
      {
        m_stopAt = now + seconds;
        if (voice)
        {
          m_voice.outputAudioMixerGroup = Visuals.SfxMixer;
          m_voice.clip = voice;
          m_voice.volume = Cfg.VoiceVolume;
          m_voice.Play();
        }
        m_next = music;
        // Music starts when the voice is 80% through, so a 5 s line starts the music 4 s later,
        // overlapping its end. Without a voice, the music starts on the next Update.
        m_musicStart = music ? now + (voice ? voice.length * 0.8f : 0.0f) : -1.0f;
      }
    }

    private void Update()
    {
      float now = Time.time;
      // Starts the pending music. It is routed through the game's music mixer only when that
      // manager exists.
      if (m_musicStart >= 0.0f && now >= m_musicStart)
      {
        m_musicStart = -1.0f;
        if (MusicMan.instance) m_music.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
        m_music.clip = m_next;
        m_fade = 1.0f;
        m_music.Play();
      }
      // Nothing to fade once the music has ended or before it starts.
      if (!m_music.isPlaying) return;
      // Once the strike time has passed, the music takes four seconds to go from full volume to
      // silence. The configured volume is re-read every frame.
      if (now > m_stopAt) m_fade -= Time.deltaTime / 4.0f;
      m_music.volume = Cfg.MusicVolume * Mathf.Clamp01(m_fade);
      if (m_fade <= 0.0f) m_music.Stop();
    }
  }
}
