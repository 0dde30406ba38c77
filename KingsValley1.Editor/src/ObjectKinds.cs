using System.Collections.Immutable;

namespace KingsValley1.Editor;

public static class ObjectKinds
{
    /// <summary>The order in which the cartridge's stage data lists the kinds.</summary>
    public static readonly ImmutableArray<string> NativeOrder =
        ["mummy", "gem", "knife", "pickaxe", "rotatingDoor", "trapWall", "stair"];

    /// <summary>The disk's stage data has no stairs.</summary>
    private static readonly ImmutableArray<string> Expanded = NativeOrder.Remove("stair");

    public static ImmutableArray<string> For(LevelEdition edition) =>
        edition == LevelEdition.Cartridge ? NativeOrder : Expanded;
}
