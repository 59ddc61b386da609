using Xunit;

[CollectionDefinition("In-process host", DisableParallelization = true)]
public class InProcessHost { }

[Collection("In-process host")]
public class ShopTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Tabs = "UI/ContentArea/ShopPanel/_tabContainer/";
    private const string Skins = Tabs + "Skins/Content/";
    /// <summary>The top bar's Store button, then the store panel's Shop button.</summary>
    private const string OpenShop = "press " + Program.TopBar + "StoreButton\npress UI/ContentArea/StorePanel/MarginContainer/VBox/ShopButton\n";

    [Fact]
    public void TheStoreOpensTheShopWhoseBuyGoesThroughBillingWhichAnswersUnpaid()
    {
        string buy = $"press {Skins}PanelContainer2/VBoxContainer/Button2\nwait 0.5\n";
        var r = Program.Run($"wait 1\n{buy}{OpenShop}{buy}tree {Skins}PanelContainer2\n", Home);
        Assert.Contains($"host: press: '{Skins}PanelContainer2/VBoxContainer/Button2' is not visible", r.Err);
        Assert.Single(r.Out.Split('\n'), l => l.Contains("[Billing stand-in] Purchase of skin_ocean answered unpaid."));
        Assert.Contains("Purchase Failed or Cancelled", r.Out);
        Assert.Contains("text=\"$2.99\"", Program.Line(r.Out, "PanelContainer2/VBoxContainer/Button2"));
    }

    /// <summary>Only a test's own call marks an item paid, so this runs the program in this process. What the
    /// shop equips shows on the player in the world at once (besides the shop's own preview), and again at
    /// the next start; unequipped, the player is back to its defaults.</summary>
    [Fact]
    public void PaidItemsEquipOnThePlayerAreSavedAndUnequipToTheDefaults()
    {
        string user = Program.NewUserDir();
        Godot.ProjectSettings.UserDir = user;
        string[] items = { $"{Skins}PanelContainer", $"{Tabs}Attach/Content/PanelContainer7", $"{Tabs}Trails/Content/PanelContainer5" };
        string pressAll = string.Concat(items.Select((item, tab) => $"select {Tabs.TrimEnd('/')} {tab}\npress {item}/VBoxContainer/Button2\nwait 0.3\n"));
        const string Visuals = "tree /root/Home/Player/PlayerVisuals\n";
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var commands = new PayingReader($"wait 1\n{OpenShop}# paid skin_magma attach_crown trail_void\n{pressAll}{Visuals}{pressAll}{Visuals}tree {Skins}PanelContainer\n{pressAll}{Visuals}tree {Skins}PanelContainer\n{pressAll}");
            Host.Run(new[] { Home }, commands);
        }
        finally { Console.SetOut(console); }
        var text = output.ToString().Split("/root/Home/Player/PlayerVisuals (PlayerVisuals)");
        Assert.Contains("[BillingManager] Purchase Successful: skin_magma", text[0]);
        foreach (var shown in new[] { "Setting Skin Effect: Magma", "Equipping attachment: Crown", "[TrailEffects] Equipping trail: Void" })
            Assert.True(text[1].Split('\n').Count(l => l.Contains(shown)) >= 2, $"'{shown}' on the preview and the player:\n{text[1]}");
        int Nodes(string listing) => listing.Split('\n').Skip(1).TakeWhile(l => l.StartsWith("/root/Home/Player/PlayerVisuals/")).Count();
        Assert.True(Nodes(text[2]) > Nodes(text[1]), "the attachment and trail are on the player");
        Assert.Contains("Setting Skin Effect: Standard", text[2]);
        Assert.Equal(Nodes(text[1]), Nodes(text[3]));
        Assert.Contains("text=\"Unequip\"", Program.Line(text[2], "Skins/Content/PanelContainer/VBoxContainer/Button2"));
        Assert.Contains("text=\"Equip\"", Program.Line(text[3], "Skins/Content/PanelContainer/VBoxContainer/Button2"));
        string saved = File.ReadAllText(Path.Combine(user, "settings.json"));
        Assert.All(new[] { "\"skin\":\"skin_magma\"", "\"attachment\":\"attach_crown\"", "\"trail\":\"trail_void\"" }, item => Assert.Contains(item, saved));

        var again = Program.Run("wait 0.5\n", Home, user);
        Assert.Contains("Setting Skin Effect: Magma", again.Out);
        Assert.Contains("Equipping attachment: Crown", again.Out);
        Assert.Contains("[TrailEffects] Equipping trail: Void", again.Out);
    }

    /// <summary>Typed commands where the line "# paid SKU..." is the test marking those items paid, at that point of the run.</summary>
    private sealed class PayingReader : StringReader
    {
        public PayingReader(string s) : base(s) { }
        public override string ReadLine()
        {
            string line = base.ReadLine();
            if (line != null && line.StartsWith("# paid "))
            {
                Thread.Sleep(2500); // the host reads ahead: the items become paid only once the shop is up
                foreach (var sku in line[7..].Split(' ')) BillingStandIn.MarkPaid(sku);
            }
            return line;
        }
    }
}
