// Stands in for MonoMac on Linux: the MonoMac.Foundation members that DuinoFinder calls.
using System;
using System.Text;
using System.Threading;

namespace MonoMac.Foundation
{
	public delegate void NSAction ();

	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class NSObject
	{
		internal static Thread MainThread;
		internal static SynchronizationContext MainContext;

		public NSObject ()
		{
		}

		/// <summary>
		/// Runs the action on the thread that called NSApplication.Init and returns once it has run.
		/// </summary>
		public void InvokeOnMainThread (NSAction action)
		{
			if (MainContext == null || Thread.CurrentThread == MainThread)
				action ();
			else
				MainContext.Send (state => action (), null);
		}
	}

	public class NSData : NSObject
	{
		byte[] bytes;

		public static NSData FromArray (byte[] data)
		{
			return new NSData { bytes = (byte[])data.Clone () };
		}

		public override string ToString ()
		{
			return Encoding.UTF8.GetString (bytes);
		}
	}
}
