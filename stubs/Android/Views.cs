// A stand-in for the Android API (Android.Views) written for this project; it is not Android itself.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Util;

namespace Android.Views
{
	public class ContextThemeWrapper : ContextWrapper { }

	public class View : Java.Lang.Object
	{
		private int _left, _top, _right, _bottom;
		private int _redraw_posted;

		public View(Context context) { }
		public View(Context context, IAttributeSet attrs) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr) { }

		/// <summary>Host hook: the texts the last OnDraw drew through its Canvas.</summary>
		public List<string> LastTexts { get; private set; } = new List<string>();

		public int Width => _right - _left;
		public int Height => _bottom - _top;

		public virtual Resources Resources => Android.Content.Res.Resources.Shared;

		/// <summary>Sets the view's place (Width = r - l, Height = b - t), calls OnLayout and, on a change, redraws it.</summary>
		public void Layout(int l, int t, int r, int b)
		{
			bool changed = l != _left || t != _top || r != _right || b != _bottom;
			_left = l; _top = t; _right = r; _bottom = b;
			OnLayout(changed, l, t, r, b);
			if (changed)
				PostInvalidate();
		}

		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

		protected virtual void OnDraw(Canvas canvas) { }

		public virtual bool OnTouchEvent(MotionEvent e) => false;

		/// <summary>Queues one redraw on the UI looper (several requests before it runs make one redraw).</summary>
		public virtual void PostInvalidate()
		{
			if (Interlocked.Exchange(ref _redraw_posted, 1) == 1)
				return;
			Looper.Post(() =>
			{
				Interlocked.Exchange(ref _redraw_posted, 0);
				if (Width <= 0 || Height <= 0)
					return;
				Canvas canvas = new Canvas();
				OnDraw(canvas);
				LastTexts = canvas.Texts;
			}, 0);
		}
	}

	public abstract class ViewGroup : View
	{
		private readonly List<View> _children = new List<View>();

		protected ViewGroup(Context context) : base(context) { }
		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int ChildCount => _children.Count;

		public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

		public virtual void AddView(View child, LayoutParams @params) { _children.Add(child); }

		protected abstract override void OnLayout(bool changed, int l, int t, int r, int b);

		public class LayoutParams
		{
			public const int MatchParent = -1;

			public LayoutParams(int width, int height) { }
		}
	}

	public interface IMenu
	{
		IMenuItem Add(int groupId, int itemId, int order, int titleRes);
		IMenuItem FindItem(int id);
	}

	public interface IMenuItem
	{
		IMenuItem SetTitle(int title);
		int ItemId { get; }
	}

	/// <summary>Host helper, not Android: the options menu the host hands to the activity and lists.</summary>
	public class Menu : IMenu
	{
		public readonly List<MenuItem> Items = new List<MenuItem>();

		public IMenuItem Add(int groupId, int itemId, int order, int titleRes)
		{
			MenuItem item = new MenuItem(itemId);
			item.SetTitle(titleRes);
			Items.Add(item);
			return item;
		}

		public IMenuItem FindItem(int id) => Items.Find(item => item.ItemId == id);
	}

	/// <summary>Host helper, not Android: one item of Menu, its title taken from the string resources.</summary>
	public class MenuItem : IMenuItem
	{
		internal MenuItem(int id) { ItemId = id; }

		public int ItemId { get; }
		public string Title { get; private set; }

		public IMenuItem SetTitle(int title)
		{
			Title = Android.Content.Res.Resources.Shared.TextOf(title);
			return this;
		}
	}

	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Pointer2Down = 0x105, Pointer2Up = 0x106 }

	public sealed class MotionEvent
	{
		private readonly float[] _x, _y;

		/// <summary>Host hook (instead of Android's MotionEvent.Obtain): one event with every pointer's position.</summary>
		public MotionEvent(long eventTime, MotionEventActions action, float[] x, float[] y)
		{
			EventTime = eventTime; Action = action; _x = x; _y = y;
		}

		public MotionEventActions Action { get; }
		public long EventTime { get; }
		public int PointerCount => _x.Length;

		public float GetX() => _x[0];
		public float GetY() => _y[0];
		public float GetX(int pointerIndex) => _x[pointerIndex];
		public float GetY(int pointerIndex) => _y[pointerIndex];
	}

	public class Display
	{
		internal Display() { }

		public virtual void GetMetrics(DisplayMetrics outMetrics) { outMetrics.Density = 1.0f; }
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	public class Window
	{
		internal Window() { }

		public virtual void AddFlags(WindowManagerFlags flags) { }
		public virtual void ClearFlags(WindowManagerFlags flags) { }
	}

	[Flags]
	public enum WindowManagerFlags { KeepScreenOn = 128 }

	[Flags]
	public enum GravityFlags { Center = 17 }
}
