/*
 * Shows the signed-in user's name and a shortened token, with buttons to copy the token, log out
 * or leave. _Ready builds a LoginManager, looks up the panel's nodes and wires their Pressed
 * signals, then fills the labels from the manager's state. Logout and close both switch to
 * main.tscn, but only logout first calls Logout on the manager.
 */
using Godot;

public partial class AccountSettings : Control
{
    private LoginManager _loginManager;
    private Label _usernameLabel;
    private Label _tokenLabel;
    private Button _logoutButton;
    private Button _closeButton;
    private Button _copyTokenButton;

    public override void _Ready()
    {
        _loginManager = new LoginManager("https://accounts.example");

        // SetupUI must run first, because LoadUserData writes to the labels that SetupUI fetches
        // and they are null before it.
        SetupUI();
        LoadUserData();
    }

    private void SetupUI()
    {
        // Get UI elements
        _usernameLabel = GetNode<Label>("Panel/MarginContainer/VBox/UserInfo/UsernameLabel");
        _tokenLabel = GetNode<Label>("Panel/MarginContainer/VBox/UserInfo/TokenLabel");
        _logoutButton = GetNode<Button>("Panel/MarginContainer/VBox/Actions/LogoutButton");
        _closeButton = GetNode<Button>("Panel/MarginContainer/VBox/Actions/CloseButton");
        _copyTokenButton = GetNode<Button>("Panel/MarginContainer/VBox/UserInfo/CopyTokenButton");

        // Connect signals
        _logoutButton.Pressed += OnLogoutPressed;
        _closeButton.Pressed += OnClosePressed;
        _copyTokenButton.Pressed += OnCopyTokenPressed;
    }

    private void LoadUserData()
    {
        if (_loginManager.IsLoggedIn())
        {
            _usernameLabel.Text = "Username: " + _loginManager.Username;

            // Show truncated token for security
            string token = _loginManager.Token;
            // A token of 40 characters or fewer is shown whole; a 50-character token shows its
            // first 20 and last 20 characters joined by "...", 43 characters in all.
            if (token.Length > 40)
            {
                token = token.Substring(0, 20) + "..." + token.Substring(token.Length - 20);
            }
            _tokenLabel.Text = "Token: " + token;
        }
        else
        {
            _usernameLabel.Text = "Not logged in";
            _tokenLabel.Text = "Token: N/A";
        }
    }

    private void OnLogoutPressed()
    {
        GD.Print("[AccountSettings] Logout pressed");

        // Clear login data
        _loginManager.Logout();

        // Return to home
        GetTree().ChangeSceneToFile("res://main.tscn");
    }

    private void OnClosePressed()
    {
        GD.Print("[AccountSettings] Close pressed");
        GetTree().ChangeSceneToFile("res://main.tscn");
    }

    private void OnCopyTokenPressed()
    {
        // Copy token to clipboard
        if (!string.IsNullOrEmpty(_loginManager.Token))
        {
            DisplayServer.ClipboardSet(_loginManager.Token);
            GD.Print("[AccountSettings] Token copied to clipboard");

            // Visual feedback
            _copyTokenButton.Text = "✓ Copied!";
            // A one-shot timer puts the button's label back after two seconds.
            GetTree().CreateTimer(2.0).Timeout += () => _copyTokenButton.Text = "Copy Token";
        }
    }
}
