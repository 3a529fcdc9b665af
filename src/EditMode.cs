/*
 * Tracks the edit-confirmation state in two flags. IsAuto overrides _asks, which only matters
 * while auto is off.
 */
namespace RalroRa.QuataVia;

sealed class EditMode
{
    private bool _asks;

    // A model file change may arrive fully. Reads, searches, and commands
    // remain governed by ordinary permissions; this only suppresses the extra
    // diff-confirmation step for file edits.
    public EditMode(bool auto = false) { _asks = true; IsAuto = auto; }

    public bool IsAuto { get; private set; }
    /// <summary>
    /// False whenever IsAuto is set, whatever _asks holds.
    /// </summary>
    public bool AsksBeforeWrite => !IsAuto && _asks;

    public void Toggle()
    {
        if (IsAuto)
        {
            // From full auto, the next toggle returns to asking before each
            // write.
            IsAuto = false;
            _asks = true;
            return;
        }
        // Outside auto, this only flips _asks between asking and not asking. IsAuto stays false.
        _asks = !_asks;
    }

    // Startup pin: the saved editMode names auto instead of cycling to it.
    public void SetAuto(bool on)
    {
        IsAuto = on;
        if (!on)
        {
            // Turning auto off restores asking. Turning it on leaves _asks as it was, and
            // AsksBeforeWrite ignores it.
            _asks = true;
        }
    }
}
