/*
 * Abstract scene contract: subclasses implement loading, per-frame update and render with elapsed
 * time, graphics restore and release, and disposal.
 */
using System;
using ALREVIK;

namespace Dalrilin {

    abstract class BaseScene : IDisposable {

        private bool loaded = false;
        public bool Loaded {

            get { return loaded; }

            // Only subclasses can change the flag, which starts false.
            protected set { loaded = value; }

        }

        public abstract void Load();

        public abstract void Update(Input input, long elapsed);

        public abstract void Render(Graphics g, long elapsed);

        public abstract void Restore(Graphics g);

        public abstract void Release();

        public abstract void Dispose();

    }

}
