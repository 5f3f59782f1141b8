// Test helper: starts the game's activity on the stand-in as Android (and the example) does, and reads its state.
using System;
using System.IO;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using PanzerCampaigns;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
	public static MainProgram Activity;
	public static MainLayout Layout;

	/// <summary>OnCreate, OnResume, the first layout; with a new data folder unless keep_data.</summary>
	public static MainLayout Start(bool keep_data = false, bool landscape = false)
	{
		if (!keep_data)
			Context.DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Dialog.Shown.Clear();
		Looper.PrepareMainLooper();
		Activity = new MainProgram();
		Call("OnCreate", (Bundle)null);
		Call("OnResume");
		Layout = (MainLayout)Activity.ContentView;
		Layout.Layout(0, 0, landscape ? 800 : 480, landscape ? 480 : 800);
		Looper.Drain();
		return Layout;
	}

	/// <summary>OnPause then OnDestroy, so no timer of this activity runs on.</summary>
	public static void Stop()
	{
		Call("OnPause");
		Call("OnDestroy");
		Looper.Drain();
	}

	public static void Call(string name, params object[] args)
	{
		typeof(Activity).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Activity, BindingFlags.DoNotWrapExceptions, null, args, null);
	}

	public static Control Control => Get<Control>(Layout, "_control");

	/// <summary>A private field of the object or of one of its base classes.</summary>
	public static T Get<T>(object target, string name)
	{
		for (Type type = target.GetType(); type != null; type = type.BaseType)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (field != null)
				return (T)field.GetValue(target);
		}
		throw new MissingFieldException(target.GetType().Name, name);
	}

	/// <summary>A new game model that opens its files through the game's own asset opener.</summary>
	public static Control NewControl(string scenario, out string report)
	{
		Control control = new Control(Layout.AssetsFileRead);
		AIControl[] ai = { AIControl.XAIManual, AIControl.XAIAuto };
		bool[] fow = { false, true };
		if (!control.New(Layout.AssetsFileRead(scenario), ai, fow, out report, 0x807800))
			throw new InvalidDataException(scenario);
		return control;
	}
}
