/*
 * Makes a control draggable, sending its skill name as drag data with a text label preview.
 */
using Godot;

public partial class DraggableSkillControl : Control
{
    public string SkillName;
    
    public override Variant _GetDragData(Vector2 atPosition)
    {
        var preview = new Label();
        preview.Text = SkillName;
        SetDragPreview(preview);
        return SkillName; 
    }
}
