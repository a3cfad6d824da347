using System;

namespace SolvaRo.Setup
{
    /// <summary>Semantic-version order: numeric parts, a pre-release below its release, build metadata ignored.</summary>
    static class SemVer
    {
        public static int Compare(string a, string b)
        {
            string[] x = Split(a), y = Split(b);
            var cmp = Parts(x[0], y[0], true);
            if (cmp != 0) return cmp;
            // A version with no pre-release part is above any with one.
            if (x[1] == null || y[1] == null) return (x[1] == null ? 1 : 0) - (y[1] == null ? 1 : 0);
            return Parts(x[1], y[1], false);
        }

        /// <summary>Release and pre-release, with the build metadata dropped.</summary>
        private static string[] Split(string v)
        {
            v = (v ?? "").Trim().Split('+')[0];
            var dash = v.IndexOf('-');
            return dash < 0 ? new[] { v, null } : new[] { v.Substring(0, dash), v.Substring(dash + 1) };
        }

        /// <summary>Dot-separated identifiers in turn: numbers by value and below words, words by ordinal.</summary>
        private static int Parts(string a, string b, bool release)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // A missing release number counts as 0; a pre-release that runs out first is the lower.
                string p = i < x.Length ? x[i] : release ? "0" : null, q = i < y.Length ? y[i] : release ? "0" : null;
                if (p == null || q == null) return p == null ? -1 : 1;
                long m, n;
                bool pn = long.TryParse(p, out m), qn = long.TryParse(q, out n);
                var cmp = pn && qn ? m.CompareTo(n) : pn != qn ? (pn ? -1 : 1) : string.CompareOrdinal(p, q);
                if (cmp != 0) return Math.Sign(cmp);
            }
            return 0;
        }
    }
}
