// A plain stand-in for the Google Play Billing plugin, registered by the host as the engine singleton
// "GodotGooglePlayBilling". A billing service is not rebuilt here: every purchase is answered unpaid
// (cancelled) and nothing is owned. Only a test's own call to MarkPaid makes an item count as paid.
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class BillingStandIn : GodotObject
{
    private static readonly HashSet<string> Paid = new();

    /// <summary>For tests only: the next purchase of this item succeeds and it is reported owned.</summary>
    public static void MarkPaid(string sku) { lock (Paid) Paid.Add(sku); }

    private static bool IsPaid(string sku) { lock (Paid) return Paid.Contains(sku); }

    private void Later(string signal, params Variant[] args) => MainLoopQueue.Defer(() => EmitSignal(signal, args));

    private static Godot.Collections.Dictionary PurchaseOf(string sku, bool acknowledged) => new()
    {
        ["product_ids"] = new Godot.Collections.Array { sku },
        ["purchase_state"] = 1,
        ["is_acknowledged"] = acknowledged,
        ["purchase_token"] = "token-" + sku,
    };

    public void initPlugin() { }

    public void startConnection() => Later("connected");

    public void queryProductDetails(string[] skus, string productType)
        => Later("query_product_details_response", new Godot.Collections.Dictionary
        {
            ["status"] = 0,
            ["product_details"] = new Godot.Collections.Array(skus.Select(s => (Variant)new Godot.Collections.Dictionary { ["product_id"] = s })),
        });

    public void queryPurchases(string productType)
    {
        List<string> owned;
        lock (Paid) owned = Paid.ToList();
        Later("query_purchases_response", new Godot.Collections.Dictionary
        {
            ["status"] = 0,
            ["purchases"] = new Godot.Collections.Array(owned.Select(s => (Variant)PurchaseOf(s, true))),
        });
    }

    public void purchase(string sku)
    {
        if (!IsPaid(sku))
        {
            GD.Print($"[Billing stand-in] Purchase of {sku} answered unpaid.");
            Later("on_purchase_updated", new Godot.Collections.Dictionary { ["status"] = 1, ["debug_message"] = "unpaid (billing stand-in)" });
            return;
        }
        Later("on_purchase_updated", new Godot.Collections.Dictionary
        {
            ["status"] = 0,
            ["purchases"] = new Godot.Collections.Array { PurchaseOf(sku, false) },
        });
    }

    public void acknowledgePurchase(string purchaseToken)
        => Later("acknowledge_purchase_response", new Godot.Collections.Dictionary { ["status"] = 0, ["purchase_token"] = purchaseToken });
}
