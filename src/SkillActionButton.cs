/*
 * Lets a button take a dragged string as a skill name, show it under the button's action name, and
 * emit a signal carrying both names for listeners.
 */
using Godot;

public partial class SkillActionButton : Button
{
    [Export] public string ActionName;

    [Signal] public delegate void OnSkillAssignedEventHandler(string actionName, string skillName);

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Only string payloads are accepted, so _DropData can read the data as a string.
        return data.Obj is string;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var skillName = data.As<string>();
        
        Text = ActionName + "\n" + skillName;
        GD.Print("[CombatMenu] Assigned " + skillName + " to " + ActionName);

        EmitSignal(SignalName.OnSkillAssigned, ActionName, skillName);
    }
}
