/*
 * Maps a news category name to a fill and stroke brush pair for its badge. The table is built once
 * with a case-insensitive comparer, and TryGetColors trims the key before the lookup. A null or
 * unknown key returns false with null brushes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace BrataRen.Ui
{
    // Badge colours (fill, stroke) of the known news categories; the key
    // is matched trimmed and case-insensitively.
    public static class NewsCategories
    {
        public const string Event = "event";
        public const string Maintenance = "maintenance";
        public const string Update = "update";
        public const string Promo = "promo";
        public const string Urgent = "urgent";

        private static readonly Dictionary<string, Brush[]> Colors =
            new Dictionary<string, Brush[]>(StringComparer.OrdinalIgnoreCase)
            {
                { Event, Pair("#4D6428", "#8FBE4B") },
                { Maintenance, Pair("#88670D", "#D0A449") },
                { Update, Pair("#015690", "#2B82CF") },
                { Promo, Pair("#7A4B86", "#B25CA6") },
                { Urgent, Pair("#861B0B", "#C4392A") }
            };

        public static bool TryGetColors(string key, out Brush fill, out Brush stroke)
        {
            Brush[] pair;
            // Example: " Promo " and "PROMO" both find the promo pair, after trimming and through
            // the ignore-case comparer.
            if (key != null && Colors.TryGetValue(key.Trim(), out pair))
            {
                fill = pair[0];
                stroke = pair[1];
                return true;
            }
            fill = null;
            stroke = null;
            return false;
        }

        private static Brush[] Pair(string fill, string stroke)
        {
            // Index 0 is the fill and index 1 the stroke, as TryGetColors reads them.
            return new[] { Frozen(fill), Frozen(stroke) };
        }

        private static Brush Frozen(string hex)
        {
            // Frozen brushes are immutable, so one instance can be shared by every row that shows
            // the category.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
