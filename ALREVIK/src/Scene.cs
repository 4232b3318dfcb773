/*
 * Defines the abstract contract for a game scene: setup, per-frame update and render, disposal,
 * and a release/restore pair for graphics resources. The base class stores settable Game and
 * Request values. A new scene's Request starts as Release.
 */
using System;
using System.Drawing;

namespace ALREVIK
{
    [Flags]
    public enum Request
    {
        /// <summary>
        /// Each value is a distinct bit, so requests combine; for example, Save | Dispose is
        /// 0x0006.
        /// </summary>
        None = 0x0000, Release = 0x0001, Dispose = 0x0002, Save = 0x0004, Load = 0x0008
    }

    public abstract class Scene : IDisposable
    {
        private Game game;
        private Request request = ALREVIK.Request.Release;

        public abstract void Init(Graphics g, Input i);
        public abstract void Dispose();
        public abstract bool Restore(Graphics g);
        public abstract void Release();
        public abstract uint Update(Input i, int time);
        public abstract void Render(Graphics g);

        public Game Game
        {
            set
            {
                this.game = value;
            }
            get
            {
                return this.game;
            }
        }

        public Request Request
        {
            get
            {
                return this.request;
            }
            set
            {
                this.request = value;
            }
        }
    }
}
