// Stand-in for the Unity engine (UnityEngine.Audio): a mixer group, known by name.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
