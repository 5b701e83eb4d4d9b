// Replacement for the AvaTax client and service: filter, order and paging of the service's lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>
    /// Applies the filter form the callers build, "field eq 'text'" or "field eq number" clauses joined
    /// by "and" (field names as in the model, case-insensitive; '' is a quote inside text), then orderBy
    /// "field [ASC|DESC]" (an unknown field such as "id" of customers keeps the service's creation order),
    /// then skip and top (null or 0 = all).
    /// </summary>
    internal static class Query
    {
        static readonly Regex Clause = new Regex(@"^\s*(\w+)\s+eq\s+(?:'((?:[^']|'')*)'|(\S+))\s*$", RegexOptions.IgnoreCase);

        internal static FetchResult<T> Apply<T>(IEnumerable<T> items, string filter, int? top, int? skip, string orderBy)
        {
            var list = items.ToList();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                foreach (var part in Regex.Split(filter, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    var m = Clause.Match(part);
                    if (!m.Success)
                        throw new AvaTaxError("InvalidFilter", $"The filter '{filter}' is not understood near '{part}'.");
                    var prop = Property<T>(m.Groups[1].Value);
                    if (prop == null)
                        throw new AvaTaxError("InvalidFilter", $"The filter field '{m.Groups[1].Value}' does not exist.");
                    string value = m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : m.Groups[3].Value;
                    list = list.Where(x => string.Equals(Convert.ToString(prop.GetValue(x)), value, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                var words = orderBy.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var prop = Property<T>(words[0]);
                if (prop != null)
                {
                    bool desc = words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                    list = (desc ? list.OrderByDescending(x => prop.GetValue(x)) : list.OrderBy(x => prop.GetValue(x))).ToList();
                }
            }
            int count = list.Count;
            IEnumerable<T> page = list.Skip(skip ?? 0);
            if (top.HasValue && top.Value > 0) page = page.Take(top.Value);
            return new FetchResult<T> { count = count, value = page.ToList() };
        }

        static PropertyInfo Property<T>(string name) =>
            typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    }
}
