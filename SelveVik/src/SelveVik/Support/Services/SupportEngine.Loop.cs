/*
 * The engine's run loop: it waits for Get help (an agent starts at once), applies an update at
 * start, then keeps one support channel open until Shutdown: connect, check in, handle each
 * server message on the UI thread, and after a drop show Offline and retry after a pause. A
 * refused check-in ends the loop: an agent raises Revoked, an end user sees the fatal message.
 * Script requests and offered files are handled off the UI thread, so the channel keeps reading
 * while the customer decides.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Admin;
using App.Channel;
using App.Chat;
using App.Events;
using App.Formatting;
using App.Updates;
using Operations;

namespace SelveVik.Support.Services
{
	internal sealed partial class SupportEngine
	{
		private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(10.0);

		/// <summary>
		/// The code as the window shows it and Copy puts on the clipboard.
		/// </summary>
		public string CodeDisplay => Code;

		/// <summary>
		/// What the technician sees as this computer's name: the customer's name, else an agent's
		/// label, else the Windows user.
		/// </summary>
		private string DisplayName => CustomerName.Length > 0 ? CustomerName : credentials?.Label ?? Environment.UserName;

		/// <summary>
		/// Stores a new name and tells the server; the saved name follows in end-user mode.
		/// </summary>
		public void Rename(string name)
		{
			CustomerName = name;
			if (credentials == null)
			{
				SaveCustomerName();
			}
			SendAsync(new DisplayRequest(DisplayName, OrgName));
		}

		/// <summary>
		/// Forgets the customer's name, and in end-user mode the saved one, before the program is
		/// removed.
		/// </summary>
		public void Remove()
		{
			CustomerName = StringTable.TextEntry35();
			if (credentials == null)
			{
				SaveCustomerName();
			}
		}

		/// <summary>
		/// Runs until Shutdown, a refused check-in or a restart for an update. Never throws.
		/// </summary>
		public async Task RunAsync()
		{
			CancellationToken token = shutdownSource.Token;
			try
			{
				if (credentials == null)
				{
					await startRequested.Task.WaitAsync(token);
				}
				else
				{
					await RunOnUiAsync(delegate
					{
						Phase = Phase.Connecting;
					});
				}
				if (await UpdateAtStartAsync(token))
				{
					return;
				}
				if (string.IsNullOrWhiteSpace(config.Server))
				{
					await RunOnUiAsync(delegate
					{
						Fail("No support server is set for this program.");
					});
					return;
				}
				while (!token.IsCancellationRequested)
				{
					await WaitWhilePausedAsync(token);
					if (token.IsCancellationRequested)
					{
						return;
					}
					bool refused = false;
					try
					{
						refused = await ConnectAndReadAsync(token);
					}
					catch (Exception ex)
					{
						FileLogger.LogInfo("support channel: " + ex.Message);
					}
					channel?.Dispose();
					channel = null;
					session = null;
					connected = false;
					if (refused || token.IsCancellationRequested)
					{
						return;
					}
					await RunOnUiAsync(OnDisconnected);
					await Task.Delay(ReconnectDelay, token);
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				ErrorReporter.Report("engine", ex.Message, ex);
			}
		}

		/// <summary>
		/// Applies an update before connecting, where this build may update itself. True when the
		/// new program has started and this one is to end.
		/// </summary>
		private async Task<bool> UpdateAtStartAsync(CancellationToken token)
		{
			Version current = new Version(Product.Version);
			if (!ExecutableSwapper.CanAutoUpdate(current))
			{
				return false;
			}
			await RunOnUiAsync(delegate
			{
				BeginUpdate("Checking for updates", 0);
			});
			if (await UpdateChecker.UpdateAsync(config.Server, current, SetUpdateProgress, token))
			{
				await RunOnUiAsync(delegate
				{
					ShowRestarting();
					RaiseRestarting();
				});
				return true;
			}
			await RunOnUiAsync(EndUpdate);
			return false;
		}

		/// <summary>
		/// One connection: check in, then read until the channel closes. True when the server
		/// refused the check-in.
		/// </summary>
		private async Task<bool> ConnectAndReadAsync(CancellationToken token)
		{
			channel = await SocketChannel.ConnectAsync(config.Server, token);
			await channel.SendAsync(new ClientSession(credentials?.Secret ?? config.OrgKey ?? StringTable.TextEntry35(), Environment.MachineName, Environment.UserName, GetWindowsName(), Product.Version, "windows"), token);
			while (await channel.ReceiveAsync(token) is ProtocolMessage message)
			{
				switch (message)
				{
					case ClientCredentials registered:
						await RunOnUiAsync(delegate
						{
							OnRegistered(registered);
						});
						break;
					case SessionRequest request:
						await RunOnUiAsync(delegate
						{
							OnSessionRequest(request);
						});
						break;
					case SessionAcceptance answer:
						await RunOnUiAsync(delegate
						{
							OnSessionAnswer(answer);
						});
						break;
					case AddressedMessage chatLine:
						await RunOnUiAsync(delegate
						{
							Chat.Add(new ChatMessage(false, chatLine.From, chatLine.Text, DateTime.Now));
							UnreadChat++;
							ChatArrived?.Invoke();
						});
						break;
					case TextMessage2 text:
						await RunOnUiAsync(delegate
						{
							OnText(text.Text);
						});
						break;
					case ControlState { Enabled: true }:
						_ = GrantControlAsync();
						break;
					case ScriptRunRequest script:
						_ = RunScriptAsync(script, token);
						break;
					case FileTransferInfo file:
						_ = ReceiveFileAsync(file, token);
						break;
					case EmptyMessage2:
						await RunOnUiAsync(OnRefused);
						return true;
				}
			}
			return false;
		}

		private void OnRegistered(ClientCredentials registered)
		{
			connected = true;
			Code = registered.Code;
			OrgName = registered.OrgName;
			if (Phase == Phase.Connecting || Phase == Phase.Offline)
			{
				Phase = Phase.Ready;
			}
			SendAsync(new DisplayRequest(DisplayName, OrgName));
		}

		/// <summary>
		/// An end user is asked; an agent accepts at once and the session runs unattended.
		/// </summary>
		private void OnSessionRequest(SessionRequest request)
		{
			TechName = request.TechName;
			OrgName = request.OrgName;
			if (IsAgent)
			{
				UnattendedSession = true;
				Phase = Phase.Starting;
				SendAsync(new SessionAcceptance(request.SessionId, true));
				return;
			}
			pendingSessionId = request.SessionId;
			Phase = Phase.Requesting;
			RequestArrived?.Invoke();
		}

		/// <summary>
		/// The technician starts the accepted session, or withdraws the request.
		/// </summary>
		private void OnSessionAnswer(SessionAcceptance answer)
		{
			if (!answer.Accept)
			{
				if (Phase == Phase.Requesting || Phase == Phase.Starting)
				{
					pendingSessionId = null;
					UnattendedSession = false;
					Phase = Phase.Ready;
				}
				return;
			}
			if (Phase != Phase.Starting)
			{
				return;
			}
			activeSessionId = answer.SessionId;
			session = new RemoteSession(SendAsync);
			ClearAgentNotice();
			Phase = Phase.InSession;
		}

		/// <summary>
		/// In a session the text ends it; outside one an agent shows it as a notice.
		/// </summary>
		private void OnText(string text)
		{
			if (activeSessionId != null)
			{
				activeSessionId = null;
				session = null;
				UnattendedSession = false;
				EndMessage = text;
				Phase = Phase.Ended;
			}
			else if (IsAgent)
			{
				AgentNotice = text;
			}
		}

		private void OnRefused()
		{
			if (IsAgent)
			{
				RaiseRevoked();
				return;
			}
			Fail("This computer's support code was refused by the server.");
		}

		private void Fail(string message)
		{
			FatalMessage = message;
			Phase = Phase.Fatal;
		}

		/// <summary>
		/// The technician asks for control while the customer has it off.
		/// </summary>
		private async Task GrantControlAsync()
		{
			if (!ControlEnabled && await AskFullControlAsync())
			{
				await RunOnUiAsync(ToggleControl);
			}
		}

		/// <summary>
		/// Asks the customer, then runs the script with its shell, as administrator where it asks
		/// to be, killed at its timeout. The states shown: TextEntry265 asked, TextEntry267
		/// running, TextEntry254 declined, TextEntry271 done, TextEntry270 failed (a non-zero
		/// exit code), TextEntry272 timed out, TextEntry268 could not start.
		/// </summary>
		private async Task RunScriptAsync(ScriptRunRequest script, CancellationToken token)
		{
			ShowMacroState(new MacroState(StringTable.TextEntry265(), script.Name));
			MacroRequest request = new MacroRequest(script.Name, TechName, script.Param ?? StringTable.TextEntry35(), script.Shell ?? StringTable.TextEntry35(), script.Script, script.Admin, string.IsNullOrEmpty(script.MacroId));
			if (!await AskMacroAsync(request))
			{
				ShowMacroState(new MacroState(StringTable.TextEntry254(), script.Name));
				return;
			}
			ShowMacroState(new MacroState(StringTable.TextEntry267(), script.Name));
			string state;
			try
			{
				using Process process = Process.Start(ScriptStartInfo(script));
				using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
				if (script.TimeoutSeconds > 0)
				{
					timeout.CancelAfter(TimeSpan.FromSeconds(script.TimeoutSeconds));
				}
				try
				{
					await process.WaitForExitAsync(timeout.Token);
					state = process.ExitCode == 0 ? StringTable.TextEntry271() : StringTable.TextEntry270();
				}
				catch (OperationCanceledException)
				{
					process.Kill(true);
					state = StringTable.TextEntry272();
				}
			}
			catch (Exception ex)
			{
				FileLogger.LogInfo("script " + script.Name + ": " + ex.Message);
				state = StringTable.TextEntry268();
			}
			ShowMacroState(new MacroState(state, script.Name));
		}

		/// <summary>
		/// cmd takes the script after /c, PowerShell after -Command, any other shell as its one
		/// argument; without a shell, cmd.
		/// </summary>
		private static ProcessStartInfo ScriptStartInfo(ScriptRunRequest script)
		{
			string shell = string.IsNullOrEmpty(script.Shell) ? "cmd" : script.Shell;
			ProcessStartInfo start = new ProcessStartInfo(shell)
			{
				UseShellExecute = script.Admin,
				Verb = script.Admin ? "runas" : StringTable.TextEntry35(),
				CreateNoWindow = true
			};
			string name = Path.GetFileNameWithoutExtension(shell).ToLowerInvariant();
			if (name == "cmd")
			{
				start.ArgumentList.Add("/c");
			}
			else if (name == "powershell" || name == "pwsh")
			{
				start.ArgumentList.Add("-NoProfile");
				start.ArgumentList.Add("-Command");
			}
			start.ArgumentList.Add(script.Script ?? StringTable.TextEntry35());
			return start;
		}

		/// <summary>
		/// Fetches an offered file from the server into the user's Downloads folder, answers
		/// with the result and announces it. A name already taken there gets the transfer id.
		/// </summary>
		private async Task ReceiveFileAsync(FileTransferInfo file, CancellationToken token)
		{
			try
			{
				string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
				Directory.CreateDirectory(folder);
				string name = Path.GetFileName(file.Name);
				string path = Path.Combine(folder, name);
				if (File.Exists(path))
				{
					path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + file.TransferId + ")" + Path.GetExtension(name));
				}
				using (HttpClient http = new HttpClient())
				using (Stream source = await http.GetStreamAsync(SocketChannel.FileUri(config.Server, file.TransferId), token))
				using (FileStream target = File.Create(path))
				{
					await source.CopyToAsync(target, token);
				}
				await SendAsync(new TransferResult(file.TransferId, true, path, StringTable.TextEntry35()));
				await RunOnUiAsync(delegate
				{
					FileArrived?.Invoke(path);
				});
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				await SendAsync(new TransferResult(file.TransferId, false, StringTable.TextEntry35(), ex.Message));
			}
		}
	}
}
