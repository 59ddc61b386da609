using System.Net;
using System.Net.Sockets;
using Xunit;

public class LoginTests
{
    private const string LoginButton = "VBoxContainer/TopBanner/MarginContainer/HBoxContainer/RightSection/GoogleLoginButton";
    private const string Status = "VBoxContainer/BottomFooter/MarginContainer/VBox/StatusLabel";

    private static Program.Result RunWith(SignInServer server, string commands, string userDir, string args = "")
        => Program.Run(commands, args, userDir, env: server == null ? null : new() { ["AUTH_BASE_URL"] = server.BaseUrl });

    [Fact]
    public void BrowserLoginShowsTheNameAndTheNextStartWelcomesBack()
    {
        using var server = new SignInServer(Program.FreePort(), "ExtraordinarilyLongName");
        string user = Program.NewUserDir();
        var r = RunWith(server, $"press {LoginButton}\nwait 3\ntree {Status}\ntree {LoginButton}\n", user);
        // The login task's await and its deferred LoginCompleted each set the status; which runs last
        // is the code's own order and varies, so either text says the login went through.
        Assert.Matches("StatusLabel \\(Label\\) text=\"(Login successful! ✅|Welcome back, Extraordinar\\.\\.\\.!)\"", r.Out);
        Assert.Contains("text=\"👤 Extraordinar...\"", r.Out);

        var again = RunWith(server, $"wait 0.2\ntree {Status}\n", user);
        Assert.Contains("text=\"Welcome back, Extraordinar...!\"", again.Out);
        var files = Directory.GetFiles(Path.Combine(user, "xdg", "obvarex"));
        Assert.NotEmpty(files);
        Assert.All(files, f => Assert.DoesNotContain("ExtraordinarilyLongName", File.ReadAllText(f)));
    }

    [Fact]
    public async Task LoginWithNoServiceFailsWhenItsWaitRunsOut()
    {
        // The session lives in the system's data folder: a fresh one, so a sign-in made before is not seen.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Program.NewUserDir());
        var login = new LoginManager($"http://127.0.0.1:{Program.FreePort()}");
        Assert.False(await login.LoginAsync(1500));
        Assert.False(login.IsLoggedIn());
    }

    [Fact]
    public void AppLinkArgumentLogsIn()
    {
        var r = Program.Run($"wait 0.3\ntree {LoginButton}\n", "\"obvarex://auth/callback?token=T0K&username=Linda\"");
        Assert.Contains("text=\"👤 Linda\"", r.Out);
    }

    [Fact]
    public void AccountSettingsShowsCopiesAndLogsOut()
    {
        using var server = new SignInServer(Program.FreePort(), "Mira");
        string user = Program.NewUserDir();
        RunWith(server, $"press {LoginButton}\nwait 2\n", user);
        const string Info = "Panel/MarginContainer/VBox/UserInfo/";
        var r = RunWith(server, $"wait 0.2\npress {LoginButton}\nselect PopupMenu 2\nwait 0.2\ntree\npress {Info}CopyTokenButton\ntree {Info}CopyTokenButton\n"
            + "press Panel/MarginContainer/VBox/Actions/LogoutButton\nwait 0.3\ntree\n", user);
        Assert.Contains("text=\"Username: Mira\"", r.Out);
        var token = Program.Line(r.Out, "UserInfo/TokenLabel");
        Assert.Matches("text=\"Token: .{20}\\.\\.\\..{20}\"", token);
        Assert.Contains("text=\"✓ Copied!\"", r.Out);
        Assert.Contains("text=\"🔐 Login with Google\"", Program.Line(r.Out, "RightSection/GoogleLoginButton"));
    }

    [Fact]
    public void PopupLogoutLogsOutInPlace()
    {
        var r = Program.Run($"wait 0.3\npress {LoginButton}\nselect PopupMenu 3\nwait 0.2\ntree {Status}\ntree {LoginButton}\n", "\"obvarex://auth/callback?token=T0K&username=Linda\"");
        Assert.Contains("text=\"🔐 Login with Google\"", r.Out);
    }

    [Fact]
    public void LoginDemoShowsWhatApiMeReturned()
    {
        using var server = new SignInServer(Program.FreePort(), "Demo");
        var after = RunWith(server, "wait 0.2\npress VBoxContainer/Button\nwait 2\ntree\n", Program.NewUserDir(), "res://login_demo.tscn");
        Assert.Contains("text=\"Status: Verified /api/me ✅\\n{\\\"username\\\":\\\"Demo\\\"}\"", after.Out);
    }
}
