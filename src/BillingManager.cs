/*
 * Manages in-app item purchases through the Android Google Play billing plugin singleton. _Ready
 * makes the first node the shared Instance, connects the plugin's signals and starts a connection;
 * once connected it asks for product details and existing purchases. PurchaseItem stores a
 * per-item callback and defers the plugin's purchase call to idle time. OnPurchaseUpdated and
 * OnQueryPurchasesResponse add bought items to OwnedItems and acknowledge unacknowledged ones; the
 * purchase path resolves the stored callback, while the query path raises
 * OnPurchasesQueryCompleted. Without the plugin, _billing stays null and purchase requests return
 * without ever calling back.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class BillingManager : Node
{
	/// <summary>
	/// Set by the first BillingManager to reach _Ready; any later one frees itself, so only one
	/// node receives plugin signals.
	/// </summary>
	public static BillingManager Instance { get; private set; }

	/// <summary>
	/// Null when the plugin singleton is absent; the signal handlers assume it is set because they
	/// can only fire after a successful connect.
	/// </summary>
	private GodotObject _billing;

	// SKUs for your game (must match Google Play Console)
	private readonly string[] _skuList = new string[]
	{
		// Skins (Extended)
		"skin_magma", "skin_ocean", "skin_toxic", "skin_ice", "skin_camo", "skin_galaxy", "skin_holo", "skin_glitch",
		
		// Attachments
		"attach_devil_wings", "attach_angel_wings", 
		"attach_halo", "attach_shades", 
		"attach_phones", 
		"attach_horns",
		"attach_crown",
		"attach_jetpack",
		
		// Trails
		"trail_matrix", "trail_confetti", "trail_solar", "trail_fire", "trail_void",
		
		// Testing
		"android.test.purchased"
	};
    
    // Inventory Cache
    public HashSet<string> OwnedItems { get; private set; } = new HashSet<string>();

	// Callbacks for async purchase results
	private Dictionary<string, Action<bool>> _pendingPurchases = new Dictionary<string, Action<bool>>();

    /// <summary>
    /// Carries the item ids from each successful purchases query, even when that list is empty; a
    /// failed query does not raise it.
    /// </summary>
    public event Action<List<string>> OnPurchasesQueryCompleted;

	public override void _Ready()
	{
		if (Instance == null) Instance = this;
		else
		{
			// Returning here keeps the duplicate from connecting signals or starting a second
			// connection before it is freed.
			QueueFree();
			return;
		}

		// Only init if plugin exists (Android only)
		if (Engine.HasSingleton("GodotGooglePlayBilling"))
		{
			_billing = Engine.GetSingleton("GodotGooglePlayBilling");
			
			if (_billing != null)
			{
				// Initialised before the signals are connected and before startConnection, so the
				// connected signal cannot fire before OnConnected is attached.
				_billing.Call("initPlugin");
				GD.Print("[BillingManager] Plugin initialized.");
				
				// Connect Signals
				_billing.Connect("connected", Callable.From(OnConnected));
				_billing.Connect("disconnected", Callable.From(OnDisconnected));
				_billing.Connect("connect_error", Callable.From<int, string>(OnConnectError));
				_billing.Connect("query_product_details_response", Callable.From<Godot.Collections.Dictionary>(OnProductDetailsQueryResponse));
				_billing.Connect("on_purchase_updated", Callable.From<Godot.Collections.Dictionary>(OnPurchaseUpdated));
				_billing.Connect("acknowledge_purchase_response", Callable.From<Godot.Collections.Dictionary>(OnAcknowledgePurchaseResponse));
				_billing.Connect("query_purchases_response", Callable.From<Godot.Collections.Dictionary>(OnQueryPurchasesResponse));
				
				// Start Connection
				StartConnection();
			}
		}
		else
		{
			GD.Print("[BillingManager] Android Billing Plugin not found (Editor mode).");
		}
	}

	private void StartConnection()
	{
		if (_billing == null) return;
		_billing.Call("startConnection");
	}

	private void OnConnected()
	{
		GD.Print("[BillingManager] Connected. Querying inventory...");
		// Query product details for all known SKUs so the purchase dialog can appear
		_billing.Call("queryProductDetails", _skuList, "inapp");
		// The answer arrives asynchronously through query_purchases_response and is handled by
		// OnQueryPurchasesResponse.
		_billing.Call("queryPurchases", "inapp");
	}
	
	/// <summary>
	/// onComplete is only ever invoked with true; if any non-OK purchase update arrives, every
	/// pending callback is discarded without being invoked.
	/// </summary>
	public void PurchaseItem(string itemId, Action<bool> onComplete)
	{
		if (_billing == null) return;
		
		// Clear any existing lock for this item to allow retry
        // If a previous purchase failed to callback, we MUST reset the lock
		if (_pendingPurchases.ContainsKey(itemId))
		{
			_pendingPurchases.Remove(itemId);
		}

        GD.Print($"[BillingManager] Scheduling purchase for: {itemId} on Main Thread...");
		_pendingPurchases[itemId] = onComplete;
        // CallDeferred runs _PurchaseInternal during idle time on the main thread, so this returns
        // before the store dialog opens; the string must match the method name.
        CallDeferred(nameof(_PurchaseInternal), itemId);
	}

    private void _PurchaseInternal(string itemId)
    {
        GD.Print($"[BillingManager] Executing purchase on Main Thread for: {itemId}");
        try 
        {
             // An exception here is only logged, and the callback stays in _pendingPurchases until
             // a later update resolves or clears it.
             _billing.Call("purchase", itemId);
        }
        catch (Exception e)
        {
            GD.PrintErr($"[BillingManager] Crash in _PurchaseInternal: {e.Message}");
        }
    }

	private void OnPurchaseUpdated(Godot.Collections.Dictionary response)
	{
		// Status codes: 0 = OK, 1 = User Canceled, 2 = Network Error, 5 = Developer Error
		int status = response.ContainsKey("status") ? response["status"].AsInt32() : 6;
		
		GD.Print($"[BillingManager] Purchase Update Received. Status: {status}");
		
		if (status == 0) // OK
		{
			// A missing list gives an empty array, so nothing is unlocked and no callback runs.
			var purchases = response.ContainsKey("purchases") ? response["purchases"].AsGodotArray() : new Godot.Collections.Array();
			foreach (Variant pVariant in purchases)
			{
				var p = (Godot.Collections.Dictionary)pVariant;
				// Only the first product id is used, so a purchase covering several products
				// unlocks just one.
				string itemId = p.ContainsKey("product_ids") ? p["product_ids"].AsGodotArray()[0].AsString() : "";
				int pStatus = p.ContainsKey("purchase_state") ? p["purchase_state"].AsInt32() : -1;
				
				// 1 = Purchased
				if (pStatus == 1)
				{
					// Acknowledge the purchase (Safety check or New purchase)
					bool isAcked = p.ContainsKey("is_acknowledged") ? p["is_acknowledged"].AsBool() : false;
					// The result comes back through acknowledge_purchase_response, which only
					// logs.
					if (!isAcked)
					{
						GD.Print($"[BillingManager] Acknowledging {itemId}...");
						_billing.Call("acknowledgePurchase", p["purchase_token"].AsString());
					}
                    
                    // Unlock item locally immediately
                    if (!OwnedItems.Contains(itemId)) OwnedItems.Add(itemId);

					// Purchases with no waiting callback, such as ones completed outside
					// PurchaseItem, are still added to OwnedItems but nothing is notified.
					if (_pendingPurchases.ContainsKey(itemId))
					{
						GD.Print($"[BillingManager] Purchase Successful: {itemId}");
						_pendingPurchases[itemId]?.Invoke(true);
						_pendingPurchases.Remove(itemId);
					}
				}
			}
		}
		else
		{
			// Covers cancel, network error and a missing status key (which defaults to 6); every
			// pending item is cleared, not just the failed one.
			GD.Print($"[BillingManager] Purchase Failed or Cancelled. Clearing locks.");
            // Clear pending purchases so the user can try again
            _pendingPurchases.Clear();
		}
	}

    private void OnQueryPurchasesResponse(Godot.Collections.Dictionary response)
    {
        // The plugin uses "status", Billing Library uses "response_code"
        int status = response.ContainsKey("status") ? response["status"].AsInt32() : 
                     (response.ContainsKey("response_code") ? response["response_code"].AsInt32() : 6);

        // If neither status nor response_code is present, the default 6 routes to the error
        // branch.
        if (status == 0) 
        {
            // Key varies: "purchases_list" (Godot) vs "purchases" (Android/Java)
            string key = response.ContainsKey("purchases_list") ? "purchases_list" : "purchases";
            var purchases = response.ContainsKey(key) ? response[key].AsGodotArray() : new Godot.Collections.Array();
            GD.Print($"[BillingManager] Existing Purchases Query: Found {purchases.Count} items.");
            
            var mergedItems = new List<string>();
            foreach (Variant pVariant in purchases)
            {
                var p = (Godot.Collections.Dictionary)pVariant;
                string itemId = p.ContainsKey("product_ids") ? p["product_ids"].AsGodotArray()[0].AsString() : "";

                // Entries with no product_ids are skipped entirely, including their
                // acknowledgement.
                if (!string.IsNullOrEmpty(itemId))
                {
                    mergedItems.Add(itemId);
                    // OwnedItems is only ever added to, so items absent from this query stay
                    // cached; the event list carries just what the store returned now.
                    OwnedItems.Add(itemId); // Always sync to local cache
                    
                    // Retroactive Acknowledge
                    bool isAcked = p.ContainsKey("is_acknowledged") ? p["is_acknowledged"].AsBool() : false;
                    if (!isAcked)
                    {
                        string purchaseToken = p["purchase_token"].AsString();
                        GD.Print($"[BillingManager] Found STUCK purchase: {itemId}. Auto-Acknowledging...");
                        // Acknowledging again on each query is how purchases missed during an
                        // earlier session get acknowledged.
                        _billing.Call("acknowledgePurchase", purchaseToken);
                    }
                }
            }

            // ALWAYS trigger visual refresh, even if empty (to clear ghosts)
            OnPurchasesQueryCompleted?.Invoke(mergedItems);
        }
        else
        {
             GD.PrintErr($"[BillingManager] Query Purchases Error: {status}");
        }
    }
    
    /// <summary>
    /// Only logs; the product details in the response are not stored.
    /// </summary>
    private void OnProductDetailsQueryResponse(Godot.Collections.Dictionary response)
    {
        // Product details loaded — purchase dialog can now be shown.
        GD.Print("[BillingManager] Product Details Loaded.");
    }

    private void OnAcknowledgePurchaseResponse(Godot.Collections.Dictionary response) 
    {
        GD.Print("[BillingManager] Purchase Acknowledged Successfully.");
    }

	/// <summary>
	/// No reconnect is attempted here; StartConnection is only called from _Ready.
	/// </summary>
	private void OnDisconnected()
	{
		GD.Print("[BillingManager] Disconnected.");
	}

	private void OnConnectError(int code, string message)
	{
		GD.PrintErr($"[BillingManager] Connection Error: {code} - {message}");
	}
}
