using System;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.DirectInput.Device;

namespace ALREVIK {

    /// <summary>
    /// <see cref="Joystick"/> に必要な初期化情報をまとめたクラスです。
    /// </summary>
    public class Input {
        /// <summary>
        /// Only carries the form that Keyboard and Mouse bind to.
        /// </summary>
        private System.Windows.Forms.Form form;

        private Input() {}

        internal Input(System.Windows.Forms.Form form) {
            this.form = form;
        }

        internal System.Windows.Forms.Form Form {
            get {
                return form;
            }
        }
    }

    /// <summary>
    /// キーボードのデバイスを表すクラスです。
    /// </summary>
    public class Keyboard : System.IDisposable {
        private Device device;
        private KeyboardState ks;

        private Keyboard() {}

        /// <summary>
        /// <see cref="Keyboard"/> の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="guid">デバイスの GUID です。<see cref="Guid.Empty"/> を指定すると標準のキーボードのデバイスを使用します。</param>
        public Keyboard(Input i, System.Guid guid) {
            if (i == null) {
                throw new System.ArgumentException("引数が null です。");
            }
            // An empty GUID selects the system keyboard.
            if (guid == System.Guid.Empty) {
                guid = SystemGuid.Keyboard;
            }

            device = new Device(guid);
            if (device == null) {
                throw new System.ArgumentException("指定された GUID のデバイスが見つかりません。");
            }

            System.Windows.Forms.Form form = i.Form;
            // DirectInput needs a real window handle for its cooperative level.
            if (form == null || form.Handle == System.IntPtr.Zero) {
                throw new System.ArgumentException("無効なウィンドウです。");
            }
            // Foreground and non-exclusive: input is read only while this window is active, and
            // other programs still receive keys.
            device.SetCooperativeLevel(form.Handle, CooperativeLevelFlags.Foreground | CooperativeLevelFlags.NonExclusive);
            // The device is freed when the form closes, together with the Graphics device.
            form.FormClosing += delegate(object sender, System.Windows.Forms.FormClosingEventArgs e) { this.Dispose(); };
            device.Acquire();
        }

        /// <summary>
        /// デバイスを解放します。
        /// </summary>
        public void Dispose() {
            if (device != null) {
                device.Dispose();
            }
        }

        /// <summary>
        /// キーボードの状態を更新します。
        /// </summary>
        public void Update() {
            // Must be called once per frame before reading keys; the indexer returns this
            // snapshot, not the live state. Acquires before every read, as the mouse does, since
            // the device is lost whenever the window loses focus; while that fails, the previous
            // snapshot stays.
            try {
                device.Acquire();
                ks = device.GetCurrentKeyboardState();
            } catch (Microsoft.DirectX.DirectXException) {
            }
        }

        /// <summary>
        /// キーの状態を取得します。
        /// </summary>
        /// <param name="code">キーコードです。</param>
        public bool this[Key code] {
            get {
                return ks[code];
            }
        }
    }

    /// <summary>
    /// マウスのデバイスを表すクラスです。
    /// </summary>
    public class Mouse : System.IDisposable {
        private Device device;
        private MouseState ms;

        private System.Drawing.Point position;
        private System.Drawing.Point client_position;
        
        private System.Windows.Forms.Form form;

        private Mouse() {}

        /// <summary>
        ///  <see cref="Mouse"/> の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="guid">デバイスの GUID です。<see cref="Guid.Empty"/> を指定すると標準のマウスのデバイスを使用します。</param>
        public Mouse(Input i, System.Guid guid) {
            if (i == null) {
                throw new System.ArgumentException("引数が null です。");
            }
            // An empty GUID selects the system mouse.
            if (guid == System.Guid.Empty) {
                guid = SystemGuid.Mouse;
            }
            
            device = new Device(guid);
            if (device == null) {
                throw new System.ArgumentException("指定された GUID のデバイスが見つかりません。");
            }

            form = i.Form;
            if (form == null || form.Handle == System.IntPtr.Zero) {
                throw new System.ArgumentException("無効なウィンドウです。");
            }

            // Same foreground, non-exclusive binding as the keyboard.
            device.SetCooperativeLevel(form.Handle, CooperativeLevelFlags.Foreground | CooperativeLevelFlags.NonExclusive);
            form.FormClosing += delegate(object sender, System.Windows.Forms.FormClosingEventArgs e) { this.Dispose(); }; 
            device.Acquire();
        }

        /// <summary>
        /// デバイスを解放します。
        /// </summary>
        public void Dispose() {
             if (device != null) {
                device.Dispose();
            }
        }

        /// <summary>
        /// マウスの状態を更新します。
        /// </summary>
        public void Update() {
            // Acquires before every read, since the device is lost whenever the window loses
            // focus. It tries once more, and if that also fails it returns and keeps the previous
            // state and positions.
            try {
                device.Acquire();
                ms = device.CurrentMouseState;
            } catch (Microsoft.DirectX.DirectXException) {
                try {
                    device.Acquire();
                    ms = device.CurrentMouseState;
                } catch (Microsoft.DirectX.DirectXException) {
                    return;
                }
            }

            // Screen coordinates come from Windows Forms, not DirectInput, and are converted to
            // coordinates in this form's client area.
            position = System.Windows.Forms.Cursor.Position;
            client_position = form.PointToClient(position);
        }

        /// <summary>
        /// キーの状態を取得します。
        /// </summary>
        /// <param name="code">キーコードです。</param>
        public bool this[Key code] {
            get {
                // The key code is used as a button index. Out-of-range indices give false instead
                // of throwing.
                byte[] array = ms.GetMouseButtons();
                int num = (int)code;
                return num >= 0 && num < array.Length && array[num] != 0;
            }
        }

        /// <summary>
        /// 前回の更新から現在までの相対的な X 座標を取得します。
        /// </summary>
        public int X {
            get {
                // Movement since the last read, not a position.
                return ms.X;
            }
        }

        /// <summary>
        /// 前回の更新から現在までの相対的な Y 座標を取得します。
        /// </summary>
        public int Y {
            get {
                return ms.Y;
            }
        }

        /// <summary>
        /// 現在のマウスポインタの座標を取得します。
        /// </summary>
        public System.Drawing.Point Position {
            get {
                return position;
            }
        }

        /// <summary>
        /// 現在のマウスポインタの <see cref="System.Windows.Forms.Form"/> 版のクライアント座標を取得します。
        /// </summary>
        public System.Drawing.Point ClientPosition {
            get {
                return client_position;
            }
        }

    }

}
