/*
 * The program's start. It hands over from an updating parent, clears old program copies, sets up
 * the log and error reports, reads the settings (the footer of its own program file, else the
 * same JSON in a settings file beside it), then creates the engine, the windows, the tray icon and
 * the update checker, wires them together and runs them. Every way out goes through the main
 * window's Close, which ends the engine and the application.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using App.Chat;
using App.Updates;
using SelveVik.Support;
using SelveVik.Support.Services;

namespace SelveVik
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            WindowsErrorMode.DisableErrorDialogs();
            ParentWaitHandler.WaitForParentExit(args);
            ExecutableSwapper.CleanupOldFiles();

            FileLogger.FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Name, Product.Name + ".log");
            Footer settings = ReadSettings() ?? new Footer(null, null, null);
            ErrorReporter.Configure(Product.Name, Product.Version, settings.Brand ?? "", settings.Server ?? "", settings.Device?.DeviceId ?? settings.OrgKey ?? "");
            _ = ErrorReporter.SendStoredReports();
            AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorReporter.ReportException("unhandled", e.ExceptionObject as Exception);

            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += (_, e) => ErrorReporter.ReportException("dispatcher", e.Exception);

            var engine = new SupportEngine(settings.Connection, app.Dispatcher, settings.Device);
            var main = new MainWindow(engine);
            var chat = new ChatWindow(engine);
            var tray = new SupportTrayIcon(engine, engine.Brand);
            var checker = new UpdateChecker(engine, settings.Connection, app.Dispatcher, main.Close);

            engine.MacroAsker = request =>
            {
                var ask = engine.Phase == Phase.InSession ? new MacroAskWindow(request) : MacroAskWindow.Create(request.TechName);
                ask.Show();
                return ask.Answer;
            };
            engine.FullControlAsker = tech => Task.FromResult(MessageBox.Show(main,
                tech + " asks to control your computer. Allow it?", engine.Brand, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
            engine.RequestArrived += () =>
            {
                main.Show();
                main.WindowState = WindowState.Normal;
                main.Activate();
            };
            engine.ChatArrived += chat.Reveal;
            engine.FileArrived += path => tray.ShowBalloon(Path.GetFileName(path), path);
            engine.Restarting += main.Close;
            engine.Revoked += main.Close;
            engine.PropertyChanged += (_, _) => tray.RefreshStatus();

            tray.PauseRequested += engine.PauseFor;
            tray.ResumeRequested += engine.Resume;
            tray.RenameRequested += () =>
            {
                string name = Microsoft.VisualBasic.Interaction.InputBox("Your name, as your technician sees it:", engine.Brand, engine.CustomerName);
                if (name.Length > 0) engine.Rename(name);
            };
            tray.RemoveRequested += () =>
            {
                if (MessageBox.Show(main, "Remove support from this computer?", engine.Brand, MessageBoxButton.YesNo,
                        MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                engine.Remove();
                main.Close();
            };
            app.Exit += (_, _) =>
            {
                checker.Cancel();
                tray.Dispose();
            };

            app.MainWindow = main;
            main.Show();
            _ = engine.RunAsync();
            _ = checker.RunAsync();
            app.Run();
        }

        /// <summary>
        /// The footer of the program's own file, else the settings file beside it.
        /// </summary>
        private static Footer? ReadSettings()
        {
            try
            {
                if (Environment.ProcessPath is not { } exe) return null;
                string file = Path.ChangeExtension(exe, ".settings.json");
                return FooterReader.Read(exe) ?? (File.Exists(file) ? FooterReader.Parse(File.ReadAllText(file)) : null);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException("settings", ex);
                return null;
            }
        }
    }
}
