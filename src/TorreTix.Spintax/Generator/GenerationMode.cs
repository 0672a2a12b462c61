namespace TorreTix.Spintax.Generator;

/// <summary>Controls the strategy used to generate spintax variants.</summary>
public enum GenerationMode
{
    /// <summary>Each option has equal probability of being selected.</summary>
    Random,

    /// <summary>Options are selected in round-robin order per spin group.</summary>
    Sequential,

    /// <summary>Every emitted variant is unique (no repeats).</summary>
    UniqueRandom,

    /// <summary>Every possible combination is generated exactly once.</summary>
    Exhaustive,

    /// <summary>Deterministic generation with a supplied seed.</summary>
    SeededRandom,

    /// <summary>Selection respects WeightPercent values.</summary>
    Weighted,

    /// <summary>Chooses options to maximize diversity from previous outputs.</summary>
    MaxDiversity,
}
