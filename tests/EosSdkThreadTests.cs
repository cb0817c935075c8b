/*
 * Tests the static EosSdkThread from outside it. Invoke must run work on a dedicated thread and
 * return its value or rethrow its exception, and Post must keep order. DeferFromCallback must run
 * on the event worker even after an earlier item throws. NoteCallback must trace a poll count once
 * the SDK is marked initialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Canon.Eos.Framework.Threading;
using Xunit;

namespace Tests
{
	// EosSdkThread is static: these tests share its one thread and its once-only callback trace,
	// and a class's tests never run in parallel with each other.
	public class EosSdkThreadTests
	{
		static EosSdkThreadTests()
		{
			// Read once, when the SDK thread starts, so it is set before any test starts it.
			EosSdkThread.UseEventPolling = true;
		}

		[Fact]
		public void InvokeRunsOnTheSdkThread()
		{
			// The thread id and IsOnSdkThread are both read inside the lambda, so they describe
			// the thread that ran it.
			var seen = EosSdkThread.Invoke(() => (Environment.CurrentManagedThreadId, EosSdkThread.IsOnSdkThread));
			Assert.NotEqual(Environment.CurrentManagedThreadId, seen.Item1);
			Assert.Equal(EosSdkThread.ManagedThreadId, seen.Item1);
			Assert.True(seen.Item2);
			Assert.True(EosSdkThread.IsRunning);
		}

		[Fact]
		public void NestedInvokeRunsDirectly()
		{
			// A nested call made on the SDK thread is expected to run there directly rather than
			// be queued behind its own caller.
			int inner = EosSdkThread.Invoke(() => EosSdkThread.Invoke(() => Environment.CurrentManagedThreadId));
			Assert.Equal(EosSdkThread.ManagedThreadId, inner);
		}

		[Fact]
		public void InvokeRethrowsTheFuncsException()
		{
			var thrown = new InvalidOperationException("camera busy");
			var caught = Assert.Throws<InvalidOperationException>(() => EosSdkThread.Invoke<int>(() => throw thrown));
			// Same checks that the original instance is rethrown, not a wrapper or a copy.
			Assert.Same(thrown, caught);
		}

		[Fact]
		public void PostRunsItemsInOrderOnTheSdkThread()
		{
			var order = new List<int>();
			var threads = new List<int>();
			var done = new ManualResetEventSlim(false);
			for (int i = 0; i < 5; i++)
			{
				// Copies the loop variable so each lambda records its own index instead of the
				// final value 5.
				int n = i;
				EosSdkThread.Post(() => { order.Add(n); threads.Add(Environment.CurrentManagedThreadId); });
			}
			// Posted last, so when it fires the five earlier items have already run, given ordered
			// execution.
			EosSdkThread.Post(done.Set);
			Assert.True(done.Wait(5000));
			Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
			Assert.All(threads, id => Assert.Equal(EosSdkThread.ManagedThreadId, id));
			Assert.NotEqual(Environment.CurrentManagedThreadId, EosSdkThread.ManagedThreadId);
		}

		[Fact]
		public void DeferFromCallbackRunsOnTheEventWorkerPastAFailure()
		{
			int ranOn = -1;
			var ran = new ManualResetEventSlim(false);
			// This body throws; the next body still running shows that the worker survives a
			// failing item.
			EosSdkThread.DeferFromCallback(() => throw new InvalidOperationException("first body"));
			EosSdkThread.DeferFromCallback(() => { ranOn = Environment.CurrentManagedThreadId; ran.Set(); });
			Assert.True(ran.Wait(5000));
			Assert.Equal(EosSdkThread.EventThreadId, ranOn);
			Assert.NotEqual(Environment.CurrentManagedThreadId, ranOn);
		}

		[Fact]
		public void TimerPollsEventsOnceSdkIsInitialized()
		{
			// Makes sure the SDK thread is running before initialization is marked.
			EosSdkThread.Invoke(() => { });
			EosSdkThread.SetSdkInitialized(true);
			// Gives polling time to run at least once, so the traced count is above zero.
			Thread.Sleep(500);
			var writer = new StringWriter();
			var listener = new TextWriterTraceListener(writer);
			Trace.Listeners.Add(listener);
			try
			{
				EosSdkThread.NoteCallback("test");
				string traced = writer.ToString();
				// The first note is expected to write exactly one non-empty line.
				Assert.Single(traced.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
				var polls = Regex.Match(traced, @"EdsGetEvent turu=(\d+)");
				Assert.True(polls.Success);
				Assert.True(long.Parse(polls.Groups[1].Value) > 0);
				// Because the trace is one-shot and shared, this test fails if another test in the
				// same process noted a callback first.
				EosSdkThread.NoteCallback("again");
				Assert.Equal(traced, writer.ToString());
			}
			finally
			{
				// Removed in finally so the listener stops capturing even when an assert fails.
				Trace.Listeners.Remove(listener);
			}
		}
	}
}
