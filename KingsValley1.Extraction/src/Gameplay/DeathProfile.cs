/*
 * Builds measured death data for a recognised cartridge image and runs the player's lives from it.
 * DeathProfile.FromCartridge reads five things from the image: starting lives, four contact bytes,
 * a tone stream whose length sets the death-music wait, and nine game-over tile bytes.
 * PlayerContactRules uses the contact bytes to test a player/mummy overlap. PlayerLifeCycle counts
 * the music down after TryDie, then either stops in GameOver or runs a 32-column wipe that spends
 * one reserve and returns to Alive. Transitions and reserve changes outside Restore increment
 * Version, and Capture/Restore copy the five life fields together.
 */
namespace KingsValley1.Extraction.Gameplay;

using System.Linq;
using KingsValley1.Extraction.Stages;

/// <summary>Steady hitbox proven by live player/mummy/corpse overlays.</summary>
public sealed record PlayerContactRules(
    PickupRules Bounds)
{
    public bool Touches(
        int playerX,
        int playerY,
        int playerStatus,
        int mummyX,
        int mummyY,
        int mummyStatus)
    {
        // The uint cast makes a negative status count as above 3, so only statuses 0–3 and 7 can
        // touch. Both X values must also share the same 256-pixel block: player 300 and mummy 520
        // give 1 and 2 and never touch.
        if ((uint)mummyStatus > 3 && mummyStatus != 7 ||
            playerX / 256 != mummyX / 256)
        {
            return false;
        }
        // Status 3 on either side only touches a partner that is also in status 3.
        if (playerStatus == 3 || mummyStatus == 3)
        {
            if (playerStatus != mummyStatus)
            {
                return false;
            }
        }
        // Within the shared block only the low eight bits of X are compared, together with raw Y,
        // by the PickupRules box test.
        return Bounds.Touches(playerX & 255, playerY, mummyX & 255, mummyY);
    }
}

/// <summary>Measured death constants and native tone timing.</summary>
public sealed record DeathProfile(
    int InitialLives,
    PlayerContactRules Contact,
    int MusicTicks,
    byte[] GameOverTiles)
{
    public static DeathProfile FromCartridge(byte[] image)
    {
        // The image is accepted only when its SHA-1 matches one of four listed digests; any other
        // image throws before a byte is read.
        var identity = CartridgeInspector.Inspect(image).Sha1;
        var supported = identity is
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or
            "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or
            "a4383f789482a9e868a9f136aa722129673c2a81" or
            "bbbb29b2b4e627e874107faed8445843380b0414";
        if (!supported)
        {
            throw new InvalidDataException(
                "No measured death profile exists for this cartridge.");
        }
        // Three of the four digests use the later offsets for the contact bytes and the tone
        // stream; the fourth uses the earlier ones.
        var revised = identity is
            "dda0d1bf4da8b159d08add8b7f4dc75da3e6e242" or
            "43dc3911b9a336bb7b17bdbe6e48464e01f2c425" or
            "a4383f789482a9e868a9f136aa722129673c2a81";
        // Offsets are written as addresses and rebased by subtracting 0x4000, so 0x5CF6 reads
        // image indices 0x1CF6–0x1CF9.
        var rules = image.AsSpan(
            (revised ? 0x5CF6 : 0x5CD2) - 0x4000,
            4);
        // Lives (byte 0x323) and game-over tiles (nine bytes at 0x7F4) come from the same indices
        // for every accepted image. The tone span runs to the end of the image, and the reader
        // stops at its terminator.
        return new(
            image[0x323],
            new(
                new(rules[0], rules[1], rules[2], rules[3])),
            ReadToneDuration(image.AsSpan((revised ? 0x7DCE : 0x7DCF) - 0x4000)),
            image.AsSpan(0x7F4, 9).ToArray());
    }

    /// <summary>
    /// Sums note lengths, starting the total at 1. A 0x2n prefix sets the gate to n (1–15) for this
    /// and later notes, and each note is one byte plus one skipped byte. Example: 21 40 00 22 30 00
    /// FF gives 1+1+2 = 4.
    /// </summary>
    public static int ReadToneDuration(ReadOnlySpan<byte> stream)
    {
        var offset = 0;
        var gate = 1;
        var ticks = 1;
        while (offset < stream.Length)
        {
            var command = stream[offset++];
            if (command == 0xFF)
            {
                return ticks;
            }
            if (command == 0xFE)
            {
                throw new InvalidDataException(
                    "Loop commands are unsupported in the finite death timing stream.");
            }
            if ((command & 0xF0) == 0x20)
            {
                gate = command & 15;
                if (gate == 0 || offset >= stream.Length)
                {
                    throw new InvalidDataException(
                        "Invalid death note duration.");
                }
                command = stream[offset++];
            }
            // After any prefix, a note byte of 0xFE/0xFF, a 0x1n byte, or a note with no following
            // byte is rejected, so a prefix cannot lead straight into the terminator.
            if (command >= 0xFE || (command & 0xF0) == 0x10 ||
                offset >= stream.Length)
            {
                throw new InvalidDataException(
                    "Invalid or truncated tonal death stream.");
            }
            // Skips the note's following byte; its value never affects the count.
            offset++;
            ticks += gate;
        }
        // An empty span or one with no 0xFF also ends here.
        throw new InvalidDataException(
            "Death timing stream has no terminator.");
    }
}

/// <summary>Native death music, started-scroll withering and normal redress.</summary>
public sealed class PlayerLifeCycle
{
    private readonly DeathProfile _profile;
    public PlayerLifeCycle(DeathProfile profile)
    {
        _profile = profile;
        // Reserves count lives beyond the one in play, so a profile with 3 starting lives begins
        // with 2.
        Reserves = _profile.InitialLives - 1;
    }

    public PlayerLifeState State { get; private set; }
    public int Reserves { get; private set; }
    public int MusicRemaining { get; private set; }
    public int WipeColumns { get; private set; }
    public int Version { get; private set; }
    /// <summary>
    /// Actors are hidden only while a wipe has drawn at least one column.
    /// </summary>
    public bool ActorsVisible =>
        State != PlayerLifeState.Wiping || WipeColumns == 0;

    public LifeSnapshot Capture() => new(
            State,
            Reserves,
            MusicRemaining,
            WipeColumns,
            Version);

    public void Restore(LifeSnapshot s)
    {
        State = s.State;
        Reserves = s.Reserves;
        MusicRemaining = s.MusicRemaining;
        WipeColumns = s.WipeColumns;
        Version = s.Version;
    }

    public void AwardExtraLife()
    {
        // Wraps like a byte, so 255 reserves become 0.
        Reserves = (Reserves + 1) & 0xFF;
        Version++;
    }

    /// <summary>Restores the game-start allowance without reporting an award.</summary>
    public void RestoreReserves(int reserves)
    {
        // Unlike the award paths, this clamps to 0–99 and cancels any death music or wipe in
        // progress.
        Reserves = Math.Clamp(reserves, 0, 99);
        State = PlayerLifeState.Alive;
        WipeColumns = 0;
        MusicRemaining = 0;
        Version++;
    }

    /// <summary>Native exit: award one life and start the 32-column vertical wipe.</summary>
    public void BeginStageClearWipe()
    {
        // Step spends a reserve when the wipe ends, so the net reserve change across a stage-clear
        // wipe is zero.
        Reserves = (Reserves + 1) & 0xFF;
        State = PlayerLifeState.Wiping;
        WipeColumns = 0;
        MusicRemaining = 0;
        Version++;
    }

    public bool TryDie()
    {
        // Only a living player can die, so contact during the music or the wipe is ignored.
        if (State != PlayerLifeState.Alive)
        {
            return false;
        }
        State = PlayerLifeState.WaitingForDeathMusic;
        MusicRemaining = _profile.MusicTicks;
        WipeColumns = 0;
        Version++;
        return true;
    }

    /// <summary>Advances one native tick; true once respawn placement begins.</summary>
    public bool Step()
    {
        switch (State)
        {
            case PlayerLifeState.WaitingForDeathMusic:
            {
                // The state changes on the Step where the count reaches 0: MusicTicks 4 ends on
                // the fourth Step after TryDie. With no reserves left, the cycle stops in
                // GameOver, which Step leaves untouched.
                if (--MusicRemaining == 0)
                {
                    State = Reserves == 0
                        ? PlayerLifeState.GameOver
                        : PlayerLifeState.Wiping;
                    Version++;
                }
                break;
            }
            case PlayerLifeState.Wiping:
            {
                Version++;
                // Columns climb from 1 to 32 over 32 ticks. The 33rd Wiping tick spends a reserve,
                // clears the columns and returns true for respawn placement.
                if (WipeColumns < 32)
                {
                    WipeColumns++;
                }
                else
                {
                    Reserves = Reserves - 1;
                    WipeColumns = 0;
                    State = PlayerLifeState.Alive;
                    return true;
                }
                break;
            }
        }
        return false;
    }
}
