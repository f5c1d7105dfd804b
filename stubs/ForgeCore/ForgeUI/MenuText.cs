// Stand-in for the framework mod's ForgeUI.MenuText: tints a piece of menu text in one of the
// menu's tones, as rich-text colour tags the game's text fields read. The framework cannot be had
// here.
namespace ForgeUI;

public enum MenuTone { Muted, Amber }

public static class MenuText
{
    public static string Tint(string text, MenuTone tone) =>
        tone == MenuTone.Muted ? $"<color=#8c8c8c>{text}</color>" : $"<color=#ffb400>{text}</color>";
}
