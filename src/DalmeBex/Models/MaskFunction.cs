/*
 * Holds one mask kind with its parameters. IsApplicableTo matches it to a column category, and
 * ValidationErrors lazily yields a translatable message for each broken parameter of that kind.
 */
using DalmeBex.Localization;

namespace DalmeBex.Models;

/// <summary>A mask function with its parameters.</summary>
public sealed class MaskFunction
{
    public MaskFunctionType Type { get; set; }

    /// <summary>The padding of <see cref="MaskFunctionType.Partial"/>, or the text of <see cref="MaskFunctionType.Custom"/>.</summary>
    public string Padding { get; set; } = "XXXX";
    public int Prefix { get; set; }
    public int Suffix { get; set; }
    public decimal RandomStart { get; set; } = 1;
    public decimal RandomEnd { get; set; } = 100;

    public static MaskFunction Default() => new() { Type = MaskFunctionType.Default };

    /// <summary>E-mail, partial and custom masks need text; random needs a number; the default mask fits any column.</summary>
    public bool IsApplicableTo(ColumnDataCategory category) => Type switch
    {
        MaskFunctionType.Email or MaskFunctionType.Partial or MaskFunctionType.Custom => category == ColumnDataCategory.Text,
        MaskFunctionType.Random => category == ColumnDataCategory.Numeric,
        _ => true,
    };

    /// <summary>
    /// Runs lazily as an iterator and can yield several errors. A check only applies to its own
    /// Type, so a Custom mask with Prefix -1 yields nothing.
    /// </summary>
    public IEnumerable<TranslatableText> ValidationErrors()
    {
        if (Type == MaskFunctionType.Partial && Prefix < 0)
        {
            yield return new("Validation.NegativePrefix", "The prefix length cannot be negative.");
        }
        if (Type == MaskFunctionType.Partial && Suffix < 0)
        {
            yield return new("Validation.NegativeSuffix", "The suffix length cannot be negative.");
        }
        // Rejects both null and an empty Padding.
        if (Type == MaskFunctionType.Custom && string.IsNullOrEmpty(Padding))
        {
            yield return new("Validation.EmptyCustomText", "The replacement text cannot be empty.");
        }
        if (Type == MaskFunctionType.Random && RandomStart > RandomEnd)
        {
            // The two values fill {0} and {1}. Start 50 and end 10 give "The range start 50 is
            // above its end 10." An equal start and end pass.
            yield return new("Validation.RandomRange", "The range start {0} is above its end {1}.", RandomStart, RandomEnd);
        }
    }
}
