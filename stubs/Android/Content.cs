// A stand-in for the Android API (Android.Content, Content.PM, Content.Res) written for this project; it is not Android itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.Res;

namespace Android.Content
{
	public abstract class Context
	{
		/// <summary>Host hook: the app's private data folder (files and preferences), created on demand.</summary>
		public static string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "game-data");

		private static readonly Dictionary<string, Preferences> _preferences = new Dictionary<string, Preferences>();

		public virtual AssetManager Assets { get; } = new AssetManager();

		public virtual Stream OpenFileInput(string name)
		{
			string file = Path.Combine(DataDir, name);
			if (!File.Exists(file))
				throw new FileNotFoundException(file);
			return File.OpenRead(file);
		}

		/// <summary>
		/// mode is ignored in this stub and the file is always truncated, whereas Android applies
		/// the mode to the file it creates.
		/// </summary>
		public virtual Stream OpenFileOutput(string name, FileCreationMode mode)
		{
			Directory.CreateDirectory(DataDir);
			return new FileStream(Path.Combine(DataDir, name), FileMode.Create, FileAccess.Write);
		}

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			string file = Path.Combine(DataDir, name + ".prefs");
			lock (_preferences)
			{
				if (!_preferences.TryGetValue(file, out Preferences preferences))
					_preferences[file] = preferences = new Preferences(file);
				return preferences;
			}
		}

		/// <summary>
		/// Launches nothing in this stub; it only prints the intent's action and data, whereas
		/// Android starts an activity that matches the intent.
		/// </summary>
		public virtual void StartActivity(Intent intent) { Console.WriteLine("[intent] " + intent.Action + " " + intent.Data); }
	}

	public class ContextWrapper : Context { }

	public enum FileCreationMode { Private = 0, WorldReadable = 1 }

	public class Intent
	{
		public const string ActionView = "android.intent.action.VIEW";

		internal readonly string Action;
		internal readonly Android.Net.Uri Data;

		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
	}

	public interface IDialogInterface : Android.Runtime.IJavaObject { }

	public interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject
	{
		void OnCancel(IDialogInterface dialog);
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }

		public int Which { get; }
	}

	public interface ISharedPreferences
	{
		ISharedPreferencesEditor Edit();
		bool GetBoolean(string key, bool defValue);
		float GetFloat(string key, float defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		bool Commit();
	}

	/// <summary>Values kept in memory, loaded from and written on Commit to a "key=value" file.</summary>
	internal class Preferences : ISharedPreferences
	{
		private readonly string _file;
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

		internal Preferences(string file)
		{
			_file = file;
			if (File.Exists(file))
				foreach (string line in File.ReadAllLines(file))
					if (line.IndexOf('=') > 0)
						_values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
		}

		private string Get(string key)
		{
			lock (_values)
				return _values.TryGetValue(key, out string value) ? value : null;
		}

		public ISharedPreferencesEditor Edit() => new Editor(this);
		public bool GetBoolean(string key, bool defValue) => Get(key) is string v ? bool.Parse(v) : defValue;
		public float GetFloat(string key, float defValue) => Get(key) is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defValue;
		public int GetInt(string key, int defValue) => Get(key) is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defValue;
		public long GetLong(string key, long defValue) => Get(key) is string v ? long.Parse(v, CultureInfo.InvariantCulture) : defValue;

		private class Editor : ISharedPreferencesEditor
		{
			private readonly Preferences _owner;
			private readonly Dictionary<string, string> _changes = new Dictionary<string, string>();

			internal Editor(Preferences owner) { _owner = owner; }

			private ISharedPreferencesEditor Put(string key, IConvertible value)
			{
				_changes[key] = value.ToString(CultureInfo.InvariantCulture);
				return this;
			}

			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

			/// <summary>
			/// In this stub, Commit either returns true or throws on an I/O error, whereas
			/// Android's commit returns false when the values could not be written.
			/// </summary>
			public bool Commit()
			{
				lock (_owner._values)
				{
					foreach (KeyValuePair<string, string> change in _changes)
						_owner._values[change.Key] = change.Value;
					Directory.CreateDirectory(Path.GetDirectoryName(_owner._file));
					File.WriteAllLines(_owner._file, _owner._values.Select(pair => pair.Key + "=" + pair.Value));
				}
				return true;
			}
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }
}

namespace Android.Content.Res
{
	/// <summary>Opens Assets/&lt;path&gt; beside the game assembly.</summary>
	public class AssetManager
	{
		internal AssetManager() { }

		public Stream Open(string fileName)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
			if (!File.Exists(file))
				throw new FileNotFoundException(fileName);
			return File.OpenRead(file);
		}
	}

	/// <summary>
	/// Turns an id into its name through the game's generated PanzerCampaigns.Resource class, and a string id into
	/// its text from Resources/values/Strings.xml beside the game assembly.
	/// </summary>
	public class Resources
	{
		internal static readonly Resources Shared = new Resources();

		private static Dictionary<int, string> _names;
		private static Dictionary<string, string> _strings;

		private Resources() { }

		internal string NameOf(int id)
		{
			lock (Shared)
			{
				if (_names == null)
				{
					Type resource = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("PanzerCampaigns.Resource")).FirstOrDefault(t => t != null);
					if (resource == null)
						return null;
					_names = new Dictionary<int, string>();
					foreach (Type kind in resource.GetNestedTypes())
						foreach (FieldInfo field in kind.GetFields(BindingFlags.Public | BindingFlags.Static))
							if (field.FieldType == typeof(int))
								_names.TryAdd((int)field.GetValue(null), field.Name);
				}
				return _names.TryGetValue(id, out string name) ? name : null;
			}
		}

		internal string TextOf(int id)
		{
			string name = NameOf(id);
			lock (Shared)
			{
				if (_strings == null)
					_strings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "Strings.xml")).Root.Elements("string")
						.ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
				if (name == null || !_strings.TryGetValue(name, out string text))
					throw new InvalidOperationException("no string resource " + (name ?? id.ToString()) + " in Resources/values/Strings.xml");
				return text;
			}
		}
	}
}
