/*
 * Asks the customer to approve or refuse one script request and exposes the decision as the Answer
 * task. A one-second DispatcherTimer counts _seconds down, and at zero it resolves false, the same
 * as the decline button. Closing the window by any other means also resolves false. Create reuses
 * the constructor for a request whose sender could not be verified, then overwrites the texts, the
 * approve button's accessible name and _actor.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using App.Channel;
using Brushes = System.Windows.Media.Brushes;

namespace SelveVik.Support
{
    public partial class MacroAskWindow : Window
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits Answer from running inline inside
        /// Finish or the Closed handler before the timer stops and the window closes.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly System.Windows.Threading.DispatcherTimer _timer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Starting value of the countdown. With one tick per second, the prompt resolves false on
        /// the 65th tick.
        /// </summary>
        private int _seconds = 65;
        private string _actor = "your technician";

        public MacroAskWindow(MacroRequest prompt)
        {
            InitializeComponent();
            TitleText.Text = prompt.TechName + " would like to run " + prompt.Name + ".";
            // For a custom script, the supplied description is replaced by a fixed warning.
            DescriptionText.Text = prompt.Custom
                ? "A custom script your tech wants to run - they described it on the phone. Only approve if you told them to do this."
                : prompt.Description;
            if (prompt.ScriptPreview != null)
            {
                ScriptPreviewBox.Text = prompt.ScriptPreview;
                ScriptExpander.Visibility = Visibility.Visible;
            }
            AdminNoteText.Visibility = prompt.Admin ? Visibility.Visible : Visibility.Collapsed;
            UpdateTimerText();
            _timer.Tick += OnTick;
            _timer.Start();
            // The task resolves on every close path. TrySetResult leaves an answer already set by
            // Finish unchanged.
            Closed += (_, _) => { _timer.Stop(); _tcs.TrySetResult(false); };
        }

        /// <summary>
        /// Builds the variant shown when the sender of a request could not be verified.
        /// </summary>
        public static MacroAskWindow Create(string? techName)
        {
            var claimed = string.IsNullOrWhiteSpace(techName)
                ? "Tech" : techName;
            var prompt = new MacroRequest("Unknown sender", claimed, "", "", null, false, true);
            // The object initializer runs after the constructor, so these texts replace the ones
            // it set from the placeholder prompt.
            var window = new MacroAskWindow(prompt)
            {
                Title = "Unknown Order",
                TitleText = { Text = claimed + "'s Computer is asking you to run a command." },
                DescriptionText = { Text = "We could not verify this is your technician. " +
                    "Only allow this if they are actively working on your computer right now." },
                AdminNoteText = { Text = "To be safe, leave this blocked. " +
                    "If it really is your technician, ask them to send the request again." },
                ButtonHintText = { Text = "Allow anyway" }
            };
            // The button's content is a TextBlock, so the accessible name is set explicitly to
            // match the new label.
            AutomationProperties.SetName(window.ApproveButton, "Allow anyway");
            window.DeclineButton.Content = "Block it";
            window._actor = "the stranger who sent it";
            // Rewritten here because the constructor already filled in the countdown with the
            // default actor.
            window.UpdateTimerText();
            return window;
        }

        public Task<bool> Answer => _tcs.Task;

        private void UpdateTimerText()
        {
            CountdownText.Text = "Note: " + _actor + " has " + _seconds + " seconds to cancel. After that it continues on its own.";
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // Example: the first tick leaves 64, and the 65th tick reaches 0 and calls
            // Finish(false).
            _seconds--;
            if (_seconds <= 0)
            {
                Finish(false);
            }
            else
            {
                UpdateTimerText();
            }
        }

        private void Allow_Click(object sender, RoutedEventArgs e) => Finish(true);
        private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(false);

        private void Finish(bool approved)
        {
            // The result is set before Close, so the Closed handler's TrySetResult(false) cannot
            // replace an approval.
            _tcs.TrySetResult(approved);
            _timer.Stop();
            Close();
        }
    }
}
