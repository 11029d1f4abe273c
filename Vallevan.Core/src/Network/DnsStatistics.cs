namespace Vallevan.Core.Network;

/// <summary>
/// Ölçümlerin özetlenmesi: medyan ve yüzdelik, tek tük uzun süren yanıtlardan
/// ortalama kadar etkilenmez.
/// </summary>
public static class DnsStatistics
{
    /// <summary>Medyan; çift sayılı kümede iki orta değerin ortalaması.</summary>
    public static double? Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        // Sorts a copy, so the caller's list keeps its order.
        var sorted = values.Order().ToArray();
        var mid = sorted.Length / 2;
        // Example: {4, 1, 3, 2} sorts to 1,2,3,4 with mid 2, giving (2+3)/2 = 2.5.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// En yakın sıra yöntemiyle yüzdelik (0-100 arası): sıralanmış kümede, değerlerin
    /// en az bu yüzdesinin kendisine eşit ya da altında kaldığı ilk değer.
    /// </summary>
    public static double? Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var sorted = values.Order().ToArray();
        // Example: 90th of 10 values gives ceiling(9) = 9, which is the ninth value. The clamp
        // maps 0 or values above 100 onto the first or last element.
        var index = (int)Math.Ceiling(percentile / 100.0 * sorted.Length);
        return sorted[Math.Clamp(index, 1, sorted.Length) - 1];
    }
}
