using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

public partial class CombatMenu : PanelContainer
{
    [Signal] public delegate void OnCloseEventHandler();

    private VBoxContainer _skillListContainer;
    private Label _totalPointsLabel;

    /// <summary>
    /// Keyed by skill name. Each entry also holds its row's count label, so UpdateUI can refresh it
    /// without searching the tree.
    /// </summary>
    private Dictionary<string, SkillData> _skills = new Dictionary<string, SkillData>();
    /// <summary>
    /// Starting pool when no save file exists. A successful load overwrites it.
    /// </summary>
    private int _availablePoints = 10;
    private const int MAX_SKILL_LEVEL = 10;

    /// <summary>
    /// Maps an action name such as "JUMP" to the skill name assigned to it. It is saved exactly as
    /// stored.
    /// </summary>
    private Dictionary<string, string> _actionMappings = new Dictionary<string, string>();

    private SkillActionButton _jumpButton, _boostButton, _crouchButton, _fireButton, _dashButton, _lassoButton;

    public override void _Ready()
    {
        GD.Print("[CombatMenu] _Ready called");
        AddToGroup("combat_menu");
        _skillListContainer = GetNode<VBoxContainer>("MarginContainer/VBox/ScrollContainer/SkillList");
        _totalPointsLabel = GetNode<Label>("MarginContainer/VBox/Header/TotalPointsLabel");

        _jumpButton = SetupActionButton("MarginContainer/VBox/ActionButtons/JumpButton", "JUMP");
        _boostButton = SetupActionButton("MarginContainer/VBox/ActionButtons/BoostButton", "BOOST");
        _crouchButton = SetupActionButton("MarginContainer/VBox/ActionButtons/CrouchButton", "CROUCH");
        _fireButton = SetupActionButton("MarginContainer/VBox/ActionButtons/FireButton", "FIRE");
        _dashButton = SetupActionButton("MarginContainer/VBox/ActionButtons/DashButton", "DASH");
        _lassoButton = SetupActionButton("MarginContainer/VBox/ActionButtons/LassoButton", "LASSO");

        GetNode<Button>("MarginContainer/VBox/Header/CloseButton").Pressed += () => EmitSignal(SignalName.OnClose);
        GetNode<Button>("MarginContainer/VBox/Header/ResetAllButton").Pressed += ResetAllSkills;

        // Runs after the action buttons are set up, because loading writes mapped skill names onto
        // them.
        InitializeSkills();
        UpdateUI();
    }

    /// <summary>
    /// Resolves the button and tags it with its action name. On each assignment it stores action to
    /// skill, replacing any earlier skill for that action, then saves.
    /// </summary>
    private SkillActionButton SetupActionButton(string path, string actionName)
    {
        var btn = GetNode<SkillActionButton>(path);
        btn.ActionName = actionName;
        btn.OnSkillAssigned += (an, sn) => {
            _actionMappings[an] = sn;
            SaveCombatData();
        };
        return btn;
    }

    private void InitializeSkills()
    {
        GD.Print("[CombatMenu] Initializing skills...");
        // An exception while building rows or loading is logged and swallowed. Any rows added
        // before it stay in place.
        try
        {
            AddSkill("Leap Slam");
            AddSkill("Black Hole");
            AddSkill("Pulse Step");
            AddSkill("White Nova");
            AddSkill("Shockwave");

            GD.Print("[CombatMenu] Skills added. Calling LoadCombatData...");
            // Runs after all rows exist, because LoadCombatData applies levels only to names
            // already in _skills. Saved names outside these five are dropped.
            LoadCombatData();
        }
        catch (Exception e)
        {
            GD.PrintErr($"[CombatMenu] Error in InitializeSkills: {e.Message}\n{e.StackTrace}");
        }
    }

    /// <summary>
    /// Each button's closure captures skillName, so all three row buttons act on this skill by name
    /// rather than by row index.
    /// </summary>
    private void AddSkill(string skillName)
    {
        var row = new HBoxContainer();
        row.Name = skillName; // Explicitly set the name
        
        var label = new Label { Text = skillName, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Pass lets mouse input on the name label continue up to the row.
        label.MouseFilter = Control.MouseFilterEnum.Pass;
        row.AddChild(label);

        var minusBtn = new Button { Text = "-", CustomMinimumSize = new Vector2(30, 0) };
        minusBtn.Pressed += () => ModifySkillPoints(skillName, -1);
        row.AddChild(minusBtn);

        var pointsLabel = new Label { Text = "0", CustomMinimumSize = new Vector2(30, 0), HorizontalAlignment = HorizontalAlignment.Center };
        row.AddChild(pointsLabel);

        var plusBtn = new Button { Text = "+", CustomMinimumSize = new Vector2(30, 0) };
        plusBtn.Pressed += () => ModifySkillPoints(skillName, 1);
        row.AddChild(plusBtn);

        var resetBtn = new Button { Text = "↺" };
        resetBtn.Pressed += () => ResetSkill(skillName);
        row.AddChild(resetBtn);

        _skillListContainer.AddChild(row);

        // Every level starts at 0 here and is filled in later by LoadCombatData.
        _skills[skillName] = new SkillData { Name = skillName, Points = 0, PointsLabel = pointsLabel };
        
        var draggable = new DraggableSkillControl { SkillName = skillName, CustomMinimumSize = new Vector2(30, 30), TooltipText = "Drag to assign" };
        var draggableLabel = new Label { Text = "::" };
        draggable.AddChild(draggableLabel);
        row.AddChild(draggable);
        // The handle is added last but moved to index 0, so it appears before the name label.
        row.MoveChild(draggable, 0);
    }

    /// <summary>
    /// Only the sign of delta matters: one point moves per call, so a delta of -5 still returns one
    /// point. Example: pool 2 and skill 3, then plus, gives pool 1 and skill 4. A refresh and a
    /// save happen even when no point moved.
    /// </summary>
    private void ModifySkillPoints(string skillName, int delta)
    {
        if (!_skills.ContainsKey(skillName)) return;
        var skill = _skills[skillName];

        if (delta > 0)
        {
            if (_availablePoints > 0)
            {
                skill.Points++;
                _availablePoints--;
            }
        }
        else
        {
            if (skill.Points > 0)
            {
                skill.Points--;
                _availablePoints++;
            }
        }
        UpdateUI();
        SaveCombatData();
    }

    /// <summary>
    /// Adds amount to the pool with no range check. It then refreshes the labels, saves and logs
    /// the new total.
    /// </summary>
    public void AddFreeSkillPoints(int amount)
    {
        _availablePoints += amount;
        UpdateUI();
        SaveCombatData();
        GD.Print($"[CombatMenu] Awarded {amount} skill point(s). Total available: {_availablePoints}");
    }

    private void ResetSkill(string skillName)
    {
        if (!_skills.ContainsKey(skillName)) return;
        var skill = _skills[skillName];
        // Returns every point of the skill to the pool. Example: pool 4 and skill 3 become pool 7
        // and skill 0.
        _availablePoints += skill.Points;
        skill.Points = 0;
        UpdateUI();
        SaveCombatData();
    }

    private void ResetAllSkills()
    {
        foreach (var skill in _skills.Values)
        {
            _availablePoints += skill.Points;
            skill.Points = 0;
        }
        UpdateUI();
        SaveCombatData();
    }

    /// <summary>
    /// Refreshes only the pool and count labels. Action button text is set separately in
    /// UpdateActionButton.
    /// </summary>
    private void UpdateUI()
    {
        _totalPointsLabel.Text = $"Available Points: {_availablePoints}";
        foreach (var skill in _skills.Values)
        {
            skill.PointsLabel.Text = skill.Points.ToString();
        }
    }

    /// <summary>
    /// SkillLevels is a fresh dictionary built from _skills. ActionMappings is the live dictionary
    /// itself.
    /// </summary>
    private void SaveCombatData()
    {
        var data = new CombatSaveData
        {
            AvailablePoints = _availablePoints,
            SkillLevels = _skills.ToDictionary(k => k.Key, v => v.Value.Points),
            ActionMappings = _actionMappings
        };
        try
        {
            string json = JsonSerializer.Serialize(data);
            // Write mode replaces the whole file on each save.
            using (var file = FileAccess.Open("user://combat.json", FileAccess.ModeFlags.Write))
            {
                file.StoreString(json);
            }
            // Players are asked to reload only after the write completes. A failed save skips it.
            ReloadPlayerSkills();
        }
        catch (Exception e)
        {
            GD.PrintErr($"[CombatMenu] Failed to save data: {e.Message}");
        }
    }

    private void ReloadPlayerSkills()
    {
        // Nodes in the group that are not Player are skipped.
        var players = GetTree().GetNodesInGroup("player");
        foreach (var p in players)
        {
            if (p is Player player)
            {
                player.ReloadCombatSkills();
            }
        }
    }

    private void LoadCombatData()
    {
        // Without a file the defaults stay: a pool of 10, all levels zero, no mappings.
        if (!FileAccess.FileExists("user://combat.json")) return;
        // Opening and reading sit outside the try, so only parsing and applying the data are
        // guarded.
        using var file = FileAccess.Open("user://combat.json", FileAccess.ModeFlags.Read);
        string json = file.GetAsText();
        try
        {
            var data = JsonSerializer.Deserialize<CombatSaveData>(json);
            if (data == null) return;

            // The saved pool is taken as-is, not recomputed from the levels.
            _availablePoints = data.AvailablePoints;
            if (data.SkillLevels != null)
            {
                foreach (var kvp in data.SkillLevels)
                {
                    if (_skills.ContainsKey(kvp.Key))
                    {
                        _skills[kvp.Key].Points = kvp.Value;
                    }
                }
            }
            if (data.ActionMappings != null)
            {
                // Replaces the whole dictionary, so later assignments are added to the loaded
                // mappings.
                _actionMappings = data.ActionMappings;
                UpdateActionButton(_jumpButton, "JUMP");
                UpdateActionButton(_boostButton, "BOOST");
                UpdateActionButton(_crouchButton, "CROUCH");
                UpdateActionButton(_fireButton, "FIRE");
                UpdateActionButton(_dashButton, "DASH");
                UpdateActionButton(_lassoButton, "LASSO");
            }
            UpdateUI();
        }
        catch (Exception e)
        {
            GD.PrintErr($"[CombatMenu] Failed to load data: {e.Message}");
        }
    }

    /// <summary>
    /// Label is the action name, a newline, then the skill name. Unmapped actions keep their
    /// current text.
    /// </summary>
    private void UpdateActionButton(SkillActionButton btn, string actionName)
    {
        if (_actionMappings.ContainsKey(actionName))
        {
            btn.Text = $"{actionName}\n{_actionMappings[actionName]}";
        }
    }

    /// <summary>
    /// Mutable entry held by reference in _skills. Changing Points is enough for UpdateUI and
    /// SaveCombatData to see the change.
    /// </summary>
    private class SkillData
    {
        public string Name;
        public int Points;
        public Label PointsLabel;
    }

    /// <summary>
    /// Public with settable properties so System.Text.Json can read and write it. The property
    /// names become the JSON keys.
    /// </summary>
    public class CombatSaveData
    {
        public int AvailablePoints { get; set; }
        public Dictionary<string, int> SkillLevels { get; set; }
        public Dictionary<string, string> ActionMappings { get; set; }
    }
}
