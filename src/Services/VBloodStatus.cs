using DragUI.Data;
using Unity.Mathematics;

namespace DragUI.Services;

/// <summary>A boss's respawn state; Unknown until the tracker has seen it.</summary>
internal enum HuntState { Unknown, NotDetected, Alive, Dead, Respawning, Due }

/// <summary>
/// One boss's respawn state as the tracker sees it - every field the screen, the
/// announcement and the alarm read, in one place.
/// </summary>
internal sealed class VBloodStatus
{
    public VBloodStatus(VBloodInfo info)
        => Info = info;

    /// <summary>The boss this row describes.</summary>
    public VBloodInfo Info { get; }
    /// <summary>The boss's current state.</summary>
    public HuntState State { get; set; }
    /// <summary>Whether <see cref="Position"/> holds a real position rather than the default.</summary>
    public bool HasPosition { get; set; }
    /// <summary>Where the boss is placed on the map.</summary>
    public float2 Position { get; set; }

    /// <summary>When it returns, or 0 when no time is known.</summary>
    public double RespawnAt { get; set; }
    /// <summary>True when <see cref="RespawnAt"/> is exact; false means an estimate.</summary>
    public bool RespawnExact { get; set; }
    /// <summary>Which <see cref="RespawnMemory"/> sources produced the estimate.</summary>
    public RespawnMemory.Source EstimateSource { get; set; }
    /// <summary>When it was last seen to die.</summary>
    public double DiedAt { get; set; }
    /// <summary>True when <see cref="DiedAt"/> is exact.</summary>
    public bool DiedAtExact { get; set; }

    /// <summary>Dead, whether or not a respawn time is known.</summary>
    public bool IsDead => State is HuntState.Dead or HuntState.Respawning;

    /// <summary>
    /// Only the death and respawn times are cleared here. State, position and EstimateSource are
    /// left as they are, so callers set State themselves.
    /// </summary>
    public void ClearDeath()
    {
        RespawnAt = 0;
        RespawnExact = false;
        DiedAt = 0;
        DiedAtExact = false;
    }
}
