// A stand-in for the Android API (Android.Graphics) written for this project; it is not Android itself.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.Res;

namespace Android.Graphics
{
	public sealed class Bitmap
	{
		internal Bitmap(int width, int height) { Width = width; Height = height; }

		public int Width { get; }
		public int Height { get; }
	}

	public static class BitmapFactory
	{
		public class Options
		{
			public bool InScaled { get; set; } = true;
			public int InSampleSize { get; set; }
		}

		/// <summary>
		/// A Bitmap of the size in the PNG header of Resources/drawable/&lt;name&gt;.png beside the game assembly;
		/// null (as Android gives for an undecodable resource) when that file is missing or not a PNG.
		/// </summary>
		public static Bitmap DecodeResource(Resources res, int id, Options opts)
		{
			string name = res.NameOf(id) ?? id.ToString();
			string file = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", name + ".png");
			byte[] head = new byte[24];
			int read = 0;
			if (File.Exists(file))
				using (FileStream stream = File.OpenRead(file))
					read = stream.ReadAtLeast(head, head.Length, false);
			if (read < head.Length || head[1] != 'P' || head[2] != 'N' || head[3] != 'G' || head[12] != 'I' || head[13] != 'H')
			{
				Console.Error.WriteLine("[bitmap] cannot decode Resources/drawable/" + name + ".png");
				return null;
			}
			// Any InSampleSize divides here, e.g. 3 turns a width of 100 into 33, where Android
			// rounds it down to a power of two (2, giving 50); InScaled is ignored, with none of
			// the density scaling Android gives drawables.
			int sample = opts == null ? 1 : Math.Max(1, opts.InSampleSize);
			int width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
			int height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
			return new Bitmap(Math.Max(1, width / sample), Math.Max(1, height / sample));
		}
	}

	/// <summary>Records only the texts drawn through it; everything else is accepted and ignored.</summary>
	public class Canvas
	{
		internal readonly List<string> Texts = new List<string>();

		internal Canvas() { }

		public virtual int Save() => 1;
		public virtual void Restore() { }
		public virtual void Scale(float sx, float sy) { }
		public virtual void Translate(float dx, float dy) { }
		public virtual void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
		public virtual void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint) { }
		public virtual void DrawCircle(float cx, float cy, float radius, Paint paint) { }
		public virtual void DrawColor(Color color) { }
		public virtual void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) { }
		public virtual void DrawLines(float[] pts, Paint paint) { }
		public virtual void DrawLines(float[] pts, int offset, int count, Paint paint) { }
		public virtual void DrawPath(Path path, Paint paint) { }
		public virtual void DrawRect(RectF rect, Paint paint) { }
		public virtual void DrawRect(float left, float top, float right, float bottom, Paint paint) { }
		public virtual void DrawText(string text, float x, float y, Paint paint) { Texts.Add(text); }
	}

	public struct Color
	{
		/// <summary>
		/// The arguments are ignored and the default Color is returned, so Black equals White here;
		/// Android's Rgb packs the three components.
		/// </summary>
		public static Color Rgb(int red, int green, int blue) => new Color();
		public static Color Black => Rgb(0, 0, 0);
		public static Color White => Rgb(255, 255, 255);
	}

	public class Paint
	{
		public Paint() { }

		public virtual Color Color { get; set; }
		public virtual Align TextAlign { get; set; } = Align.Left;
		public virtual bool AntiAlias { get; set; }
		public virtual float StrokeWidth { get; set; }
		public virtual float TextSize { get; set; } = 12;

		public virtual Typeface SetTypeface(Typeface typeface) => typeface;
		public virtual void SetStyle(Style style) { }

		public sealed class Align
		{
			private Align() { }

			public static Align Left { get; } = new Align();
			public static Align Center { get; } = new Align();
			public static Align Right { get; } = new Align();
		}

		public sealed class Style
		{
			private Style() { }

			public static Style Stroke { get; } = new Style();
		}
	}

	public class Path
	{
		public Path() { }

		public virtual void MoveTo(float x, float y) { }
		public virtual void LineTo(float x, float y) { }
		public virtual void Close() { }
		public virtual void Reset() { }
	}

	public class Rect
	{
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Set(left, top, right, bottom); }

		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }

		public int Width() => Right - Left;
		public int Height() => Bottom - Top;

		public void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

		public void Offset(int dx, int dy) { Left += dx; Right += dx; Top += dy; Bottom += dy; }
	}

	public class RectF
	{
		public RectF() { }

		/// <summary>
		/// Drops the coordinates; Android's RectF stores them.
		/// </summary>
		public void Set(float left, float top, float right, float bottom) { }
	}

	public class Typeface
	{
		private Typeface() { }

		public static Typeface DefaultBold { get; } = new Typeface();
	}
}
