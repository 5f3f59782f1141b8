/*
 * A View that keeps a scroll offset and scale and turns touch input into panning, pinch zoom,
 * momentum flicks, double taps and long presses. It reports these through empty virtual hooks,
 * with positions converted to unscaled content pixels. After Resume, a Java timer calls
 * TimerCallback every scroll interval off the UI thread; each tick decays flick speed, counts
 * toward a long press and requests a redraw. Content size comes from SetWidth/SetHeight, and the
 * edges stay within zero and scaled content size minus view size. OnDraw applies the offset and
 * scale for subclasses.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Java.Util;
using Java.Lang;
using Activity = Android.App.Activity;

namespace LorbeVel
{
  // scrolling

  public class TScrollView:View
  {
    private Context _context;
    private Stopwatch _watch = new Stopwatch ();
    /// <summary>
    /// Gates TimerCallback, so timer ticks after Pause do nothing.
    /// </summary>
    private bool _is_running = true;

    private float _density = 1.0f;
    /// <summary>
    /// Distance in screen pixels (10 per density unit) that a touch must travel from its down point
    /// before it pans.
    /// </summary>
    private float _move_distance = XMoveDistance;
    /// <summary>
    /// _scale maps content pixels to screen pixels. The edges are the scroll offset in scaled
    /// pixels, kept within 0.._max_x/_max_y. _prev_scale is the scale that ToggleZoom returns to.
    /// </summary>
    private float _scale,
    _prev_scale,
    _left_edge,
    _top_edge;

    // tracking

    private float _last_x,
    _last_y,
                _orig_x,
                _orig_y,
                _speed_x,
                _speed_y,
                _accel,
                _old_dist,
                _min_scale,
                _max_scale,
                _width,
                _height,
                _max_x,
                _max_y,
                _mid_x,
                _mid_y,
                _real_left,
                _real_top;
    /// <summary>
    /// _is_down: finger down and not yet panned, which lets the timer count toward a long press.
    /// _is_long: long press fired. _is_two: a second finger took part since the last down.
    /// _was_moving: the down caught a flick that was still running.
    /// </summary>
    private bool _is_move,
                 _is_double,
                 _was_moving,
                 _is_down,
                 _is_long,
                 _is_two;
    /// <summary>
    /// Times in milliseconds taken from MotionEvent.EventTime. _last_check instead accumulates
    /// timer milliseconds toward a long press.
    /// </summary>
    private long _last_tap,
                 _last_move,
                 _last_check;
    private bool _zoom_in;

    // timing

    private Java.Util.Timer _timer;
    private long _last_time,
                 _scroll_interval;

    // times

    private const long XDoubleTap = 0x0FA;
    /// <summary>
    /// Hold time in timer milliseconds before a still touch becomes a long press. The double-tap
    /// window above is compared against down-to-down event times.
    /// </summary>
    private const long XLongPress = 0x1F4;

    // density scale, dependent on display
    private const float XDensityFactor = 1.5F;
    /// <summary>
    /// A release at v px/ms gets a deceleration of v/500, so each axis stops within 500 ms of timer
    /// time; e.g. 2 px/ms loses 0.004 px/ms every millisecond.
    /// </summary>
    private const float XFriction = 500.0F;
    /// <summary>
    /// Release speeds below 1 px/ms produce no momentum.
    /// </summary>
    private const float XFlickSpeed = 1.0F;
    private const float XMoveDistance = 10.0F;
    private const long XScrollInterval = 30;

    // initializers

    private void Initialize (Context context, long scroll_interval)
    {
      _context = context; _scroll_interval = scroll_interval;
      // Content size starts at 1×1 so MinScaleX has a divisor before SetWidth/SetHeight are
      // called. The initial scale range is 0.1 to 10.
      _scale = _prev_scale = 1.00F;
      _left_edge = 0.00F;
      _top_edge = 0.00F;

      _last_x = _last_y = 0.00F;
      _orig_x = _orig_y = 0.00F;
      _speed_x = _speed_y = _accel = 0.00F;
      _old_dist = 0.00F;

      _min_scale = 0.10F;
      _max_scale = XMoveDistance;
      _width = _height = 1.00F;
      _max_x = _max_y = 0.00F;
      _mid_x = _mid_y = 0.00F;
      _real_left = _real_top = 0.00F;
      _last_tap = _last_move = _last_check = 0;
      _is_move = _is_double = _was_moving = _is_down = _is_long = _is_two = false;

      _last_time = 0;

      _zoom_in = true;

      DisplayMetrics m = new DisplayMetrics ();
      // The context must be an Activity: its display gives the density here, and CheckForLongPress
      // later posts to its UI thread.
      Activity a = (Activity)_context;
      a.WindowManager.DefaultDisplay.GetMetrics (m);
      _density = m.Density;
      _move_distance = _density * XMoveDistance;
    }

    public void SetMinScale (float min_scale, bool use_density = false)
    {
      // Never above the current maximum. With use_density the value is scaled by density × 1.5,
      // e.g. 0.2 at density 2 becomes 0.6.
      if (use_density)
        min_scale *= _density * XDensityFactor;
      _min_scale = System.Math.Min (min_scale, _max_scale);
    }

    public void SetMaxScale (float max_scale, bool use_density = false)
    {
      if (use_density)
        max_scale *= _density * XDensityFactor;
      // Never below the current minimum.
      _max_scale = System.Math.Max (_min_scale, max_scale);
    }

    public TScrollView (Android.Content.Context context, long scroll_interval = XScrollInterval)
      : base (context)
    {
      Initialize (context, scroll_interval);
    }

    public TScrollView (Android.Content.Context context, 
                        Android.Util.IAttributeSet attrs, 
                        long scroll_interval = XScrollInterval)
      : base (context, attrs)
    {
      Initialize (context, scroll_interval);
    }

    public TScrollView (Android.Content.Context context, 
                        Android.Util.IAttributeSet attrs, 
                        int def_style, long scroll_interval = XScrollInterval)
      : base (context, attrs, def_style)
    {
      Initialize (context, scroll_interval);
    }

    // coordinates

    public float LeftEdge { get { return _left_edge; } }

    public void SetLeftEdge (float left_edge)
    {
      _left_edge = System.Math.Max (0.00F, System.Math.Min (left_edge, _max_x));
    }

    public float TopEdge { get { return _top_edge; } }

    public void SetTopEdge (float top_edge)
    {
      _top_edge = System.Math.Max (0.00F, System.Math.Min (top_edge, _max_y));
    }

    // the scale

    public float Scale { get { return _scale; } }

    public void SetWidth (float width)
    {
      // Content width is in unscaled pixels. The horizontal limit is scaled width minus view
      // width, e.g. 1000 at scale 1.5 in an 800-pixel view allows left edges 0..700.
      _width = width;
      SetMaxX (_scale * _width - Width);
    }

    protected void SetHeight (float height)
    {
      _height = height;
      SetMaxY (_scale * _height - Height);
    }

    // see http://developer.android.com/about/dashboards/index.html

    public void SetScale (float scale, bool use_density = false)
    {
      if (use_density)
        scale *= _density * XDensityFactor;
      // Clamped between MinScaleX and the maximum. Both scroll limits are then recomputed, which
      // also re-clamps the edges.
      _scale = System.Math.Max (MinScaleX (), System.Math.Min (scale, _max_scale));
      SetMaxX (_scale * _width - Width);
      SetMaxY (_scale * _height - Height);
    }

    // checking to zoom-in, zoom-out

    public void SetZoomIn (bool zoom_in)
    {
      _zoom_in = zoom_in;
    }

    public void ToggleZoom ()
    {
      // Target is the maximum when zoom-in is set, otherwise the fit-to-view scale. If already at
      // the target, it goes back to the remembered scale; otherwise it remembers the current scale
      // first. Scaling pivots on the point stored by the last double tap or two-finger down.
      float new_scale = (_zoom_in) ? _max_scale : MinScaleX ();
      if (_scale == new_scale)
      {
        Scaling (_prev_scale / _scale);
        return;
      }
      _prev_scale = _scale;
      Scaling (new_scale / _scale);
    }

    // touch events

    public override bool OnTouchEvent (MotionEvent ev)
    {
      // Pointer2Down and Pointer2Up are the second pointer's actions. Any other unhandled action
      // returns false and is not consumed.
      switch (ev.Action)
        {
          case MotionEventActions.Pointer2Down:
            return Event2Down (ev);

          case MotionEventActions.Pointer2Up:
            return Event2Up (ev);

          case MotionEventActions.Up:
            return EventUp (ev);

          case MotionEventActions.Down:
            return EventDown (ev);

          case MotionEventActions.Move:
            if (ev.PointerCount == 1)
            {
              SingleMove (ev); 
            }
            else if (ev.PointerCount > 1)
            {
              MultiMove (ev);
            }
            return true;

          default:
            return false;
        }
    }

    #region utility

    public void MinimalTo (float coor_x, float coor_y)
    {

      // Scrolls as little as needed to put the content point in the middle third of the view. E.g.
      // view width 900, left edge 0: scaled x 1000 is past 600, so the edge becomes 400. Scaled x
      // 100 would ask for −200, which is clamped to 0.
      coor_x *= _scale; coor_y *= _scale;

      if (coor_x < _left_edge + Width / 3)
      {
        SetLeftEdge (coor_x - Width / 3);
      }

      if (coor_x > _left_edge + 2 * Width / 3)
      {
        SetLeftEdge (coor_x - 2 * Width / 3);
      }

      if (coor_y < _top_edge + Height / 3)
      {
        SetTopEdge (coor_y - Height / 3);
      }

      if (coor_y > _top_edge + 2 * Height / 3)
      {
        SetTopEdge (coor_y - 2 * Height / 3);
      }

    }

    public void NominalCanvas (Canvas canvas)
    {
      // Reverses OnDraw's translate-then-scale by scaling by 1/scale and then translating back,
      // which returns the canvas to screen pixels. It assumes the canvas still holds OnDraw's
      // transform.
      canvas.Scale (1.00F / Scale, 1.00F / Scale);
      canvas.Translate (LeftEdge, TopEdge);
    }

    #endregion

    #region event handlers

    private float MinScaleX ()
    {
      // Returns the scale that fits the whole content in the view, but never below _min_scale.
      // E.g. an 800×600 view with 1000×1200 content gives min(0.8, 0.5) = 0.5; with _min_scale 0.6
      // the result is 0.6.
      float scaleWidth = Width / _width; float scaleHeight = Height / _height;
      return System.Math.Max (_min_scale, System.Math.Min (scaleWidth, scaleHeight));
    }

    private float Distance (MotionEvent ev)
    {
      float x = ev.GetX (0) - ev.GetX (1); float y = ev.GetY (0) - ev.GetY (1);
      return FloatMath.Sqrt (x * x + y * y);
    }

    private void SingleMove (MotionEvent ev)
    {
      // Deltas are previous minus current, so dragging left gives a positive move_x and raises the
      // left edge, keeping the content under the finger. Speed is in screen pixels per ms.
      float move_x = _last_x - ev.GetX (); _last_x = ev.GetX ();
      float move_y = _last_y - ev.GetY (); _last_y = ev.GetY ();
      float time_lapse = ev.EventTime - _last_move;

      // After a long press, movement is only reported and never panned. Once a second finger has
      // been down, the remaining finger does not pan until the next down. A zero time gap is
      // skipped so the speed division never divides by zero.
      if (_is_long)
      {
        OnLongMove (EvXToPixel (_last_x), EvYToPixel (_last_y));
      }
      else if (!_is_two && time_lapse != 0)
      {
        if (move_x != 0.00F || move_y != 0.00F)
        {
          _speed_x = move_x / time_lapse;
          _speed_y = move_y / time_lapse;

          float xx = _last_x - _orig_x; float yy = _last_y - _orig_y;

          // The threshold is measured from the down point. Below it the touch is reported as a
          // hold and _is_down stays set, so a long press can still fire. Motion below the
          // threshold is not applied afterwards; only the current event's delta pans.
          if (FloatMath.Sqrt (xx * xx + yy * yy) >= _move_distance)
          {
            if (!_is_move)
            {
              OnSingleMove (EvXToPixel (_last_x), EvYToPixel (_last_y));
            }
            _is_move = true;
            // Clearing _is_down stops the long-press count.
            _is_down = false;
            Moving (move_x, move_y);
          }
          else
          {
            OnSingleHold (EvXToPixel (_last_x), EvYToPixel (_last_y));
          }
        }
      }
      _last_move = ev.EventTime;
    }

    private void MultiMove (MotionEvent ev)
    {
      float new_dist = Distance (ev);
      if (new_dist == 0.0F)
        new_dist = 1.0F;

      // The factor is the ratio of the new finger spread to the old one, e.g. 100→120 at scale 1
      // gives 1.2. It is clamped so that _scale*factor stays within range, which keeps Scaling's
      // edge math in step with the scale SetScale actually stores.
      float factor = new_dist / _old_dist;

      factor = System.Math.Max (MinScaleX () / _scale, 
                                 System.Math.Min (factor, _max_scale / _scale));
      _old_dist = new_dist;
      _is_move = true;

      Scaling (factor);
    }

    private bool EventDown (MotionEvent ev)
    {
      long ev_time = ev.EventTime;
      // A down within the double-tap window of the previous down counts as a double tap. The tap
      // handlers read _accel before it is reset below, so they can detect a tap that halts a
      // running flick. _was_moving keeps that fact for EventUp, which then reports no tap.
      if (ev_time <= _last_tap + XDoubleTap)
        DoubleTapDown (ev);
      else
        SingleTapDown (ev);
      _orig_x = ev.GetX (); _orig_y = ev.GetY ();
      _last_move = _last_tap = ev_time;
      _was_moving = (_accel != 0.0F);
      _speed_x = _speed_y = _accel = 0.00F;
      _is_down = true; _is_move = _is_two = false;
      // Restarts the long-press count.
      _last_check = 0;
      return true;
    }

    private void SingleTapDown (MotionEvent ev)
    {
      _last_x = ev.GetX (); _last_y = ev.GetY ();
      _is_double = false;
      // A tap while a flick is running is reported as a stop rather than a down.
      if (_accel == 0.00F)
      {
        OnSingleDown (EvXToPixel (_last_x), EvYToPixel (_last_y)); 
        return;
      }
      OnSingleStop (EvXToPixel (_last_x), EvYToPixel (_last_y));
    }

    private void DoubleTapDown (MotionEvent ev)
    {
      _mid_x = ev.GetX (); _mid_y = ev.GetY ();
      // Stores the tap point and the current edges as the pivot that Scaling uses for ToggleZoom.
      // Unlike a single tap, it leaves _last_x/_last_y unchanged.
      _real_left = _left_edge; _real_top = _top_edge;
      _is_double = true;
      if (_accel == 0)
      {
        OnDoubleDown (EvXToPixel (_mid_x), EvYToPixel (_mid_y));
      }
    }

    private bool Event2Down (MotionEvent ev)
    {
      _old_dist = Distance (ev);
      // A zero spread becomes 1, so MultiMove's ratio never divides by zero.
      if (_old_dist == 0.00F)
        _old_dist = 1.00F;

      // The pinch pivot is the midpoint between the fingers, paired with the edges at that moment.
      _mid_x = (ev.GetX (1) + ev.GetX (0)) / 2.00F;
      _mid_y = (ev.GetY (1) + ev.GetY (0)) / 2.00F;
      _real_left = _left_edge; _real_top = _top_edge;
      _speed_x = _speed_y = _accel = 0.00F;
      // Stops momentum and long-press counting. _is_two stays set until the last finger lifts,
      // which blocks single-finger panning and tap reports.
      _is_move = _is_down = false; _is_two = true;

      OnTwoDown (EvXToPixel (_mid_x), EvYToPixel (_mid_y));

      return true;
    }
      
    private bool Event2Up (MotionEvent ev) 
    {
      _speed_x = _speed_y = _accel = 0.00F;
      // Reports the position of pointer index 0.
      OnTwoUp (EvXToPixel (ev.GetX ()), EvYToPixel (ev.GetY ()));
      return true;
    }

    private bool EventUp (MotionEvent ev)
    {
      _is_down = false;
      _last_check = 0;
      // A long press that has fired ends with a long-up report and no momentum.
      if (_is_long)
      {
        _is_long = false;
        if (_is_double)
        {
          OnLongDoubleUp (EvXToPixel (ev.GetX ()), EvYToPixel (ev.GetY ()));
        }
        else
        {
          OnLongSingleUp (EvXToPixel (ev.GetX ()), EvYToPixel (ev.GetY ()));
        }
      }
      else if (!_is_two)
      {
        if (_is_double)
        {
          // A double tap never starts momentum.
          _accel = 0.00F;
        }
        else
        {
          float speed = FloatMath.Sqrt ((_speed_x * _speed_x) + 
                                        (_speed_y * _speed_y));
          if (speed < XFlickSpeed)
            speed = 0.00F;

          // Release speed sets the deceleration, e.g. 3 px/ms gives 0.006 px/ms per ms.
          _accel = (speed / XFriction);
        }

        // The tap is reported at the original down point only if the touch neither panned nor
        // halted a flick. Otherwise OnSingleFlick fires, even when the speed was too low for
        // momentum.
        if (!_is_move && !_was_moving)
        {
          if (_is_double)
          {
            OnDoubleUp (EvXToPixel (_orig_x), EvYToPixel (_orig_y));
          }
          else
          {
            OnSingleUp (EvXToPixel (_orig_x) , EvYToPixel (_orig_y));
          }
        }
        else
        {
          OnSingleFlick ();
        }
      }
      // Two-finger state ends only here, when the last finger lifts.
      _is_two = false;
      return true;
    }

    #endregion

    #region maxima

    private void SetMaxX (float max_x) // with adjust
    {
      // Limits never go negative, so content smaller than the view stays at edge 0. The current
      // edge is re-clamped to the new limit.
      _max_x = System.Math.Max (0.00F, max_x);
      SetLeftEdge (_left_edge);
    }

    private void SetMaxY (float max_y) // with adjust
    {
      _max_y = System.Math.Max (0.00F, max_y);
      SetTopEdge (_top_edge);
    }

    private float EvXToPixel (float ev_x)
    {
      // Converts a screen position to an unscaled content position, e.g. left edge 200, touch x
      // 100, scale 2 → 150.
      return (_left_edge + ev_x) / _scale;
    }

    private float EvYToPixel (float ev_y)
    {
      return (_top_edge + ev_y) / _scale;
    }

    #endregion

    #region timing

    private void CheckForLongPress (long delta)
    {
      // Runs on the timer thread and adds elapsed timer time while the finger is down and unmoved.
      // _is_down is cleared before posting so the press fires once. _is_long and OnLongDown are
      // set and called on the UI thread.
      if (_is_down && !_is_long)
      {
        _last_check += delta;
        if (_last_check >= XLongPress)
        {
          _is_down = false;
          Activity a = (Activity)_context;
          a.RunOnUiThread (() =>
          {
            _is_long = true; 
            OnLongDown (EvXToPixel (_last_x), EvYToPixel (_last_y));
          });
        }
      }
    }

    protected virtual void ContinueScrolling (long delta)
    {
      // Runs on the timer thread. It pans by speed × elapsed ms, then brings each axis speed
      // toward zero by _accel × delta without crossing zero.
      if (_accel != 0.00F)
      {
        if (_speed_x != 0.00F || _speed_y != 0.00F)
        {
          float move_x = delta * _speed_x;
          float move_y = delta * _speed_y;

          if (move_x != 0.00F || move_y != 0.00F)
          {
            Moving (move_x, move_y);
          }

          if (_speed_x > 0.00F)
          {
            _speed_x -= _accel * delta;
            if (_speed_x < 0.00F)
            _speed_x = 0.00F;
          }
          else if (_speed_x < 0.00F)
          {
            _speed_x += _accel * delta;
            if (_speed_x > 0.00F)
              _speed_x = 0.00F;
          }

          if (_speed_y > 0.00F)
          {
            _speed_y -= _accel * delta;
            if (_speed_y < 0.00F)
              _speed_y = 0.00F;
          }
          else if (_speed_y < 0.00F)
          {
            _speed_y += _accel * delta;
            if (_speed_y > 0.00F)
              _speed_y = 0.00F;
          }
        }
      }
      // Clearing _accel once both speeds reach zero marks the flick as over, which EventDown
      // checks.
      if (_speed_x == 0.00F && _speed_y == 0.00F)
      {
        _accel = 0.00F;
      }
    }

    // Instead of "new Runnable ..."; from: http://www.java2s.com/Code/CSharp/GUI-Windows-Form/UsingaTimertopost.htm
    // and: http://stackoverflow.com/questions/8826378/android-timertasks-and-runonuithread

    private class ViewTimerTask : TimerTask
    {
      private TScrollView _view;

      public ViewTimerTask (TScrollView view)
      {
        // Lets a Java timer drive TimerCallback on this view.
        _view = view;
      }

      public override void Run()
      {
        _view.TimerCallback();
      }
    }

    public void Pause () 
    {
      // Requires an earlier Resume, because _timer is created there. The stopwatch stops so paused
      // time is not counted.
      _is_running = false;
      _timer.Cancel ();
      _watch.Stop ();
    }

    public void Resume ()
    {
      // _last_time is synced to the stopwatch before it restarts, so the first delta after a pause
      // excludes the paused time. The first run and the period both equal the scroll interval.
      _last_time = _watch.ElapsedMilliseconds;
      _watch.Start ();
      _timer = new Java.Util.Timer ();
      ViewTimerTask task  = new ViewTimerTask (this);

      _timer.Schedule (task, _scroll_interval, _scroll_interval);
      _is_running = true;
    }

    public void TimerCallback ()
    {
      // Runs on the timer thread. It uses PostInvalidate, which may be called off the UI thread,
      // and requests a redraw on every tick while running.
      if (_is_running)
      {
        // total time keeping since run
        long milli_secs = _watch.ElapsedMilliseconds;

        // time difference for momentum scrolling; do not use Thread.Sleep as interval, as moving occurs only once

        long delta = milli_secs - _last_time;

        // momentum scrolling: release with speed

        ContinueScrolling (delta);

        // long press: more than X press with no movement; hold a long time when stationary

        CheckForLongPress (delta);

        _last_time = milli_secs;
        PostInvalidate ();
      }
    }

    #endregion

    // canvas operations

    protected override void OnDraw (Canvas canvas)
    {
      base.OnDraw (canvas);
      // Subclasses call this first and then draw in unscaled content coordinates; a content point
      // p lands on screen at scale × p − edge.
      canvas.Translate (-_left_edge, -_top_edge);
      canvas.Scale (_scale, _scale);        
    }

    protected override void OnLayout (bool changed, int left, int top, int right, int bottom)
    {
      base.OnLayout (changed, left, top, right, bottom);
      // A layout change stops momentum and re-applies the scale, so MinScaleX and the scroll
      // limits follow the new view size.
      _speed_x = _speed_y = _accel = 0.00F;

      SetScale (_scale);
    }

    protected virtual void Moving (float move_x, float move_y)
    {
      // Deltas are in screen pixels, and the edges clamp to their limits.
      SetLeftEdge (_left_edge + move_x); SetTopEdge (_top_edge + move_y);
    }

    protected virtual void Scaling (float factor)
    {
      SetScale (_scale * factor);
      // Keeps the content point under the pivot fixed on screen: new edge = factor × (pivot + old
      // edge) − pivot, e.g. pivot 100, edge 0, factor 2 → 100. _real_left/_real_top keep the
      // unclamped value so successive pinch steps compose; only the shown edge is clamped.
      _real_left = factor * (_mid_x + _real_left) - _mid_x;
      SetLeftEdge (_real_left);
      _real_top = factor * (_mid_y + _real_top) - _mid_y;
      SetTopEdge (_real_top);
    }

    // event handlers

    protected virtual void OnTwoDown (float pixel_x, float pixel_y) { }
    protected virtual void OnTwoUp (float pixel_x, float pixel_y) { }

    /// <summary>
    /// These hooks do nothing by default; all except OnSingleFlick receive unscaled content
    /// coordinates.
    /// </summary>
    protected virtual void OnSingleDown (float pixel_x, float pixel_y) { }
    protected virtual void OnSingleStop (float pixel_x, float pixel_y) { }
    protected virtual void OnSingleHold (float pixel_x, float pixel_y) { }
    protected virtual void OnSingleMove (float pixel_x, float pixel_y) { }
    protected virtual void OnSingleFlick () { }
    protected virtual void OnSingleUp (float pixel_x, float pixel_y) { }

    protected virtual void OnDoubleDown (float pixel_x, float pixel_y) { }
    protected virtual void OnDoubleUp (float pixel_x, float pixel_y) { }

    protected virtual void OnLongDown (float pixel_x, float pixel_y) { }
    protected virtual void OnLongMove (float pixel_x, float pixel_y) { }

    protected virtual void OnLongSingleUp (float pixel_x, float pixel_y) { }
    protected virtual void OnLongDoubleUp (float pixel_x, float pixel_y) { }

  }
}
