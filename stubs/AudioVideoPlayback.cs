// Stand-in for Managed DirectX 1.1 AudioVideoPlayback, which is Windows-only and served by no
// registry: only the members that ALREVIK calls. There is no sound device here, so nothing is
// heard and a play takes no time: it ends at once; opening a file that is not there fails.
using System;
using System.IO;

namespace Microsoft.DirectX.AudioVideoPlayback {
    public class Audio : IDisposable {
        private bool playing;

        public Audio(string fileName) {
            Open(fileName);
        }

        /// <summary>
        /// Raised by Play as soon as it has started: with no sound device, a play ends at once.
        /// </summary>
        public event EventHandler Ending;

        public void Open(string fileName) {
            if (!File.Exists(fileName)) throw new FileNotFoundException("The file was not found.", fileName);
            playing = false;
            CurrentPosition = 0;
        }

        public void Play() {
            playing = true;
            if (Ending != null) Ending(this, EventArgs.Empty);
        }

        public void Stop() { playing = false; }

        public bool Playing { get { return playing; } }

        public double CurrentPosition { get; set; }

        public void Dispose() { playing = false; }
    }
}
