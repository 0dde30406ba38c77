using System.Numerics;

namespace KingsValley1.Bootstrap;

/// <summary>Stick auto-repeat for the menu overlays: hold the direction for
/// <see cref="FirstRepeat"/> frames, then repeat every <see cref="NextRepeat"/> frames.
/// <see cref="Pressed"/> is the one-shot edge for the current frame: the newly held direction
/// bits on the frame they are first held, then the held direction on each repeat frame. Pure
/// bit state; no thread or global state.</summary>
public sealed class StickRepeat
{
    /// <summary>
    /// With the direction first held at frame 0, repeats fire when the count reaches 22, 28, 34 and
    /// so on.
    /// </summary>
    public const int FirstRepeat=22, NextRepeat=6;

    /// <summary>The analog stick's menu dead zone as a stick length. <see cref="MenuDirection"/>
    /// compares the squared length (one multiply, no square root each frame) against its square,
    /// so rest noise below it never feeds stick auto-repeat.</summary>
    public const float MenuDeadZone=0.5f;

    int _held;
    int _frames;

    public int Pressed{get;private set;}
    public bool Up=>(Pressed&PadDirection.Up)!=0;
    public bool Down=>(Pressed&PadDirection.Down)!=0;
    public bool Left=>(Pressed&PadDirection.Left)!=0;
    public bool Right=>(Pressed&PadDirection.Right)!=0;

    /// <summary>Reduce the raw stick vector to one exact direction by the dead zone and the
    /// dominant axis (ties take the vertical axis); 0 when in the dead zone.</summary>
    public static int MenuDirection(float stickX,float stickY)
    {
        // A length of exactly MenuDeadZone counts as outside the dead zone.
        if(stickX*stickX+stickY*stickY<MenuDeadZone*MenuDeadZone)return 0;
        // Positive Y maps to bit 1 (Up). A tie such as (0.4, -0.4) takes the vertical axis and
        // gives Down (2).
        return MathF.Abs(stickY)>=MathF.Abs(stickX)?(stickY>0?PadDirection.Up:PadDirection.Down):(stickX>0?PadDirection.Right:PadDirection.Left);
    }

    public void Step(int direction)
    {
        if(direction!=_held)
        {
            // Only newly added bits fire. Dropping a direction, such as 3 to 1, gives Pressed 0
            // and restarts the count.
            Pressed=direction&~_held;
            _held=direction;
            _frames=0;
            return;
        }
        _frames++;
        // Zero never repeats, so a released stick stays silent.
        bool repeat=direction!=0&&_frames>=FirstRepeat&&(_frames-FirstRepeat)%NextRepeat==0;
        Pressed=repeat?direction:0;
    }
}
