/*
 * Gives a placeholder screen a back button whose Pressed signal switches the scene to
 * scenes/home.tscn.
 */
using Godot;

public partial class UnderConstruction : Control
{
    private Button _backButton;

    public override void _Ready()
    {
        _backButton = GetNode<Button>("CenterContainer/VBoxContainer/BackButton");
        _backButton.Pressed += OnBackPressed;
    }

    private void OnBackPressed()
    {
        GetTree().ChangeSceneToFile("res://scenes/home.tscn");
    }
}
