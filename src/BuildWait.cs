/*
 * Holds how a build wait ended: end kind, run name, failed steps, time waited, poll count and
 * optional reason; Line passes the record to ui.BuildResult for its text.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// How the waiting ended — and what a `failed` tells the model.
/// </summary>
internal sealed record BuildWait(
    BuildEnd End,
    string Run,
    IReadOnlyList<BuildStepFailure> Failed,
    TimeSpan Waited,
    int Polls,
    string? Reason = null)
{
    public string Line(Ui ui) => ui.BuildResult(this);
}
