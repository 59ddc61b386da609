/*
 * Lets the player choose a current weapon and bind weapons to three on-screen quick slots. _Ready
 * looks up the radial menu and the slot container, then wires the button handlers once. Each
 * weapon row in the menu either sets the current weapon directly or copies its name into one of
 * the slots. Pressing a slot button later makes that slot's stored name the current weapon. The
 * weapon names and enabled flags are parallel arrays sharing one index, and that index also names
 * each menu row node, WeaponItem{i}.
 */
using Godot;
using System;

public partial class WeaponSelectionMenu : Control
{
	private Control _weaponRadialMenu;
	private VBoxContainer _weaponSlotsContainer;
	private string _currentWeapon = "Damage Laser"; // Default weapon
	private string[] _weapons = { "Healing Laser", "Tractor Beam", "Damage Laser", "Arm Blades", "Plasma Rifle", "Wrist Blasters", "Plasma Shield" };
	/// <summary>
	/// Must stay the same length as _weapons, since both are read with the same index; a false
	/// entry dims that row and leaves its buttons unwired.
	/// </summary>
	private bool[] _weaponEnabled = { false, false, true, false, false, false, false }; // Only Damage Laser enabled by default
	
	// Weapon slots for the 3 assigned slots (on-screen buttons)
	private string[] _weaponSlots = new string[3]; // Will be populated with slot assignments
	
	public override void _Ready()
	{
		_weaponRadialMenu = GetNodeOrNull<Control>("WeaponRadialMenu");
		_weaponSlotsContainer = GetNodeOrNull<VBoxContainer>("WeaponSlots");
		
		if (_weaponRadialMenu != null)
		{
			// Starts hidden; afterwards ToggleMenu, the primary buttons and the close button
			// change its visibility.
			_weaponRadialMenu.Visible = false;
			SetupWeaponRadialMenu();
		}
		else
		{
			GD.PrintErr("[WeaponSelectionMenu] WeaponRadialMenu node not found!");
		}
		
		if (_weaponSlotsContainer != null)
		{
			SetupWeaponSlots();
		}
		else
		{
			GD.PrintErr("[WeaponSelectionMenu] WeaponSlots node not found!");
		}
		
		GD.Print("[WeaponSelectionMenu] Initialized. Current Weapon: " + _currentWeapon);
	}
	
	public string GetCurrentWeapon()
	{
		return _currentWeapon;
	}
	
	public void ToggleMenu()
	{
		// Does nothing when the menu node was not found in _Ready.
		if (_weaponRadialMenu != null)
		{
			_weaponRadialMenu.Visible = !_weaponRadialMenu.Visible;
			GD.Print("[WeaponSelectionMenu] Menu " + (_weaponRadialMenu.Visible ? "opened" : "closed"));
		}
	}
	
	private void SetupWeaponRadialMenu()
	{
		// Setup each weapon grid item
		for (int i = 0; i < _weapons.Length; i++)
		{
			string nodePath = $"MarginContainer/VBox/ScrollContainer/ButtonList/WeaponItem{i}";
			var weaponItem = _weaponRadialMenu.GetNodeOrNull<Control>(nodePath);
			if (weaponItem != null)
			{
				int index = i; // Capture for lambda
				
				var primaryButton = weaponItem.GetNodeOrNull<Button>("VBox/Actions/PrimaryButton");
				var slot1Button = weaponItem.GetNodeOrNull<Button>("VBox/Actions/Slot1Button");
				var slot2Button = weaponItem.GetNodeOrNull<Button>("VBox/Actions/Slot2Button");
				var slot3Button = weaponItem.GetNodeOrNull<Button>("VBox/Actions/Slot3Button");
				
				// Disable buttons if weapon is disabled
				if (!_weaponEnabled[i])
				{
					if (primaryButton != null) primaryButton.Disabled = true;
					if (slot1Button != null) slot1Button.Disabled = true;
					if (slot2Button != null) slot2Button.Disabled = true;
					if (slot3Button != null) slot3Button.Disabled = true;
					weaponItem.Modulate = new Color(0.5f, 0.5f, 0.5f, 0.7f); // Dim disabled weapons
				}
				else
				{
					// The enabled state is read only here at setup, so changing _weaponEnabled
					// later neither wires nor unwires these buttons.
					if (primaryButton != null) primaryButton.Pressed += () => OnWeaponPrimarySelected(index);
					if (slot1Button != null) slot1Button.Pressed += () => OnWeaponSlotAssigned(index, 0);
					if (slot2Button != null) slot2Button.Pressed += () => OnWeaponSlotAssigned(index, 1);
					if (slot3Button != null) slot3Button.Pressed += () => OnWeaponSlotAssigned(index, 2);
				}
			}
		}
		
		// Setup close button
		var closeButton = _weaponRadialMenu.GetNodeOrNull<Button>("MarginContainer/VBox/Header/CloseButton");
		if (closeButton != null)
		{
			// Hides the menu without changing the current weapon.
			closeButton.Pressed += () => _weaponRadialMenu.Visible = false;
		}
	}
	
	private void SetupWeaponSlots()
	{
		// Setup the 3 on-screen weapon slot buttons
		for (int i = 0; i < 3; i++)
		{
			var slotButton = _weaponSlotsContainer.GetNodeOrNull<Button>($"Slot{i + 1}");
			if (slotButton != null)
			{
				int slotIndex = i;
				slotButton.Pressed += () => OnSlotButtonPressed(slotIndex);
				// Shows the slot number until a weapon is assigned, when OnWeaponSlotAssigned
				// replaces it with a short name.
				slotButton.Text = $"{i + 1}";
			}
			else
			{
				GD.PrintErr($"[WeaponSelectionMenu] Weapon slot button {i + 1} not found!");
			}
		}
	}
	
	private void OnWeaponPrimarySelected(int index)
	{
		if (!_weaponEnabled[index]) return;
		
		_currentWeapon = _weapons[index];
		if (_weaponRadialMenu != null)
		{
			_weaponRadialMenu.Visible = false;
		}
		
		GD.Print("[WeaponSelectionMenu] Primary weapon selected: " + _currentWeapon);
	}
	
	private void OnWeaponSlotAssigned(int weaponIndex, int slotIndex)
	{
		if (!_weaponEnabled[weaponIndex]) return;
		
		string weaponName = _weapons[weaponIndex];
		// Overwrites whatever the slot held, and the same weapon may be placed in several slots.
		_weaponSlots[slotIndex] = weaponName;
		
		// Update slot button text
		var slotButton = _weaponSlotsContainer.GetNodeOrNull<Button>($"Slot{slotIndex + 1}");
		if (slotButton != null)
		{
			slotButton.Text = GetWeaponShortName(weaponName);
		}
		
		GD.Print($"[WeaponSelectionMenu] Assigned {weaponName} to Slot {slotIndex + 1}");
	}
	
	private void OnSlotButtonPressed(int slotIndex)
	{
		// Unassigned slots still hold null, so the empty check leaves the current weapon unchanged
		// for them.
		string weaponName = _weaponSlots[slotIndex];
		if (!string.IsNullOrEmpty(weaponName))
		{
			_currentWeapon = weaponName;
			GD.Print($"[WeaponSelectionMenu] Switched to weapon from Slot {slotIndex + 1}: {_currentWeapon}");
		}
		else
		{
			GD.Print($"[WeaponSelectionMenu] Slot {slotIndex + 1} is empty!");
		}
	}
	
	private string GetWeaponShortName(string fullName)
	{
		// Checks run in order and the first match wins, so Healing Laser and Damage Laser both
		// become LSR and look the same on a slot button.
		if (fullName.Contains("Laser")) return "LSR";
		if (fullName.Contains("Beam")) return "BEAM";
		if (fullName.Contains("Blades")) return "BLD";
		if (fullName.Contains("Rifle")) return "RFL";
		if (fullName.Contains("Blasters")) return "BLST";
		if (fullName.Contains("Shield")) return "SHLD";
		// A name matching no keyword keeps its first three characters, so Cannon gives Can, while
		// a name shorter than three characters is kept whole.
		return fullName.Substring(0, Math.Min(3, fullName.Length));
	}
}
