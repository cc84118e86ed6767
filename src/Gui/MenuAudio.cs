/*
 * Plays the menu's sounds: each event takes its clip from MenuSoundSet, loaded by name from the
 * player menu's asset bundle (BundledAudioClips), and plays it once on the HUD's UI audio source at
 * the clip's loudness trim. The two Move clips alternate. A clip that cannot be had stays silent.
 */
using System.IO;
using MelvoDex.Effects;

namespace MelvoDex.Gui
{
    internal static class MenuAudio
    {
        private static readonly BundledAudioClips Clips = new BundledAudioClips(PlayerMenuBundle.BundleName, "MenuAudio");
        private static int _moves;

        internal static void PlayNav() => Play(MenuSound.Move);

        internal static void PlayClick() => Play(MenuSound.Click);

        internal static void PlayDeny() => Play(MenuSound.Refused);

        internal static void PlayClose() => Play(MenuSound.Close);

        internal static void PlayPurchase() => Play(MenuSound.Buy);

        private static void Play(MenuSound sound)
        {
            int clip = -1;
            int skip = sound == MenuSound.Move ? _moves++ % 2 : 0;
            for (int i = 0; i < MenuSoundSet.ClipCount && clip < 0; i++)
                if (MenuSoundSet.SoundOf(i) == sound && skip-- == 0) clip = i;
            if (clip < 0) return;
            UnityEngine.AudioSource source = HUDManager.Instance != null ? HUDManager.Instance.UIAudio : null;
            UnityEngine.AudioClip audio = source != null ? Clips.Get(Path.GetFileNameWithoutExtension(MenuSoundSet.File(clip))) : null;
            if (audio != null) source.PlayOneShot(audio, MenuSoundSet.Gain(clip));
        }
    }
}
