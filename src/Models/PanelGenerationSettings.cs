/*
 * Holds the settings for one panel generation run as an immutable record; every property is
 * init-only with a default, so callers change values by making a copy with a with expression, and
 * two instances compare equal when all their values match.
 */
namespace MangaPanelGeneratorWin.Models
{
    internal sealed record PanelGenerationSettings
    {
        /// <summary>
        /// All six integer settings default to 5, and nothing here limits their range.
        /// </summary>
        public int NoOfPanels { get; init; } = 5;
        public int Dynamic { get; init; } = 5;
        public int Vanishing { get; init; } = 5;
        public int VerticalRatio { get; init; } = 5;
        public int GoldenRatio { get; init; } = 5;
        public int Bordering { get; init; } = 5;

        /// <summary>
        /// Nothing here checks that the inner size stays within the page size.
        /// </summary>
        public double PageWidth { get; init; } = 148.0;
        public double PageHeight { get; init; } = 210.0;
        public double InnerWidth { get; init; } = 125.0;
        public double InnerHeight { get; init; } = 180.0;
        public double Bleed { get; init; } = 5.0;

        public double HorizontalMargin { get; init; } = 1.0;
        public double VerticalMargin { get; init; } = 2.6;

        public bool ReadingOrderLeft { get; init; } = true;
        public bool IsLeftPage { get; init; } = true;
    }
}
