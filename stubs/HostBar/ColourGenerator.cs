// Stand-in for the host bar program's colour helper: the shades an item paints with, derived
// from the colour of the place it is shared in.
using System.Drawing;

namespace ColourGenerator {
    public class ColourGenerator {
        private readonly Color baseColour;

        public ColourGenerator(Color baseColour) { this.baseColour = baseColour; }

        public Color BaseColour { get { return baseColour; } }

        /// <summary>The base colour at half its brightness.</summary>
        public Color DarkColour { get { return Color.FromArgb(baseColour.R / 2, baseColour.G / 2, baseColour.B / 2); } }
    }
}
