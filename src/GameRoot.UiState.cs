/*
 * Holds the UI state of GameRoot: button lookups keyed by speed value and by panel tab, the active
 * tab, dirty and signature markers, the scripted opening lines with camera beats, and a record
 * describing modal dialog buttons.
 */
using Godot;
using System.Collections.Generic;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    private readonly Dictionary<int, Button> _speedButtons = new();
    private readonly Dictionary<PanelTab, Button> _tabButtons = new();
    /// <summary>
    /// Pipeline is the starting tab even though Defense is declared first.
    /// </summary>
    private PanelTab _activeTab = PanelTab.Pipeline;
    private bool _uiDirty = true;
    private int _victoryPreviousSpeed = 8;
    private int _removeNodeArmedIndex = -1;
    private int _rightSignature = int.MinValue;
    /// <summary>
    /// Casting -1 yields a value outside every declared PanelTab member, so it cannot equal any
    /// real tab.
    /// </summary>
    private PanelTab _lastRenderedTab = (PanelTab)(-1);
    private readonly List<System.Action> _rightMetricRefreshers = new();
    private readonly record struct IntroBeat(
        string Text,
        float TypeDuration,
        IntroCameraBeat Camera);
    private enum IntroCameraBeat
    {
        Hold,
        Overview,
        Pilot
    }
    private enum PanelTab
    {
        Defense,
        Pipeline,
        Node,
        Maintenance,
        Development,
        Events
    }
    /// <summary>
    /// Each entry pairs a line of text with its typing duration in seconds and a camera beat; the
    /// four beats run Hold, Hold, Overview, Pilot.
    /// </summary>
    private static readonly IntroBeat[] OpeningBeats =
    {
        new("Эхх... денег даже на еду не хватает.", 1.8f, IntroCameraBeat.Hold),
        new("Что же делать...", 1.25f, IntroCameraBeat.Hold),
        new(". . .", 2.8f, IntroCameraBeat.Overview),
        new("Придумал. Авантюра - захвачу весь мир!", 2.05f, IntroCameraBeat.Pilot)
    };

    private readonly record struct ModalAction(string Title, bool Primary, System.Action Handler);
}
