// A stand-in for the Android API (Android.Widget, Android.Webkit) written for this project; it is not Android itself.
using System;
using System.IO;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>Places no child: the game's layout places them itself.</summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b) { }

		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public enum ToastLength { Short = 0 }

	/// <summary>Show prints "[toast] text".</summary>
	public class Toast
	{
		private string _text;

		private Toast(string text) { _text = text; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

		public virtual void SetText(string s) { _text = s; }
		public virtual void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
		public virtual void Show() { Console.WriteLine("[toast] " + _text); }
	}

	/// <summary>Here only because Android has it: it clashes with the game's N67.Toolbar.</summary>
	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context) : base(context) { }

		protected override void OnLayout(bool changed, int l, int t, int r, int b) { }
	}
}

namespace Android.Webkit
{
	/// <summary>LoadUrl of file:///android_asset/X prints "[web] loaded X", or "[web] missing X" when Assets/X is not there.</summary>
	public class WebView : View
	{
		internal string Page;

		public WebView(Context context) : base(context) { }

		public virtual void LoadUrl(string url)
		{
			const string assets = "file:///android_asset/";
			string name = url.StartsWith(assets) ? url.Substring(assets.Length) : url;
			bool found = !url.StartsWith(assets) || File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", name));
			Page = (found ? "[web] loaded " : "[web] missing ") + name;
			Console.WriteLine(Page);
		}
	}
}
