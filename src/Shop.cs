/*
 * Builds a shop panel with three tabs of cosmetic items (skins, attachments and trails) as
 * generated buttons, and previews or applies them on a PlayerVisuals node. It tracks which item
 * IDs the player owns and, per category, which one is equipped. Ownership comes from three
 * built-in defaults, from purchases finished through BillingManager, and from purchase lists the
 * manager reports. Equipped state is read from Global at startup and written back through
 * Global.SetEquippedItem. Each generated item registers a closure in _refreshActions that
 * recomputes its button, so every ownership or equip change ends with RefreshUI redrawing all
 * buttons.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Shop : PanelContainer
{
    [Export] private TabContainer _tabContainer; 
    [Export] private PlayerVisuals _playerVisuals;
    [Export] private Node3D _playerPivot; // Rotating base
    [Export] private Button _closeButton;
    [Export] private Label _dataLabel;
    [Export] private Label _creditsLabel;
    
    /// <summary>
    /// Filled in _Ready from the "Skins/Content", "Attach/Content" and "Trails/Content" paths under
    /// the tab container; a missing node leaves its field null and its Populate method then adds
    /// nothing.
    /// </summary>
    private Control _skinsContainer;
    private Control _attachContainer;
    private Control _trailsContainer;

    /// <summary>
    /// Item IDs the player owns; entries are only ever added, never removed.
    /// </summary>
    private HashSet<string> _ownedItems = new();
    /// <summary>
    /// Keys are "Skin", "Attachment" and "Trail"; they must match the category strings passed to
    /// AddItem and the unequip default mapping.
    /// </summary>
    private Dictionary<string, string> _equippedItems = new(); // Category -> ItemID
    
    // For UI updates
    private List<Action> _refreshActions = new();

    public override void _Ready()
    {
        GD.Print("Shop: _Ready called");
        
        if (_playerVisuals != null) _playerVisuals.Initialize(false);
        
        if (_closeButton != null) _closeButton.Pressed += OnBackButtonPressed;
        
        if (_tabContainer != null)
        {
            _skinsContainer = _tabContainer.GetNodeOrNull<Control>("Skins/Content");
            _attachContainer = _tabContainer.GetNodeOrNull<Control>("Attach/Content");
            _trailsContainer = _tabContainer.GetNodeOrNull<Control>("Trails/Content");
            
            GD.Print($"Shop: Skins Container found: {_skinsContainer != null}");
            GD.Print($"Shop: Attach Container found: {_attachContainer != null}");
            GD.Print($"Shop: Trails Container found: {_trailsContainer != null}");
        }
        else
        {
             GD.PrintErr("Shop: TabContainer is null!");
        }

        // Initialize Default Equipped
        _ownedItems.Add("skin_standard");
        _ownedItems.Add("attach_none");
        _ownedItems.Add("trail_none");

        // Equipped IDs are copied from Global without checking ownership; an equipped ID that is
        // not in _ownedItems still shows its price, because updateUI tests ownership before equip
        // state.
        _equippedItems["Skin"] = Global.EquippedSkin;
        _equippedItems["Attachment"] = Global.EquippedAttachment;
        _equippedItems["Trail"] = Global.EquippedTrail;
        
        // Each Populate call creates buttons and computes their labels immediately, so ownership
        // and equip state must be seeded before these calls.
        PopulateSkins();
        PopulateAttachments();
        PopulateTrails();
        
        // Connect to Billing Manager
        if (BillingManager.Instance != null)
        {
            // Removed again in _ExitTree, so the manager stops calling into this node once it
            // leaves the tree.
            BillingManager.Instance.OnPurchasesQueryCompleted += RestorePurchases;
            // Apply purchases that are already known
            if (BillingManager.Instance.OwnedItems.Count > 0)
            {
                 // Passes a new list built from OwnedItems, so RestorePurchases iterates a
                 // snapshot rather than the manager's own collection.
                 RestorePurchases(new List<string>(BillingManager.Instance.OwnedItems));
            }
        }
    }
    
    public override void _ExitTree()
    {
        if (BillingManager.Instance != null)
        {
            BillingManager.Instance.OnPurchasesQueryCompleted -= RestorePurchases;
        }
    }

    /// <summary>
    /// Arrow keys turn the pivot at 2 rad/s and a constant 0.2 rad/s spin is always added; for
    /// example, holding right at delta 0.0167 turns about 0.0367 rad in that frame, while holding
    /// left gives about -0.03 rad.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_playerPivot != null)
        {
            // Keyboard Rotation
            if (Input.IsActionPressed("ui_left")) _playerPivot.RotateY(-(float)delta * 2.0f);
            if (Input.IsActionPressed("ui_right")) _playerPivot.RotateY((float)delta * 2.0f);
            
            // Auto-rotate slightly always
            _playerPivot.RotateY((float)delta * 0.2f);
        }
    }

    /// <summary>
    /// Only hides the panel; it stays in the tree, so _ExitTree does not run and the billing
    /// subscription remains.
    /// </summary>
    private void OnBackButtonPressed()
    {
        Visible = false;
    }

    /// <summary>
    /// Invokes one updateUI closure per item created by AddItem.
    /// </summary>
    private void RefreshUI()
    {
        foreach (var action in _refreshActions) action?.Invoke();
    }
    
    /// <summary>
    /// SKUs are treated directly as item IDs, so only SKUs equal to an id passed to AddItem change
    /// a button; any other SKU is stored but shows nowhere.
    /// </summary>
    private void RestorePurchases(List<string> ownedSkus)
    {
        GD.Print($"[Shop] Restoring {ownedSkus.Count} purchases...");
        foreach (var sku in ownedSkus)
        {
            _ownedItems.Add(sku); // HashSet handles duplicates automatically
        }
        RefreshUI();
    }

    /// <summary>
    /// The price argument is used only to build the button label.
    /// </summary>
    private void PopulateSkins()
    {
        if (_skinsContainer == null) return;

        // SKINS
        AddItem(_skinsContainer, "Magma Core", 2.99f, "skin_magma", "Skin", () => SetSkinEffect("Magma"));
        AddItem(_skinsContainer, "Deep Sea", 2.99f, "skin_ocean", "Skin", () => SetSkinEffect("Ocean"));
        AddItem(_skinsContainer, "Toxic Sludge", 2.99f, "skin_toxic", "Skin", () => SetSkinEffect("Toxic"));
        AddItem(_skinsContainer, "Arctic Frost", 3.99f, "skin_ice", "Skin", () => SetSkinEffect("Ice")); 
        AddItem(_skinsContainer, "Jungle Camo", 3.99f, "skin_camo", "Skin", () => SetSkinEffect("Camo"));
        AddItem(_skinsContainer, "Galaxy Void", 5.99f, "skin_galaxy", "Skin", () => SetSkinEffect("Galaxy"));
        AddItem(_skinsContainer, "Holo-Ghost", 7.99f, "skin_holo", "Skin", () => SetSkinEffect("Holo"));
        AddItem(_skinsContainer, "Golden Glitch", 14.99f, "skin_glitch", "Skin", () => SetSkinEffect("Glitch"));
    }

    private void PopulateAttachments()
    {
        if (_attachContainer == null) return;

        // ATTACHMENTS
        AddItem(_attachContainer, "Devil Wings", 3.99f, "attach_devil_wings", "Attachment", () => _playerVisuals.SetAttachment("DevilWings"));
        AddItem(_attachContainer, "Angel Wings", 3.99f, "attach_angel_wings", "Attachment", () => _playerVisuals.SetAttachment("AngelWings"));
        AddItem(_attachContainer, "Cyber Halo", 1.99f, "attach_halo", "Attachment", () => _playerVisuals.SetAttachment("Halo"));
        AddItem(_attachContainer, "Pixel Shades", 3.99f, "attach_shades", "Attachment", () => _playerVisuals.SetAttachment("Shades"));
        AddItem(_attachContainer, "DJ Headphones", 3.99f, "attach_phones", "Attachment", () => _playerVisuals.SetAttachment("Headphones"));
        AddItem(_attachContainer, "Devil Horns", 4.99f, "attach_horns", "Attachment", () => _playerVisuals.SetAttachment("Horns"));
        AddItem(_attachContainer, "Royal Crown", 4.99f, "attach_crown", "Attachment", () => _playerVisuals.SetAttachment("Crown"));
        AddItem(_attachContainer, "Jetpack", 5.99f, "attach_jetpack", "Attachment", () => _playerVisuals.SetAttachment("Jetpack"));
    }

    private void PopulateTrails()
    {
        if (_trailsContainer == null) return;

        // TRAILS
        AddItem(_trailsContainer, "Matrix Rain", 2.99f, "trail_matrix", "Trail", () => _playerVisuals.SetTrail("Matrix"));
        AddItem(_trailsContainer, "Confetti Party", 1.99f, "trail_confetti", "Trail", () => _playerVisuals.SetTrail("Confetti"));
        AddItem(_trailsContainer, "Solar Flare", 3.99f, "trail_solar", "Trail", () => _playerVisuals.SetTrail("Solar"));
        AddItem(_trailsContainer, "Fire Walker", 4.99f, "trail_fire", "Trail", () => _playerVisuals.SetTrail("Fire"));
        AddItem(_trailsContainer, "Void Walker", 4.99f, "trail_void", "Trail", () => _playerVisuals.SetTrail("Void"));
    }

    /// <summary>
    /// Each item gets a flat name button that previews it and an action button whose label follows
    /// ownership: unowned shows the price, owned and equipped shows "Unequip", owned otherwise
    /// shows "Equip". Previewing never changes owned or equipped state.
    /// </summary>
    private void AddItem(Control parent, string name, float price, string id, string category, Action onPreview)
    {
        // Shop Item Panel
        var panel = new PanelContainer();
        panel.CustomMinimumSize = new Vector2(100, 120); // Reduced width for grid layout

        var vbox = new VBoxContainer();
        vbox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        vbox.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        panel.AddChild(vbox);

        var pLabel = new Button();
        pLabel.Text = name; // Button shows the name and previews the item on click
        pLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimWordEllipsis;
        pLabel.ClipText = true;
        pLabel.Flat = true; 
        pLabel.SizeFlagsVertical = Control.SizeFlags.ExpandFill; 
        pLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        pLabel.Pressed += () => onPreview?.Invoke(); 
        vbox.AddChild(pLabel);

        var btn = new Button();
        btn.CustomMinimumSize = new Vector2(0, 40);
        btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        vbox.AddChild(btn);

        // Dynamic Action to update UI
        Action updateUI = () => 
        {
            bool owned = _ownedItems.Contains(id);
            bool equipped = _equippedItems.ContainsKey(category) && _equippedItems[category] == id;

            if (!owned)
            {
                // Formats with two decimals, so 14.99f shows "$14.99"; a price of 0 would show
                // "Free".
                string priceStr = price == 0 ? "Free" : $"${price:F2}";
                btn.Text = priceStr;
                btn.Disabled = false;
            }
            else
            {
                if (equipped)
                {
                    btn.Text = "Unequip";
                    btn.Disabled = false; 
                }
                else
                {
                    btn.Text = "Equip";
                    btn.Disabled = false;
                }
            }
        };
        
        updateUI(); 
        _refreshActions.Add(updateUI); // Register for future updates

        // State is re-read at click time rather than captured when the item is built, because
        // other buttons or a restored purchase may have changed it since.
        btn.Pressed += () => 
        {
             bool owned = _ownedItems.Contains(id);
             bool equipped = _equippedItems.ContainsKey(category) && _equippedItems[category] == id;

             if (!owned)
             {
                 // Initiate Real Purchase via BillingManager
                 BillingManager.Instance?.PurchaseItem(id, (success) => 
                 {
                     if (success)
                     {
                         _ownedItems.Add(id);
                         RefreshUI();
                     }
                 });
             }
             else
             {
                 if (equipped)
                 {
                     // Unequip Logic: Revert to Default
                     string defaultId = category == "Skin" ? "skin_standard" : category == "Attachment" ? "attach_none" : "trail_none";
                     _equippedItems[category] = defaultId;
                     Global.SetEquippedItem(category, defaultId);
                     
                     // Visual Revert
                     if (category == "Attachment") _playerVisuals.ClearAttachments();
                     if (category == "Trail") _playerVisuals.SetTrail(null);
                     if (category == "Skin") SetSkin(Colors.White, "Standard"); // Reset color
                     
                     RefreshUI();
                 }
                 else
                 {
                     // Equip
                     _equippedItems[category] = id;
                     Global.SetEquippedItem(category, id);
                     // Equipping reuses the preview callback, so the visual applied on equip is
                     // the same one shown by clicking the item name.
                     onPreview?.Invoke(); // Logic is same, preview = apply
                     RefreshUI();
                 }
             }
        };

        parent.AddChild(panel);
    }

    /// <summary>
    /// Only the colour is passed to PlayerVisuals.SetBodyColor.
    /// </summary>
    private void SetSkin(Color color, string name)
    {
        _playerVisuals.SetBodyColor(color);
    }
    
    /// <summary>
    /// Forwards the effect name only when the visuals node is assigned.
    /// </summary>
    private void SetSkinEffect(string effectName)
    {
        if (_playerVisuals != null)
        {
            _playerVisuals.SetSkinEffect(effectName);
        }
    }
}
