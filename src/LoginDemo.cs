/*
 * Builds a minimal login screen in code, a button above a status label in a VBoxContainer, and
 * drives a LoginManager from the button. It awaits LoginAsync, then reports a token (checked via
 * GetMeAsync) or, failing that, a username.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class LoginDemo : Control
{
	private Button _loginBtn;
	private Label _status;
	private LoginManager _login;

	private const string BASE_URL = "https://auth.example";

	public override void _Ready()
	{
		_login = new LoginManager(BASE_URL);

		_loginBtn = new Button
		{
			Text = "Login with Google",
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkCenter
		};

		_status = new Label
		{
			Text = "Status: Idle",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};

		var vbox = new VBoxContainer
		{
			AnchorLeft = 0.5f,
			AnchorTop = 0.5f,
			AnchorRight = 0.5f,
			AnchorBottom = 0.5f,
			Position = new Vector2(0, 0),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill
		};

		vbox.AddChild(_loginBtn);
		vbox.AddChild(_status);
		AddChild(vbox);

		_loginBtn.Pressed += OnLoginPressed;
	}

	private async void OnLoginPressed()
	{
		// Blocks repeat presses while the login is pending; every path below sets Disabled back to
		// false.
		_loginBtn.Disabled = true;
		_status.Text = "Status: Opening browser…";

		bool ok = await _login.LoginAsync(3 * 60 * 1000);
		if (!ok)
		{
			_status.Text = "Status: Timed out or cancelled.";
			_loginBtn.Disabled = false;
			return;
		}

		if (!string.IsNullOrEmpty(_login.Token))
		{
			_status.Text = "Status: Got token ✅";
			// Optional: ping API
			var me = await (_login.GetMeAsync() ?? Task.FromResult<string>(null));
			// me is also null when GetMeAsync returned no task at all, because the ?? swaps in a
			// completed null task so the await does not throw.
			if (!string.IsNullOrEmpty(me))
				_status.Text = "Status: Verified /api/me ✅\n" + me;
			else
				_status.Text += "\n(api check skipped or failed)";
		}
		else if (!string.IsNullOrEmpty(_login.Username))
		{
			_status.Text = "Status: Logged in as " + _login.Username + " ✅";
		}

		_loginBtn.Disabled = false;
	}
}
