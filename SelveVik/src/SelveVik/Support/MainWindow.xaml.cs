/*
 * Drives the main help window from the engine's state. Each Phase maps to exactly one panel inside
 * RootGrid, and engine property-change notifications refresh only the texts they affect.
 * ApplyPhase refreshes every engine-backed text and then swaps panels, fading the new one in when
 * it is triggered by a change notification. Buttons call straight into the engine to start, answer
 * a request, toggle control, cancel or reset. Closing the window always shuts down the engine and
 * the whole application, asking first only during a live session.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using SelveVik.Support.Services;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using App.Chat;

namespace SelveVik.Support
{
    public partial class MainWindow : Window
    {
        private readonly SupportEngine _engine;
        /// <summary>
        /// The panel currently visible. It is null until the first ApplyPhase, so that first call
        /// always switches panels.
        /// </summary>
        private FrameworkElement? _shown;

        internal MainWindow(SupportEngine engine)
        {
            InitializeComponent();
            _engine = engine;
            Title = engine.Brand + " - Get Help";
            BrandText.Text = engine.Brand;
            _engine.PropertyChanged += OnEngineChanged;
            CustomerNameBox.Text = engine.CustomerName;
            // The Exit button is offered only when ExitHelper.Possible is true.
            ExitButton.Visibility = ExitHelper.Possible ? Visibility.Visible : Visibility.Collapsed;
            // The first layout runs on Loaded without animation; later Phase notifications
            // animate.
            Loaded += (_, _) => ApplyPhase(false);
            Closing += OnClosing;
        }

        private void OnEngineChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property names not listed here are ignored. EndMessage and FatalMessage are
            // refreshed only through ApplyPhase, that is, when Phase changes.
            switch (e.PropertyName)
            {
                case nameof(SupportEngine.CodeDisplay):
                    CodeDisplayText.Text = _engine.CodeDisplay;
                    break;
                case nameof(SupportEngine.Phase):
                    ApplyPhase(true);
                    break;
                case nameof(SupportEngine.ControlEnabled):
                    ApplyControlState();
                    break;
                case nameof(SupportEngine.Notice):
                    UpdateNotice();
                    break;
                case nameof(SupportEngine.UpdatePercent):
                case nameof(SupportEngine.UpdateText):
                    UpdateProgress();
                    break;
                case nameof(SupportEngine.TechName):
                    UpdateTechBadge();
                    break;
            }
        }

        internal void ApplyPhase(bool animate)
        {
            // These texts refresh before the early return below, so a call with an unchanged phase
            // still updates them.
            UpdateTechBadge();
            CodeDisplayText.Text = _engine.CodeDisplay;
            UpdateNotice();
            UpdateProgress();
            ApplyControlState();
            EndMessageText.Text = _engine.EndMessage;
            FatalMessageText.Text = _engine.FatalMessage;

            // Any Phase value not listed here falls through to FallbackPanel, which shows
            // FatalMessage.
            var target = _engine.Phase switch
            {
                Phase.Welcome => WelcomePanel,
                Phase.Connecting => ConnectingPanel,
                Phase.Updating => UpdatingPanel,
                Phase.Offline => OfflinePanel,
                Phase.Ready => ReadyPanel,
                Phase.Requesting => RequestingPanel,
                Phase.Starting => StartingPanel,
                Phase.InSession => SessionPanel,
                Phase.Ended => EndedPanel,
                _ => FallbackPanel
            };
            // When the phase maps to the panel already shown, the visibility loop and the fade are
            // skipped, so repeated notifications do not restart the animation.
            if (ReferenceEquals(target, _shown))
            {
                return;
            }
            // Visits every child so that exactly one panel stays visible after each switch.
            foreach (FrameworkElement panel in RootGrid.Children)
            {
                panel.Visibility = ReferenceEquals(panel, target) ? Visibility.Visible : Visibility.Collapsed;
            }
            _shown = target;
            // From Starting onward the bottom ControlPanel is Hidden rather than Collapsed, so it
            // keeps its space and the panels above do not shift.
            var showControls = _engine.Phase is Phase.Welcome or Phase.Connecting or Phase.Updating
                or Phase.Offline or Phase.Ready or Phase.Requesting;
            ControlPanel.Visibility = showControls ? Visibility.Visible : Visibility.Hidden;

            if (animate)
            {
                FadeIn(target);
            }
        }

        private void UpdateTechBadge()
        {
            var name = string.IsNullOrWhiteSpace(_engine.TechName) ? "Tech" : _engine.TechName;
            TechNameText.Text = name;
            OrgNameText.Text = string.IsNullOrWhiteSpace(_engine.OrgName)
                ? "SelveVik" : "with " + _engine.OrgName;
            AvatarText.Text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
            GreetingText.Text = "Connected. " + name + " can see your screen but cannot touch your computer until you";
            SubtitleText.Text = name + " might have questions";
        }

        private void UpdateNotice()
        {
            NoticeText.Text = _engine.Notice;
            NoticeText.Visibility = string.IsNullOrEmpty(_engine.Notice) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateProgress()
        {
            // The percentage is appended only when it is strictly between 0 and 100. For example,
            // 42 gives UpdateText followed by " - 42%", while 0 or 100 show UpdateText alone. The
            // bar always receives the raw value.
            UpdateStatusText.Text = _engine.UpdatePercent > 0 && _engine.UpdatePercent < 100
                ? _engine.UpdateText + " - " + _engine.UpdatePercent + "%"
                : _engine.UpdateText;
            UpdateProgressBar.Value = _engine.UpdatePercent;
        }

        private void ApplyControlState()
        {
            ToggleControlButton.Content = _engine.ControlEnabled ? "Stop control" : "Enable control";
        }

        private static void FadeIn(FrameworkElement el)
        {
            // Each fade starts the panel 10 units lower and fully transparent, then eases opacity
            // up over 220 ms and slides it back over 260 ms.
            el.RenderTransform = new System.Windows.Media.TranslateTransform(0, 10);
            el.Opacity = 0;
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            el.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            el.RenderTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }

        private void Begin_Click(object sender, RoutedEventArgs e)
        {
            // The name is stored in the engine before StartConnecting so it is already set when
            // connecting begins.
            _engine.CustomerName = CustomerNameBox.Text;
            _engine.StartConnecting();
        }

        private void Name_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the name box acts like the Get help button.
            if (e.Key == Key.Enter) Begin_Click(sender, e);
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Close the window? This kills the connection. Your tech will be waiting for you.",
                _engine.Brand, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            // Runs only after the user confirms with Yes. The Close that follows goes through
            // OnClosing, which shuts down the engine and the application.
            ExitHelper.Close();
            Close();
        }

        private void Control_Click(object sender, RoutedEventArgs e) => _engine.AnswerRequest(true);
        private void Decline_Click(object sender, RoutedEventArgs e) => _engine.AnswerRequest(false);
        private void ToggleControl_Click(object sender, RoutedEventArgs e) => _engine.ToggleControl();
        private void Cancel_Click(object sender, RoutedEventArgs e) => _engine.CancelAgentSession();

        private void Retry_Click(object sender, RoutedEventArgs e) => _engine.ResetToIdle();
        private void Done_Click(object sender, RoutedEventArgs e) => Close();

        private async void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the clipboard is swallowed by the catch below. On success the
                // label reads "Copied!" for 1.5 seconds.
                Clipboard.SetText(_engine.CodeDisplay);
                CopyStatusText.Text = "Copied!";
                // The await keeps the UI responsive. A second click during the delay sets the
                // label again, and each click's reset fires on its own schedule.
                await Task.Delay(1500);
                CopyStatusText.Text = "Copy";
            }
            catch
            {
                // Copying is best effort.
            }
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Confirmation is asked only during a live session; in every other phase the window
            // closes straight away.
            if (_engine.Phase == Phase.InSession)
            {
                if (MessageBox.Show(this,
                        "Close the chat window? This kills the connection and your tech is with you right now.",
                        _engine.Brand, MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            // Every accepted close ends here, including Done_Click and Quit_Click. The engine is
            // shut down before the application exits.
            _engine.Shutdown();
            Application.Current.Shutdown();
        }
    }
}
