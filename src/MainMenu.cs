/*
 * Builds the main menu screen. It creates a LoginManager child, wires buttons found by fixed scene
 * paths, and shows the login state on the top-banner button and the footer status label. Login
 * starts in one of two ways: a button press calls LoginAsync, or a deep link found in the
 * command-line arguments is passed to HandleDeepLink at startup and again on each app resume. The
 * LoginCompleted signal then refreshes the button text. Template buttons run a timed progress bar
 * and then switch to the lab scene.
 */
using Godot;
using System;

public partial class MainMenu : Control
{
    private Button _googleLoginButton;
    private Label _systemLabel;
    private Label _statusLabel;
    private ProgressBar _progressBar;
    private LoginManager _loginManager;

    private const string BASE_URL = "https://login.example";

    public LoginManager GetLoginManager() => _loginManager;

    public override void _Ready()
    {
        // The manager must exist and be in the tree before the signal hookup, the deep-link check
        // and UpdateLoginButtonState below, which all call into it.
        _loginManager = new LoginManager(BASE_URL);
        AddChild(_loginManager);
        // This signal lets a login finished through a deep link, not only through the button,
        // update the button label.
        _loginManager.Connect(LoginManager.SignalName.LoginCompleted, Callable.From(UpdateLoginButtonState));

        _googleLoginButton = GetNode<Button>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/RightSection/GoogleLoginButton");
        _systemLabel = GetNode<Label>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/RightSection/SystemLabel");
        _statusLabel = GetNode<Label>("VBoxContainer/BottomFooter/MarginContainer/VBox/StatusLabel");
        _progressBar = GetNode<ProgressBar>("VBoxContainer/BottomFooter/MarginContainer/VBox/ProgressBar");

        GetNode<Button>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/LeftSection/TestButton").Pressed += () => GetTree().ChangeSceneToFile("res://lab.tscn");
        GetNode<Button>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/MiddleSection/WhatsNewButton").Pressed += OnWhatsNewPressed;
        GetNode<Button>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/MiddleSection/VoteButton").Pressed += OnVotePressed;
        GetNode<Button>("VBoxContainer/TopBanner/MarginContainer/HBoxContainer/MiddleSection/ChatButton").Pressed += () => GetTree().ChangeSceneToFile("res://ai_chat.tscn");
        
        for (int i = 1; i <= 6; i++)
        {
            // A fresh copy is taken on each pass so every lambda keeps its own zero-based value:
            // Template1 gives 0 and Template6 gives 5, which matches the six entries in
            // OnTemplateDownload's name array.
            int index = i - 1;
            GetNode<Button>($"VBoxContainer/ContentArea/MarginContainer/TemplateGrid/Template{i}/VBox/DownloadButton").Pressed += () => OnTemplateDownload(index);
        }

        _googleLoginButton.Pressed += OnGoogleLoginPressed;

        UpdateSystemInfo();
        CheckForInitialDeepLink();
        // This sets the button and status text directly when the menu loads, without waiting for
        // LoginCompleted.
        UpdateLoginButtonState();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationResumed)
        {
            GD.Print("[MainMenu] App resumed — checking for deep link");
            // The same arguments are read again on every resume, so a link still present is passed
            // to HandleDeepLink each time.
            CheckForInitialDeepLink();
        }
    }

    private void CheckForInitialDeepLink()
    {
        if (OS.GetName() == "Android")
        {
            // On Android only the first user argument is checked. A match returns early and skips
            // the desktop scan, while a miss falls through to it.
            string[] userArgs = OS.GetCmdlineUserArgs();
            if (userArgs.Length > 0)
            {
                string arg = userArgs[0];
                GD.Print("[CheckForInitialDeepLink] User args: ", string.Join(", ", userArgs));

                if (arg.StartsWith("obvarex://"))
                {
                    GD.Print("[MainMenu] Deep link from user args: " + arg);
                    _loginManager.HandleDeepLink(arg);
                    return;
                }
            }
        }

        // ── Desktop: URL appears in cmdline_args ───────────────────────────
        string[] args = OS.GetCmdlineArgs();
        foreach (string arg in args)
        {
            // The full argument list is printed once per loop pass, not once per call.
            GD.Print("[CheckForInitialDeepLink] Cmdline args: ", string.Join(", ", args));
            if (arg.StartsWith("obvarex://"))
            {
                GD.Print("[MainMenu] Deep link from cmdline: " + arg);
                _loginManager.HandleDeepLink(arg);
                // Only the first matching link is handled.
                break;
            }
        }
    }

    private void UpdateLoginButtonState()
    {
        if (_loginManager.IsLoggedIn())
        {
            string username = string.IsNullOrEmpty(_loginManager.Username) ? "User" : _loginManager.Username;
            // Names over 15 characters are cut to 12 characters plus "...", so a 20-character name
            // shows as 15 characters. A name of exactly 15 is kept whole.
            if (username.Length > 15) username = username.Substring(0, 12) + "...";
            _googleLoginButton.Text = $"👤 {username}";
            _statusLabel.Text = $"Welcome back, {username}!";
            GD.Print($"[MainMenu] Logged in as: {username}");
        }
        else
        {
            _googleLoginButton.Text = "🔐 Login with Google";
            _statusLabel.Text = "Ready";
        }
    }

    private void UpdateSystemInfo()
    {
        string os = OS.GetName();
        string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        _systemLabel.Text = $"System: {os} ({arch})";
    }

    private async void OnGoogleLoginPressed()
    {
        // Once logged in, the same button opens the profile menu instead of starting a login.
        if (_loginManager.IsLoggedIn())
        {
            ShowProfileMenu();
            return;
        }

        // The button stays disabled while the await runs, so it cannot start a second login. It is
        // re-enabled whether the login succeeds or fails.
        _googleLoginButton.Disabled = true;
        _statusLabel.Text = "Opening Google login...";
        bool success = await _loginManager.LoginAsync(180000);
        _googleLoginButton.Disabled = false;
        if (success) _statusLabel.Text = "Login successful! ✅";
        else         _statusLabel.Text = "Login failed or cancelled";
    }

    private void ShowProfileMenu()
    {
        // A new popup is built and added as a child on every press. Item 0 only shows the name and
        // has no case in the switch below.
        var popup = new PopupMenu();
        popup.AddItem($"Logged in as: {_loginManager.Username}", 0);
        popup.AddSeparator();
        popup.AddItem("Account Settings", 1);
        popup.AddItem("Logout", 2);
        popup.IdPressed += (long id) =>
        {
            switch (id)
            {
                case 1: GetTree().ChangeSceneToFile("res://account_settings.tscn"); break;
                case 2: _loginManager.Logout(); _statusLabel.Text = "Logged out"; break;
            }
        };
        // The menu is placed 5 pixels below the button's bottom edge. The coordinates are
        // truncated to integers for Vector2I.
        Vector2 menuPos = _googleLoginButton.GlobalPosition + new Vector2(0, _googleLoginButton.Size.Y + 5);
        popup.Position = new Vector2I((int)menuPos.X, (int)menuPos.Y);
        AddChild(popup);
        popup.Popup();
    }

    private void OnWhatsNewPressed() => _statusLabel.Text = "Opening What's New...";
    private void OnVotePressed()     => _statusLabel.Text = "Opening voting panel...";
    
    private async void OnTemplateDownload(int templateIndex)
    {
        string[] templateNames = { "Neural Network Sandbox", "AI Art Generator", "Language Model Chat", "Game AI Trainer", "Data Visualizer", "Model Experiments" };
        _statusLabel.Text = "Downloading: " + templateNames[templateIndex] + "...";
        _progressBar.Value = 0;
        // Eleven steps (0, 10, …, 100) with a 0.1-second wait each take about 1.1 seconds. No data
        // is fetched.
        for (int i = 0; i <= 100; i += 10) { _progressBar.Value = i; await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout); }
        _statusLabel.Text = "Launching: " + templateNames[templateIndex];
        // A further 0.5-second pause keeps the "Launching" text visible before the scene change.
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        GetTree().ChangeSceneToFile("res://lab.tscn");
    }
}
