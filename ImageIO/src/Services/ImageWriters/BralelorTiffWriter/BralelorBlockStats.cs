/*
 * Bundles statistics for one block: count, min, max, mean, variance and a binned histogram.
 */
namespace ImageIO.Services.ImageWriters.BralelorTiffWriter;

public record BralelorBlockStats(
    long Count,
    double Min,
    double Max,
    double Mean,
    double Variance,
    double BinStart,
    double BinStep,
    long[] Histogram);
