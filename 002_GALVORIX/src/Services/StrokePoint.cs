namespace GALVORIX.Services;

/// <summary>One point of a live stroke path, compared by value.</summary>
public readonly record struct StrokePoint(double X, double Y);
