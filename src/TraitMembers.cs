/*
 * Computes a square-cell grid that fits a number of trait member icons into a width, and maps an
 * icon index to its cell centre.
 */
using System;

namespace TabsTeamfightTactics.Next
{
    public struct TraitMemberGrid
    {
        public int Columns;
        public int Rows;
        public float Cell;
        public float Gap;
        public float Height;
        public float CenterX(int index) { return (index % Columns) * (Cell + Gap) + Cell / 2f; }
        public float CenterY(int index) { return (index / Columns) * (Cell + Gap) + Cell / 2f; }
    }

    public static class TraitMembers
    {
        public static TraitMemberGrid Layout(int count, float availableWidth)
        {
            float width = Math.Max(1f, availableWidth);
            float cell = Math.Min(36f, width);
            float gap = 6f;
            // Width 200 fits (200 + 6) / (36 + 6) = 4.9, so 4 columns, and leftover width stays
            // unused.
            int columns = Math.Max(1, (int)Math.Floor((width + gap) / (cell + gap)));
            int rows = count <= 0 ? 0 : 1 + (count - 1) / columns;
            // Height is the rows of cells and gaps minus one trailing gap: 10 icons in 4 columns
            // give 3 rows and 3 * 42 - 6 = 120.
            return new TraitMemberGrid
            {
                Columns = columns,
                Rows = rows,
                Cell = cell,
                Gap = gap,
                Height = rows == 0 ? 0f : rows * (cell + gap) - gap
            };
        }
    }
}
