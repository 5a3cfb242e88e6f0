using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Evtavan.Plans.Helpers;

/// <summary>
/// Checked state for a radio-style binding: true when the value's text equals the parameter,
/// ignoring case. A null value with no string parameter compares null to null and reads as true.
/// </summary>
public class StringMatchConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter as string, StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? parameter as string ?? "" : Binding.DoNothing;
}

/// <summary>Maps a unit string to an accent-dot brush.
/// Linear units → blue, area units → green, count units → orange, unknown/blank → gray.</summary>
public class UnitToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Linear = new(Color.FromRgb(0x2c, 0x7d, 0xc8));
    private static readonly SolidColorBrush Area = new(Color.FromRgb(0x1a, 0x8f, 0x4f));
    private static readonly SolidColorBrush Count = new(Color.FromRgb(0xc2, 0x6d, 0x0c));
    private static readonly SolidColorBrush Other = new(Color.FromRgb(0x6b, 0x72, 0x80));

    static UnitToBrushConverter()
    {
        // Frozen so the shared brushes can be used from any thread.
        Linear.Freeze(); Area.Freeze(); Count.Freeze(); Other.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-string input becomes empty and falls to gray. Trimming and lowercasing let "
        // SF " match "sf".
        var u = (value as string ?? "").Trim().ToLowerInvariant();
        return u switch
        {
            "ft" or "in" or "yd" or "cm" or "mm" or "lf" or "m" or "lin ft" => Linear,
            "sf" or "si" or "sy" or "sm" or "scm" or "smm" => Area,
            "ct" or "ea" or "each" or "count" => Count,
            _ => Other
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Truncates an absolute path in the middle, preserving the drive/UNC root and the
/// filename, so a deep path reads as <c>X:\Plans\…\Level 2\S-201.pdf</c> instead of being
/// clipped at the right. Returns the original string when it already fits within
/// <c>ConverterParameter</c> characters (default 60). The ellipsis sits at a folder
/// boundary — never mid-component — so it still reads like a path, and the binding keeps its
/// full value so the un-truncated path remains available to a tooltip elsewhere.</summary>
public class PathMiddleEllipsisConverter : IValueConverter
{
    private const char Ellipsis = '…';

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || path.Length == 0) return string.Empty;
        var maxLen = 60;
        // The parameter replaces the default of 60 only when it parses as an invariant integer
        // above 4. Anything else is ignored.
        if (parameter is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) && p > 4) maxLen = p;
        if (path.Length <= maxLen) return path;

        // UNC root (\\server\share) is preserved verbatim; other prefixes (drive root, /abs) are
        // re-prepended uniformly via the separator we detect below.
        var unc = path.StartsWith(@"\\");
        var budget = unc ? maxLen - 2 : maxLen;  // segments only; the UNC marker isn't counted

        // The rebuilt path uses a single separator: a backslash if any appears, otherwise a
        // forward slash. Mixed paths therefore come back with backslashes only.
        var sep = path.IndexOf('\\') >= 0 ? '\\' : '/';
        var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // With maxLen 60, a path with fewer than three segments becomes its first 59 characters
        // plus the ellipsis.
        if (parts.Length < 3)
        {
            // Too few segments to elide meaningfully — head-truncate.
            return path[..Math.Max(1, maxLen - 1)] + Ellipsis;
        }

        // Greedily grow tail and head alternately, starting with the tail, until adding the
        // next segment would exceed the budget. The filename is always the first tail segment so it
        // is never elided — the most identifying part of a path stays visible.
        var head = new List<string> { parts[0] };
        var tail = new List<string> { parts[^1] };
        // For "X:" and "S-201.pdf" this starts at 2 + 1 + 9 + 3 = 15.
        var used = parts[0].Length + 1 + parts[^1].Length + 3; // +1 sep, +3 for "…" plus a separator each side
        var hi = 1;                  // next head candidate index
        var ti = parts.Length - 2;     // next tail candidate index (last is already in tail)
        var growTail = true;
        while (hi <= ti)
        {
            var candidate = growTail ? parts[ti] : parts[hi];
            var nextUsed = used + candidate.Length + 1;
            // When one segment doesn't fit, growth stops on both sides, even if a shorter segment
            // on the other side would still fit.
            if (nextUsed > budget) break;
            used = nextUsed;
            if (growTail) { tail.Insert(0, parts[ti]); ti--; }
            else          { head.Add(parts[hi]); hi++; }
            growTail = !growTail;
        }

        // hi passing ti means every middle segment was taken, so nothing is left to replace with
        // the ellipsis.
        if (hi > ti)
        {
            // No middle to elide (everything fit) — defensive; the early return at the top
            // already handles the simple case, but a weird separator mix could land here.
            return path[..Math.Max(1, maxLen - 1)] + Ellipsis;
        }

        var sb = new StringBuilder(maxLen + 2);
        if (unc) sb.Append(@"\\");
        sb.Append(string.Join(sep, head));
        sb.Append(sep);
        sb.Append(Ellipsis);
        sb.Append(sep);
        sb.Append(string.Join(sep, tail));
        return sb.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
