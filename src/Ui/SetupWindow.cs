using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolvaRo.Setup.Ui
{
    /// <summary>
    /// The one borderless window every flow shows its pages in. All of it is painted through Scene; the
    /// buttons are places on that painting, not controls.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        /// <summary>The window's text too, which another setup looks this window up by.</summary>
        public static string Title => Edition.IsSingle ? Edition.SetupTitle : "SolvaRo Setup";

        /// <summary>
        /// The page fades in over 0.25 s; a splash's mark arrives over 0.6 s.
        /// </summary>
        private const float FadeSeconds = 0.25f, IntroSeconds = 0.6f;

        private readonly Flow _flow;
        private readonly float _s;
        private readonly Scene.State _st = new Scene.State();
        private readonly Timer _timer = new Timer { Interval = 15 };
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _shownAt, _introAt;
        private List<(RectangleF box, ButtonSpec spec)> _hits = new List<(RectangleF, ButtonSpec)>();
        private int _hover = -1, _pressed = -1, _focus = -1;

        public SetupWindow(Flow flow)
        {
            _flow = flow;
            Text = Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Window;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Never below 1: 144 DPI gives 1.5, 72 DPI still 1.
            using (var g = CreateGraphics()) _s = Math.Max(1, g.DpiX / 96f);
            // Scene sizes are at 96 DPI, so the client area is scaled and rounded up to whole
            // pixels.
            ClientSize = new Size((int)Math.Ceiling(Scene.Width * _s), (int)Math.Ceiling(Scene.Height * _s));
            // A Forms timer, so Animate runs on the UI thread, about every 15 ms.
            _timer.Tick += (o, e) => Animate();
        }

        /// <summary>The page on screen.</summary>
        internal View View { get; private set; }

        public void ShowView(View view)
        {
            // A splash after a splash keeps its mark where it stands; only the bar and its label arrive.
            if (!(view.Splash && View != null && View.Splash)) _introAt = Now;
            _shownAt = Now;
            View = view;
            // The previous page's indexes would point at other buttons on this one.
            _hover = _pressed = _focus = -1;
            // Sets the fade state before the first paint of the new page.
            Animate();
        }

        /// <summary>Runs the job off the UI thread; the flow awaits it back on this one.</summary>
        public Task<JobResult> RunJob(Job job) => Task.Run(() => job.Run());

        private double Now => _clock.Elapsed.TotalSeconds;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started before the flow so its first page already animates.
            _timer.Start();
            _flow.Begin(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>Advances the fade-ins and follows the job's progress.</summary>
        private void Animate()
        {
            if (View == null) return;
            // Both counted in their own durations: 1 means that fade is done.
            float page = (float)(Now - _shownAt) / FadeSeconds, intro = (float)(Now - _introAt) / IntroSeconds;
            _st.Alpha = View.Splash ? 1 : Scene.Ease(page);
            _st.Intro = View.Splash ? Theme.Clamp01(intro) : 1;
            // The bar starts 0.4 of a page fade (0.1 s) after the page, so it finishes when page
            // reaches 1.4.
            _st.Bar = Scene.Ease(page - 0.4f);
            if (View.Job != null)
            {
                var p = View.Job.Progress;
                _st.Progress = p.Target(Stopwatch.GetTimestamp());
                _st.Step = p.Step;
            }
            // Repainting stops once the fades are done, unless a job is running and its progress
            // must keep moving.
            if (page < 1.4f || intro < 1 || View.Job != null) Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
            => _hits = Draw(e.Graphics, _s, View, _st, _hover, _pressed, _focus, Close);

        /// <summary>Paints a whole page and its buttons, and says where each button is: the window and Shots both paint through here.</summary>
        internal static List<(RectangleF box, ButtonSpec spec)> Draw(Graphics g, float s, View v, Scene.State st, int hover, int pressed, int focus, Action close)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.Clear(Theme.Window);
            var hits = new List<(RectangleF box, ButtonSpec spec)>();
            // With no page, only the background is painted and nothing can be clicked.
            if (v == null) return hits;

            Scene.Paint(g, s, v, st);
            // The order here, link, buttons, close, is the order of hover, press and focus indexes
            // and of Tab.
            if (v.Link != null) hits.Add((Scene.LinkRect(g, s, v), v.Link));
            var rects = Scene.ButtonRects(g, s, v);
            // Assumes ButtonRects gives one box per button, in the order of v.Buttons.
            for (var i = 0; i < rects.Count; i++) hits.Add((rects[i], v.Buttons[i]));
            if (v.Closable) hits.Add((Scene.CloseRect(s), new ButtonSpec("", ButtonStyle.Close, close)));
            for (var i = 0; i < hits.Count; i++)
                Scene.PaintButton(g, s, hits[i].box, hits[i].spec, i == hover, i == pressed, i == focus, true, st.Alpha);
            return hits;
        }

        /// <summary>
        /// -1 when no button is under the point; the first box wins where boxes overlap.
        /// </summary>
        private int HitAt(Point p) => _hits.FindIndex(h => h.box.Contains(p));

        private void Push(int i)
        {
            // -1 and stale indexes do nothing, and so does a button with no Click.
            if (i >= 0 && i < _hits.Count) _hits[i].spec.Click?.Invoke();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hover = HitAt(e.Location);
            if (hover == _hover) return;
            _hover = hover;
            Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving the window drops the press, so releasing back inside clicks nothing.
            _hover = _pressed = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _pressed = HitAt(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var pressed = _pressed;
            // Cleared before Push, which may put up a new page.
            _pressed = -1;
            Invalidate();
            // A click is a press and a release on the same button.
            if (pressed >= 0 && pressed == HitAt(e.Location)) Push(pressed);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keys)
        {
            var n = _hits.Count;
            // Returning true keeps Tab from going to the Form's own focus handling.
            if ((keys == Keys.Tab || keys == (Keys.Tab | Keys.Shift)) && n > 0)
            {
                var back = keys != Keys.Tab;
                // With no focus, Tab goes to the first and Shift+Tab to the last; adding n-1 steps
                // back without going negative: n=3, 0 becomes 2.
                _focus = _focus < 0 ? (back ? n - 1 : 0) : (_focus + (back ? n - 1 : 1)) % n;
                Invalidate();
                return true;
            }
            if (keys == Keys.Enter)
            {
                // With none focused, the Default button; if there is none, FindIndex gives -1 and
                // Push does nothing.
                Push(_focus >= 0 ? _focus : _hits.FindIndex(h => h.spec.Default));
                return true;
            }
            // Escape does nothing on a page that cannot be closed.
            if (keys == Keys.Escape && View != null && View.Closable)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keys);
        }
    }
}
