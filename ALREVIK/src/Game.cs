/*
 * A base class for games: it owns a window form, a Graphics device and an Input reader, and Run
 * drives a loop that calls the subclass's Update and Render. Create the game with the constructor
 * first, then call Run; Init is called once at the start of Run. When the device is lost, Release
 * is called, and Restore is called after a reset. Run and GetGraphics both lock on the Graphics
 * object while they acquire the device.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace ALREVIK
{
    /// <summary>
    /// ゲームの基本形。
    /// </summary>
	public abstract class Game : IDisposable
	{
        Form form;
	    Graphics g;
	    Input i;
        protected abstract void Init(Graphics g, Input i);
        protected abstract void Restore(Graphics g);
        protected abstract void Release();
        protected abstract bool Update(Input i, long elapsed);
        protected abstract void Render(Graphics g, long elapsed);
        /// <summary>
        /// Update interval in microseconds; 16666 µs gives about 60 updates per second.
        /// </summary>
        long interval = 16666;
        bool req_init = true;

        /// <summary>
        /// デフォルトコンストラクタは使用不可。
        /// </summary>
        Game()
        {
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="width">幅</param>
        /// <param name="height">高さ</param>
        /// <param name="window">ウインドウで起動：true<br/>
        /// フルスクリーンで起動：false</param>
        public Game(int width, int height, bool window)
        {
            try
            {
                this.form = new Form();
                this.g = new Graphics(form, width, height, window);
                this.i = new Input(form);
                // Subclasses drop device-bound resources in Release and rebuild them in Restore.
                this.g.OnDeviceLost += new GraphicsEvent(Release);
                this.g.OnReset += () => { this.Restore(this.g); };
            }
            catch (Exception)
            {
                // Any failure while creating the form, graphics or input comes out as this one
                // exception type.
                throw new ApplicationException("ゲームの初期化に失敗しました。");
            }
        }

        /// <summary>
        /// ゲームループ。
        /// </summary>
        public void Run()
        {
            // ちらつき防止
            if (!this.g.Acquire())
                Application.DoEvents();

            // Init runs before the first timestamp is taken, so its duration is not counted in the
            // first elapsed value.
            this.Init(this.g, this.i);

            long freq = (Stopwatch.IsHighResolution) ? Stopwatch.Frequency : 10000000;
            // Timestamp in µs. With a frequency of 10,000,000, ticks / 10 = µs. Whole seconds and
            // the rest are converted apart, so a large timestamp does not overflow.
            long ts = Stopwatch.GetTimestamp();
            long now = ts / freq * 1000000 + ts % freq * 1000000 / freq;
            long next = now;
            long last_u = now;
            long last_r = now;

            // The loop ends once the form is destroyed, which DoEvents lets happen.
            while (this.form.Created)
            {
                ts = Stopwatch.GetTimestamp();
                now = ts / freq * 1000000 + ts % freq * 1000000 / freq;
                // The next time is set from the moment Update ran, not added to the old target, so
                // late frames are not caught up. For example, an update at 1,000,000 µs sets next
                // to 1,016,666 µs.
                if (now > next)
                {
                    // A false result from Update closes the form and ends Run, and Render is
                    // skipped for that pass.
                    if (this.Update(this.i, now - last_u))
                    {
                        last_u = now;
                        next = now + this.interval;
                        lock (this.g)
                        {
                            if (this.g.Acquire())
                            {
                                // If Acquire failed on earlier passes, this elapsed value covers
                                // several updates.
                                this.Render(this.g, now - last_r);
                                last_r = now;
                            }
                        }
                    }
                    else
                    {
                        this.form.Close();
                        return;
                    }
                }
                else
                {
                    // The wait is turned from µs into whole ms and rounded down. A gap under 1000
                    // µs sleeps 0 ms and just yields the thread.
                    Thread.Sleep((int)((next - now) / 1000));
                }
                Application.DoEvents();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Passing false does nothing here.
            if (disposing)
            {
                if (this.g != null)
                    this.g.Dispose();
                if (this.form != null)
                    this.form.Close();
            }
        }

        public Graphics GetGraphics()
        {
            Graphics ret;
            lock (this.g)
            {
                // Returns null while the device can't be acquired, so callers must check for null.
                ret = (this.g.Acquire()) ? this.g : null;
            }
            return ret;
        }

        /// <summary>
        /// ウインドウ：true<br/>
        /// フルスクリーン：false
        /// </summary>
        public bool Windowed { get { return this.g.Windowed; } set { this.g.Windowed = value; } }

        /// <summary>
        /// Update()の更新間隔。[μs]
        /// </summary>
        public long UpdateInterval { get { return this.interval; } set { this.interval = value; } }

        /// <summary>
        /// フォームの取得。
        /// </summary>
        protected Form Form { get { return this.form; } }

        /// <summary>
        /// 矩形領域の取得。
        /// </summary>
        public Rectangle ScreenRect { get { return this.g.ClientRect; } }
    }
}
