/*
 * Builds the lines, placeholder models, positioned sounds and game effects a strike shows. All
 * lines share one material, created lazily on first use. Sounds go to the game's sound-effects
 * mixer group. One-shot sounds remove themselves after their clip's length, and effects after 4
 * seconds; lines, models and looping sources are left to their callers.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace AirStrike;

/// <summary>
/// Lines, models and positioned sounds of a strike. The aircraft art is not part of the plug-in, so
/// each model is a blank placeholder object named for what it is.
/// </summary>
internal static class Visuals
{
    private static AudioMixerGroup s_sfxMixer;
    private static Material s_lineMaterial;

    /// <summary>The game's sound-effects mixer group, found once.</summary>
    public static AudioMixerGroup SfxMixer
    {
        get
        {
            // The group is cached only once found. Before AudioMan exists, this returns null and
            // tries again on the next call, so sources made that early get no mixer group.
            if (s_sfxMixer == null && AudioMan.instance) s_sfxMixer = AudioMan.instance.m_sfxMixer;
            return s_sfxMixer;
        }
    }

    public static LineRenderer NewLine(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        // World space, so callers such as Tracer set world positions, and the parent's transform
        // does not move the line.
        line.useWorldSpace = true;
        line.startWidth = line.endWidth = 0.25f;
        // A shader that draws the vertex colours, so startColor and endColor show
        if (!s_lineMaterial) s_lineMaterial = new Material(Shader.Find("Sprites/Default"));
        line.material = s_lineMaterial;
        return line;
    }

    public static GameObject NewBomber() => Model("AirStrike_Bomber", Cfg.Scale);
    public static GameObject NewBomb() => Model("AirStrike_Bomb", 1f);
    public static GameObject NewCanister() => Model("AirStrike_Canister", 1f);
    public static GameObject NewHuey() => Model("AirStrike_Helicopter", Cfg.HeliScale);
    public static GameObject NewRocket() => Model("AirStrike_Rocket", 1f);

    private static GameObject Model(string name, float scale)
    {
        var go = new GameObject(name);
        // The scale is read when the model is made, so a later change to the setting affects only
        // new models.
        go.transform.localScale = Vector3.one * scale;
        return go;
    }

    public static void NewSource(GameObject go, AudioClip clip, float volume, float minDistance, float maxDistance, bool loop)
    {
        var src = go.AddComponent<AudioSource>();
        src.outputAudioMixerGroup = SfxMixer;
        src.clip = clip;
        src.volume = volume;
        // A fully 3D source: it is heard at full volume within minDistance and fades out toward
        // maxDistance.
        src.spatialBlend = 1f;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        src.loop = loop;
        src.Play();
    }

    public static void PlayOn(Transform parent, Vector3 localPoint, AudioClip clip, float volume, float minDistance, float maxDistance)
    {
        var go = new GameObject("airstrike_sfx");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPoint;
        NewSource(go, clip, volume, minDistance, maxDistance, false);
        // The object lives exactly as long as the clip. A null clip throws here, after the source
        // has already been added.
        Object.Destroy(go, clip.length);
    }

    public static void LocalEffect(string prefabName, Vector3 point, float scale)
    {
        // With no ZNetScene or an unknown prefab name, nothing is spawned and nothing is reported.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (!prefab) return;
        var go = Object.Instantiate(prefab, point, Quaternion.identity);
        // The scale is relative to the prefab's own scale, so 2 doubles whatever size the prefab
        // already has.
        go.transform.localScale *= scale;
        Object.Destroy(go, 4f);
    }
}
