using System.Globalization;
using System.Text.RegularExpressions;

namespace WallAssembly.Core.Units;

/// <summary>Imperial inch parsing and formatting.</summary>
public static class Inches
{
    /// <summary>Parses imperial text — <c>1'-8"</c>, <c>1 1/2"</c>, <c>3/8</c>, <c>4.5</c>, optionally a suffix of <c>"</c>/<c>in</c>/<c>inch</c>/<c>inches</c>. Returns false instead of throwing.</summary>
    public static bool TryParse(string? text, out double inches)
    {
        // Cleared first so every false return leaves inches at zero.
        inches = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var m = Pattern.Match(text);
        if (!m.Success) return false;

        bool any = false;
        double value = 0, sign = 1;
        if (m.Groups["feet"].Success)
        {
            // The feet's minus sign covers the whole dimension: -1'-6" is -18, -0'-6" is -6.
            var feet = m.Groups["feet"].Value;
            if (feet.StartsWith('-')) sign = -1;
            value += 12 * double.Parse(feet.TrimStart('-'), CultureInfo.InvariantCulture);
            any = true;
        }
        if (m.Groups["whole"].Success)
        {
            value += double.Parse(m.Groups["whole"].Value, CultureInfo.InvariantCulture);
            any = true;
        }
        if (m.Groups["num"].Success)
        {
            double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
            // A zero denominator fails the parse rather than yielding infinity.
            if (den == 0) return false;
            value += double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
            any = true;
        }
        else if (m.Groups["dec"].Success)
        {
            value += double.Parse(m.Groups["dec"].Value, CultureInfo.InvariantCulture);
            any = true;
        }
        // The pattern lets every group be absent, so an input of only a unit such as "in" matches;
        // this rejects it.
        if (!any) return false;
        inches = sign * value;
        return true;
    }

    /// <summary>Formats to the nearest reduced fraction of <paramref name="denominator"/>: <c>1 9/16"</c>, else decimal.</summary>
    public static string Format(this double inches, int denominator = 16, bool mark = true)
    {
        string suffix = mark ? "\"" : "";
        // Example: 1.5625 with denominator 16 scales to 25, which is 1 whole and 9/16.
        double scaled = inches * denominator;
        double rounded = Math.Round(scaled);
        // Values that are not on the 1/denominator grid fall back to up to four decimal places.
        if (Math.Abs(scaled - rounded) > 1e-6)
            return inches.ToString("0.####", CultureInfo.InvariantCulture) + suffix;

        long n = (long)rounded;
        // The sign is taken off before splitting so that -1.5 gives "-1 1/2", not a negative whole
        // and fraction.
        string sign = n < 0 ? "-" : "";
        n = Math.Abs(n);
        long whole = n / denominator, rem = n % denominator;
        long den = denominator;
        // Halving only while both parts are even reduces 8/16 to 1/2; this fully reduces only
        // power-of-two denominators.
        while (rem > 0 && rem % 2 == 0 && den % 2 == 0) { rem /= 2; den /= 2; }
        if (rem == 0) return sign + whole.ToString(CultureInfo.InvariantCulture) + suffix;
        string frac = $"{rem}/{den}";
        return sign + (whole > 0 ? $"{whole} {frac}" : frac) + suffix;
    }

    /// <summary>
    /// Only feet may carry a minus sign, and the whole part is kept only when a fraction follows
    /// it.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(?:(?<feet>-?\d+(?:\.\d+)?)\s*'\s*-?\s*)?" +        // feet'-  (feet optional alone: "2'")
        @"(?:(?<whole>\d+(?:\.\d+)?)(?:\s+|\s*-\s*)(?=\d+\s*/))?" + // whole part before a fraction: "1 1/2", "1-1/2"
        @"(?:(?<num>\d+)\s*/\s*(?<den>\d+)|(?<dec>\d*\.?\d+))?" + // fraction or plain number
        @"\s*(?:""|in|inch|inches)?\s*$",                         // optional unit
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
