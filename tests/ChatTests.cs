using Xunit;

public class ChatTests
{
    private const string Scene = "res://ai_chat.tscn";
    private const string M = "ModelsPanel/MarginContainer/VBox/";
    private const string In = "MainContainer/ChatArea/MarginContainer/VBox/InputPanel/MarginContainer/HBox/";
    private const string Load = $"wait 0.5\npress {M}ModelsScroll/ModelList/PanelContainer/MarginContainer/HBoxContainer/Button\npress {M}ActionButtons/LoadButton\nwait 1\n";

    private static string Reply(string output)
    {
        string line = output.Split('\n').Last(l => l.Contains("ChatMessages/PanelContainer2/VBoxContainer/Label2 (Label)"));
        return line[(line.IndexOf(" text=") + 6)..];
    }

    [Fact]
    public void AMessageGetsAStreamedReplyTheChatExportsAndBackGoesHome()
    {
        string user = Program.NewUserDir();
        TinyModel.Write(user, "tiny-llama-a", seed: 1);
        var r = Program.Run($"{Load}press TopBar/MarginContainer/HBox/NewChatButton\npress {In}SendButton\ntree MainContainer/ChatArea\n"
            + $"text {In}MessageInput hello world\npress {In}SendButton\nwait 0.5\ntree TopBar\nwait 4\ntree\n"
            + "press MainContainer/LeftSidebar/MarginContainer/VBox/ExportButton\npress TopBar/MarginContainer/HBox/BackButton\nwait 1\ntree /root\n", Scene, user);
        Assert.Contains("✓ Tokenizer loaded successfully", r.Out);
        Assert.Contains("✓ Transformer loaded successfully", r.Out);
        Assert.DoesNotContain("ChatMessages/PanelContainer (PanelContainer)", r.Out.Split("/root/AIChat/TopBar (Control)")[0]);
        Assert.Matches("StatusLabel \\(Label\\) text=\"Generating\\.\\.\\. \\d+ tokens @ \\d+\\.\\d tok/s\"", r.Out);
        Assert.Contains("ChatMessages/PanelContainer/VBoxContainer/Label2 (Label) text=\"hello world\"", r.Out);
        Assert.True(Reply(r.Out).Length > 10);
        var export = Directory.GetFiles(Path.Combine(user, "exports")).Single();
        Assert.Contains("hello world", File.ReadAllText(export));
        Assert.Contains("/root/Home (Home)", r.Out);
    }

    [Fact]
    public void TheReplyDependsOnTheModelsWeights()
    {
        string a = Program.NewUserDir(), b = Program.NewUserDir();
        TinyModel.Write(a, "tiny-llama-a", seed: 1);
        TinyModel.Write(b, "tiny-llama-b", seed: 2, dtype: "BF16");
        string chat = $"{Load}press TopBar/MarginContainer/HBox/NewChatButton\ntext {In}MessageInput hello world\npress {In}SendButton\nwait 2\ntree MainContainer\n";
        var first = Program.Run(chat, Scene, a);
        var again = Program.Run(chat, Scene, a);
        var other = Program.Run(chat, Scene, b);
        Assert.Contains("Transformer loaded successfully", other.Out);
        string r1 = Reply(first.Out), r2 = Reply(again.Out), r3 = Reply(other.Out);
        int n = new[] { r1.Length, r2.Length, r3.Length, 20 }.Min();
        Assert.Equal(r1[..n], r2[..n]);
        Assert.NotEqual(r1[..n], r3[..n]);
    }

    /// <summary>While a reply streams, Enter sends nothing more and New Chat waits, so the reply lands whole.</summary>
    [Fact]
    public void WhileAReplyStreamsEnterAndNewChatWait()
    {
        string user = Program.NewUserDir();
        TinyModel.Write(user, "tiny-llama-a", seed: 1);
        var r = Program.Run($"{Load}press TopBar/MarginContainer/HBox/NewChatButton\ntext {In}MessageInput hello\npress {In}SendButton\n"
            + $"text {In}MessageInput again\nsubmit {In}MessageInput\npress TopBar/MarginContainer/HBox/NewChatButton\nwait 3\ntree MainContainer\n", Scene, user);
        Assert.DoesNotContain("Sending message: again", r.Out);
        Assert.DoesNotContain("Error generating response", r.Err);
        Assert.True(Reply(r.Out).Length > 10);
    }

    /// <summary>After one model has loaded, Load loads another.</summary>
    [Fact]
    public void AfterAModelHasLoadedAnotherCanBeLoaded()
    {
        string user = Program.NewUserDir();
        TinyModel.Write(user, "tiny-llama-a", seed: 1);
        TinyModel.Write(user, "tiny-llama-b", seed: 2);
        var r = Program.Run($"{Load}press TopBar/MarginContainer/HBox/ModelsButton\npress {M}ModelsScroll/ModelList/PanelContainer2/MarginContainer/HBoxContainer/Button\npress {M}ActionButtons/LoadButton\nwait 1\n", Scene, user);
        Assert.Contains("Model fully loaded: tiny-llama-a", r.Out);
        Assert.Contains("Model fully loaded: tiny-llama-b", r.Out);
    }

    [Fact]
    public void DownloadWithoutANetworkFailsWithItsOwnMessage()
    {
        string home = Program.NewUserDir();
        var r = Program.Run($"wait 0.5\npress {M}ModelsScroll/ModelList/PanelContainer/MarginContainer/HBoxContainer/Button\nwait 3\ntree TopBar\ntree {M}ModelsScroll\n", Scene, env: new() { ["HOME"] = home });
        Assert.Contains("[AIChat] Download failed", r.Err);
        Assert.Contains("text=\"Download failed\"", r.Out);
        Assert.DoesNotContain("text=\"Downloading...\"", r.Out);
    }
}
