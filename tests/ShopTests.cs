using Xunit;

[CollectionDefinition("In-process host", DisableParallelization = true)]
public class InProcessHost { }

[Collection("In-process host")]
public class ShopTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Skins = "UI/ContentArea/ShopPanel/_tabContainer/Skins/Content/";

    [Fact]
    public void BuyingGoesThroughBillingWhichAnswersUnpaid()
    {
        var r = Program.Run($"wait 1\npress {Skins}PanelContainer2/VBoxContainer/Button2\nwait 0.5\ntree {Skins}PanelContainer2\n", Home);
        Assert.Contains("[Billing stand-in] Purchase of skin_ocean answered unpaid.", r.Out);
        Assert.Contains("Purchase Failed or Cancelled", r.Out);
        Assert.Contains("text=\"$2.99\"", Program.Line(r.Out, "PanelContainer2/VBoxContainer/Button2"));
    }

    /// <summary>Only a test's own call marks an item paid, so this runs the program in this process.</summary>
    [Fact]
    public void APaidItemEquipsIsSavedAndUnequipsToTheDefault()
    {
        string user = Program.NewUserDir();
        Godot.ProjectSettings.UserDir = user;
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            string buy = $"press {Skins}PanelContainer/VBoxContainer/Button2\nwait 0.5\n";
            var commands = new PayingReader($"wait 1\ntree {Skins}PanelContainer\n# paid\n{buy}tree {Skins}PanelContainer\n{buy}tree {Skins}PanelContainer\n{buy}tree {Skins}PanelContainer\n");
            Host.Run(new[] { Home }, commands);
        }
        finally { Console.SetOut(console); }
        string text = output.ToString();
        var states = text.Split('\n').Where(l => l.Contains("Skins/Content/PanelContainer/VBoxContainer/Button2 ")).ToList();
        Assert.Contains("text=\"$2.99\"", states[0]);
        Assert.Contains("text=\"Equip\"", states[1]);
        Assert.Contains("text=\"Unequip\"", states[2]);
        Assert.Contains("text=\"Equip\"", states[3]);
        Assert.Contains("[BillingManager] Purchase Successful: skin_magma", text);
        Assert.Contains("\"skin\":\"skin_standard\"", File.ReadAllText(Path.Combine(user, "settings.json")));
        Assert.Contains("Global] Settings saved.", text);
    }

    /// <summary>Typed commands where the line "# paid" is the test marking the item paid, at that point of the run.</summary>
    private sealed class PayingReader : StringReader
    {
        public PayingReader(string s) : base(s) { }
        public override string ReadLine()
        {
            string line = base.ReadLine();
            if (line == "# paid")
            {
                Thread.Sleep(2500); // the host reads ahead: the item becomes paid only once the shop is up
                BillingStandIn.MarkPaid("skin_magma");
            }
            return line;
        }
    }
}
