namespace RalroRa.QuataVia;

/// <summary>
/// A build step that failed, with the tail of its log for the model to read.
/// </summary>
record BuildStepFailure(string Step, string LogTail);
