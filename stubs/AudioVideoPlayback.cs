// Stand-in for Managed DirectX 1.1 AudioVideoPlayback, which is Windows-only and served by no
// registry: only the members that ALREVIK calls. There is no sound device here, so nothing is
// heard and a track never ends; opening a file that is not there fails.
using System;
using System.IO;

namespace Microsoft.DirectX.AudioVideoPlayback {
    public class Audio : IDisposable {
        private bool playing;

        public Audio(string fileName) {
            Open(fileName);
        }

        /// <summary>
        /// Never raised: with no sound device, playback does not reach an end.
        /// </summary>
        public event EventHandler Ending { add { } remove { } }

        public void Open(string fileName) {
            if (!File.Exists(fileName)) throw new FileNotFoundException("The file was not found.", fileName);
            playing = false;
            CurrentPosition = 0;
        }

        public void Play() { playing = true; }

        public void Stop() { playing = false; }

        public bool Playing { get { return playing; } }

        public double CurrentPosition { get; set; }

        public void Dispose() { playing = false; }
    }
}
