/*
 * Runs callers' work on one background STA thread that owns a Win32 message loop, and hands
 * callback bodies to a second background worker. Invoke and Post put a work item in a concurrent
 * queue and wake the loop with a thread message. The loop drains the whole queue on that message
 * and, if polling was enabled before start, calls EdsGetEvent on each timer tick. Invoke blocks
 * until its item finishes, rethrows any captured exception, re-posts the wake message if the item
 * sits unclaimed, and runs the item itself if the loop has died. The Claimed flag makes each item
 * run at most once, whichever thread reaches it first.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Canon.Eos.Framework.Threading
{
	public static class EosSdkThread
	{
		private const uint WM_TIMER = 0x0113;
		/// <summary>
		/// Posted with no window handle, so Run tells it apart from window messages by the zero
		/// hwnd.
		/// </summary>
		private const uint WM_APP_RUN = 0x8001;
		private const uint PM_NOREMOVE = 0x0000;

		private static readonly object _startLock = new object();

		private static readonly ConcurrentQueue<WorkItem> _queue = new ConcurrentQueue<WorkItem>();

		/// <summary>
		/// Stays -1 until Run records the loop thread's id.
		/// </summary>
		public static int ManagedThreadId { get; private set; } = -1;

		public static bool IsOnSdkThread => Environment.CurrentManagedThreadId == ManagedThreadId;

		public static bool IsRunning => _alive;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetMessageW(out MSG msg, IntPtr hWnd, uint msgFilterMin, uint msgFilterMax);

		[DllImport("user32.dll")]
		private static extern bool TranslateMessage(ref MSG msg);

		[DllImport("user32.dll")]
		private static extern IntPtr DispatchMessageW(ref MSG msg);

		[DllImport("user32.dll")]
		private static extern bool PeekMessageW(out MSG msg, IntPtr hWnd, uint msgFilterMin, uint msgFilterMax, uint removeMsg);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool PostThreadMessageW(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern nuint SetTimer(IntPtr hWnd, nuint nIDEvent, uint uElapse, IntPtr lpTimerFunc);

		[DllImport("kernel32.dll")]
		private static extern uint GetCurrentThreadId();

		[DllImport("user32.dll")]
		private static extern bool InSendMessage();

		/// <summary>
		/// PollEvents does nothing while this is false.
		/// </summary>
		internal static void SetSdkInitialized(bool on) => _sdkInitialized = on;

		public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

		public static T Invoke<T>(Func<T> func)
		{
			// Work called from the loop thread runs directly, because queueing it there would wait
			// on a thread that is itself waiting.
			if (IsOnSdkThread)
				return func();

			EnsureStarted();

			if (!_alive)
			{
				Trace("SDK thread çalışmıyor — iş çağıranın thread'inde koşuyor");
				return func();
			}

			T result = default;
			// Whichever thread runs the item writes result; it is read only after Done is set.
			var item = new WorkItem(() => result = func()) { Name = func.Method.Name };
			// Enqueued before the post, so the Drain triggered by that message finds it.
			_queue.Enqueue(item);

			if (!PostThreadMessageW(_nativeThreadId, WM_APP_RUN, IntPtr.Zero, IntPtr.Zero))
			{
				Trace($"PostThreadMessage düştü (Win32 {Marshal.GetLastWin32Error()}) — iş çağıranın thread'inde koşuyor");
				RunItemInline(item);
			}
			else
			{
				while (!item.Done.Wait(WaiterPollMs))
				{
					if (!_alive)
					{
						Trace("SDK thread beklenirken öldü — iş çağıranın thread'inde koşuyor");
						RunItemInline(item);
						break;
					}
					// Claimed still 0 means nothing has started the item. If the loop is also idle
					// (busy stamp 0), the wake message was probably lost; it is re-posted every
					// 500 ms and logged once per item.
					if (Volatile.Read(ref item.Claimed) == 0)
					{
						if (Interlocked.Read(ref _busySinceTicks) == 0 && !item.RepostLogged)
						{
							item.RepostLogged = true;
							Trace($"iş ({item.Name}) {WaiterPollMs} ms alınmadı, thread boştaydı — tetik mesajı kaybolmuş, yeniden gönderildi");
						}
						PostThreadMessageW(_nativeThreadId, WM_APP_RUN, IntPtr.Zero, IntPtr.Zero);
					}
				}
			}

			// Rethrows on the caller with the original stack trace.
			item.Error?.Throw();
			return result;
		}

		/// <summary>
		/// Does not wait. Exceptions from queued items are stored in the item and not rethrown.
		/// Only the inline fallbacks throw to the caller.
		/// </summary>
		public static void Post(Action action)
		{
			EnsureStarted();
			var item = new WorkItem(action);

			if (!_alive)
			{
				RunItemInline(item);
				item.Error?.Throw();
				return;
			}

			_queue.Enqueue(item);
			if (!PostThreadMessageW(_nativeThreadId, WM_APP_RUN, IntPtr.Zero, IntPtr.Zero))
			{
				Trace($"Post: PostThreadMessage düştü (Win32 {Marshal.GetLastWin32Error()}) — iş çağıranda koşuyor");
				RunItemInline(item);
				item.Error?.Throw();
			}
		}

		public static void DeferFromCallback(Action body)
		{
			EnsureEventWorker();
			try
			{
				// The body runs later on the CanonEvents thread, so the callback returns at once.
				// If Add throws, the body runs on the calling thread instead.
				_eventQueue.Add(body);
			}
			catch (Exception ex)
			{
				Trace($"olay kuyruğa alınamadı ({ex.GetType().Name}) — gövde doğrudan koşuyor");
				body();
			}
		}

		public static int EventThreadId { get; private set; } = -1;

		public static bool UseEventPolling { get; set; } = false;

		private static readonly object _eventStartLock = new object();
		private static readonly BlockingCollection<Action> _eventQueue = new BlockingCollection<Action>();

		private static void EnsureEventWorker()
		{
			// Double-checked so that only one worker thread is ever created.
			if (_eventThread != null) return;
			lock (_eventStartLock)
			{
				if (_eventThread != null) return;
				var worker = new Thread(EventWorkerLoop) { IsBackground = true, Name = "CanonEvents" };
				worker.Start();
				_eventThread = worker;
			}
		}

		private static void EventWorkerLoop()
		{
			EventThreadId = Environment.CurrentManagedThreadId;
			Trace($"olay işçisi başladı: yönetilen={EventThreadId}");
			foreach (var body in _eventQueue.GetConsumingEnumerable())
			{
				// Exceptions are logged and swallowed, so one failing body does not end the
				// worker.
				try { body(); }
				catch (Exception ex) { Trace($"olay gövdesi düştü: {ex.GetType().Name}: {ex.Message}"); }
			}
		}

		public static void NoteCallback(string kind)
		{
			// Exchange lets only the first caller through, even when calls race.
			if (Interlocked.Exchange(ref _callbackNoted, 1) != 0) return;
			bool reentrant = false;
			try { reentrant = InSendMessage(); } catch { }
			Trace($"ilk geri çağrı ({kind}) thread={Environment.CurrentManagedThreadId} sdkThread={ManagedThreadId} → " +
				  (IsOnSdkThread ? "SDK thread'inde (ekran serbest)" : "SDK THREAD'İNDE DEĞİL — tasarım tutmadı, ekran yine bloklanabilir") +
				  $"; SendMessage içinde={reentrant}; olay işçisi={EventThreadId}; EdsGetEvent turu={Interlocked.Read(ref _eventPollCount)}");
		}

		private static void EnsureStarted()
		{
			if (_thread != null) return;
			lock (_startLock)
			{
				if (_thread != null) return;

				var ready = new ManualResetEventSlim(false);
				var thread = new Thread(() => Run(ready))
				{
					IsBackground = true,
					Name = "CanonEdsdk"
				};
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				_thread = thread;

				// On timeout this only logs. The callers then see _alive false and run their work
				// inline.
				if (!ready.Wait(ReadyWaitMs))
					Trace($"SDK thread {ReadyWaitMs} ms içinde hazır olmadı");
			}
		}

		private static void Run(ManualResetEventSlim ready)
		{
			try
			{
				// PostThreadMessageW needs the native id, not the managed one.
				_nativeThreadId = GetCurrentThreadId();
				ManagedThreadId = Environment.CurrentManagedThreadId;

				// Forces Windows to create this thread's message queue. Without it, posts that
				// arrive before the first GetMessage would fail.
				PeekMessageW(out _, IntPtr.Zero, 0, 0, PM_NOREMOVE);

				// Read only here, so it must be set before the first Invoke or Post.
				if (UseEventPolling)
					SetTimer(IntPtr.Zero, EventPollTimerId, EventPollPeriodMs, IntPtr.Zero);

				// Set before ready is released, so a released waiter sees the loop as alive.
				_alive = true;
				Trace($"başladı: yönetilen={ManagedThreadId} yerel={_nativeThreadId}");
				ready.Set();

				while (true)
				{
					int got = GetMessageW(out MSG msg, IntPtr.Zero, 0, 0);
					// 0 means WM_QUIT and -1 means an error; both end the loop.
					if (got <= 0)
					{
						Trace($"mesaj döngüsü bitti (GetMessage={got}, Win32 {Marshal.GetLastWin32Error()})");
						break;
					}

					if (msg.hwnd == IntPtr.Zero && msg.message == WM_APP_RUN)
						Drain();
					else if (msg.hwnd == IntPtr.Zero && msg.message == WM_TIMER)
						PollEvents();
					else
					{
						TranslateMessage(ref msg);
						DispatchMessageW(ref msg);
					}
				}
			}
			catch (Exception ex)
			{
				Trace($"döngü istisnayla düştü: {ex.GetType().Name}: {ex.Message}");
			}
			finally
			{
				_alive = false;
				// Also releases EnsureStarted when setup throws before the earlier Set.
				ready.Set();
			}
		}

		private static void Drain()
		{
			// Empties the queue, so one message can serve several items and later messages find
			// nothing.
			while (_queue.TryDequeue(out var item))
				RunItemInline(item);
		}

		private static void RunItemInline(WorkItem item)
		{
			// Whoever claims first runs the item. The loser returns, and the winner sets Done.
			if (Interlocked.CompareExchange(ref item.Claimed, 1, 0) != 0)
				return;

			// Timing and the busy stamp apply only on the loop thread. The waiter in Invoke reads
			// the stamp to judge whether a message was lost.
			bool watched = IsOnSdkThread;
			long began = 0;
			if (watched)
			{
				began = Stopwatch.GetTimestamp();
				Interlocked.Exchange(ref _busySinceTicks, began);
			}
			try { item.Action(); }
			catch (Exception ex) { item.Error = ExceptionDispatchInfo.Capture(ex); }
			finally
			{
				if (watched)
				{
					Interlocked.Exchange(ref _busySinceTicks, 0);
					// For example, a span of 2 × Frequency ticks gives 2000 ms, which is ≥ 1500,
					// so a line is logged.
					long elapsedMs = (Stopwatch.GetTimestamp() - began) * 1000 / Stopwatch.Frequency;
					if (elapsedMs >= LongItemLogMs)
						Trace($"iş ({item.Name ?? "?"}) {elapsedMs} ms sürdü — bu sürede öteki Canon çağrıları bekledi");
				}
				item.Done.Set();
			}
		}

		private static readonly nuint EventPollTimerId = 1;

		private static void PollEvents()
		{
			if (!_sdkInitialized || _eventPollUnavailable) return;
			try
			{
				Internal.SDK.Edsdk.EdsGetEvent();
				Interlocked.Increment(ref _eventPollCount);
			}
			catch (EntryPointNotFoundException)
			{
				_eventPollUnavailable = true;
				Trace("EdsGetEvent bu EDSDK.dll'de yok — yalnız mesaj döngüsü");
			}
			catch (Exception ex)
			{
				_eventPollUnavailable = true;
				Trace($"EdsGetEvent düştü, kapatıldı: {ex.GetType().Name}: {ex.Message}");
			}
		}

		private struct MSG
		{
			public IntPtr hwnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public POINT pt;
		}

		private struct POINT
		{
			public int x;
			public int y;
		}

		/// <summary>
		/// Shared between the waiting caller and the thread that runs it. Claimed is changed only
		/// through Interlocked.
		/// </summary>
		private sealed class WorkItem
		{
			public readonly Action Action;
			public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
			public ExceptionDispatchInfo Error;
			public string Name;
			public bool RepostLogged;
			public int Claimed;

			public WorkItem(Action action) => Action = action;
		}

		private const int ReadyWaitMs = 5000;
		private const int WaiterPollMs = 500;
		private const int LongItemLogMs = 1500;
		private const uint EventPollPeriodMs = 100;
		/// <summary>
		/// Holds the Stopwatch timestamp from when the current loop-thread item started, or 0 when
		/// the loop is idle.
		/// </summary>
		private static long _busySinceTicks;

		private static Thread _eventThread;
		private static Thread _thread;
		private static uint _nativeThreadId;
		private static volatile bool _alive;
		private static volatile bool _sdkInitialized;
		private static volatile bool _eventPollUnavailable;
		private static int _callbackNoted;
		private static long _eventPollCount;

		private static void Trace(string message) =>
			System.Diagnostics.Trace.WriteLine($"[EDSDK-THREAD] {DateTime.Now:HH:mm:ss.fff} {message}");
	}
}
