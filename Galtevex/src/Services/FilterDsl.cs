using System;
using System.Collections.Generic;
using System.Linq;

namespace Galtevex.Services;

// One stage of a filter chain: NAME(inner;param1;param2...).
public sealed record FilterStage(string Name, List<string> Params);

// Filter chains are nested stage calls around VALUE, e.g. CROP(GAIN(VALUE;2);-10;10).
public static class FilterDsl
{
    // Innermost stage first; null when the text is not a valid chain.
    public static List<FilterStage>? Parse(string? s)
    {
        var stages = new List<FilterStage>();
        // A null input is treated as empty text, which is not a valid chain.
        if (!ParseInto((s ?? "").Trim(), stages)) return null;
        return stages;
    }

    // Wraps VALUE with each stage in list order (first = innermost).
    public static string Serialize(IEnumerable<FilterStage> stages)
    {
        string expr = "VALUE";
        // Each stage wraps the expression built so far, e.g. [GAIN(2), CROP(-10;10)] gives
        // CROP(GAIN(VALUE;2);-10;10).
        foreach (var st in stages)
            expr = st.Params.Count == 0
                ? st.Name + "(" + expr + ")"
                : $"{st.Name}({expr};{string.Join(";", st.Params)})";
        return expr;
    }

    static bool ParseInto(string s, List<FilterStage> stages)
    {
        s = s.Trim();
        if (s.Length == 0) return false;
        // A bare VALUE is a valid chain with zero stages and yields an empty list.
        if (s.Equals("VALUE", StringComparison.OrdinalIgnoreCase)) return true;
        int open = s.IndexOf('(');
        // Requires a non-empty name before '(' and a final ')'; the parentheses are not checked
        // for balance here.
        if (open <= 0 || !s.EndsWith(")")) return false;
        var name = s.Substring(0, open).Trim().ToUpperInvariant();
        var parts = SplitTop(s.Substring(open + 1, s.Length - open - 2), ';');
        if (parts.Count == 0) return false;
        // Recursing into the first argument before adding this stage makes the list run innermost
        // to outermost.
        if (!ParseInto(parts[0], stages)) return false;
        stages.Add(new FilterStage(name, parts.Skip(1).Select(x => x.Trim()).ToList()));
        return true;
    }

    // Splits at separators outside of parentheses.
    static List<string> SplitTop(string s, char sep)
    {
        var parts = new List<string>();
        int depth = 0;
        int start = 0;
        // Nested calls in parameters stay whole, e.g. "GAIN(VALUE;2);-10;10" splits into three
        // parts.
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == sep && depth == 0)
            {
                parts.Add(s.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(s.Substring(start));
        return parts;
    }
}
