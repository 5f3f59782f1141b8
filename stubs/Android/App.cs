// A stand-in for the Android API (Android.App) written for this project; it is not Android itself.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public ActivityAttribute() { }

		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Activity : ContextThemeWrapper
	{
		private readonly Dictionary<int, Dialog> _dialogs = new Dictionary<int, Dialog>();
		private readonly Window _window = new Window();
		private readonly IWindowManager _window_manager = new Manager();
		private string _title;

		/// <summary>Host hook: the view given to SetContentView.</summary>
		public View ContentView { get; private set; }

		/// <summary>Setting it prints "[title] text".</summary>
		public string Title
		{
			get => _title;
			set { _title = value; Console.WriteLine("[title] " + value); }
		}

		public virtual Window Window => _window;
		public virtual IWindowManager WindowManager => _window_manager;

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnDestroy() { }

		public virtual void SetContentView(View view) { ContentView = view; }

		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		[Obsolete("deprecated in Android API 13")]
		protected virtual Dialog OnCreateDialog(int id) => null;

		/// <summary>Builds the dialog through OnCreateDialog the first time an id is shown, then reuses it.</summary>
		[Obsolete("deprecated in Android API 13")]
		public void ShowDialog(int id)
		{
			if (!_dialogs.TryGetValue(id, out Dialog dialog))
			{
				dialog = OnCreateDialog(id) ?? throw new ArgumentException("no dialog with id " + id);
				_dialogs[id] = dialog;
			}
			dialog.Show();
		}

		/// <summary>Forgets the dialog of this id (dismissing it if shown), so the next ShowDialog builds it anew.</summary>
		[Obsolete("deprecated in Android API 13")]
		public void RemoveDialog(int id)
		{
			if (_dialogs.Remove(id, out Dialog dialog))
				dialog.Dismiss();
		}

		/// <summary>Runs the action now on the UI thread; from any other thread it is queued on the UI looper.</summary>
		public void RunOnUiThread(Action action)
		{
			if (Looper.IsMainThread)
				action();
			else
				Looper.Post(action, 0);
		}

		private class Manager : IWindowManager
		{
			public Display DefaultDisplay { get; } = new Display();
		}
	}

	/// <summary>
	/// A shown dialog prints its title, message, view, numbered items and buttons, and goes on top of Shown.
	/// Shown, Top, Pick and Ok are host hooks; Cancel is Android's (the back key).
	/// </summary>
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		public static readonly List<Dialog> Shown = new List<Dialog>();

		public static Dialog Top => Shown.Count > 0 ? Shown[Shown.Count - 1] : null;

		internal string Title, Message, Positive, Negative;
		internal string[] Items;
		internal EventHandler<DialogClickEventArgs> ItemsHandler, PositiveHandler, NegativeHandler;
		internal IDialogInterfaceOnCancelListener CancelListener;
		internal View View;

		internal Dialog() { }

		internal void Show()
		{
			if (Shown.Contains(this))
				return;
			Shown.Add(this);
			Console.WriteLine("[dialog] " + Title);
			if (Message != null)
				foreach (string line in Message.Split('\n'))
					Console.WriteLine("  " + line);
			if (View is WebView web)
				Console.WriteLine("  " + web.Page);
			for (int i = 0; Items != null && i < Items.Length; i++)
				Console.WriteLine("  " + i + ": " + Items[i]);
			if (Positive != null)
				Console.WriteLine("  [ok] " + Positive);
			if (Negative != null)
				Console.WriteLine("  [button] " + Negative);
		}

		internal void Dismiss() { Shown.Remove(this); }

		/// <summary>Dismisses the dialog; its OnCancelListener then runs from the UI looper, as on Android.</summary>
		public void Cancel()
		{
			Dismiss();
			if (CancelListener != null)
				Looper.Post(() => CancelListener.OnCancel(this), 0);
		}

		/// <summary>Host hook: taps item which (the items' handler, then dismiss); false when there is no such item.</summary>
		public bool Pick(int which)
		{
			if (Items == null || which < 0 || which >= Items.Length)
				return false;
			ItemsHandler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
			return true;
		}

		/// <summary>Host hook: presses the positive button, or the negative one when there is none; false when there is no button.</summary>
		public bool Ok()
		{
			EventHandler<DialogClickEventArgs> handler = Positive != null ? PositiveHandler : NegativeHandler;
			if (Positive == null && Negative == null)
				return false;
			handler?.Invoke(this, new DialogClickEventArgs(Positive != null ? -1 : -2));
			Dismiss();
			return true;
		}
	}

	public class AlertDialog : Dialog
	{
		internal AlertDialog() { }

		public class Builder
		{
			private readonly AlertDialog _dialog = new AlertDialog();

			public Builder(Context context) { }

			public virtual Builder SetTitle(string title) { _dialog.Title = title; return this; }
			public virtual Builder SetMessage(string message) { _dialog.Message = message; return this; }
			public virtual Builder SetIcon(int iconId) => this;
			public virtual Builder SetView(View view) { _dialog.View = view; return this; }

			public virtual Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog.Items = items; _dialog.ItemsHandler = handler;
				return this;
			}

			public virtual Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog.Positive = text; _dialog.PositiveHandler = handler;
				return this;
			}

			public virtual Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog.Negative = text; _dialog.NegativeHandler = handler;
				return this;
			}

			public virtual Builder SetOnCancelListener(IDialogInterfaceOnCancelListener onCancelListener)
			{
				_dialog.CancelListener = onCancelListener;
				return this;
			}

			public virtual AlertDialog Create() => _dialog;
		}
	}
}
