/*
 * One window size the game offers, with a stable id that is what the game config stores. The
 * settings dialog lists these in a ComboBox, which shows each through ToString.
 */
using System.Globalization;

namespace BrataRen.Settings
{
    public sealed class GameResolution
    {
        public GameResolution(int id, int width, int height)
        {
            Id = id;
            Width = width;
            Height = height;
        }

        public int Id { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Example: "1280 × 720".
        /// </summary>
        public override string ToString()
        {
            return Width.ToString(CultureInfo.InvariantCulture) + " × " + Height.ToString(CultureInfo.InvariantCulture);
        }
    }
}
