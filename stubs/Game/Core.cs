// Stand-in for the game (Valheim): Game, input, screens, HUD, camera, music, sound, localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same name in every process.
    public static int GetStableHashCode(this string str)
    {
        // Gives different numbers from the game's GetStableHashCode, which uses another formula,
        // so hashes made here do not match the game's.
        unchecked
        {
            uint h = 2166136261;
            foreach (var c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public static class Utils
{
    /// <summary>
    /// Only removes "(Clone)"; the game's version cuts the name at the first space or bracket.
    /// </summary>
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_values = new();
    public static string GetString(string key, string defaultValue) => s_values.TryGetValue(key, out var v) ? v : defaultValue;
    public static void SetString(string key, string value) => s_values[key] = value;
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new();  // keys without the $
    private string m_language;

    internal static void Initialize()
    {
        if (instance != null) return;
        instance = new Localization();
        instance.SetupLanguage(PlatformPrefs.GetString("language", "English"));
    }

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        PlatformPrefs.SetString("language", language);
        SetupLanguage(language);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetupLanguage(string language)
    {
        // Only records the name and empties the table. The game's SetupLanguage loads that
        // language's translations, so here every $token stays as typed unless AddWord supplies it.
        m_language = language;
        m_words.Clear();
        return true;
    }

    private void AddWord(string key, string value) => m_words[key] = value;

    // Known $tokens become their words, then $1, $2 ... the given words.
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var result = Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
        for (int n = words?.Length ?? 0; n > 0; n--) result = result.Replace("$" + n, words[n - 1]);
        return result;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal string m_spawnName;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => System.Console.WriteLine("[Game] started");

    private void Update()
    {
        if (m_spawnName == null) return;
        var name = m_spawnName;
        m_spawnName = null;
        World.SpawnLocalPlayer(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => System.Console.WriteLine("[Game] shutdown");
}

// A pressed key or a click counts during the next frame only.
public static class ZInput
{
    private static readonly Dictionary<object, int> s_pressed = new();   // a KeyCode or a mouse button: its frame

    public static void PressKey(KeyCode key) => s_pressed[key] = Time.frameCount + 1;
    public static void Click(int button) => s_pressed[button] = Time.frameCount + 1;

    public static bool GetKeyDown(KeyCode key, bool logWarning) => Pressed(key);
    public static bool GetMouseButtonDown(int button) => Pressed(button);
    private static bool Pressed(object input) => s_pressed.TryGetValue(input, out var f) && f == Time.frameCount;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => s_visible;
    public void Show() => s_visible = true;
    public void Hide() => s_visible = false;
}

public static class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
public static class Console { public static bool s_visible; public static bool IsVisible() => s_visible; }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        m_lastMessage = text;
        System.Console.WriteLine("[HUD] " + text);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public int m_shakes;
    private void Awake() => instance = this;

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        // Only counts shakes within range. The game's version raises a shake strength that falls
        // off with distance and applies it to the view.
        if (Vector3.Distance(point, transform.position) <= range) m_shakes++;
    }
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public AudioMixerGroup m_musicMixer;
    public float m_musicVolume = 0.6f;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicMixer = new AudioMixerGroup { name = "Music" };
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.clip = AudioClip.Create("meadows", 44100, 1, 44100, false);
        m_musicSource.loop = true;
        m_musicSource.outputAudioMixerGroup = m_musicMixer;
        m_musicSource.Play();
    }

    private void Update() => UpdateMusic(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMusic(float dt)
    {
        if (m_musicSource) m_musicSource.volume = m_musicVolume;
    }

    public float GetCurrentVolume() => m_musicSource ? m_musicSource.volume : 0f;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_sfxMixer;

    private void Awake()
    {
        instance = this;
        m_sfxMixer = new AudioMixerGroup { name = "SFX" };
    }
}
