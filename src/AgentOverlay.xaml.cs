using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorviZo.Agent;

public partial class AgentOverlay : Window
{
    private readonly AgentService _service;
    private string _viewerId = "";

    public event Action? OnDisconnectRequested;

    public AgentOverlay(AgentService service, string viewerId)
    {
        InitializeComponent();
        _service = service;
        _viewerId = viewerId;
        // The header shows the viewer id with spaces added. For example, "123456789" becomes "123
        // 456 789".
        txtViewerId.Text = "Sohbet  —  " + FormatId(viewerId);

        Loaded += (s, e) => PositionBottomRight(chatVisible: false);

        // These service handlers are removed in Window_Closing. Without that, the service would
        // keep this window alive and call into it after it closed.
        _service.OnChatMessage += OnChatReceived;
        _service.OnDisconnected += OnServiceDisconnected;
    }

    // ── Pozisyon ──────────────────────────────────────────────
    private void PositionBottomRight(bool chatVisible)
    {
        double screenW = SystemParameters.PrimaryScreenWidth;
        double screenH = SystemParameters.PrimaryScreenHeight;
        // The height is fixed at 48 to keep the window above a bottom taskbar. Both sizes are
        // anchored to the primary screen's right edge.
        double taskH = 48;

        if (chatVisible)
        {
            Width = 340; Height = 330;
            Left = screenW - Width;
            Top = screenH - Height - taskH;
        }
        else
        {
            Width = 180; Height = 42;
            Left = screenW - Width;
            Top = screenH - Height - taskH;
        }
    }

    // ── Pill bar tıklama ──────────────────────────────────────
    private void PillBar_Click(object sender, MouseButtonEventArgs e) => OpenChat();

    private void OpenChat()
    {
        pnlChat.Visibility = Visibility.Visible;
        pillBar.Visibility = Visibility.Collapsed;
        PositionBottomRight(chatVisible: true);
        txtChatInput.Focus();
    }

    private void CloseChat()
    {
        pnlChat.Visibility = Visibility.Collapsed;
        pillBar.Visibility = Visibility.Visible;
        PositionBottomRight(chatVisible: false);
    }

    private void btnCloseChat_Click(object sender, RoutedEventArgs e) => CloseChat();

    // ── Chat gönder ───────────────────────────────────────────
    private void txtChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter sends the message. Marking it handled stops the key from reaching the TextBox.
            btnSendChat_Click(sender, e);
            e.Handled = true;
        }
    }

    private void btnSendChat_Click(object sender, RoutedEventArgs e)
    {
        // Input that is blank or only whitespace is ignored. The local echo is added before the
        // send call, so it shows even if sending fails.
        string text = txtChatInput.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        txtChatInput.Clear();
        txtChatInput.Focus();
        AddChatMessage("Sen", text, isMe: true);
        _service.SendChat(_viewerId, text);
    }

    private void OnChatReceived(string senderId, string text)
    {
        // Service events can arrive on a non-UI thread, so the UI work is marshalled to the
        // dispatcher. An incoming message opens the chat if it is collapsed.
        Dispatcher.Invoke(() =>
        {
            if (pnlChat.Visibility != Visibility.Visible)
                OpenChat();
            AddChatMessage(FormatId(senderId), text);
        });
    }

    private void OnServiceDisconnected()
    {
        Dispatcher.Invoke(() => Close());
    }

    private void AddChatMessage(string sender, string text, bool isMe = false)
    {
        var msgBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(isMe ? 40 : 0, 2, isMe ? 0 : 40, 2),
            Background = isMe
                ? new SolidColorBrush(Color.FromRgb(0x0d, 0x72, 0xc4))
                : new SolidColorBrush(Color.FromRgb(0x0f, 0x28, 0x41)),
            HorizontalAlignment = isMe ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };

        var sp = new StackPanel();
        if (!isMe)
            sp.Children.Add(new TextBlock
            {
                Text = sender,
                Foreground = new SolidColorBrush(Color.FromRgb(0x81, 0xd4, 0xfa)),
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2)
            });
        sp.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        msgBorder.Child = sp;
        pnlMessages.Children.Add(msgBorder);
        chatScroll.ScrollToBottom();
    }

    /// <summary>
    /// Both disconnect buttons only raise the event. Closing the window is left to the subscriber
    /// or to the service's disconnect.
    /// </summary>
    private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        => OnDisconnectRequested?.Invoke();

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        _service.OnChatMessage -= OnChatReceived;
        _service.OnDisconnected -= OnServiceDisconnected;
    }

    private static string FormatId(string id)
    {
        // Only ids of exactly 9 characters are grouped as 3-3-3. Null, empty or other lengths are
        // returned unchanged.
        if (string.IsNullOrEmpty(id) || id.Length != 9) return id;
        return $"{id[..3]} {id[3..6]} {id[6..]}";
    }
}
