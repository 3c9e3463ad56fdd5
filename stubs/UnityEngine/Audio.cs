// Stand-in for the Unity engine's audio (plain: nothing is heard; one-shots are recorded).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object { }

    public partial class AudioSource : Behaviour
    {
        // Stand-in: every one-shot played, with its volume scale.
        public List<(AudioClip clip, float volumeScale)> playedClips = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip is null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            playedClips.Add((clip, volumeScale));
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (AudioSource)base.CloneForInstantiate();
            copy.playedClips = new List<(AudioClip, float)>();
            return copy;
        }
    }
}
