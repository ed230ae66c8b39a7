namespace HarpiaBuilder;

/// <summary>
/// The "Build speed" box: Automatic lets the driver run one compiler per
/// thread while free memory holds it; Maximum runs one on every thread.
/// </summary>
internal static class BuildWorkers
{
    // One item of the box: what it shows, and the jobs it gives the driver.
    internal sealed record Choice(string Label, int? Jobs)
    {
        public override string ToString() => Label;
    }

    public static List<Choice> Choices(int threads) =>
        [new Choice(Ui.L("Automatic"), null), new Choice(Ui.L("Maximum"), threads)];

    /// <summary>The driver's --jobs for an item of the box: null for Automatic.</summary>
    public static int? Selected(object? item) => item is Choice choice
        ? choice.Jobs
        : throw new ArgumentException(Ui.L("Choose a build speed."));
}
