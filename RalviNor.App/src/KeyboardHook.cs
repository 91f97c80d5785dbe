using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace RalviNor.App;

/// <summary>
/// Watches the dictation key with a low-level keyboard hook. Hold the key to dictate, double-tap it
/// to keep dictating without holding.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
	/// <summary>
	/// How soon after a tap the dictation key must be pressed again to start hands-free dictation.
	/// </summary>
	public static readonly TimeSpan DoubleTapWindow = TimeSpan.FromMilliseconds(400);

	/// <summary>
	/// Milliseconds between press and release. Below this the press counts as a tap.
	/// </summary>
	private const uint TapLimit = 300;

	/// <summary>
	/// Milliseconds after the press during which the command modifier can still switch dictation to
	/// a command.
	/// </summary>
	private const uint CommandModifierWindow = 1000;

	public enum Gesture
	{
		Dictation,
		HandsFree,
		Command,
	}

	private enum State
	{
		Idle,

		/// <summary>
		/// Key pressed; dictation starts. A quick release turns this into a tap.
		/// </summary>
		Holding,

		/// <summary>
		/// Key was tapped once. A second tap within the window starts hands-free dictation.
		/// </summary>
		WaitingForSecondTap,

		/// <summary>
		/// Starting hands-free. Ignore the release of the tap that triggered it.
		/// </summary>
		HandsFreeStarting,

		/// <summary>
		/// Dictating hands-free. The next press stops it.
		/// </summary>
		HandsFree,

		/// <summary>
		/// Dedicated hands-free key is down; waiting to see whether it is a tap.
		/// </summary>
		OwnHandsFreeDown,

		/// <summary>
		/// Dedicated hands-free key toggled dictation on. The next press stops it.
		/// </summary>
		OwnHandsFree,

		/// <summary>
		/// The command key is down. Entered directly, with no hold to wait for.
		/// </summary>
		CommandHolding,

		Ignoring,

		/// <summary>
		/// Escape paused hands-free dictation. Pressing its key again resumes it.
		/// </summary>
		Paused,
	}

	public uint DictationKey { get; set; }

	/// <summary>
	/// Dedicated key that only enters hands-free dictation, leaving the dictation key alone.
	/// </summary>
	public uint? HandsFreeKey { get; set; }

	/// <summary>
	/// Dedicated key that starts a command gesture directly, without holding the dictation key.
	/// </summary>
	public uint? CommandKey { get; set; }

	/// <summary>
	/// When false, key-downs are passed straight through and no dictation starts.
	/// </summary>
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// When true, a quick tap of the dictation key starts hands-free dictation on its own, without
	/// waiting for a second tap.
	/// </summary>
	public bool TapStartsHandsFree { get; set; }

	/// <summary>
	/// Invoked on the UI thread the moment a gesture starts.
	/// </summary>
	public event Action<Gesture>? Started;

	/// <summary>
	/// Invoked on the UI thread when the command modifier is pressed while the dictation key is held,
	/// so speech started as dictation can be acted on as a command instead.
	/// </summary>
	public event Action? SwitchedToCommand;

	/// <summary>
	/// The key stopped and the session can end.
	/// </summary>
	public event Action? Finished;

	/// <summary>
	/// The key stopped without usable speech.
	/// </summary>
	public event Action? Cancelled;

	/// <summary>
	/// The dictation key was released quickly, as a tap rather than a hold. Separate from
	/// <see cref="Cancelled"/>, which means speech was abandoned and discarded.
	/// </summary>
	public event Action? Tapped;

	/// <summary>
	/// A key went down. Raised for every key-down the hook accepts.
	/// </summary>
	public event Action<uint>? KeyPressed;

	/// <summary>
	/// Bound shortcuts the hook fires itself. Set from the UI thread; the hook thread only reads it.
	/// </summary>
	public IReadOnlyDictionary<KeyCombo, ShortcutAction>? Shortcuts { get; set; }

	/// <summary>
	/// A key other than a modifier went down, together with the modifiers held at the time.
	/// </summary>
	public event Action<KeyCombo>? ComboPressed;

	/// <summary>
	/// A bound shortcut was pressed. Its key is swallowed so it is not typed into the foreground
	/// window.
	/// </summary>
	public event Action<ShortcutAction>? ShortcutPressed;

	/// <summary>
	/// A press of the dictation key never reached the hook because an elevated window has the
	/// foreground.
	/// </summary>
	public event Action? MissedInElevatedWindow;

	/// <summary>
	/// Escape paused a hands-free session, or the session's key resumed it.
	/// </summary>
	public event Action? Paused, Resumed;

	/// <summary>
	/// When the dictation key is right Ctrl, Shift serves as the command modifier, since Ctrl would
	/// be the key itself. Otherwise left Ctrl is the command modifier.
	/// </summary>
	private uint CommandModifierLeft => DictationKey == VK_RCONTROL ? VK_LSHIFT : VK_LCONTROL;
	private uint CommandModifierRight => DictationKey == VK_RCONTROL ? VK_RSHIFT : VK_LCONTROL;

	private bool IsCommandModifier(uint vk) => vk == CommandModifierLeft || vk == CommandModifierRight;

	/// <summary>
	/// Pause, Caps Lock and Scroll Lock. Swallowed when used as a gesture key so their toggle state
	/// and light do not change, and left out of the key-state polling.
	/// </summary>
	static bool IsLockKey(uint vk) => vk is 0x13 or 0x14 or 0x91;

	private readonly Native.HookProc callback;
	private readonly DispatcherQueue dispatcher;
	private readonly Lock gate = new();
	private nint hook;
	private uint threadId;
	private State state;
	private uint pressedAt;
	private uint tappedAt;

	/// <summary>
	/// Whether injected key events are handled. Without it they are passed straight on, so keys
	/// typed by software do not trigger gestures.
	/// </summary>
	private readonly bool acceptInjected;

	/// <summary>
	/// Handle injected events only and pass hardware key events straight on.
	/// </summary>
	private readonly bool onlyInjected;

	private bool commandModifierDown;
	private bool switchedToCommand;

	/// <summary>
	/// A key whose presses are ignored until it is released, after its gesture ended while it was
	/// still down.
	/// </summary>
	private uint ignoreUntilUpOf;

	/// <summary>
	/// Milliseconds between key-state checks by Watch.
	/// </summary>
	private const uint WatchInterval = 150;

	/// <summary>
	/// Whether the hook last saw the dictation key down. <see cref="Watch"/> compares it with the
	/// real key state to notice a missed message.
	/// </summary>
	private bool dictationKeyDown;
	/// <summary>
	/// Consecutive checks that found the polled key state disagreeing with the hook.
	/// </summary>
	private int missedChecks;

	/// <summary>
	/// Diagnostics for a hook that answers late or stops receiving events. Logging goes through the
	/// thread pool so the hook thread never waits on the log.
	/// </summary>
	private readonly long startedAt;
	private bool firstEventSeen;
	private long lateNotedAt;

	/// <summary>
	/// Removes the hook ten seconds after start, to test that <see cref="Watch"/> notices and sets it
	/// again.
	/// </summary>
	private readonly bool dropHookForTest;
	private bool droppedForTest;

	/// <summary>
	/// Sided modifier keys currently down, as seen by the hook. AltGr's keys are never added.
	/// </summary>
	private readonly HashSet<uint> modifiersDown = [];

	/// <summary>
	/// The key whose next up-message is swallowed, after its down was taken by a shortcut or Escape.
	/// </summary>
	private uint swallowUpOf;

	/// <summary>
	/// Left and right Alt, and the Windows keys. Right Alt is also what AltGr arrives as.
	/// </summary>
	private const uint VK_LMENU = 0xA4, VK_RMENU = 0xA5, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

	/// <summary>
	/// Installs the hook on a thread of its own, whose message loop receives the key events and
	/// ticks <see cref="Watch"/>; the events are raised on <paramref name="dispatcher"/>. For tests,
	/// RALVINOR_TEST_KEYS=injected also takes keys typed by software, =only-injected takes nothing
	/// else, and RALVINOR_TEST_DROP_HOOK=1 removes the hook after ten seconds.
	/// </summary>
	public KeyboardHook(DispatcherQueue dispatcher)
	{
		this.dispatcher = dispatcher;
		var testKeys = Environment.GetEnvironmentVariable("RALVINOR_TEST_KEYS");
		acceptInjected = testKeys is "injected" or "only-injected";
		onlyInjected = testKeys == "only-injected";
		dropHookForTest = Environment.GetEnvironmentVariable("RALVINOR_TEST_DROP_HOOK") == "1";
		// Kept in a field, so the collector never frees the delegate Windows calls.
		callback = OnKey;
		startedAt = Environment.TickCount64;

		using var installed = new ManualResetEventSlim();
		var thread = new Thread(() =>
		{
			threadId = Native.GetCurrentThreadId();
			Prepare();
			hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, callback, Native.GetModuleHandle(null), 0);
			if (hook == 0)
			{
				Note($"Tastatur-Hook nicht gesetzt: {Marshal.GetLastWin32Error()}");
			}

			installed.Set();
			var timer = Native.SetTimer(0, 0, WatchInterval, 0);
			// The hook's callbacks run inside GetMessage. It returns 0 for the WM_QUIT that Dispose
			// posts, and -1 on failure.
			while (Native.GetMessage(out var message, 0, 0, 0) > 0)
			{
				if (message.message == Native.WM_TIMER)
				{
					Watch();
				}
			}

			Native.KillTimer(0, timer);
			Native.UnhookWindowsHookEx(hook);
		})
		{
			IsBackground = true,
			Name = "Tastatur-Hook",
			Priority = ThreadPriority.AboveNormal,
		};
		thread.Start();
		// The first key after construction already meets the hook.
		installed.Wait();
	}

	/// <summary>
	/// The combination for a key-down, with the modifiers currently held.
	/// </summary>
	private KeyCombo Combo(uint vk)
	{
		// Drops modifiers whose up-message never arrived, so a stale one cannot turn every later key
		// into a combination.
		modifiersDown.RemoveWhere(m => (Native.GetAsyncKeyState((int)m) & 0x8000) == 0);
		// ComboOf reads modifiersDown, so it has to run under the gate.
		return ComboOf(vk);
	}

	private KeyCombo ComboOf(uint vk) => new(
		vk,
		modifiersDown.Contains(VK_LCONTROL) || modifiersDown.Contains(VK_RCONTROL),
		modifiersDown.Contains(VK_LMENU),
		modifiersDown.Contains(VK_LSHIFT) || modifiersDown.Contains(VK_RSHIFT),
		modifiersDown.Contains(VK_LWIN) || modifiersDown.Contains(VK_RWIN));

	/// <summary>
	/// The hook callback runs on the thread that owns the hook and has to return quickly, so all UI
	/// work and anything slow is pushed onto the dispatcher queue.
	/// </summary>
	private nint OnKey(int code, nint wParam, nint lParam)
	{
		// A negative code must be passed on untouched, without reading lParam.
		if (code < 0)
		{
			return Native.CallNextHookEx(hook, code, wParam, lParam);
		}

		var info = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
		var down = wParam is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
		var vk = info.vkCode;
		// Flag 0x10 is LLKHF_INJECTED, which marks events that came from software rather than the
		// keyboard.
		var injected = (info.flags & 0x10) != 0;
		// Observe runs before the injected and enabled filters, so watchdog tracking sees every
		// event.
		Observe(vk, down, info.time, injected);

		// With acceptInjected on, injected events are handled. With onlyInjected on, hardware
		// events pass through.
		if (injected ? !acceptInjected : onlyInjected)
		{
			return Native.CallNextHookEx(hook, code, wParam, lParam);
		}

		// Every accepted key-down is reported.
		if (down)
		{
			Post(() => KeyPressed?.Invoke(vk));
		}

		// The hook runs on its own thread, so never touch XAML objects here.
		KeyCombo? combo = null;
		var escapeRepeated = false;
		using (gate.EnterScope())
		{
			if (vk == VK_ESCAPE)
			{
				// escapeHeld is updated on every Escape message. A down while it is already set
				// can only be the OS repeating the key.
				escapeRepeated = down && escapeHeld; // OS auto-repeat must not count as another press
				escapeHeld = down;
			}

			if (IsModifier(vk))
			{
				// AltGr arrives as a synthetic left Ctrl, whose scan code has 0x200 set, followed by
				// right Alt. Neither enters the set, so AltGr stays out of every combination.
				if (!(vk == VK_LCONTROL && (info.scanCode & 0x0200) != 0) && vk != VK_RMENU)
				{
					if (down)
					{
						modifiersDown.Add(vk);
					}
					else
					{
						modifiersDown.Remove(vk);
					}
				}
			}
			else if (!down)
			{
				// The up-message of a key whose down was taken is swallowed as well.
				if (vk == swallowUpOf)
				{
					swallowUpOf = 0;
					// A nonzero return stops the message from reaching later hooks and the
					// foreground window.
					return new nint(1);
				}
			}
			else
			{
				combo = Combo(vk);
			}
		}

		if (combo is not null)
		{
			Post(() => ComboPressed?.Invoke(combo));
		}

		if (!Enabled)
		{
			return Native.CallNextHookEx(hook, code, wParam, lParam);
		}

		var gestureKey = vk == DictationKey || vk == HandsFreeKey || vk == CommandKey;
		bool lockLight;
		using (gate.EnterScope())
		{
			// Shortcuts are only honoured while no session is running or paused. During hands-free
			// dictation, the key goes on to Handle.
			if (combo is not null && Shortcuts!.TryGetValue(combo, out var action) && state is State.Idle or State.Holding or State.WaitingForSecondTap)
			{
				// A bound shortcut cancels a dictation that just started, and its key is swallowed,
				// down and up, so it is not typed.
				if (state == State.Holding)
				{
					ignoreUntilUpOf = DictationKey;
					Post(Cancelled);
				}

				state = State.Idle;
				swallowUpOf = vk;
				Post(() => ShortcutPressed?.Invoke(action));
				return new nint(1);
			}

			if (IsCommandModifier(vk))
			{
				commandModifierDown = down;
			}

			// An auto-repeated Escape goes the way its first press went.
			if (escapeRepeated)
			{
				// swallowUpOf still names Escape only if the first press was taken, so repeats
				// follow that press.
				return swallowUpOf == VK_ESCAPE ? new nint(1) : Native.CallNextHookEx(hook, code, wParam, lParam);
			}

			// Handle sets escapeTaken when it consumes Escape. It is cleared first so a stale
			// value cannot swallow an unrelated key.
			escapeTaken = false;
			Handle(vk, down, info.time);
			if (escapeTaken)
			{
				swallowUpOf = VK_ESCAPE;
				return new nint(1);
			}

			lockLight = gestureKey && IsLockKey(vk);
		}

		// A lock key used as a gesture key is swallowed so its light and toggle state do not change.
		if (lockLight)
		{
			return new nint(1);
		}

		return Native.CallNextHookEx(hook, code, wParam, lParam);
	}

	private bool escapeHeld, escapeTaken;
	private State pausedFrom;

	private const uint
		VK_ESCAPE = 0x1b,
		VK_LSHIFT = 0xa0,
		VK_RSHIFT = 0xa1,
		VK_LCONTROL = 0xa2,
		VK_RCONTROL = 0xa3;

	/// <summary>
	/// Shift, Ctrl, Alt and the Windows keys, generic and sided.
	/// </summary>
	private static bool IsModifier(uint vk) =>
		vk is (>= 0x10 and <= 0x12) or (>= 0x5B and <= 0x5C) or (>= 0xA0 and <= 0xA5);

	private void Handle(uint vk, bool down, uint time)
	{
		// While a key is being ignored, every key-up is dropped. Downs of other keys still go
		// through the state machine.
		if (ignoreUntilUpOf != 0)
		{
			if (!down && vk == ignoreUntilUpOf)
			{
				// The awaited release is cleared here. The check below still returns because it is
				// a key-up, so the release is never handled.
				ignoreUntilUpOf = 0;
			}

			if (vk == ignoreUntilUpOf || !down)
			{
				return;
			}
		}

		// Escape pauses rather than ends hands-free dictation. pausedFrom records which key may
		// resume it.
		if (down && vk == VK_ESCAPE && state is State.HandsFree or State.OwnHandsFree)
		{
			escapeTaken = true;
			pausedFrom = state;
			state = State.Paused;
			Post(Paused);
			return;
		}

		if (down && vk == VK_ESCAPE && state is State.Holding or State.WaitingForSecondTap or State.CommandHolding or State.Paused)
		{
			// Escape cancels a held gesture, a pending tap or a paused session. Its up-message is
			// swallowed too, and a gesture key still held is ignored until it is released.
			escapeTaken = true;
			if (state is State.Holding or State.CommandHolding)
			{
				// The key to wait for is the one actually held: the command key for a dedicated
				// command gesture, otherwise the dictation key.
				ignoreUntilUpOf = state == State.CommandHolding && CommandKey is uint commandKey ? commandKey : DictationKey;
			}

			state = State.Idle;
			Post(Cancelled);
			return;
		}

		switch (state)
		{
			case State.Idle:
			case State.WaitingForSecondTap:
				if (!down)
				{
					break;
				}

				if (vk == DictationKey)
				{
					// A second press soon after a tap starts hands-free, unless a dedicated key does that.
					if (state == State.WaitingForSecondTap && time - tappedAt <= DoubleTapWindow.TotalMilliseconds && HandsFreeKey is null)
					{
						state = State.HandsFreeStarting;
						Post(() => Started?.Invoke(Gesture.HandsFree));
						break;
					}

					pressedAt = time;
					switchedToCommand = commandModifierDown;
					state = State.Holding;
					// The flag is copied to a local so the queued handler sees its value at the
					// moment of the press, not when it runs.
					var command = commandModifierDown;
					Post(() => Started?.Invoke(command ? Gesture.Command : Gesture.Dictation));
				}
				else if (vk == HandsFreeKey)
				{
					pressedAt = time;
					state = State.OwnHandsFreeDown;
				}
				else if (vk == CommandKey)
				{
					state = State.CommandHolding;
					Post(() => Started?.Invoke(Gesture.Command));
				}
				else if (state == State.WaitingForSecondTap)
				{
					// Any other key ends the wait for a second tap.
					state = State.Idle;
				}

				break;

			case State.Holding:
				if (vk == DictationKey && !down)
				{
					state = State.Idle;
					// Release times are in ms. For example, a press at 1000 and a release at 1250
					// give 250 ms, which is under TapLimit and counts as a tap. A release at 1300
					// is a hold and finishes.
					if (time - pressedAt < TapLimit && !switchedToCommand && TapStartsHandsFree && HandsFreeKey is null)
					{
						// One quiet tap is as good as the double tap, but it is also the most easily
						// done by accident, so it has to be opted into rather than defaulted.
						state = State.HandsFree;
						Post(Tapped);
						Post(() => Started?.Invoke(Gesture.HandsFree));
					}
					else if (time - pressedAt < TapLimit && !switchedToCommand)
					{
						tappedAt = time;
						state = State.WaitingForSecondTap;
						Post(Tapped);
					}
					else
					{
						Post(Finished);
					}
				}
				else if (down && IsCommandModifier(vk) && !switchedToCommand && time - pressedAt <= CommandModifierWindow)
				{
					switchedToCommand = true;
					Post(SwitchedToCommand);
				}
				else if (down && vk != DictationKey && !IsCommandModifier(vk))
				{
					// Any other key during a hold means the user is typing a chord. Dictation is
					// cancelled and the held key's release is ignored.
					state = State.Idle;
					ignoreUntilUpOf = DictationKey;
					Post(Cancelled);
				}

				break;

			// The second tap's release lands here and must not be read as a stop, so only then
			// does hands-free begin.
			case State.HandsFreeStarting:
				if (vk == DictationKey && !down)
				{
					state = State.HandsFree;
				}

				break;

			case State.HandsFree:
				if (vk == DictationKey && down)
				{
					// The stopping press is the key-down. Its release is ignored so it is not
					// taken as a new tap.
					state = State.Idle;
					ignoreUntilUpOf = DictationKey;
					Post(Finished);
				}

				break;

			case State.OwnHandsFreeDown:
				if (vk == HandsFreeKey && !down)
				{
					// The dedicated hands-free key uses the same 300 ms tap limit as the dictation
					// key.
					if (time - pressedAt < TapLimit)
					{
						state = State.OwnHandsFree;
						Post(() => Started?.Invoke(Gesture.HandsFree));
					}
					else
					{
						// Held, not tapped: the key was used as an ordinary key.
						state = State.Idle;
					}
				}
				else if (down && vk != HandsFreeKey)
				{
					// Any other key means this is a chord on the dedicated key, not a tap of it.
					state = State.Idle;
				}

				break;

			case State.OwnHandsFree:
				if (vk == HandsFreeKey && down)
				{
					state = State.Idle;
					ignoreUntilUpOf = vk;
					Post(Finished);
				}

				break;

			case State.CommandHolding:
				if (vk == CommandKey && !down)
				{
					state = State.Idle;
					Post(Finished);
				}

				break;

			case State.Paused:
				{
					// Only the key of the paused session resumes it; its release is then ignored.
					var resumeKey = pausedFrom == State.OwnHandsFree ? HandsFreeKey : DictationKey;
					if (down && vk == resumeKey)
					{
						// The release of the resuming press is ignored so it cannot immediately
						// stop the resumed session.
						state = pausedFrom;
						ignoreUntilUpOf = vk;
						Post(Resumed);
					}

					break;
				}

			case State.Ignoring:
				break;
		}
	}

	/// <summary>
	/// Compiles the methods the hook callback calls ahead of time, so the first keystroke does not
	/// wait on the JIT.
	/// </summary>
	private void Prepare()
	{
		foreach (var name in new[] { "OnKey", "Observe", "Handle", "Combo", "ComboOf", "Post" })
		{
			// Methods are looked up by name. A renamed method makes GetMethod return null and this
			// line throw.
			RuntimeHelpers.PrepareMethod(typeof(KeyboardHook).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.MethodHandle);
		}

		// PrepareMethod fixes the instructions but not the inlined callees or the type loads inside
		// them, so allocate and unpack the struct once here, while the process is still quiet.
		var probe = Marshal.AllocHGlobal(Marshal.SizeOf<Native.KBDLLHOOKSTRUCT>());
		try
		{
			Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(probe);
		}
		finally
		{
			Marshal.FreeHGlobal(probe);
		}
	}

	/// <summary>
	/// Tracks the dictation key's state and logs the first event and late ones. Called before any
	/// early return in OnKey, so every event is seen.
	/// </summary>
	private void Observe(uint vk, bool down, uint time, bool injected)
	{
		if (vk == DictationKey)
		{
			using (gate.EnterScope())
			{
				dictationKeyDown = down;
			}
		}

		if (!firstEventSeen)
		{
			firstEventSeen = true;
			Note($"Tastatur: erstes Ereignis {(Environment.TickCount64 - startedAt) / 1000.0:F1} s nach dem Start");
		}

		// Hook times and Environment.TickCount are both millisecond tick counts, so the unsigned
		// difference is the event's age even across the tick wrap. An event stamped ahead of now
		// wraps to a huge age, and the upper bound of 60000 keeps it from being logged.
		var age = (uint)Environment.TickCount - time;
		if (age is > 200 and < 60000 && Environment.TickCount64 - lateNotedAt > 10000)
		{
			lateNotedAt = Environment.TickCount64;
			Note($"Tastatur: Ereignis {age} ms verspätet ({(injected ? "injiziert" : "Taste")})");
		}
	}

	/// <summary>
	/// Runs on the hook thread every <see cref="WatchInterval"/> ms. Compares the dictation key's real
	/// state with what the hook saw; after two mismatches in a row it sets the hook again and settles
	/// the missed message.
	/// </summary>
	private void Watch()
	{
		if (dropHookForTest && !droppedForTest && Environment.TickCount64 - startedAt > 10000)
		{
			droppedForTest = true;
			Native.UnhookWindowsHookEx(hook);
			Note("Test: Tastatur-Hook entfernt");
		}

		var key = DictationKey;
		// Lock keys are swallowed by the hook, so their polled state is not compared here.
		if (!Enabled || IsLockKey(key))
		{
			return;
		}

		var held = (Native.GetAsyncKeyState((int)key) & 0x8000) != 0;
		using (gate.EnterScope())
		{
			if (held == dictationKeyDown)
			{
				missedChecks = 0;
				return;
			}

			// The check compares for equality, not greater-than, so recovery runs once per streak
			// of mismatches. At 150 ms per check, that is about 300 ms after the key state
			// diverged. The count only resets once the states agree again.
			if (++missedChecks != 2)
			{
				return;
			}
		}

		// While an elevated window has the foreground, the hook does not see its input, so a missed
		// message there is expected and setting the hook again would not help.
		if (new ForegroundApp(Native.GetForegroundWindow(), "", "").IsElevatedAbove)
		{
			// A press nobody saw is a dictation that never started; tell the user why.
			if (held)
			{
				Post(MissedInElevatedWindow);
				return;
			}

			Settle(key, held);
			return;
		}

		// The new hook is set before the old one is removed, so no keystroke falls into a gap with
		// no hook.
		var rehooked = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, callback, Native.GetModuleHandle(null), 0);
		if (rehooked == 0)
		{
			Note($"Tastatur-Hook konnte nicht neu gesetzt werden: {Marshal.GetLastWin32Error()}");
		}
		else
		{
			Native.UnhookWindowsHookEx(hook);
			hook = rehooked;
			Note($"Tastatur-Hook neu gesetzt: {(held ? "Drücken" : "Loslassen")} der Diktiertaste nicht gemeldet, {(Environment.TickCount64 - startedAt) / 1000.0:F0} s nach dem Start");
		}

		Settle(key, held);
	}

	/// <summary>
	/// Takes the polled key state as the truth and feeds it to the state machine, under the gate.
	/// </summary>
	private void Settle(uint key, bool held)
	{
		using (gate.EnterScope())
		{
			dictationKeyDown = held;

			// Replays the missed message, dated 300 ms back.
			if (!onlyInjected)
			{
				// This goes through Handle directly, so the replayed message never raises
				// KeyPressed or ComboPressed.
				Handle(key, held, (uint)Environment.TickCount - 300);
			}
		}
	}

	/// <summary>
	/// Log.Write runs on a thread-pool thread, so the hook thread does not wait for it.
	/// </summary>
	private static void Note(string message) => ThreadPool.QueueUserWorkItem(_ => Log.Write(message));

	/// <summary>
	/// A display change, sleep, or the secure desktop can swallow the matching keyboard message,
	/// which would leave the state machine stuck waiting for an event that never arrives.
	/// </summary>
	public void Reset()
	{
		using (gate.EnterScope())
		{
			// A gesture key still held has its release ignored rather than read as part of a new
			// gesture.
			if (state is State.Holding or State.HandsFreeStarting)
			{
				ignoreUntilUpOf = DictationKey;
			}

			if (state == State.OwnHandsFreeDown && HandsFreeKey is uint handsFreeKey)
			{
				ignoreUntilUpOf = handsFreeKey;
			}

			if (state == State.CommandHolding && CommandKey is uint commandKey)
			{
				ignoreUntilUpOf = commandKey;
			}

			// Reset does not raise Finished or Cancelled. Ending a running session is left to the
			// caller.
			state = State.Idle;
		}
	}

	private void Post(Action? handler)
	{
		if (handler is not null)
		{
			// TryEnqueue returns false once the queue is shutting down, and the handler is then
			// silently dropped.
			dispatcher.TryEnqueue(() => handler());
		}
	}

	public void Dispose()
	{
		if (threadId != 0)
		{
			// WM_QUIT ends the message loop on the hook thread, which owns the hook.
			Native.PostThreadMessage(threadId, Native.WM_QUIT, 0, 0);
		}
	}
}
