/*
 * Plays one sound file at a time through a DirectX AudioVideoPlayback Audio object, with optional
 * looping. Open creates that object on first use and hooks its Ending event. Later calls to Open
 * reuse the same object for the new file. Until Open has run, Play and Stop do nothing and Playing
 * is false.
 */
using System;

namespace ALREVIK
{
    public class SoundPlayer : IDisposable
    {
        Microsoft.DirectX.AudioVideoPlayback.Audio audio;
        bool loop;
        string path;

        public void Open(string path)
        {
            if (audio == null)
            {
                audio = new Microsoft.DirectX.AudioVideoPlayback.Audio(path);
                audio.Ending += new EventHandler(OnAudioEnding);
            }
            else
            {
                audio.Open(path);
            }
            // The path is stored only after opening succeeds, so File keeps the previous name if
            // opening throws.
            this.path = path;
        }

        void OnAudioEnding(object sender, EventArgs e)
        {
            if (loop)
            {
                audio.CurrentPosition = 0;
            }
            else
            {
                audio.Stop();
            }
        }

        public void Play(bool loop)
        {
            if (audio != null)
            {
                // The flag from the latest Play call is read by OnAudioEnding to choose between
                // rewinding and stopping.
                this.loop = loop;
                audio.Play();
            }
        }

        public void Stop()
        {
            if (audio != null)
            {
                audio.Stop();
            }
        }

        public void Dispose()
        {
            if (audio != null)
            {
                audio.Dispose();
            }
        }

        public bool Playing
        {
            get
            {
                return audio != null && audio.Playing;
            }
        }

        public string File
        {
            get
            {
                return path;
            }
        }
    }
}
