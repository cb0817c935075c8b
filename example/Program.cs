/*
 * Exercises the dictionary helpers on a small string-to-int map, printing each boolean result next
 * to the ref or out values it fills, then drives the EosSdkThread wrapper. The dictionary half
 * reuses one error and one added flag across calls, so a printed value may still hold what an
 * earlier call set. The thread half sets polling before the first Invoke starts the SDK thread,
 * and waits on events so posted and deferred work prints before the next step. It then marks the
 * SDK initialized and pauses before a callback is noted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Canon.Eos.Framework.Threading;
using Eagle._Components.Public;
using Utilities;

namespace Example
{
	internal static class Program
	{
		private static void Main()
		{
			var dictionary = new Dictionary<string, int>();
			Result error = null;
			bool added = false;
			// Values are the name lengths, so iso maps to 3, aperture to 8 and shutter to 7.
			foreach (var name in new[] { "iso", "aperture", "shutter" })
				Console.WriteLine($"SetValue add-only {name}: {DictionaryHelper<string, int>.SetValue(dictionary, name, name.Length, true, ref added, ref error)}, added={added}");
			// iso is already present, so the add-only call is expected to fail and fill error,
			// leaving 3 in place.
			Console.WriteLine($"SetValue add-only iso again: {DictionaryHelper<string, int>.SetValue(dictionary, "iso", 800, true, ref added, ref error)}, error={error}");
			// With add-only off, the existing iso is overwritten with 800, so added is expected to
			// be false.
			Console.WriteLine($"SetValue replacing iso: {DictionaryHelper<string, int>.SetValue(dictionary, "iso", 800, false, ref added, ref error)}, added={added}");
			Console.WriteLine($"GetValue iso: {DictionaryHelper<string, int>.GetValue(dictionary, "iso", out int value, ref error)}, value={value}");
			Console.WriteLine($"GetValue flash: {DictionaryHelper<string, int>.GetValue(dictionary, "flash", out value, ref error)}, error={error}");
			DictionaryHelper<string, int>.GetKeys(dictionary, out List<string> keys, ref error);
			Console.WriteLine($"GetKeys: {string.Join(", ", keys)}");
			Console.WriteLine($"RemoveKey shutter: {DictionaryHelper<string, int>.RemoveKey(dictionary, "shutter", ref error)}");
			int count = 0;
			// shutter was removed just above, so two entries remain and count is expected to print
			// 2.
			Console.WriteLine($"ClearAll: {DictionaryHelper<string, int>.ClearAll(dictionary, ref count, ref error)}, count={count}");

			Trace.Listeners.Add(new ConsoleTraceListener());
			EosSdkThread.UseEventPolling = true;
			int sdkThreadId = EosSdkThread.Invoke(() => Environment.CurrentManagedThreadId);
			Console.WriteLine($"Invoke ran on thread {sdkThreadId}; main thread is {Environment.CurrentManagedThreadId}");
			var posted = new ManualResetEventSlim(false);
			EosSdkThread.Post(() => { Console.WriteLine($"Post ran on thread {Environment.CurrentManagedThreadId}"); posted.Set(); });
			posted.Wait();
			var deferred = new ManualResetEventSlim(false);
			EosSdkThread.DeferFromCallback(() => { Console.WriteLine($"DeferFromCallback ran on thread {Environment.CurrentManagedThreadId}"); deferred.Set(); });
			deferred.Wait();
			// The pause that follows gives the SDK thread time to poll events once initialization
			// is marked.
			EosSdkThread.SetSdkInitialized(true);
			Thread.Sleep(500);
			// The camera SDK calls back on the thread that polls it, so the callback is noted there.
			EosSdkThread.Invoke(() => EosSdkThread.NoteCallback("example"));
			try
			{
				// The exception thrown on the SDK thread is expected to reach this caller, as the
				// tests check with the same instance.
				EosSdkThread.Invoke<int>(() => throw new InvalidOperationException("no camera answered"));
			}
			catch (InvalidOperationException ex)
			{
				Console.WriteLine($"Invoke threw: {ex.Message}");
			}
		}
	}
}
