/*
 * Shows the technician chat in a window placed near the bottom-right of the work area, bound
 * directly to the engine's Chat collection and TechName. Closing it only hides it, so Reveal can
 * bring back the same instance later. DetachAndClose is the one path that unhooks the engine
 * events and really closes the window. Activating or revealing the window clears the engine's
 * unread count.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using SelveVik.Support.Services;

namespace SelveVik.Support
{
    public partial class ChatWindow : Window
    {
        private readonly SupportEngine _engine;
        /// <summary>
        /// Set only by DetachAndClose; while it is false, the Closing handler cancels the close and
        /// hides the window instead.
        /// </summary>
        private bool _closeForReal;

        internal ChatWindow(SupportEngine engine)
        {
            InitializeComponent();
            _engine = engine;
            // The list uses the engine's own collection as its source, so new messages appear
            // without copying.
            MessageList.ItemsSource = engine.Chat;
            engine.Chat.CollectionChanged += OnChatChanged;
            engine.PropertyChanged += OnEngineChanged;
            RefreshHeader();

            // Insets the window 24 units from the work area's right and bottom edges. For example,
            // a right edge of 1920 with Width 360 gives Left 1536.
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - Width - 24;
            Top = wa.Bottom - Height - 24;

            Activated += (_, _) => engine.ClearUnread();
            Closing += (_, e) =>
            {
                if (!_closeForReal) { e.Cancel = true; Hide(); }
            };
        }

        public void DetachAndClose()
        {
            _closeForReal = true;
            // Unsubscribing before Close stops the engine from keeping handlers that point at a
            // closed window.
            _engine.Chat.CollectionChanged -= OnChatChanged;
            _engine.PropertyChanged -= OnEngineChanged;
            Close();
        }

        public void Reveal()
        {
            RefreshHeader();
            if (!IsVisible) Show();
            Activate();
            InputBox.Focus();
            _engine.ClearUnread();
        }

        private void OnEngineChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SupportEngine.TechName)) RefreshHeader();
        }

        private void RefreshHeader()
        {
            // The "Tech" fallback guarantees a non-empty name, so name[0] below never indexes an
            // empty string.
            var name = string.IsNullOrWhiteSpace(_engine.TechName) ? "Tech" : _engine.TechName;
            NameText.Text = name;
            AvatarText.Text = char.ToUpperInvariant(name[0]).ToString();
            Title = "Chat - " + name;
        }

        private void OnChatChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Queued at Background priority so the scroll runs after the new item has been laid
            // out. Scrolling at once could stop short of it.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                () => ChatScroller.ScrollToEnd());
        }

        private void Send_Click(object sender, RoutedEventArgs e) => SendDraft();

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks Enter as handled so the TextBox does no further processing of the key.
                e.Handled = true;
                SendDraft();
            }
        }

        private void SendDraft()
        {
            // Passes the raw text, empty text included; any filtering is left to SendChat.
            _engine.SendChat(InputBox.Text);
            InputBox.Clear();
            InputBox.Focus();
        }
    }
}
