/*
 * Compares dotted numeric version strings segment by segment and treats missing trailing segments
 * as zero, so "1.2" equals "1.2.0". IsValid reports whether Parse accepts a string.
 */
namespace RalbeTec.Services;

public static class SemanticVersionComparer
{
    /// <summary>
    /// Invalid input makes Parse throw FormatException. Example: "1.10" against "1.9" compares 10
    /// with 9 at the second segment and returns a positive value.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        var leftParts = Parse(left);
        var rightParts = Parse(right);
        var count = Math.Max(leftParts.Length, rightParts.Length);

        for (var i = 0; i < count; i++)
        {
            var l = i < leftParts.Length ? leftParts[i] : 0;
            var r = i < rightParts.Length ? rightParts[i] : 0;

            if (l != r)
                return l.CompareTo(r);
        }

        return 0;
    }

    public static bool IsValid(string? version)
    {
        try
        {
            Parse(version);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static int[] Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            throw new FormatException("Version is required.");

        // Empty segments are dropped and whitespace is trimmed, so "1..2" parses as [1, 2]. At
        // least two segments are still required, and negative or non-integer segments are
        // rejected.
        var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
            throw new FormatException("Version must contain at least major and minor segments.");

        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out result[i]) || result[i] < 0)
                throw new FormatException($"Invalid version segment '{parts[i]}'.");
        }

        return result;
    }
}
