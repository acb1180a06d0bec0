/*
 * Holds the observable state behind the support window and moves it between phases (Welcome,
 * Connecting, Ready, Requesting, Starting, Updating, Offline) as the user acts and the socket
 * channel reports events. User-facing methods such as StartConnecting and AnswerRequest change
 * Phase directly and send replies over the channel. Work arriving off the UI thread goes through
 * RunOnUiAsync before it touches bound properties. Pausing closes the socket and parks
 * WaitWhilePausedAsync until Resume releases a semaphore or the deadline passes. One shutdown
 * token cancels every delay and wait, and user prompts go through asker delegates that the view
 * supplies.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Chat;
using App.Formatting;
using SelveVik.UI;
namespace SelveVik.Support.Services
{
	internal sealed partial class SupportEngine : ObservableObject
	{
		private readonly global::Admin.ServerConnection config;

		/// <summary>
		/// Null means end-user mode. A non-null value makes IsAgent true and skips loading and
		/// saving the customer name.
		/// </summary>
		private readonly global::App.Updates.DeviceCredential credentials;

		private readonly Dispatcher dispatcher;

		private bool paused;

		/// <summary>
		/// Absolute UTC deadline of a timed pause. When Paused is true and this is null, the pause
		/// lasts until Resume.
		/// </summary>
		private DateTime? pausedUntilUtc;

		private bool unattendedSession;

		private global::App.Channel.SocketChannel channel;

		private RemoteSession session;

		/// <summary>
		/// Id of the request waiting for the user's answer. AnswerRequest takes it and clears it,
		/// so a second answer to the same request is ignored.
		/// </summary>
		private string pendingSessionId;

		private string activeSessionId;

		/// <summary>
		/// Read by ResetToIdle and OnStartTimeout to choose Ready over Connecting or Offline.
		/// </summary>
		private bool connected;

		private Phase phase;

		private string orgName;

		private int unreadChat;

		private bool screenHidden;

		private int updatePercent;

		/// <summary>
		/// Incremented for every macro notice shown. A delayed clear only runs if the value is
		/// unchanged, so it never wipes a newer notice.
		/// </summary>
		private int macroNoticeVersion;

		private Func<global::App.Channel.MacroRequest, Task<bool>> macroAsker;

		private Func<string, Task<bool>> fullControlAsker;

		/// <summary>
		/// Starts with no permits. Each Resume adds one, which wakes WaitWhilePausedAsync before
		/// its 15-second poll ends.
		/// </summary>
		private readonly SemaphoreSlim resumeSignal = new SemaphoreSlim(0);

		private string agentNotice = StringTable.TextEntry35();

		private readonly CancellationTokenSource shutdownSource = new CancellationTokenSource();

		/// <summary>
		/// Completed by StartConnecting. RunContinuationsAsynchronously keeps code awaiting this
		/// task from running inline inside that UI call.
		/// </summary>
		private readonly TaskCompletionSource startRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		private string code = StringTable.TextEntry35();

		private string techName = StringTable.TextEntry35();

		private string notice = StringTable.TextEntry35();

		private string endMessage = StringTable.TextEntry35();

		private string fatalMessage = StringTable.TextEntry35();

		private bool controlEnabled = true;

		private string customerName = StringTable.TextEntry35();

		private readonly ObservableCollection<ChatMessage> chat = new ObservableCollection<ChatMessage>();

		private string updateText = StringTable.TextEntry35();

		private string macroNotice = StringTable.TextEntry35();

		/// <summary>
		/// In end-user mode the saved customer name is restored at construction. OrgName starts as
		/// the configured brand.
		/// </summary>
		public SupportEngine(global::Admin.ServerConnection config, Dispatcher ui, global::App.Updates.DeviceCredential agent = null)
		{
			this.config = config;
			dispatcher = ui;
			credentials = agent;
			orgName = config.Brand;
			if (agent == null)
			{
				customerName = LoadCustomerName();
			}
		}

		/// <summary>
		/// Per-user path under local application data, built from two table entries.
		/// </summary>
		private static string CustomerNameFile
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.TextEntry126(), StringTable.TextEntry233());
			}
		}

		public string CustomerName
		{
			get
			{
				return customerName;
			}
			set
			{
				Set(ref customerName, value, "CustomerName");
			}
		}

		public bool IsAgent => credentials != null;

		public bool Paused
		{
			get
			{
				return paused;
			}
			private set
			{
				Set(ref paused, value, "Paused");
			}
		}

		public DateTime? PausedUntilUtc => pausedUntilUtc;

		public bool UnattendedSession
		{
			get
			{
				return unattendedSession;
			}
			private set
			{
				Set(ref unattendedSession, value, "UnattendedSession");
			}
		}

		public string AgentNotice
		{
			get
			{
				return agentNotice;
			}
			private set
			{
				Set(ref agentNotice, value, "AgentNotice");
			}
		}

		public event Action Revoked;

		/// <summary>
		/// The name saved by SaveCustomerName, or empty when none is saved or it cannot be read.
		/// </summary>
		private static string LoadCustomerName()
		{
			try
			{
				return File.Exists(CustomerNameFile) ? File.ReadAllText(CustomerNameFile) : StringTable.TextEntry35();
			}
			catch
			{
				return StringTable.TextEntry35();
			}
		}

		/// <summary>
		/// An empty name deletes the file, so an old name is not restored next time. All I/O errors
		/// are swallowed, so a failed write never stops StartConnecting.
		/// </summary>
		private void SaveCustomerName()
		{
			try
			{
				if (CustomerName.Length == 0)
				{
					File.Delete(CustomerNameFile);
					return;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(CustomerNameFile));
				File.WriteAllText(CustomerNameFile, CustomerName);
			}
			catch
			{
			}
		}

		/// <summary>
		/// A null duration pauses until Resume. Otherwise the deadline is now plus the duration,
		/// for example 10 minutes at 12:00 UTC gives 12:10. The socket close is started but not
		/// awaited.
		/// </summary>
		public void PauseFor(TimeSpan? duration)
		{
			pausedUntilUtc = duration.HasValue ? DateTime.UtcNow + duration.Value : null;
			Paused = true;
			CloseSocketAsync();
		}

		public void Resume()
		{
			pausedUntilUtc = null;
			Paused = false;
			resumeSignal.Release();
		}

		private async Task CloseSocketAsync()
		{
			try
			{
				global::App.Channel.SocketChannel current = channel;
				if (current != null && current.IsOpen)
				{
					await channel.CloseAsync(WebSocketCloseStatus.NormalClosure, null);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Loops while paused and not cancelled, waking at least every 15 seconds to check the
		/// deadline. Example: with 40 s left, the checks fall at 0, 15, 30 and 45 s, so the pause
		/// clears at 45 s. A timed pause can therefore end up to 15 s late unless Resume signals
		/// sooner. Cancellation just returns.
		/// </summary>
		private async Task WaitWhilePausedAsync(CancellationToken token)
		{
			while (Paused && !token.IsCancellationRequested)
			{
				DateTime? until = pausedUntilUtc;
				if (until.HasValue && DateTime.UtcNow >= until.Value)
				{
					await RunOnUiAsync(ClearPause);
					return;
				}
				try
				{
					await resumeSignal.WaitAsync(TimeSpan.FromSeconds(15.0), token);
				}
				catch (OperationCanceledException)
				{
					return;
				}
			}
		}

		public string Brand => config.Brand;

		public ObservableCollection<ChatMessage> Chat => chat;

		public Phase Phase
		{
			get
			{
				return phase;
			}
			private set
			{
				Set(ref phase, value, "Phase");
			}
		}

		/// <summary>
		/// CodeDisplay is raised only when Code actually changed, so bindings on the derived value
		/// refresh with it.
		/// </summary>
		public string Code
		{
			get
			{
				return code;
			}
			private set
			{
				if (Set(ref code, value, "Code"))
				{
					Raise("CodeDisplay");
				}
			}
		}

		public string OrgName
		{
			get
			{
				return orgName;
			}
			private set
			{
				Set(ref orgName, value, "OrgName");
			}
		}

		public string TechName
		{
			get
			{
				return techName;
			}
			private set
			{
				Set(ref techName, value, "TechName");
			}
		}

		public string Notice
		{
			get
			{
				return notice;
			}
			private set
			{
				Set(ref notice, value, "Notice");
			}
		}

		public string EndMessage
		{
			get
			{
				return endMessage;
			}
			private set
			{
				Set(ref endMessage, value, "EndMessage");
			}
		}

		public string FatalMessage
		{
			get
			{
				return fatalMessage;
			}
			private set
			{
				Set(ref fatalMessage, value, "FatalMessage");
			}
		}

		public bool ControlEnabled
		{
			get
			{
				return controlEnabled;
			}
			private set
			{
				Set(ref controlEnabled, value, "ControlEnabled");
			}
		}

		public int UnreadChat
		{
			get
			{
				return unreadChat;
			}
			private set
			{
				Set(ref unreadChat, value, "UnreadChat");
			}
		}

		public bool ScreenHidden
		{
			get
			{
				return screenHidden;
			}
			private set
			{
				Set(ref screenHidden, value, "ScreenHidden");
			}
		}

		internal void HideScreen()
		{
			ScreenHidden = true;
		}

		public string UpdateText
		{
			get
			{
				return updateText;
			}
			private set
			{
				Set(ref updateText, value, "UpdateText");
			}
		}

		public int UpdatePercent
		{
			get
			{
				return updatePercent;
			}
			private set
			{
				Set(ref updatePercent, value, "UpdatePercent");
			}
		}

		public event Action Restarting;

		/// <summary>
		/// Moves the window into the update view. EndUpdate later leaves it only if the phase is
		/// still Updating.
		/// </summary>
		internal void BeginUpdate(string text, int percent)
		{
			UpdateText = text;
			UpdatePercent = percent;
			Phase = Phase.Updating;
		}

		public event Action RequestArrived;

		public event Action ChatArrived;

		public event Action<string> FileArrived;

		/// <summary>
		/// Acts only from Welcome, so repeated clicks do nothing. The name is saved before the
		/// phase changes. TrySetResult also tolerates a second completion.
		/// </summary>
		public void StartConnecting()
		{
			if (Phase != Phase.Welcome)
			{
				return;
			}
			if (credentials == null)
			{
				SaveCustomerName();
			}
			Phase = Phase.Connecting;
			startRequested.TrySetResult();
		}

		/// <summary>
		/// Both accept and decline send a reply for the taken session id. Accept moves to Starting
		/// and arms a 25-second timer, and decline returns to Ready.
		/// </summary>
		public void AnswerRequest(bool accept)
		{
			if (Phase != Phase.Requesting || pendingSessionId == null)
			{
				return;
			}
			string sessionId = pendingSessionId;
			pendingSessionId = null;
			Phase = (accept ? Phase.Starting : Phase.Ready);
			Notice = StringTable.TextEntry35();
			SendAsync(new global::App.Events.SessionAcceptance(sessionId, accept));
			if (accept)
			{
				StartTimeoutAsync();
			}
		}

		/// <summary>
		/// Shutdown cancels the delay silently. Otherwise OnStartTimeout runs on the UI thread and
		/// only acts if the phase is still Starting, so a session that has already begun is left
		/// alone.
		/// </summary>
		private async Task StartTimeoutAsync()
		{
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(25.0), shutdownSource.Token);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			await RunOnUiAsync(OnStartTimeout);
		}

		public void CancelAgentSession()
		{
			session?.ShutdownAsync(StringTable.TextEntry266());
		}

		/// <summary>
		/// The local flag flips even with no session. Any live session is then told the new value.
		/// </summary>
		public void ToggleControl()
		{
			ControlEnabled = !ControlEnabled;
			session?.SetControlEnabledAsync(ControlEnabled);
		}

		public void ToggleScreenHidden()
		{
			ScreenHidden = !ScreenHidden;
			session?.SetScreenHiddenAsync(ScreenHidden);
		}

		/// <summary>
		/// Text is trimmed. Blank text, or no session, sends nothing. The name falls back to the
		/// Windows user name, and the message is added to the local chat before the send starts.
		/// </summary>
		public void SendChat(string text)
		{
			text = (text ?? StringTable.TextEntry35()).Trim();
			if (text.Length == 0 || session == null)
			{
				return;
			}
			string name = ((CustomerName.Length > 0) ? CustomerName : Environment.UserName);
			Chat.Add(new ChatMessage(true, name, text, DateTime.Now));
			session.SendChatAsync(name, text);
		}

		public void ClearUnread()
		{
			UnreadChat = 0;
		}

		/// <summary>
		/// Returns to Ready when connected, otherwise to Connecting.
		/// </summary>
		public void ResetToIdle()
		{
			Notice = StringTable.TextEntry35();
			Phase = (connected ? Phase.Ready : Phase.Connecting);
		}

		/// <summary>
		/// Gives the live session up to 1.5 s to shut down on the thread pool, keeping its
		/// continuations off the UI thread that blocks in Wait. Cancelling the shared token then
		/// ends pause waits, the start timer and notice-clearing timers.
		/// </summary>
		public void Shutdown()
		{
			RemoteSession localSession = session;
			if (localSession != null)
			{
				try
				{
					Task.Run(() => localSession.ShutdownAsync(StringTable.TextEntry266())).Wait(TimeSpan.FromSeconds(1.5));
				}
				catch
				{
				}
			}
			shutdownSource.Cancel();
		}

		public string MacroNotice
		{
			get
			{
				return macroNotice;
			}
			private set
			{
				Set(ref macroNotice, value, "MacroNotice");
			}
		}

		internal void SetMacroNotice(string text)
		{
			MacroNotice = text;
		}

		public Func<global::App.Channel.MacroRequest, Task<bool>> MacroAsker
		{
			get
			{
				return macroAsker;
			}
			set
			{
				macroAsker = value;
			}
		}

		public Func<string, Task<bool>> FullControlAsker
		{
			get
			{
				return fullControlAsker;
			}
			set
			{
				fullControlAsker = value;
			}
		}

		/// <summary>
		/// Without an asker the answer is false. The asker runs on the dispatcher: the outer await
		/// yields the asker's task and the inner await yields its answer. TechName is read before
		/// marshalling.
		/// </summary>
		private async Task<bool> AskFullControlAsync()
		{
			Func<string, Task<bool>> asker = FullControlAsker;
			if (asker == null)
			{
				return false;
			}
			string tech = TechName;
			return await await dispatcher.InvokeAsync(() => asker(tech));
		}

		/// <summary>
		/// Same two-level await as AskFullControlAsync. With no asker set the macro is refused.
		/// </summary>
		private async Task<bool> AskMacroAsync(global::App.Channel.MacroRequest request)
		{
			Func<global::App.Channel.MacroRequest, Task<bool>> asker = MacroAsker;
			if (asker == null)
			{
				return false;
			}
			return await await dispatcher.InvokeAsync(() => asker(request));
		}

		/// <summary>
		/// Maps each known state to a table prefix followed by the macro name. Unknown states get
		/// the default text. Five of the seven states also schedule a clear 12 s later.
		/// </summary>
		private void ShowMacroState(global::App.Channel.MacroState macroState)
		{
			string text;
			string state = macroState.State;
			if (state == StringTable.TextEntry265())
			{
				text = StringTable.TextEntry273() + macroState.Name;
			}
			else if (state == StringTable.TextEntry267())
			{
				text = StringTable.TextEntry274() + macroState.Name;
			}
			else if (state == StringTable.TextEntry271())
			{
				text = StringTable.TextEntry275() + macroState.Name;
			}
			else if (state == StringTable.TextEntry254())
			{
				text = StringTable.TextEntry276() + macroState.Name;
			}
			else if (state == StringTable.TextEntry270())
			{
				text = StringTable.TextEntry277() + macroState.Name;
			}
			else if (state == StringTable.TextEntry272())
			{
				text = StringTable.TextEntry278() + macroState.Name;
			}
			else if (state == StringTable.TextEntry268())
			{
				text = StringTable.TextEntry279() + macroState.Name;
			}
			else
			{
				text = StringTable.TextEntry35();
			}
			// Example: notice 4 is shown, then notice 5 arrives 3 s later. Notice 4's timer sees
			// 5, not 4, and leaves the newer text in place.
			int snapshot = Interlocked.Increment(ref macroNoticeVersion);
			RunOnUiAsync(delegate
			{
				MacroNotice = text;
			});
			if (state == StringTable.TextEntry271() || state == StringTable.TextEntry254() || state == StringTable.TextEntry270() || state == StringTable.TextEntry272() || state == StringTable.TextEntry268())
			{
				Task.Run(async delegate
				{
					try
					{
						await Task.Delay(TimeSpan.FromSeconds(12.0), shutdownSource.Token);
					}
					catch (OperationCanceledException)
					{
						return;
					}
					if (Volatile.Read(in macroNoticeVersion) == snapshot)
					{
						await RunOnUiAsync(delegate
						{
							MacroNotice = StringTable.TextEntry35();
						});
					}
				});
			}
		}

		/// <summary>
		/// Sends only while the channel is open. Exceptions are swallowed, so a message sent during
		/// a reconnect is silently dropped.
		/// </summary>
		private async Task SendAsync(global::Admin.ProtocolMessage message)
		{
			try
			{
				global::App.Channel.SocketChannel current = channel;
				if (current != null && current.IsOpen)
				{
					await channel.SendAsync(message, default(CancellationToken));
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Queues the action on the UI dispatcher. The returned task completes once it has run.
		/// </summary>
		private Task RunOnUiAsync(Action action)
		{
			return dispatcher.InvokeAsync(action).Task;
		}

		/// <summary>
		/// Reads a build number and a name from a local-machine registry key, then remaps the name
		/// through a fixed table where two inputs give the same output. The prefix comes from a
		/// name prefix test first, then the build threshold: build 22631 picks the second prefix
		/// and 19045 the first. Any exception returns the fixed fallback text.
		/// </summary>
		internal static string GetWindowsName()
		{
			int build;
			string name;
			string result;
			try
			{
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringTable.TextEntry280()))
				{
					// A missing or non-numeric registry value falls back to the running OS build.
					build = (int.TryParse(registryKey?.GetValue(StringTable.TextEntry281()) as string, out int parsed) ? parsed : Environment.OSVersion.Version.Build);
					name = registryKey?.GetValue(StringTable.TextEntry282()) as string ?? StringTable.TextEntry35();
					if (name == StringTable.TextEntry283())
					{
						name = StringTable.TextEntry289();
					}
					else if (name == StringTable.TextEntry284())
					{
						name = StringTable.TextEntry290();
					}
					else if (name == StringTable.TextEntry285())
					{
						name = StringTable.TextEntry290();
					}
					else if (name == StringTable.TextEntry286())
					{
						name = StringTable.TextEntry291();
					}
					else if (name == StringTable.TextEntry287())
					{
						name = StringTable.TextEntry292();
					}
					else if (name == StringTable.TextEntry288())
					{
						name = StringTable.TextEntry293();
					}
					// Trim strips the edges when a part of the joined text is empty.
					result = ((name.StartsWith(StringTable.TextEntry294(), StringComparison.Ordinal) ? StringTable.TextEntry297() : ((build >= 22000) ? StringTable.TextEntry296() : StringTable.TextEntry295())) + StringTable.TextEntry298() + name).Trim();
				}
			}
			catch
			{
				result = StringTable.TextEntry297();
			}
			return result;
		}

		private void ClearPause()
		{
			pausedUntilUtc = null;
			Paused = false;
		}

		/// <summary>
		/// Scales a 0–1 fraction to whole percent on the UI thread. For example, 0.456 gives 45.6,
		/// which truncates to 45. A value of 1.2 clamps to 100 and a negative value to 0.
		/// </summary>
		private void SetUpdateProgress(double fraction)
		{
			RunOnUiAsync(delegate
			{
				UpdatePercent = (int)Math.Clamp(fraction * 100.0, 0.0, 100.0);
			});
		}

		/// <summary>
		/// Pins progress at 100 with the restart text before Restarting is raised.
		/// </summary>
		private void ShowRestarting()
		{
			UpdateText = StringTable.TextEntry299();
			UpdatePercent = 100;
		}

		private void RaiseRestarting()
		{
			Restarting?.Invoke();
		}

		/// <summary>
		/// Only leaves Updating, so a phase set by other work is never overwritten.
		/// </summary>
		private void EndUpdate()
		{
			if (Phase == Phase.Updating)
			{
				Phase = Phase.Connecting;
			}
		}

		/// <summary>
		/// Fires when no session started within 25 s. The user sees a notice and returns to Ready,
		/// or to Offline if the channel dropped meanwhile.
		/// </summary>
		private void OnStartTimeout()
		{
			if (Phase == Phase.Starting)
			{
				Phase = (connected ? Phase.Ready : Phase.Offline);
				Notice = StringTable.TextEntry300();
			}
		}

		/// <summary>
		/// Connecting and Ready go Offline. A pending request also goes Offline and drops its id,
		/// so a late answer is ignored. Starting, Updating and the other phases are left as they
		/// are.
		/// </summary>
		private void OnDisconnected()
		{
			if (Phase != Phase.Connecting && Phase != Phase.Ready)
			{
				if (Phase == Phase.Requesting)
				{
					Phase = Phase.Offline;
					pendingSessionId = null;
				}
			}
			else
			{
				Phase = Phase.Offline;
			}
		}

		private void ClearAgentNotice()
		{
			AgentNotice = StringTable.TextEntry35();
		}

		private void RaiseRevoked()
		{
			Revoked?.Invoke();
		}
	}
}
