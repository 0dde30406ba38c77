using KingsValley1.Bootstrap;

namespace KingsValley1.Desktop;

/// <summary>The help pages and which one is open.</summary>
internal sealed class HelpBook
{
    public static HelpPage[] Pages { get; } =
        [HelpPage.GoalAndControls, HelpPage.Items, HelpPage.DangersAndDoors, HelpPage.RemakeAndRom];

    /// <summary>Every page but the last is about the game; the last is about this program.</summary>
    public static bool IsGamePage(HelpPage page) => page != HelpPage.RemakeAndRom;

    public static string Title(HelpPage page) => page switch
    {
        HelpPage.GoalAndControls => "GOAL AND CONTROLS",
        HelpPage.Items => "GEMS AND TOOLS",
        HelpPage.DangersAndDoors => "DANGERS AND DOORS",
        _ => "THE REMAKE AND YOUR ROM",
    };

    public HelpPage Page { get; private set; } = Pages[0];
    public bool IsOpen { get; private set; }

    public void Open(HelpPage page)
    {
        Page = page;
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    /// <summary>Turns through the pages, wrapping at either end.</summary>
    public void Turn(int delta)
    {
        int index = Array.IndexOf(Pages, Page);
        Page = Pages[((index + delta) % Pages.Length + Pages.Length) % Pages.Length];
    }

    /// <summary>Goes to the next page, and closes the book after the last.</summary>
    public void Advance()
    {
        if (Array.IndexOf(Pages, Page) == Pages.Length - 1) Close();
        else Turn(1);
    }
}
