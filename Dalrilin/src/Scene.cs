/*
 * Adds to the scene contract a reference to a Dalrilin instance and Windows Forms mouse and key
 * handlers that every concrete scene implements.
 */
using System.Windows.Forms;

namespace Dalrilin {
    abstract class Scene : BaseScene {

        private Dalrilin game;
        protected internal Dalrilin Game {

            get { return game; }

            // Only code in this assembly can attach the game.
            internal set { game = value; }

        }

        public abstract void OnMouseMove(object sender, MouseEventArgs e);

        public abstract void OnMouseDown(object sender, MouseEventArgs e);

        public abstract void OnMouseUp(object sender, MouseEventArgs e);

        public abstract void OnKeyDown(object sender, KeyEventArgs e);

        public abstract void OnKeyUp(object sender, KeyEventArgs e);

    }

}
