// Stand-in for Managed DirectX 1.1 DirectInput, which is Windows-only and served by no registry:
// only the members that ALREVIK calls. A keyboard or mouse device attaches to the window whose
// handle SetCooperativeLevel gets, and its state is what that window's key and mouse events say.
// As with a foreground device, the window's deactivation unacquires it, and a read throws until
// Acquire is called again.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput {
    public static class SystemGuid {
        /// <summary>
        /// A new Guid each run, unlike DirectInput, whose keyboard and mouse GUIDs are fixed; here
        /// they are compared only with themselves.
        /// </summary>
        public static readonly Guid Keyboard = Guid.NewGuid();
        public static readonly Guid Mouse = Guid.NewGuid();
    }

    public class InputLostException : DirectXException { }

    [Flags]
    public enum CooperativeLevelFlags { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8 }

    /// <summary>
    /// Named as System.Windows.Forms.Keys names them, so a key event maps by name.
    /// </summary>
    public enum Key {
        Escape = 1, D1, D2, D3, D4, D5, D6, D7, D8, D9, D0, Back = 14,
        Q = 16, W, E, R, T, Y, U, I, O, P, Return = 28, Enter = 28,
        A = 30, S, D, F, G, H, J, K, L, Z = 44, X, C, V, B, N, M, Space = 57,
        Up = 200, Left = 203, Right = 205, Down = 208,
    }

    public class KeyboardState {
        private bool[] keys;

        internal KeyboardState(bool[] keys) {
            this.keys = keys;
        }

        public bool this[Key key] {
            get { return keys[(int)key & 255]; }
        }
    }

    public struct MouseState {
        private int x, y;
        private byte[] buttons;

        internal MouseState(int x, int y, byte[] buttons) {
            this.x = x;
            this.y = y;
            this.buttons = buttons;
        }

        public int X { get { return x; } }

        public int Y { get { return y; } }

        public byte[] GetMouseButtons() {
            return buttons ?? new byte[8];
        }
    }

    public class Device : IDisposable {
        private Guid guid;
        private Control window;
        private bool[] keys = new bool[256];
        private byte[] buttons = new byte[8];
        private int dx, dy;
        private Point? last;
        private bool acquired;

        public Device(Guid deviceGuid) {
            guid = deviceGuid;
        }

        /// <summary>
        /// The flags are ignored: every device here loses acquisition when the window deactivates,
        /// while DirectInput keeps a Background device acquired.
        /// </summary>
        public void SetCooperativeLevel(IntPtr hwnd, CooperativeLevelFlags flags) {
            window = Control.FromHandle(hwnd);
            ((Form)window).Deactivate += OnDeactivate;
            if (guid == SystemGuid.Keyboard) {
                window.KeyDown += OnKeyDown;
                window.KeyUp += OnKeyUp;
            } else {
                window.MouseDown += OnMouseDown;
                window.MouseUp += OnMouseUp;
                window.MouseMove += OnMouseMove;
            }
        }

        private void OnDeactivate(object sender, EventArgs e) { acquired = false; }

        private void OnKeyDown(object sender, KeyEventArgs e) { SetKey(e.KeyCode, true); }

        private void OnKeyUp(object sender, KeyEventArgs e) { SetKey(e.KeyCode, false); }

        private void SetKey(Keys code, bool down) {
            Key key;
            // Only keys named in this enum are tracked and others are dropped, while DirectInput
            // reports the state of every key.
            if (Enum.TryParse(code.ToString(), out key)) keys[(int)key & 255] = down;
        }

        private void OnMouseDown(object sender, MouseEventArgs e) { SetButton(e.Button, 0x80); }

        private void OnMouseUp(object sender, MouseEventArgs e) { SetButton(e.Button, 0); }

        private void SetButton(MouseButtons button, byte value) {
            int i = Array.IndexOf(new[] { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle, MouseButtons.XButton1, MouseButtons.XButton2 }, button);
            if (i >= 0) buttons[i] = value;
        }

        private void OnMouseMove(object sender, MouseEventArgs e) {
            if (last.HasValue) {
                dx += e.X - last.Value.X;
                dy += e.Y - last.Value.Y;
            }
            last = e.Location;
        }

        public void Acquire() { acquired = true; }

        public KeyboardState GetCurrentKeyboardState() {
            if (!acquired) throw new InputLostException();
            return new KeyboardState((bool[])keys.Clone());
        }

        /// <summary>
        /// The buttons held, and the movement since the last read.
        /// </summary>
        public MouseState CurrentMouseState {
            get {
                if (!acquired) throw new InputLostException();
                MouseState s = new MouseState(dx, dy, (byte[])buttons.Clone());
                dx = dy = 0;
                return s;
            }
        }

        public void Dispose() {
            if (window == null) return;
            ((Form)window).Deactivate -= OnDeactivate;
            window.KeyDown -= OnKeyDown;
            window.KeyUp -= OnKeyUp;
            window.MouseDown -= OnMouseDown;
            window.MouseUp -= OnMouseUp;
            window.MouseMove -= OnMouseMove;
        }
    }
}
