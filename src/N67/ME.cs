/*
 * Two Android views for a game screen. StatusBar tiles a background bitmap, then draws the
 * scenario's current description with the selected hex coordinates, and a 24-hour strip. The strip
 * has night, dusk and day bands and an outlined box from the current hour spanning the day or
 * night delta. Toolbar is a scalable strip of 24 fixed-width buttons cut from one bitmap; a button
 * is drawn from a second "set" bitmap while its ForcesDraw state is active or while it was just
 * pressed. Taps map the x position to a button index and raise OnToolbar, and scale changes raise
 * OnScaling.
 */
namespace N67
{
    public class StatusBar : Android.Views.View
    {
        private const int StatusBarHeight = 30;
        private const int XMargin = 10;
        private const int YMargin = 4;

        /// <summary>
        /// Starts at (-1, -1), which the message shows until SetHex is first called; SetHex updates
        /// this instance in place through Set rather than replacing it.
        /// </summary>
        private HexCoor _hex               = new HexCoor(-1, -1);
        private Android.Content.Context _context;
        private Scenario _scenario;
        private Android.Graphics.Rect _status_src    = new Android.Graphics.Rect();
        private Android.Graphics.RectF _status_dest   = new Android.Graphics.RectF();
        private Android.Graphics.Bitmap _status_bar;
        private Android.Graphics.Bitmap _night;
        private Android.Graphics.Bitmap _dusk;
        private Android.Graphics.Bitmap _day;
        private Android.Graphics.Paint _font;
        private Android.Graphics.Paint _turn_pen;
        /// <summary>
        /// InScaled = false decodes the bitmaps at their own pixel size with no density scaling, so
        /// their widths can be used directly in the 24-hour pixel math below.
        /// </summary>
        private Android.Graphics.BitmapFactory.Options _options  = new Android.Graphics.BitmapFactory.Options{ InScaled = false };
        private float _density               = 1.0f;
        private System.Text.StringBuilder _builder           = new System.Text.StringBuilder();

        public StatusBar(Android.Content.Context context, Scenario scenario) : base(context)
        {
            Initialize(context, scenario);
        }

        public StatusBar(Android.Content.Context context, Android.Util.IAttributeSet attributes, Scenario scenario) : base(context, attributes)
        {
            Initialize(context, scenario);
        }

        private void Initialize(Android.Content.Context context, Scenario scenario)
        {
            _context    = context;
            _scenario   = scenario;
            _font       = new Android.Graphics.Paint();
            _font.Color = Android.Graphics.Color.Black;
            _font.TextSize = 12;
            _font.AntiAlias = true;
            _turn_pen   = new Android.Graphics.Paint();
            _turn_pen.Color = Android.Graphics.Color.Rgb(255, 64, 0);
            _turn_pen.StrokeWidth = 2.0f;
            _turn_pen.SetStyle(Android.Graphics.Paint.Style.Stroke);

            _status_bar = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.StatusBar, _options);
            _night = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.Night, _options);
            _dusk = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.Dusk, _options);
            _day = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.TimeOfDay, _options);
            Android.Util.DisplayMetrics m = new Android.Util.DisplayMetrics();
            // The context must be an Activity; any other context makes this cast throw.
            Android.App.Activity a = (Android.App.Activity)_context;
            a.WindowManager.DefaultDisplay.GetMetrics(m);

            _density = m.Density;
        }

        /// <summary>
        /// Height in pixels for the layout: 30 units times the display density, e.g. density 2
        /// gives 60.
        /// </summary>
        public float InfoHeight()
        {
            return _density * StatusBarHeight;
        }

        public void SetHex(HexCoor hex)
        {
            _hex.Set(hex);

            // PostInvalidate schedules a redraw and, unlike Invalidate, may be called from a
            // thread other than the UI thread.
            PostInvalidate();
        }

        private void DrawStatus(Android.Graphics.Canvas canvas, float scale)
        {
            // Tiles the bar bitmap at its natural size from x = 0 while x is below Width in canvas
            // units; the last tile may run past the edge and be clipped.
            for (float x = 0; x < Width; x += _status_bar.Width)
            {
                _status_src.Set(0, 0, _status_bar.Width, _status_bar.Height);
                _status_dest.Set(x, 0, x + _status_bar.Width, _status_bar.Height);

                canvas.DrawBitmap(_status_bar, _status_src, _status_dest, null);
            }

            DrawMessage(canvas);

            // Right-aligns the time strip by converting the view width into unscaled canvas units:
            // Width 600, scale 2, strip 120 wide gives 300 - 120 - 10 = 170.
            float left = Width / scale - _day.Width - XMargin;

            DrawTimeOfDay(canvas, left);
            DrawHour(canvas, left);
        }

        private void DrawMessage(Android.Graphics.Canvas canvas)
        {
            string desc = _scenario.NowDesc();

            // The builder is reused across draws, so it must be cleared before each message is
            // formatted.
            _builder.Clear();
            _builder.AppendFormat("{0} ({1}, {2})", desc, _hex.X, _hex.Y);

            canvas.DrawText(_builder.ToString(), 4, 16, _font);
        }

        private void DrawHour(Android.Graphics.Canvas canvas, float left)
        {
            Pdata p = _scenario.Parameter;
            int hour = _scenario.Now.Hour;
            int delta = _scenario.IsDaytime() ? p.DayDelta() : p.NightDelta();
            int width = _day.Width;
            // Hours map linearly onto the strip width: with width 120, hour 12 starts at 60 and a
            // delta of 3 hours spans 15.
            int hour_left = (hour * width) / 24;
            int hour_right = (delta * width) / 24;

            // A delta that rounds to zero pixels draws no box at all.
            if (hour_right != 0)
            {
                float right = left + hour_left + hour_right;
                
                // The box is clamped so it ends at most one night-bitmap width past left.
                if (right > left + _night.Width)
                {
                    right = left + _night.Width;
                }

                _status_dest.Set(left + hour_left, YMargin, right, YMargin + _day.Height - 1);

                canvas.DrawRect(_status_dest, _turn_pen);

                // Wraps past midnight: width 120, hour 22 gives 110, delta 4 gives 20; the box is
                // clamped to 110..120 and the 10-pixel overflow is drawn again from the strip's
                // start.
                if (left + hour_left + hour_right > right)
                {
                    float more_left = left + hour_left + hour_right - right;

                    _status_dest.Set(left, YMargin, left + more_left, YMargin + _day.Height - 1);

                    canvas.DrawRect(_status_dest, _turn_pen);
                }
            }            
        }

        private void DrawTimeOfDay(Android.Graphics.Canvas canvas, float left)
        {
            // The full day bitmap is drawn first and the night and dusk bands are laid over it, so
            // any columns they do not cover show as day.
            _status_src.Set(0, 0, _day.Width, _day.Height);
            _status_dest.Set(left, YMargin, left + _day.Width, YMargin + _day.Height);

            canvas.DrawBitmap(_day, _status_src, _status_dest, null);

            Pdata p = _scenario.Parameter;
            int dawn = p.Dawn();
            int dusk = p.Dusk();
            // Without dawn and dusk the transition bands have zero width, so only night and day
            // are drawn.
            int delta = p.HasDawnDusk() ? p.DayDelta() : 0;
            int width = _day.Width;
            // With width 120, dawn 6 and dusk 18 give 30 and 90, and a delta of 1 hour gives 5.
            int dawn_left   = (dawn * width) / 24;
            int dusk_left   = (dusk * width) / 24;
            int delta_width = (delta * width) / 24;

            if (dawn_left != 0)
            {
                // Source and destination use the same x offsets, so each overlay copies the
                // matching columns of its own bitmap.
                _status_src.Set(0, 0, dawn_left, _night.Height);
                _status_dest.Set(left, YMargin, left + dawn_left, YMargin + _night.Height);

                canvas.DrawBitmap(_night, _status_src, _status_dest, null);
            }

            // The dusk bitmap is used for both transitions: one band starting at dawn, one
            // starting at dusk.
            if (delta_width != 0)
            {
                _status_src.Set(dawn_left, 0, dawn_left + delta_width, _dusk.Height);
                _status_dest.Set(left + dawn_left, YMargin, left + dawn_left + delta_width, YMargin + _dusk.Height);

                canvas.DrawBitmap(_dusk, _status_src, _status_dest, null);

                _status_src.Set(dusk_left, 0, dusk_left + delta_width, _dusk.Height);
                _status_dest.Set(left + dusk_left, YMargin, left + dusk_left + delta_width, YMargin + _dusk.Height);

                canvas.DrawBitmap(_dusk, _status_src, _status_dest, null);
            }

            // Night resumes after the dusk band up to the night bitmap's width, e.g. columns
            // 95..120 in the example above.
            if (dusk_left + delta_width < _night.Width)
            {
                _status_src.Set(dusk_left + delta_width, 0, _night.Width, _night.Height);
                _status_dest.Set(left + dusk_left + delta_width, YMargin, left + _night.Width, YMargin + _night.Height);

                canvas.DrawBitmap(_night, _status_src, _status_dest, null);
            }
        }

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);

            // Uniform scale that fits the bar bitmap to the view height (view 60 tall, bitmap 30
            // gives 2), so later coordinates are in bitmap pixels.
            float scale = Height / (float)_status_bar.Height;

            canvas.Scale(scale, scale);

            DrawStatus(canvas, scale);
        }

    }

    public class Toolbar : LorbeVel.TScrollView
    {
        private const int NumButtons    = 24;
        private const int ButtonSize    = 27;

        /// <summary>
        /// Countdown value for the press highlight, reduced by the delta passed to
        /// ContinueScrolling.
        /// </summary>
        private const long SetTime      = 250;

        private Android.Content.Context _context;
        private Scenario _scenario;
        private ForcesDraw _gr;
        private Android.Graphics.BitmapFactory.Options _options = new Android.Graphics.BitmapFactory.Options { InScaled = false };
        private Android.Graphics.Bitmap _toolbar;
        private Android.Graphics.Bitmap _toolbar_set;
        private Android.Graphics.Rect _toolbar_src          = new Android.Graphics.Rect();
        private Android.Graphics.Rect _toolbar_dest         = new Android.Graphics.Rect();
        private int _set_button             = 0;
        /// <summary>
        /// Zero means no press highlight, -1 means held by a long press, and a positive value is a
        /// countdown still running.
        /// </summary>
        private long _set_time              = 0;

        public delegate void InfoAction();
        public delegate void InfoActionInt(int idx, bool option);

        public event InfoActionInt OnToolbar;
        public event InfoAction OnScaling;

        public Toolbar(Android.Content.Context context, Scenario scenario, ForcesDraw gr) : base(context, 30)
        {
            Initialize(context, scenario, gr);
        }

        private void Initialize(Android.Content.Context context, Scenario scenario, ForcesDraw gr)
        {
            _context    = context;
            _scenario   = scenario;
            _gr         = gr;
            _toolbar    = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.Toolbar, _options);
            _toolbar_set = Android.Graphics.BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.ToolbarSet, _options);

            // The scrollable content size is the toolbar bitmap's size.
            SetWidth(_toolbar.Width);
            SetHeight(_toolbar.Height);

            SetMaxScale(2.0f, true);
            SetMinScale(0.5f, true);
            SetScale(1.0f, true);
        }

        public float InfoHeight()
        {
            // Toolbar height on screen at the current scale, e.g. scale 1.5 and a bitmap 30 tall
            // gives 45.
            return this.Scale * _toolbar.Height;
        }

        private bool IsSet(int button)
        {
            // A pressed button shows as set while _set_time is nonzero, whatever its underlying
            // state.
            if (button == _set_button && _set_time != 0)
            {
                return true;
            }

            switch (button)
            {
            case 0:
                return _gr.FireMode;
            case 2:
                return _gr.AIRunning;
            case 12:
                return _gr.IsDivision;
            case 13:
                // Button 13 is inverted: it shows as set when drawing is off.
                return !_gr.IsDraw;
            case 14:
                return _gr.IsObjective;
            case 16:
                // Buttons 16 to 22 act as one group, since at most one Highlight value can match.
                return _gr.Highlight == HighlightValue.XFixedHigh;
            case 17:
                return _gr.Highlight == HighlightValue.XSpottedHigh;
            case 18:
                return _gr.Highlight == HighlightValue.XUsedHigh;
            case 19:
                return _gr.Highlight == HighlightValue.XDisruptedHigh;
            case 20:
                return _gr.Highlight == HighlightValue.XLowAmmoHigh;
            case 21:
                return _gr.Highlight == HighlightValue.XOrgHigh;
            case 22:
                return _gr.Highlight == HighlightValue.XTravelHigh;
            default:
                return false;
            }
        }

        private void DrawToolbar(Android.Graphics.Canvas canvas)
        {
            canvas.DrawColor(Android.Graphics.Color.Rgb(240, 240, 240));

            for (int i = 0; i < NumButtons; ++i)
            {
                // Button i uses the same columns in both bitmaps and on the canvas: i = 3 covers
                // 81..108.
                _toolbar_src.Set(i * ButtonSize, 0, (i + 1) * ButtonSize, _toolbar.Height);
                _toolbar_dest.Set(i * ButtonSize, 0, (i + 1) * ButtonSize, _toolbar.Height);
                
                if (IsSet(i))
                {
                    canvas.DrawBitmap(_toolbar_set, _toolbar_src, _toolbar_dest, null);
                }
                else
                {
                    canvas.DrawBitmap(_toolbar, _toolbar_src, _toolbar_dest, null);
                }
            }
        }

        private void SetButton(float pixel_x, float pixel_y)
        {
            // Only x matters; 100 gives index 3, and (int) truncates toward zero, so x between -27
            // and 0 maps to button 0.
            int idx = (int)(pixel_x / ButtonSize);

            if (0 <= idx && idx < NumButtons)
            {
                _set_button = idx;
                // ContinueScrolling counts down only positive values, so -1 stays until
                // OnLongSingleUp clears it or DoButton replaces it.
                _set_time   = -1;
            }
        }

        private void DoButton(float pixel_x, float pixel_y, bool option)
        {
            int idx = (int)(pixel_x / ButtonSize);

            // Without a handler no highlight is set and nothing happens.
            if (0 <= idx && idx < NumButtons && OnToolbar != null)
            {
                _set_button = idx;
                _set_time   = Toolbar.SetTime;

                OnToolbar(idx, option);
            }
        }

        protected override void Scaling(float factor)
        {
            // The base class applies the scale first, so a handler of OnScaling already sees the
            // new value through InfoHeight.
            base.Scaling(factor);

            if (OnScaling != null)
            {
                OnScaling();
            }
        }

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);

            DrawToolbar(canvas);
        }

        protected override void OnSingleUp(float pixel_x, float pixel_y)
        {
            base.OnSingleUp(pixel_x, pixel_y);

            DoButton(pixel_x, pixel_y, false);
        }

        protected override void OnLongDown(float pixel_x, float pixel_y)
        {
            base.OnLongDown(pixel_x, pixel_y);

            SetButton(pixel_x, pixel_y);
            // DoButton runs after SetButton, so when a handler is attached the -1 is replaced by
            // the SetTime countdown and the handler receives option true.
            DoButton(pixel_x, pixel_y, true);
        }

        protected override void OnLongSingleUp(float pixel_x, float pixel_y)
        {
            base.OnLongSingleUp(pixel_x, pixel_y);

            // Releasing after a long press ends the press highlight at once.
            _set_time   = 0;
        }

        protected override void ContinueScrolling(long delta)
        {
            base.ContinueScrolling(delta);

            // Counts down only a running countdown and stops at 0, so IsSet falls back to the
            // button's state; 250 with deltas of 100 goes 150, 50, then 0.
            if (_set_time > 0)
            {
                _set_time -= delta;

                if (_set_time < 0)
                {
                    _set_time = 0;
                }
            }
        }

    }
}
