/*
 * Draws an interactive map of settlements and network routes that can be panned, zoomed and
 * clicked, and reports clicks through selection events. Bind attaches a GeoDatabase and a
 * NetworkSimulation. The simulation's Updated event marks caches dirty; _Process advances the
 * camera animation every frame and advances packet carriers on a throttled interval; _Draw
 * repaints every layer from those caches. World positions are normalised 0..1 map coordinates,
 * which WorldToScreen and ScreenToWorld convert through a cached base map rectangle scaled by zoom
 * around the camera center. Any camera change must call InvalidateCameraGeometry, so that the map
 * rect, the outline screen cache and the visible set are rebuilt before they are next used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace AnonymousNet;

public sealed partial class NetworkMapView : Control
{
    /// <summary>
    /// Width-to-height ratio of the base map rectangle. GetBaseMapRect fits the largest rectangle
    /// of this shape inside the control, minus a 10 px border on each side.
    /// </summary>
    private const float MapAspect = 2.55f;
    /// <summary>
    /// Passed to the database's spatial query as the limit on how many candidate settlements each
    /// RefreshVisible pass considers.
    /// </summary>
    private const int MaximumVisible = 8000;
    /// <summary>
    /// Pixel margin for marker culling. GetWorldBounds also uses it to widen the world query, so
    /// markers just off the edge stay in _visible.
    /// </summary>
    private const float MarkerCullMargin = 22f;
    /// <summary>
    /// Used in four places: as the inset of the label viewport, as the gap between a marker and its
    /// label, as the growth applied to the screen bounds for segment culling, and as the zoom
    /// threshold tested in _Process.
    /// </summary>
    private const float LabelScreenMargin = 12f;
    /// <summary>
    /// Upper zoom limit. Every zoom path clamps to the range 1 to MaximumZoom, and zoom 1 shows the
    /// whole map.
    /// </summary>
    public const float MaximumZoom = 100f;
    /// <summary>
    /// Seconds between packet updates and redraws in detail view (zoom 4 and above, unless the
    /// network is very large). The overview interval halves the rate.
    /// </summary>
    private const double DetailFrameInterval = 1.0 / 60.0;
    private const double OverviewFrameInterval = 1.0 / 30.0;

    /// <summary>
    /// Raised only by a left click on a marker, with the settlement index. Setting SelectedIndex in
    /// code does not raise it.
    /// </summary>
    public event Action<int>? SettlementSelected;
    /// <summary>
    /// Raised by a left click on a route that is not over a marker. It carries the route Id, which
    /// is always positive.
    /// </summary>
    public event Action<long>? RouteSelected;
    /// <summary>
    /// Raised with the new zoom by focus, reset, wheel or button zoom, and by each frame of a
    /// camera animation. PanBy does not raise it.
    /// </summary>
    public event Action<float>? ZoomChanged;

    /// <summary>
    /// Settlement indices whose markers are drawn and hit-tested this camera state. RefreshVisible
    /// rebuilds the list, and _visibleSet mirrors it so that an index is never added twice.
    /// </summary>
    private readonly List<int> _visible = new();
    private readonly HashSet<int> _visibleSet = new();
    /// <summary>
    /// Every suggested expansion index reported by the simulation, refilled on each RefreshVisible.
    /// Planned links, marker colour and label priority read it.
    /// </summary>
    private readonly HashSet<int> _suggestedExpansion = new();
    /// <summary>
    /// The same indices as _visible, sorted by descending LabelPriority, so the most important
    /// labels claim free space first.
    /// </summary>
    private readonly List<int> _labelOrder = new();
    private readonly List<PacketVisual> _packets = new();
    /// <summary>
    /// Running totals of link weights, kept parallel to ActiveLinks. The last entry equals
    /// _packetTotalWeight, which lets PickLinkIndexByFlow binary-search a random pick.
    /// </summary>
    private readonly List<float> _packetLinkCumulativeWeights = new();
    /// <summary>
    /// Maps a route Id to its route, so DrawPackets can bend packets along the same curve as the
    /// link's route.
    /// </summary>
    private readonly Dictionary<long, NetworkRoute> _routeById = new();
    /// <summary>
    /// Screen rectangles of the labels already placed in the current _Draw, used for overlap
    /// rejection.
    /// </summary>
    private readonly List<Rect2> _occupiedLabelAreas = new();
    /// <summary>
    /// Screen-space copy of each outline polygon. The closed variant repeats the first point at the
    /// end, so DrawPolyline draws the final edge.
    /// </summary>
    private readonly List<Vector2[]> _screenOutline = new();
    private readonly List<Vector2[]> _screenOutlineClosed = new();
    /// <summary>
    /// A one-element colour array makes DrawPolygon fill the whole polygon with a single colour.
    /// </summary>
    private readonly Color[] _outlineFillColors = new Color[1];
    /// <summary>
    /// One flag per outline polygon, computed in Bind. A polygon is fillable when triangulation
    /// returns at least one triangle (three or more indices).
    /// </summary>
    private bool[] _fillablePolygons = Array.Empty<bool>();

    private GeoDatabase? _database;
    private NetworkSimulation? _simulation;
    /// <summary>
    /// The world point shown at the center of the map rect. ClampCamera constrains it after every
    /// change.
    /// </summary>
    private Vector2 _cameraCenter = new Vector2(0.5f, 0.5f);
    private float _zoom = 1f;
    /// <summary>
    /// A settlement index of -1 means none. A route Id of 0 means none, because real route Ids are
    /// tested with &gt; 0 and synthetic planned routes use negative Ids.
    /// </summary>
    private int _selectedIndex = -1;
    private long _selectedRouteId = 0;
    private int _hoveredIndex = -1;
    private long _hoveredRouteId = 0;
    /// <summary>
    /// Records which button started the drag, so only the release of that same button ends it.
    /// </summary>
    private bool _panning = false;
    private MouseButton _panButton = MouseButton.None;
    private Vector2 _lastPointer;
    /// <summary>
    /// Accumulated seconds that drive every sine-based pulse, dash wave and route wobble.
    /// </summary>
    private float _pulse = 0f;
    private double _redrawAccumulator = 0d;
    private readonly RandomNumberGenerator _random = new();

    /// <summary>
    /// Inputs from the last carrier rebuild. UpdatePackets compares them with current values, and
    /// -1 or int.MinValue forces a rebuild.
    /// </summary>
    private int _packetLinkCount = -1;
    private int _packetDropBucket = -1;
    private int _packetFlowBucket = -1;
    private int _packetThreatBucket = -1;
    private int _routeFlowSignature = int.MinValue;
    private float _packetTotalWeight = 0f;
    /// <summary>
    /// Route of the active link with the highest utilisation, found in RebuildPacketLinkWeights.
    /// DrawActiveLinks gives it an amber halo.
    /// </summary>
    private long _bottleneckRouteId = 0;
    /// <summary>
    /// Counts seen at the last refresh. OnSimulationUpdated and _Draw compare against them to
    /// detect node or route changes.
    /// </summary>
    private int _lastNodeCount = -1, _lastOnboardingStep = -1, _lastRouteCount = -1;
    private bool _visibleDirty = true, _simulationVisualDirty = true;
    private bool _outlineCacheDirty = true, _mapTransformDirty = true;
    private Rect2 _cachedMapRect;
    /// <summary>
    /// State of the camera tween. A target index of -1 makes the finished animation clear the
    /// selection.
    /// </summary>
    private bool _cameraAnimating = false;
    private float _cameraAnimationElapsed = 0f;
    private float _cameraAnimationDelay = 0f;
    private float _cameraAnimationDuration;
    private float _cameraAnimationStartZoom;
    private float _cameraAnimationTargetZoom;
    private Vector2 _cameraAnimationStartCenter;
    private Vector2 _cameraAnimationTargetCenter;
    private int _cameraAnimationTargetIndex = -1;

    /// <summary>
    /// Visual category of a carrier. It sets the colour, trail length, speed range, direction and
    /// whether the packet stops at DropAt.
    /// </summary>
    private enum PacketKind : byte
    {
        Payload = 0,
        Control = 1,
        Acknowledgement = 2,
        Malicious = 3,
        Dropped = 4
    }

    /// <summary>
    /// Reusable animated packet state. A bounded set of carriers represents the current flow instead of one
    /// object per represented packet.
    /// </summary>
    private sealed class PacketVisual
    {
        /// <summary>
        /// Index into ActiveLinks. It is taken modulo the current link count when drawn.
        /// </summary>
        public int LinkIndex;
        /// <summary>
        /// Fraction of the way along the link, from 0 to 1. For Reverse packets it is measured from
        /// the link's destination end.
        /// </summary>
        public float Progress;
        /// <summary>
        /// Progress gained per second, before the speed and volume multipliers in UpdatePackets are
        /// applied.
        /// </summary>
        public float Velocity;
        /// <summary>
        /// Sideways pixel offset from the route curve, so carriers on one link do not overlap
        /// exactly.
        /// </summary>
        public float Lane;
        /// <summary>
        /// Progress value at which a Dropped packet halts and turns into an impact cross.
        /// </summary>
        public float DropAt;
        /// <summary>
        /// Number of wagon rectangles trailing a Payload packet: 2 to 4 for payloads, 0 for the
        /// other kinds.
        /// </summary>
        public int Carriages;
        public bool Reverse;
        public PacketKind Kind;
    }

    /// <summary>
    /// Holds the selected settlement's label so DrawSettlements can draw it after all other labels.
    /// </summary>
    private readonly record struct LabelCandidate(
        GeoSettlement Settlement,
        Vector2 Position,
        InstalledNode? Node);

    /// <summary>
    /// Result of clamping a label's inseparable text block into the drawable viewport.
    /// </summary>
    private readonly record struct SettlementLabelLayout(
        Vector2 Baseline,
        Rect2 Bounds,
        bool WasClamped);

    /// <summary>
    /// The Stop filter makes this control consume mouse events, and ClipContents keeps route curves
    /// and labels inside its rect. Randomize seeds the packet RNG, so the carrier layout differs
    /// between runs.
    /// </summary>
    public NetworkMapView()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        CustomMinimumSize = new Vector2(820, 500);
        _random.Randomize();
        SetProcess(true);
    }

    public void Bind(GeoDatabase database, NetworkSimulation simulation)
    {
        // Unsubscribing from the previous simulation prevents a second Bind from running the
        // handler twice per update.
        if (_simulation is not null)
            _simulation.Updated -= OnSimulationUpdated;
        _database = database;
        _simulation = simulation;
        _simulation.Updated += OnSimulationUpdated;
        // Triangulation depends only on the outline, so it is computed once per Bind rather than
        // every frame.
        _fillablePolygons = database.Outline
            .Select(polygon => Geometry2D.TriangulatePolygon(polygon).Length >= 3)
            .ToArray();
        // Any negative index from the simulation becomes -1.
        _selectedIndex = simulation.SelectedIndex >= 0 ? simulation.SelectedIndex : -1;
        _selectedRouteId = simulation.SelectedRouteId;
        _hoveredIndex = -1;
        _hoveredRouteId = 0;
        // These sentinels force UpdatePackets, RefreshVisible and OnSimulationUpdated to rebuild
        // against the new simulation on their next run.
        _packetLinkCount = -1;
        _packetDropBucket = -1;
        _packetThreatBucket = -1;
        RefreshRouteLookup();
        _lastNodeCount = -1;
        _lastOnboardingStep = -1;
        _lastRouteCount = -1;
        _routeFlowSignature = int.MinValue;
        _simulationVisualDirty = true;
        // The dirty flags must be set before ResetView, which redraws with a fresh camera.
        InvalidateCameraGeometry();
        ResetView();
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // An index outside the database, or any index when no database is bound, becomes -1. A
            // redraw is queued only when the value actually changes.
            int next = _database is not null && value >= 0 && value < _database.Count ? value : -1;
            if (_selectedIndex == next)
                return;
            _selectedIndex = next;
            QueueRedraw();
        }
    }

public float Zoom => _zoom;
public long SelectedRouteId
{
    get => _selectedRouteId;
    set
    {
        // Accepts only the Id of a route that currently exists, found by a linear scan of Routes.
        // Anything else becomes 0.
        long next = _simulation is not null && _simulation.Routes.Any(route => route.Id == value)
            ? value
            : 0;
        if (_selectedRouteId == next)
            return;
        _selectedRouteId = next;
        QueueRedraw();
    }
}

    /// <summary>
    /// Animate the camera towards a settlement after an optional delay and select it when the transition completes.
    /// </summary>
    public void AnimateFocusOnSettlement(int index, float zoom = 10f, float delaySeconds = 0f, float durationSeconds = 1.15f)
    {
        // Invalid indices are ignored, and any running animation is left untouched.
        if (_database is null || index < 0 || index >= _database.Count)
            return;
        // The start pose is captured now. The camera holds it through the delay, but a pan or zoom
        // in that time cancels the animation.
        _cameraAnimationStartCenter = _cameraCenter;
        _cameraAnimationTargetCenter = _database.Settlements[index].Position;
        _cameraAnimationStartZoom = _zoom;
        _cameraAnimationTargetZoom = Mathf.Clamp(zoom, 1f, MaximumZoom);
        _cameraAnimationDelay = Mathf.Max(0f, delaySeconds);
        // The 0.05 s floor keeps the progress division in UpdateCameraAnimation away from zero.
        _cameraAnimationDuration = Mathf.Max(0.05f, durationSeconds);
        _cameraAnimationElapsed = 0f;
        _cameraAnimationTargetIndex = index;
        _cameraAnimating = true;
    }

    /// <summary>
    /// Tweens back to the full map. Because the target index is -1, the selection is cleared when
    /// the tween ends.
    /// </summary>
    public void AnimateOverview(float delaySeconds = 0f, float durationSeconds = 1.35f)
    {
        _cameraAnimationStartCenter = _cameraCenter;
        _cameraAnimationTargetCenter = new Vector2(0.5f, 0.5f);
        _cameraAnimationStartZoom = _zoom;
        _cameraAnimationTargetZoom = 1f;
        _cameraAnimationDelay = Mathf.Max(0f, delaySeconds);
        _cameraAnimationDuration = Mathf.Max(0.05f, durationSeconds);
        _cameraAnimationElapsed = 0f;
        _cameraAnimationTargetIndex = -1;
        _cameraAnimating = true;
    }

    public void FocusOnSettlement(int index,
        float zoom = 6f,
        Vector2? screenTarget = null)
    {
        if (_database is null || index < 0 || index >= _database.Count)
            return;
        // A direct focus jumps instantly and cancels any running animation.
        _cameraAnimating = false;
        _zoom = Mathf.Clamp(zoom, 1f, MaximumZoom);
        Vector2 target = _database.Settlements[index].Position;
        _cameraCenter = target;
        Rect2 rect = GetBaseMapRect();

        // With a screen target, the camera center is offset so the settlement lands on that pixel.
        // For example, on an 800 px wide rect at zoom 2, a target 200 px right of center gives an
        // offset of 200 / 1600 = 0.125, so the center is 0.125 left of the settlement. ClampCamera
        // may then move it.
        if (screenTarget is Vector2 wanted &&
            rect.Size.X > 1f &&
            rect.Size.Y > 1f)
        {
            _cameraCenter = target -
                (wanted - rect.GetCenter()) /
                (rect.Size * _zoom);
        }

        ClampCamera();
        InvalidateCameraGeometry();
        // Selects through the property, so SettlementSelected is not raised.
        SelectedIndex = index;
        ZoomChanged?.Invoke(_zoom);
        QueueRedraw();
    }

    /// <summary>
    /// Keeps the current zoom, so only the center changes.
    /// </summary>
    public void PanToSettlement(int index, Vector2? screenTarget = null) =>
        FocusOnSettlement(index, _zoom, screenTarget);

    public void ResetView()
    {
        _cameraAnimating = false;
        // Hover is cleared, but the selection is kept.
        _cameraCenter = new Vector2(0.5f, 0.5f); _zoom = 1f;
        _hoveredIndex = -1; _hoveredRouteId = 0;
        InvalidateCameraGeometry();
        ZoomChanged?.Invoke(_zoom);
        QueueRedraw();
    }

    public void ZoomBy(float factor)
    {
        // Rejects NaN, infinite, zero or negative factors, and controls too small for a meaningful
        // center.
        if (!float.IsFinite(factor) || factor <= 0f || Size.X < 2f || Size.Y < 2f)
            return;
        ZoomAt(Size * 0.5f, factor);
    }

    /// <summary>
    /// Keyboard panning complements the mouse without interfering with text fields. It uses elapsed frame time so
    /// the projection remains smooth and independent of display refresh rate.
    /// </summary>
    public void PanWithKeyboard(double delta)
    {
        if (delta <= 0d || Size.X < 2f || Size.Y < 2f)
            return;

        // While a text field has focus, WASD keys go to the field instead of moving the map.
        Control? focused = GetViewport().GuiGetFocusOwner();
        if (focused is LineEdit or TextEdit)
            return;

        Vector2 direction = new Vector2(
            (Input.IsKeyPressed(Key.D) ? 1f : 0f) - (Input.IsKeyPressed(Key.A) ? 1f : 0f),
            (Input.IsKeyPressed(Key.S) ? 1f : 0f) - (Input.IsKeyPressed(Key.W) ? 1f : 0f));
        if (direction.LengthSquared() <= 0f)
            return;
        // Normalising keeps diagonal movement at the same 720 px/s as straight movement.
        direction = direction.Normalized();
        const float screenPixelsPerSecond = 720f;
        // PanBy moves content with a drag delta, so the direction is negated to move the camera
        // toward the pressed key. At 60 fps each frame pans 12 px.
        PanBy(-direction * screenPixelsPerSecond * (float)delta);
    }

    public override void _ExitTree()
    {
        // Detaching here stops the simulation from calling into a control that has left the tree.
        if (_simulation is not null)
            _simulation.Updated -= OnSimulationUpdated;
    }

public override void _Process(double delta)
{
    // The camera tween runs every frame and queues its own redraws, so it is not throttled.
    UpdateCameraAnimation((float)delta);
    _pulse += (float)delta;
    _redrawAccumulator += delta;

    // Anything animated keeps redrawing even without a simulation update: active links, the
    // selection pulse, or a hover.
    bool busy = (_simulation?.ActiveLinks.Count ?? 0) > 0 ||
                _selectedIndex >= 0 || _hoveredIndex >= 0 || _hoveredRouteId > 0;
    // Networks with 1500 or more routes stay at 30 fps below zoom 12. Otherwise zoom 4 and above
    // runs at 60 fps. For example, 2000 routes at zoom 8 give 30 fps, and 100 routes at zoom 5
    // give 60 fps.
    double interval = (_simulation?.Routes.Count ?? 0) >= 1500 && _zoom < LabelScreenMargin
        ? OverviewFrameInterval
        : _zoom >= 4f ? DetailFrameInterval : OverviewFrameInterval;
    if (_redrawAccumulator >= interval && (_simulationVisualDirty || busy))
    {
        // The whole accumulated time is passed on, so carrier motion follows real time even though
        // frames are skipped.
        float elapsed = (float)_redrawAccumulator;
        _redrawAccumulator = 0d;
        UpdatePackets(elapsed);
        _simulationVisualDirty = false;
        QueueRedraw();
    }
}

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button)
        {
            // Each wheel notch scales zoom by 1.22 around the cursor. Down uses the reciprocal, so
            // one notch up and one down return to the same zoom unless a limit clamped it.
            if (button.Pressed && button.ButtonIndex is
                MouseButton.WheelUp or MouseButton.WheelDown)
            {
                ZoomAt(button.Position,
                    button.ButtonIndex == MouseButton.WheelUp
                        ? 1.22f : 1f / 1.22f);
                AcceptEvent();
                return;
            }

            // Both presses and releases of left and middle go to HandlePointerButton, which starts
            // and ends drags.
            if (button.ButtonIndex is MouseButton.Left or MouseButton.Middle)
            {
                HandlePointerButton(button);
                return;
            }
        }

        if (@event is InputEventMouseMotion motion)
        {
            if (_panning)
            {
                // While dragging, hover tracking is skipped. HandlePointerButton recomputes hover
                // on release.
                PanBy(motion.Position - _lastPointer);
                _lastPointer = motion.Position;
                SetDefaultCursorShape(CursorShape.Drag);
                AcceptEvent();
                return;
            }

            _lastPointer = motion.Position;
            int hit = HitTest(motion.Position);
            // Routes are tested only when no marker is hit, so markers win over the route lines
            // beneath them.
            long routeHit = hit >= 0 ? 0 : HitTestRoute(motion.Position);
            // A redraw is queued only when the hovered settlement or route changes, not on every
            // mouse move.
            if (hit != _hoveredIndex || routeHit != _hoveredRouteId)
            {
                _hoveredIndex = hit;
                _hoveredRouteId = routeHit;
                SetDefaultCursorShape(hit >= 0 || routeHit > 0
                    ? CursorShape.PointingHand : CursorShape.Arrow);
                QueueRedraw();
            }
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // The base map rect depends on Size, so a resize must invalidate it together with the
            // outline cache and the visible set.
            InvalidateCameraGeometry();
            QueueRedraw();
            return;
        }
        if (what != NotificationMouseExit)
            return;
        // The drag cursor is kept while panning continues outside the control.
        if (!_panning)
            SetDefaultCursorShape(CursorShape.Arrow);
        if (_hoveredIndex >= 0)
            _hoveredIndex = -1;
        _hoveredRouteId = 0;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), UiKit.Background);
        DrawBackgroundGrid();

        // Background and grid are drawn even before Bind, so an empty control still looks like a
        // map.
        if (_database is null || _simulation is null ||
            Size.X < 2 || Size.Y < 2)
            return;

        // A changed node count also triggers a refresh, because installed nodes always join
        // _visible.
        if (_visibleDirty || _lastNodeCount != _simulation.Nodes.Count)
            RefreshVisible();

        DrawOutline();

        // Layer order is intentional: geography first, then links, packets and settlements, with the route
        // tooltip on top.
        DrawAmbientLinks();
        DrawPlannedLinks();
        DrawActiveLinks();
        DrawRoutePlanner();
        DrawPackets();
        DrawSettlements();
        DrawHoveredRouteTooltip();
    }

    private void HandlePointerButton(
        InputEventMouseButton button)
    {
        // The hit result is only used on press.
        int hit = button.Pressed
            ? HitTest(button.Position)
            : _hoveredIndex;

        if (button.Pressed)
        {
            // A settlement click has priority over both graph-edge picking and camera dragging.
            if (button.ButtonIndex == MouseButton.Left && hit >= 0)
            {
                SelectedIndex = hit;
                _selectedRouteId = 0;
                SettlementSelected?.Invoke(hit);
                AcceptEvent();
                return;
            }

            // The middle button never selects; it only pans. A route click sets the field directly
            // and leaves any selected settlement in place.
            long routeHit = button.ButtonIndex == MouseButton.Left
                ? HitTestRoute(button.Position)
                : 0;
            if (routeHit > 0)
            {
                _selectedRouteId = routeHit;
                RouteSelected?.Invoke(routeHit);
                AcceptEvent();
                return;
            }

            // A left press on empty map, and any middle press, starts a drag from this point.
            _panning = true;
            _panButton = button.ButtonIndex;
            _lastPointer = button.Position;
            SetDefaultCursorShape(CursorShape.Drag);
            AcceptEvent();
            return;
        }

        if (_panning && button.ButtonIndex == _panButton)
        {
            _panning = false;
            // Hover was frozen during the drag, so it is recomputed at the release point with the
            // same marker-first priority as mouse motion.
            int hoveredAfterRelease = HitTest(button.Position);
            _hoveredIndex = hoveredAfterRelease;
            _hoveredRouteId = hoveredAfterRelease >= 0
                ? 0
                : HitTestRoute(button.Position);
            SetDefaultCursorShape(hoveredAfterRelease >= 0 ||
                _hoveredRouteId > 0
                    ? CursorShape.PointingHand
                    : CursorShape.Arrow);
            QueueRedraw();
            AcceptEvent();
        }
    }

    private void ZoomAt(
        Vector2 screenPosition,
        float factor)
    {
        _cameraAnimating = false;
        // The world point under the cursor is kept fixed. With the cursor 100 px right of the rect
        // center on an 800 px rect, zooming from 1 to 1.22 moves the center from w − 0.125 to w −
        // 0.1025. ClampCamera can still shift it near the edges.
        Vector2 beforeWorld = ScreenToWorld(screenPosition);
        float oldZoom = _zoom;
        float newZoom = Mathf.Clamp(_zoom * factor, 1f, MaximumZoom);
        // At a zoom limit the factor changes nothing, so the method returns without raising
        // ZoomChanged.
        if (Mathf.IsEqualApprox(newZoom, oldZoom))
            return;

        _zoom = newZoom;
        Rect2 baseRect = GetBaseMapRect();
        Vector2 scaledSize = baseRect.Size * _zoom;
        _cameraCenter = beforeWorld - (screenPosition - baseRect.GetCenter()) / scaledSize;
        ClampCamera();
        InvalidateCameraGeometry();
        ZoomChanged?.Invoke(_zoom);
        QueueRedraw();
    }

    private void PanBy(Vector2 screenDelta)
    {
        _cameraAnimating = false;
        Rect2 rect = GetBaseMapRect();
        // Pixels become world units by dividing by the scaled map size. For example, 80 px at zoom
        // 2 on an 800 px rect is 0.05. The subtraction makes content follow the pointer.
        _cameraCenter -= screenDelta / (rect.Size * _zoom);
        ClampCamera();
        InvalidateCameraGeometry();
        QueueRedraw();
    }

    private void UpdateCameraAnimation(float delta)
    {
        if (!_cameraAnimating || delta <= 0f)
            return;

        // The delay is measured on the same elapsed clock, so the camera does not move until the
        // delay has passed.
        _cameraAnimationElapsed += delta;
        if (_cameraAnimationElapsed < _cameraAnimationDelay)
            return;

        // Linear progress after the delay, from 0 to 1. With a duration of 1.15 s, 0.2875 s in
        // gives 0.25, which the easing below turns into 0.156.
        float linear = Mathf.Clamp((_cameraAnimationElapsed - _cameraAnimationDelay) / _cameraAnimationDuration, 0f, 1f);
        // Smoothstep gives the transition a gentle start and finish.
        float eased = linear * linear * (3f - 2f * linear);
        // Center and zoom are interpolated separately with the same eased value, so both arrive
        // together.
        _cameraCenter = _cameraAnimationStartCenter.Lerp(_cameraAnimationTargetCenter, eased);
        _zoom = Mathf.Lerp(_cameraAnimationStartZoom, _cameraAnimationTargetZoom, eased);
        ClampCamera();
        InvalidateCameraGeometry();
        ZoomChanged?.Invoke(_zoom);
        QueueRedraw();

        if (linear >= 1f)
        {
            // Selection is applied only on completion. A -1 target from AnimateOverview clears it.
            _cameraAnimating = false;
            SelectedIndex = _cameraAnimationTargetIndex;
        }
    }

    private void ClampCamera()
    {
        // Half the visible extent in world units. At zoom 1 it is 0.5 on each axis, which pins the
        // center at 0.5.
        float halfWidth = 0.5f / _zoom;
        float halfHeight = 0.5f / _zoom;
        // Extra travel past the map edge grows from 0 at zoom 1 to 0.86 of the half extent at zoom
        // 3 and above. At zoom 2 the half extent is 0.25 and the slack is 0.1075, so the center
        // ranges from 0.1425 to 0.8575. At zoom 3 it ranges from about 0.023 to 0.977.
        float centerAllowance = Mathf.Clamp((_zoom - 1f) / 2f, 0f, 1f) * 0.86f;
        float xAllowance = halfWidth * centerAllowance;
        float yAllowance = halfHeight * centerAllowance;
        _cameraCenter.X = Mathf.Clamp(_cameraCenter.X,
            halfWidth - xAllowance, 1f - halfWidth + xAllowance);
        _cameraCenter.Y = Mathf.Clamp(_cameraCenter.Y,
            halfHeight - yAllowance, 1f - halfHeight + yAllowance);
    }

    private void RefreshVisible()
    {
        if (_database is null)
            return;

        // The query bounds include the 22 px marker margin, converted to world units.
        Rect2 markerBounds = GetWorldBounds(MarkerCullMargin);
        // Decluttering by ShouldShowMarker applies only to this geographic set. Installed and
        // suggested settlements are added afterwards, whatever their tier.
        var geographicCandidates = _database.QueryVisible(markerBounds, 0, MaximumVisible);
        _visible.Clear();
        foreach (int geographicIndex in geographicCandidates)
        {
            if (ShouldShowMarker(_database.Settlements[geographicIndex]))
                _visible.Add(geographicIndex);
        }
        // The set is refilled from the filtered list, so the Add calls below return false for
        // settlements already present.
        _visibleSet.Clear();
        foreach (int visible in _visible) _visibleSet.Add(visible);
        if (_simulation is null)
            return;

            // Installed/suggested vertices are selected by their graph role, so they cannot disappear merely because
            // their small icon is decluttered at the current zoom.
            foreach (int installed in _simulation.Nodes.Keys)
            {
                // Installed nodes within bounds are added even when ShouldShowMarker would hide
                // them.
                Vector2 installedPosition = _database.Settlements[installed].Position;
                if (markerBounds.HasPoint(installedPosition) && _visibleSet.Add(installed))
                    _visible.Add(installed);
            }

            // Asking for int.MaxValue requests every suggestion. The set is rebuilt even for
            // suggestions outside the bounds, because DrawPlannedLinks draws all of them.
            _suggestedExpansion.Clear();
            foreach (int suggested in _simulation
                .GetSuggestedExpansionIndices(int.MaxValue))
            {
                _suggestedExpansion.Add(suggested);
                Vector2 suggestedPosition =
                    _database.Settlements[suggested].Position;
                if (markerBounds.HasPoint(suggestedPosition) &&
                    _visibleSet.Add(suggested))
                    _visible.Add(suggested);
            }

            // false sorts before true, so installed settlements come last. Within each group,
            // ascending LabelPriority leaves higher-priority markers later in the list.
            _visible.Sort((left, right) =>
            {
                InstalledNode? leftNode =
                    _simulation.Nodes.GetValueOrDefault(left);
                InstalledNode? rightNode =
                    _simulation.Nodes.GetValueOrDefault(right);
                int nodeCompare = (leftNode is not null)
                    .CompareTo(rightNode is not null);
                if (nodeCompare != 0)
                    return nodeCompare;
                return LabelPriority(left, leftNode)
                    .CompareTo(LabelPriority(right, rightNode));
            });
        _labelOrder.Clear();
        _labelOrder.AddRange(_visible);
        // The arguments are swapped, giving descending priority for label placement.
        _labelOrder.Sort((left, right) => LabelPriority(right,
            _simulation.Nodes.GetValueOrDefault(right)).CompareTo(
            LabelPriority(left,
                _simulation.Nodes.GetValueOrDefault(left))));

        // Recording these values lets _Draw and OnSimulationUpdated tell when the node set or
        // onboarding step has moved on.
        _lastNodeCount = _simulation.Nodes.Count;
        _lastOnboardingStep = _simulation.OnboardingStep;
        _visibleDirty = false;
    }

    private void DrawBackgroundGrid()
    {
        Color faint = new Color(UiKit.Border, 0.055f);
        Color stronger = new Color(UiKit.Border, 0.105f);

        // The grid is a fixed 48 px at every zoom. Its offset is -center * 48 * zoom wrapped into
        // the range 0 to 48, so at center 0.5 and zoom 1 the first line sits at 24 px.
        float spacing = 48f;
        var offset = new Vector2(
            Mathf.PosMod(-_cameraCenter.X * spacing * _zoom, spacing),
            Mathf.PosMod(-_cameraCenter.Y * spacing * _zoom, spacing));

        for (float x = offset.X; x < Size.X; x += spacing)
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), faint);
        for (float y = offset.Y; y < Size.Y; y += spacing)
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), faint);

        // The equator-like line contributes a little cartographic structure without implying a country boundary.
        DrawLine(new Vector2(0, Size.Y * 0.5f), new Vector2(Size.X, Size.Y * 0.5f), stronger);
    }

    private void DrawOutline()
    {
        if (_database is null)
            return;
        // Screen points are rebuilt here only if the camera changed since the last draw.
        EnsureOutlineScreenCache();

        Color fill = new Color(UiKit.SurfaceRaised, 0.86f);
        Color border = new Color(UiKit.Cyan, 0.46f);
        // The shared one-element array is updated in place, so no allocation happens per frame.
        _outlineFillColors[0] = fill;

        for (int polygonIndex = 0; polygonIndex < _database.Outline.Count; polygonIndex++)
        {
            // These buffers are cached while navigating and rebuilt only when the camera transform changes.
            Vector2[] transformed = _screenOutline[polygonIndex];
            if (transformed.Length < 3)
                continue;
            // Only polygons that triangulate are filled; every polygon keeps its border.
            if (polygonIndex < _fillablePolygons.Length && _fillablePolygons[polygonIndex])
                DrawPolygon(transformed, _outlineFillColors);
            DrawPolyline(_screenOutlineClosed[polygonIndex], border, 1.2f, antialiased: true);
        }
    }

    private void EnsureOutlineScreenCache()
    {
        if (!_outlineCacheDirty || _database is null)
            return;

        // The lists only grow, reaching the polygon count. Entries start empty and are sized in
        // the loop below.
        while (_screenOutline.Count < _database.Outline.Count)
        {
            _screenOutline.Add(Array.Empty<Vector2>());
            _screenOutlineClosed.Add(Array.Empty<Vector2>());
        }

        for (int polygonIndex = 0; polygonIndex < _database.Outline.Count; polygonIndex++)
        {
            Vector2[] source = _database.Outline[polygonIndex];
            Vector2[] transformed = _screenOutline[polygonIndex];
            // Arrays are reallocated only when a polygon's point count differs, so repeated pans
            // reuse the same buffers.
            if (transformed.Length != source.Length)
            {
                transformed = new Vector2[source.Length];
                _screenOutline[polygonIndex] = transformed;
            }
            for (int point = 0; point < source.Length; point++)
                transformed[point] = WorldToScreen(source[point]);

            Vector2[] closed = _screenOutlineClosed[polygonIndex];
            if (closed.Length != transformed.Length + 1)
            {
                closed = new Vector2[transformed.Length + 1];
                _screenOutlineClosed[polygonIndex] = closed;
            }
            // An empty source polygon leaves a one-slot closed array unfilled. DrawOutline skips
            // it because the transformed array has fewer than three points.
            if (transformed.Length > 0)
            {
                Array.Copy(transformed, closed, transformed.Length);
                closed[^1] = transformed[0];
            }
        }
        _outlineCacheDirty = false;
    }

    private void DrawAmbientLinks()
    {
        if (_database is null || _simulation is null)
            return;
        // Keep the uninstalled graph present but behind installed routing; its opacity increases slightly as the
        // user zooms in.
        float ambientAlpha = Mathf.Lerp(0.10f, 0.24f, Mathf.Clamp((_zoom - 1f) / 18f, 0f, 1f));
        // Ambient alpha rises from 0.10 at zoom 1 to 0.17 at zoom 10 and reaches 0.24 from zoom
        // 19. Lines thicken from 0.65 to 0.9 px at zoom 8.
        float width = _zoom >= 8f ? 0.9f : 0.65f;
        var ambientHalo = new Color(UiKit.Background,
            Mathf.Min(0.34f, ambientAlpha + 0.08f));
        var ambientColor = new Color(UiKit.Blue, ambientAlpha);
        // Only visible settlements without an installed node draw a link to their database parent.
        foreach (int settlementIndex in _visible)
        {
            if (_simulation.Nodes.ContainsKey(settlementIndex))
                continue;
            // Settlements with no parent, or whose parent is themselves, are skipped.
            int parent = _database.GetParentIndex(settlementIndex);
            if (parent < 0 || parent == settlementIndex)
                continue;
            Vector2 from = WorldToScreen(_database.Settlements[settlementIndex].Position);
            Vector2 to = WorldToScreen(_database.Settlements[parent].Position);
            if (!SegmentMayBeVisible(from, to))
                continue;
            DrawLine(from, to,
                ambientHalo,
                width + 1.4f, true);
            DrawLine(from, to, ambientColor, width, true);
        }
    }

    private void DrawPlannedLinks()
    {
        // Planned expansion links appear from zoom 1.8. fade then climbs to 1 at zoom 13.8,
        // thickening the glow from 4 to 7 px.
        if (_database is null || _simulation is null || _zoom < 1.8f)
            return;

        float fade = Mathf.Clamp((_zoom - 1.8f) / 12f, 0f, 1f);
        foreach (int suggestedIndex in _suggestedExpansion)
        {
            // Suggestions whose expansion parent index is negative are skipped.
            int parentIndex = _simulation.GetExpansionParentIndex(suggestedIndex);
            if (parentIndex < 0) continue;
            Vector2 from = WorldToScreen(_database.Settlements[suggestedIndex].Position);
            Vector2 to = WorldToScreen(_database.Settlements[parentIndex].Position);
            if (!SegmentMayBeVisible(from, to)) continue;
            // A throwaway route with Id -(index+1) gives each planned link its own stable curve. A
            // negative Id can never equal a hovered or selected route Id.
            var plannedPath = new NetworkRoute
            {
                Id = -(suggestedIndex + 1L)
            };
            // Glow alpha oscillates between 0.10 and 0.17. The index term staggers the phase so
            // neighbouring suggestions do not pulse together.
            float pulse = 0.10f + (Mathf.Sin(_pulse * 2.2f + suggestedIndex * 0.07f) + 1f) * 0.035f;
            DrawOrganicRoute(plannedPath, from, to,
                new Color(UiKit.Amber, pulse), Mathf.Lerp(4f, 7f, fade));
            DrawOrganicDashedRoute(plannedPath, from, to,
                new Color(UiKit.Amber, Mathf.Lerp(0.42f, 0.82f, fade)),
                width: 1.2f, dashLength: 7f);
        }
    }

    private void DrawActiveLinks()
    {
        if (_database is null || _simulation is null)
            return;
            // Routes are culled by their straight screen segment before any curve is sampled.
            foreach (NetworkRoute route in _simulation.Routes)
            {
                var endpoints = GetRouteScreenEndpoints(route);
                Vector2 from = endpoints.From;
                Vector2 to = endpoints.To;
                if (!SegmentMayBeVisible(from, to))
                    continue;

                bool selected = route.Id == _selectedRouteId;
            bool hovered = route.Id == _hoveredRouteId;
            bool operational = _simulation.IsRouteOperational(route);
            Color utilizationColor = operational ? UtilizationColor(route.Utilization) : UiKit.Red;
            // Width grows with level and is capped at 2 px extra: level 1 gives 1.9, level 4 gives
            // 2.92, and level 7 or above gives 3.9.
            float width = 1.9f;
            width += Math.Min(2.0f, (route.Level - 1) * 0.34f);

            // Below the level-of-detail zoom threshold, unselected routes are drawn as simple lines that still
            // show utilisation; large networks raise the threshold.
            float massThreshold = _simulation.Routes.Count >=
                2000 ? 8f :
                _simulation.Routes.Count >=
                    700 ? 5f : 3f;
                // The level-of-detail threshold is zoom 3, rising to 5 from 700 routes and to 8
                // from 2000. Below it, routes that are neither selected nor hovered become one
                // straight line, with alpha rising from 0.12 to 0.28 with utilisation.
                // Non-operational routes get a fixed 0.48.
                if (_zoom < massThreshold && !selected && !hovered)
                {
                    float lodAlpha = operational
                        ? Mathf.Lerp(0.12f, 0.28f,
                            Mathf.Clamp(route.Utilization, 0f, 1f))
                        : 0.48f;
                    DrawLine(from, to,
                        new Color(utilizationColor, lodAlpha),
                        operational ? 0.8f : 1.2f, true);
                    continue;
                }

            // The busiest active link's route gets a slow amber halo, but only while its
            // utilisation is at least 0.68.
            if (_bottleneckRouteId == route.Id && route.Utilization >= 0.68f)
            {
                float haloAlpha = 0.08f + (Mathf.Sin(_pulse * 2.4f) + 1f) * 0.055f;
                DrawOrganicRoute(route, from, to,
                    new Color(UiKit.Amber, haloAlpha), width + 9f);
            }

            // A saturated operational link gets a restrained warning bloom, but the route's real hue remains the
            // primary utilization encoding.
            if (operational && route.Utilization >= 0.78f)
            {
                // Severity reaches 1 at utilisation 1.10. For example, 0.94 gives 0.5, which
                // widens the outer bloom to width + 12 px.
                float severity = Mathf.Clamp((route.Utilization - 0.78f) / 0.32f, 0f, 1f);
                float alpha = 0.22f + (Mathf.Sin(_pulse * 4.8f + route.Id * 0.37f) + 1f) * 0.11f;
                Color warning = route.Utilization >= 1f
                    ? new Color("#ff334f")
                    : new Color("#ff6845");
                DrawOrganicRoute(route, from, to,
                    new Color(warning, alpha * Mathf.Lerp(0.42f, 1f, severity)),
                    width + Mathf.Lerp(9f, 15f, severity));
                DrawOrganicRoute(route, from, to,
                    new Color(warning, Mathf.Lerp(0.32f, 0.82f, severity)),
                    width + 2.4f);
            }

            if (selected || hovered)
            {
                DrawOrganicRoute(route, from, to,
                    new Color(selected ? UiKit.Text : UiKit.Cyan, 0.30f),
                    width + 7f);
            }

            // The threat glow's alpha is scaled by threat × 1.8, clamped to 0.2..1. A threat of
            // 0.3 gives a factor of 0.54.
            float threat = _simulation.Defense.GetRouteThreatIntensity(route);
            if (operational && threat >= 0.01f)
            {
                float alpha = (0.08f + (Mathf.Sin(_pulse * 3.7f + route.Id) + 1f) * 0.055f) * Mathf.Clamp(threat * 1.8f, 0.20f, 1f);
                DrawOrganicRoute(route, from, to, new Color(UiKit.Threat, alpha), width + 8f);
            }
            // A wide, faint underglow in the utilisation colour sits beneath the core line. It
            // pulses only on operational routes.
            float pulseAlpha = operational
                ? 0.13f + (Mathf.Sin(_pulse * 1.65f + route.Id * 0.23f) + 1f) * 0.035f
                : 0.22f;
            DrawOrganicRoute(route, from, to,
                new Color(utilizationColor, pulseAlpha),
                width + 5.5f);

            // Non-operational routes are drawn dashed; operational ones solid, with a bright core at high zoom.
            if (!operational)
            {
                // For non-operational routes, utilizationColor is red, and the travelling
                // brightness wave of the dashed helper stands in for dashes.
                DrawOrganicDashedRoute(route, from, to,
                    new Color(utilizationColor, 0.78f), width, dashLength: 5f);
            }
            else
            {
                DrawOrganicRoute(route, from, to,
                    new Color(utilizationColor, 0.94f), width);
                // From zoom 10 a thin bright core, at least 0.75 px wide, highlights the route's
                // centre line.
                if (_zoom >= 10f)
                {
                    DrawOrganicRoute(route, from, to,
                        new Color(UiKit.Text, 0.48f),
                        Mathf.Max(0.75f, width * 0.28f));
                }
            }

            if (operational && route.FlowRate > 1f)
            {
                // The flow tick travels 0.08 to 0.24 of the route per second, faster with higher
                // utilisation. The Id term offsets each route's start. The tick spans 12 px behind
                // the head and 4 px ahead along the local tangent.
                float speed = 0.08f + Math.Min(0.16f, route.Utilization * 0.08f);
                float start = Mathf.PosMod(_pulse * speed + route.Id * 0.173f, 1f);
                Vector2 tangent = GetOrganicRouteTangent(route, from, to, start);
                Vector2 head = GetOrganicRoutePoint(route, from, to, start);
                DrawLine(head - tangent * 12f, head + tangent * 4f,
                    new Color(UiKit.Text, 0.72f), width + 0.5f, true);
            }
        }
    }

    private void DrawRoutePlanner()
    {
        // The planner draws only while the simulation's anchor is an installed node.
        if (_database is null || _simulation is null ||
            _simulation.RouteAnchorIndex < 0 ||
            !_simulation.Nodes.ContainsKey(_simulation.RouteAnchorIndex))
            return;

        // A hovered marker takes precedence over the selection as the planner's target.
        int target = _hoveredIndex >= 0
            ? _hoveredIndex
            : _selectedIndex != _simulation.RouteAnchorIndex ? _selectedIndex : -1;
        // There is nothing to draw when no target exists or the target is the anchor itself.
        if (target < 0 || target == _simulation.RouteAnchorIndex)
            return;

        Vector2 from = WorldToScreen(_database.Settlements[
            _simulation.RouteAnchorIndex].Position);
        Vector2 to = WorldToScreen(_database.Settlements[target].Position);
        // Green means the target is already an installed node; amber means it is not.
        Color color = _simulation.Nodes.ContainsKey(target)
            ? UiKit.Green : UiKit.Amber;
        // Combining anchor and target gives a stable curve for each pair. For example, anchor 4
        // and target 9 give 5 × 1000003 + 10 = 5000025.
        var plannedPath = new NetworkRoute
        {
            Id = (_simulation.RouteAnchorIndex + 1L) * 1000003L +
                target + 1L
        };

        DrawOrganicRoute(plannedPath, from, to,
            new Color(color, 0.15f), 7f);
        DrawOrganicDashedRoute(plannedPath, from, to,
            new Color(color, 0.94f), width: 2f, dashLength: 9f);
    }

    private void DrawDashedRoute(Vector2 from, Vector2 to, Color color, float width, float dashLength)
    {
        float distance = from.DistanceTo(to);
        if (distance <= 0.1f)
            return;

        Vector2 direction = (to - from) / distance;
        float gap = Mathf.Max(3f, dashLength * 0.62f);
        float cursor = 0f;
        while (cursor < distance)
        {
            float next = Math.Min(distance, cursor + dashLength);
            DrawLine(from + direction * cursor,
                from + direction * next, color,
                width, true);
            cursor += dashLength + gap;
        }
    }

    private void DrawPackets()
    {
        // Packets are drawn from a modest set of reusable carriers rather than one object per represented packet.
        if (_database is null || _simulation is null ||
            _simulation.ActiveLinks.Count == 0)
            return;

        foreach (PacketVisual packet in _packets)
        {
            // The modulo keeps the stored index in range if ActiveLinks has changed size since the
            // carriers were last rebuilt.
            NetworkLink link = _simulation.ActiveLinks[
                packet.LinkIndex % _simulation.ActiveLinks.Count];
            Vector2 from = WorldToScreen(_database.Settlements[
                link.FromIndex].Position);
            Vector2 to = WorldToScreen(_database.Settlements[
                link.ToIndex].Position);

            if (!SegmentMayBeVisible(from, to))
                continue;

            // Dropped traffic does not continue from source to destination; it terminates while still in flight.
            float visibleProgress = packet.Kind == PacketKind.Dropped
                ? Mathf.Min(packet.Progress, packet.DropAt) : packet.Progress;
            // Links whose route is not in the lookup fall back to a straight path and direction.
            _routeById.TryGetValue(link.RouteId, out NetworkRoute? path);
            // Reverse carriers walk the same curve from its far end, and their heading is flipped
            // to match.
            float pathProgress = packet.Reverse
                ? 1f - visibleProgress
                : visibleProgress;
            Vector2 forward = path is null
                ? (to - from).Normalized()
                : GetOrganicRouteTangent(path, from, to, pathProgress);
            Vector2 direction = packet.Reverse ? -forward : forward;
            Vector2 normal = new Vector2(-direction.Y, direction.X);
            Vector2 point = path is null
                ? from.Lerp(to, pathProgress)
                : GetOrganicRoutePoint(path, from, to, pathProgress);
            // The lane offset is applied along the normal of the travel direction, so a reversed
            // packet sits on the mirrored side.
            point += normal * packet.Lane;
            Color color = packet.Kind switch
            {
                PacketKind.Control => UiKit.Blue,
                PacketKind.Acknowledgement => UiKit.Green,
                PacketKind.Malicious => UiKit.Threat,
                PacketKind.Dropped => UiKit.Red,
                _ => UiKit.Cyan,
            };
            // Alpha flickers between 0.54 and 0.90, varying with both time and position along the
            // link.
            float alpha = 0.72f + Mathf.Sin(_pulse * 7f + visibleProgress * 11f) * 0.18f;
            float trail = packet.Kind switch
            {
                PacketKind.Control => 10f,
                PacketKind.Malicious => 13f,
                _ => 7f,
            };
            // A dropped packet freezes at DropAt. From then until UpdatePackets restarts it, it is
            // drawn as a cross instead of a trail.
            bool impactMarker = packet.Kind == PacketKind.Dropped
                && packet.Progress >= packet.DropAt;

            if (!impactMarker)
            {
                DrawLine(point - direction * trail, point,
                    new Color(color, 0.13f), 5f, true);
                DrawLine(point - direction * trail,
                    point + direction * 2.5f,
                    new Color(color, alpha),
                    packet.Kind == PacketKind.Control ||
                    packet.Kind == PacketKind.Malicious ? 2.2f : 1.7f, true);
                if (packet.Kind == PacketKind.Payload)
                {
                    // Aggregated Payload lanes may represent several data carriages. A visible wagon chain makes
                    // that representative bulk transfer distinguishable from a Control or acknowledgement impulse.
                    for (int carriage = 1; carriage <= packet.Carriages; carriage++)
                    {
                        // Wagons are spaced 5.5 px back along the heading. Their alpha fades by
                        // 0.09 per wagon but never below 0.35, so with alpha 0.72 the third wagon
                        // is at 0.45.
                        Vector2 car = point - direction * (carriage * 5.5f);
                        DrawRect(new Rect2(car - new Vector2(1.8f, 1.25f),
                            new Vector2(3.6f, 2.5f)),
                            new Color(UiKit.Text, Math.Max(0.35f, alpha - carriage * 0.09f)), true);
                    }
                }
            }
            // Every carrier, including a dropped one at impact, gets a faint 3.8 px halo and a
            // solid core dot.
            DrawCircle(point, 3.8f, new Color(color, 0.13f));
            DrawCircle(point,
                packet.Kind == PacketKind.Control ||
                packet.Kind == PacketKind.Malicious ? 2.1f : 1.65f,
                packet.Kind is PacketKind.Malicious or PacketKind.Dropped
                    ? color : new Color(UiKit.Text, 0.96f));
            if (packet.Kind == PacketKind.Dropped && impactMarker)
            {
                // The cross grows from 3 px at the drop point by 22 px per unit of overshoot. It
                // reaches about 5.6 px when UpdatePackets resets the packet 0.12 past DropAt.
                float size = 3f + (packet.Progress - packet.DropAt) * 22f;
                Vector2 lateral = normal * size;
                DrawLine(point - lateral - direction * 2f,
                    point + lateral + direction * 2f,
                    color, 1.35f, true);
                DrawLine(point + lateral - direction * 2f,
                    point - lateral + direction * 2f,
                    color, 1.35f, true);
            }
        }
    }

    private void DrawSettlements()
    {
        if (_database is null || _simulation is null)
            return;

        // Markers back-to-front: _visible is sorted so installed and high-priority settlements end on top.
        foreach (int index in _visible)
        {
            GeoSettlement settlement = _database.Settlements[index];
            Vector2 position = WorldToScreen(settlement.Position);
            // Markers are culled with the 22 px margin, so a marker partly on screen is still
            // drawn.
            if (!IsOnScreen(position, MarkerCullMargin))
                continue;
            InstalledNode? node = _simulation.Nodes.GetValueOrDefault(index);
            DefenseNodeState? threat = _simulation.Defense.GetNodeState(index);
            float radius = GetSettlementRadius(settlement, node);
            bool suggested = node is null && _suggestedExpansion.Contains(index);
            // Colour priority: compromise of 0.5 or more, then isolation, then installed online or
            // offline, then suggested, then muted for everything else.
            Color color = threat?.Compromise >= 0.5f ? UiKit.Threat
                : threat?.Isolated == true ? UiKit.Amber
                : node is not null ? node.Online ? UiKit.Cyan : UiKit.Red
                : suggested ? UiKit.Amber : UiKit.Muted;
            if (suggested)
                DrawCircle(position, radius + 3f, new Color(UiKit.Amber, 0.22f));
            DrawCircle(position, radius, color);
            // The selection ring wins over the hover ring when a settlement is both selected and
            // hovered.
            if (index == _selectedIndex || index == _hoveredIndex)
                DrawCircle(position, radius + 4f, index == _selectedIndex ? UiKit.Text : UiKit.Cyan,
                    filled: false, width: 1.5f, antialiased: true);
        }

        // Labels by priority where they find free room; the selected label is drawn last, active, on top.
        _occupiedLabelAreas.Clear();
        // _labelOrder runs from high to low priority. A label is placed only if it overlaps
        // nothing placed before it.
        LabelCandidate? selectedLabel = null;
        foreach (int index in _labelOrder)
        {
            GeoSettlement settlement = _database.Settlements[index];
            Vector2 position = WorldToScreen(settlement.Position);
            // Labels need their anchor strictly inside the control, unlike markers, which get a
            // margin.
            if (!IsOnScreen(position, 0f))
                continue;
            InstalledNode? node = _simulation.Nodes.GetValueOrDefault(index);
            // The selected label skips both the tier filter and the overlap test. Its area is
            // reserved when its turn comes in priority order, so labels processed after it avoid
            // it.
            if (index == _selectedIndex)
            {
                selectedLabel = new LabelCandidate(settlement, position, node);
                _occupiedLabelAreas.Add(GetSettlementLabelRect(settlement, position, true, node));
                continue;
            }
            if (!ShouldLabel(settlement, node is not null))
                continue;
            Rect2 area = GetSettlementLabelRect(settlement, position, false, node);
            if (!IsLabelAreaFree(area, _occupiedLabelAreas))
                continue;
            _occupiedLabelAreas.Add(area);
            DrawSettlementLabel(settlement, position, false, node);
        }
        // Drawn last so its plate covers any label placed before it.
        if (selectedLabel is LabelCandidate label)
            DrawSettlementLabel(label.Settlement, label.Position, true, label.Node);
    }

    private long LabelPriority(int settlementIndex, InstalledNode? node)
    {
        // Tiers are spaced by powers of ten, so a higher tier outweighs any population. For
        // example, an installed settlement of tier 3 with population 50,000, whose Kind casts to
        // 2, scores 1,000,000,000 + 200,000,000 + 30,000,000 + 50,000.
        GeoSettlement settlement = _database!.Settlements[settlementIndex];
        DefenseNodeState? defenseState = _simulation?.Defense.GetNodeState(settlementIndex);
        // Isolation (1.5 billion) and sandboxing (1.2 billion) each outrank an installed node (1
        // billion). Compromise adds up to 12 million.
        long threatPriority = defenseState is null
            ? 0
            : (long)(defenseState.Compromise * 12_000_000f) +
              (defenseState.Isolated ? 1_500_000_000L : 0L) +
              (defenseState.Sandboxed ? 1_200_000_000L : 0L);
        long installedPriority = node is null
            ? 0
            : 1_000_000_000L;
        long expansionPriority = _suggestedExpansion.Contains(settlementIndex)
            ? 900_000_000L
            : 0L;
        long kindPriority = (long)settlement.Kind * 100_000_000L;
        long tierPriority = settlement.Tier * 10_000_000L;
        // A negative population contributes 0.
        return threatPriority + installedPriority + expansionPriority +
               kindPriority + tierPriority + Math.Max(0, settlement.Population);
    }

    private static bool IsLabelAreaFree(Rect2 candidate, List<Rect2> occupied)
    {
        foreach (Rect2 area in occupied)
            if (candidate.Intersects(area))
                return false;
        return true;
    }

    private bool ShouldLabel(GeoSettlement settlement, bool hasNode)
    {
        // From zoom 24 every on-screen settlement qualifies, though labels still have to find free
        // space.
        if (_zoom >= 24f)
            return true;
        // Each zoom band lowers the tier needed, and installed nodes qualify one tier lower. At
        // zoom 3, tier 3 or higher qualifies, or an installed node of tier 2.
        if (_zoom < 1.35f)
            return settlement.Kind == SettlementKind.Capital ||
                settlement.Tier >= 5 ||
                (hasNode && settlement.Tier >= 4);
        if (_zoom < 2.3f)
            return settlement.Tier >= 4 ||
                (hasNode && settlement.Tier >= 3);
        if (_zoom < 4f)
            return settlement.Tier >= 3 ||
                (hasNode && settlement.Tier >= 2);
        if (_zoom < 7f)
            return settlement.Tier >= 2 || hasNode;
        return settlement.Tier >= 1 || hasNode;
    }

    private bool ShouldShowMarker(GeoSettlement settlement)
    {
        // Below zoom 1.35 only tier 4 and above are shown. The population floors then drop from
        // 100,000 to 10,000 to 1,000, and from zoom 7 every settlement is shown.
        if (_zoom < 1.35f)
            return settlement.Tier >= 4;
        if (_zoom < 2.3f)
            return settlement.Tier >= 4 ||
                settlement.Population >= 100_000;
        // Kind is compared by enum order, so Town and every kind declared after it pass.
        if (_zoom < 4f)
            return settlement.Kind >= SettlementKind.Town ||
                settlement.Population >= 10_000;
        if (_zoom < 7f)
            return settlement.Kind >= SettlementKind.Town ||
                settlement.Population >= 1_000;
        return true;
    }

    private void DrawSettlementLabel(
        GeoSettlement settlement,
        Vector2 position,
        bool active,
        InstalledNode? node)
    {
        // Measurement here mirrors GetSettlementLabelRect, so the drawn plate matches the area
        // reserved during placement.
        Font font = ThemeDB.FallbackFont;
        int fontSize = active ? 16 : 13;
        string primary = settlement.Name;
        Vector2 titleSize = font.GetStringSize(primary,
            HorizontalAlignment.Left, -1, fontSize);
        string? secondary = GetSettlementLabelDetail(settlement, active, node);
        float contentWidth = secondary is null
            ? titleSize.X
            : Math.Max(titleSize.X,
                font.GetStringSize(secondary, HorizontalAlignment.Left, -1, 12).X);

        // The layout may move the baseline to keep the whole block inside the label viewport.
        var geometry = GetSettlementLabelLayout(
            position, active, titleSize, contentWidth);
        Vector2 baseline = geometry.Baseline;

        if (active)
        {
            // The plate groups the selected name and live state into one inseparable object.
            DrawStyleBox(UiKit.Box(
                    new Color(UiKit.Background, 0.94f),
                    UiKit.Border, 4, 1, 0f),
                geometry.Bounds);
            // The detail line sits 15 px below the title. Its colour follows the same threat,
            // isolation and offline order as the marker colour.
            if (secondary is not null)
            {
                int settlementIndex = _database?.IndexFromId(settlement.Id) ?? -1;
                DefenseNodeState? threat = settlementIndex >= 0
                    ? _simulation?.Defense.GetNodeState(settlementIndex)
                    : null;
                Color detailColor = threat?.Compromise >= 0.5f
                    ? UiKit.Threat
                    : threat?.Isolated == true
                        ? UiKit.Amber
                        : node is null || node.Online ? UiKit.Muted : UiKit.Red;
                DrawString(font, baseline + new Vector2(0, 15), secondary,
                    HorizontalAlignment.Left, -1, 12,
                    modulate: detailColor);
            }
        }
        else
        {
            // A label pushed inward can sit away from its marker over other content, so it gets a
            // translucent backing 2 px larger than its bounds.
            if (geometry.WasClamped)
            {
                DrawRect(geometry.Bounds.Grow(2), new Color(UiKit.Background, 0.78f));
            }
            // A one-pixel background-coloured shadow keeps unplated labels readable over routes.
            DrawString(font, baseline + Vector2.One, primary,
                   HorizontalAlignment.Left, -1, fontSize,
                   modulate: new Color(UiKit.Background, 0.9f));
        }

        // The name's alpha is 1 when active, 0.82 for an installed node and 0.62 otherwise.
        DrawString(font, baseline, primary, HorizontalAlignment.Left, -1, fontSize,
            modulate: active ? UiKit.Text :
            node is null ? new Color(UiKit.Text, 0.62f) :
                new Color(UiKit.Text, 0.82f));
    }

    /// <summary>
    /// Shows a bounded route card near the cursor with the hovered route's utilisation, condition and state.
    /// </summary>
    private void DrawHoveredRouteTooltip()
    {
        // The route is looked up by a linear scan, and nothing is drawn if the hovered Id no
        // longer exists.
        if (_simulation is null || _hoveredRouteId <= 0)
            return;
        NetworkRoute? route = _simulation.Routes.FirstOrDefault(
            value => value.Id == _hoveredRouteId);
        if (route is null)
            return;

        string title = _simulation.GetRouteName(route);
        bool operational = _simulation.IsRouteOperational(route);
        // The state word is chosen by thresholds: non-operational first, then utilisation of 1 or
        // more, then 0.82 or more. The accent colour below uses the same thresholds.
        string state = !operational
            ? "отключена"
            : route.Utilization >= 1f
                ? "перегружена"
                : route.Utilization >= 0.82f ? "высокая нагрузка" : "работает";
        string detail = $"загрузка {route.Utilization * 100f:0}% · " +
            $"состояние {route.Condition:0}% · {state}";
        Color accent = !operational || route.Utilization >= 1f
            ? UiKit.Red
            : route.Utilization >= 0.82f ? UiKit.Amber : UiKit.Cyan;

        Font font = ThemeDB.FallbackFont;
        // Width is the wider of the two text lines plus 20 px of padding, capped at 430 px. Longer
        // text is cut off by the width limit passed to DrawString.
        float width = Math.Max(
            font.GetStringSize(title, fontSize: 15).X,
            font.GetStringSize(detail, fontSize: 12).X) + 20f;
        width = Math.Min(width, 430f);
        // The card sits below and to the right of the pointer, then is clamped to stay 8 px inside
        // the control. Math.Max keeps the clamp range valid when the control is narrower than the
        // card.
        Vector2 position = _lastPointer + new Vector2(16f, 18f);
        position.X = Mathf.Clamp(position.X, 8f, Math.Max(8f, Size.X - width - 8f));
        position.Y = Mathf.Clamp(position.Y, 8f, Math.Max(8f, Size.Y - 62f));
        Rect2 box = new Rect2(position, new Vector2(width, 54));
        DrawStyleBox(UiKit.Box(
                new Color(UiKit.Background, 0.96f),
                new Color(accent, 0.85f), 5, 1, 9f),
            box);
        DrawString(font, position + new Vector2(10f, 20f), title,
            HorizontalAlignment.Left, width - 20f, 15, UiKit.Text);
        DrawString(font, position + new Vector2(10f, 41f), detail,
            HorizontalAlignment.Left, width - 20f, 12, accent);
    }

    private Rect2 GetSettlementLabelRect(
        GeoSettlement settlement,
        Vector2 position,
        bool active,
        InstalledNode? node)
    {
        Font font = ThemeDB.FallbackFont;
        int fontSize = active ? 16 : 13;
        // Measures the same title and detail as DrawSettlementLabel, without drawing, so placement
        // can test for overlap.
        Vector2 titleSize = font.GetStringSize(
            settlement.Name, HorizontalAlignment.Left, -1.0f, fontSize);
        string? detail = GetSettlementLabelDetail(
            settlement, active, node);
        float contentWidth = detail is null
            ? titleSize.X
            : Math.Max(titleSize.X, font.GetStringSize(
                detail, HorizontalAlignment.Left, -1.0f, 12).X);
        return GetSettlementLabelLayout(
            position, active, titleSize, contentWidth).Bounds;
    }

    private SettlementLabelLayout GetSettlementLabelLayout(
        Vector2 position,
        bool active,
        Vector2 textSize,
       float contentWidth)
    {
        int fontSize = active ? 16 : 13;
        // Labels sit 12 px right of the marker unless that would cross the right inset. For
        // example, with Size.X 900, marker x 820 and content width 80: 820 + 80 + 16 = 916 > 888,
        // so the baseline moves to 820 − 80 − 12 = 728.
        bool preferLeft = position.X + contentWidth + 16.0f >
            Size.X - LabelScreenMargin;
        // The active label's baseline is 20 px above the marker, leaving room for the detail line
        // below. Other labels sit 8 px above.
        float vertical = active ? -20f : -8.0f;
        Vector2 baseline = position + new Vector2(
            preferLeft ? -contentWidth - LabelScreenMargin : LabelScreenMargin,
            vertical);

        // The active rect covers the plate, both lines and padding. The plain rect wraps only the
        // title, with 2 px of padding.
        Rect2 labelRect = active
            ? new Rect2(
                baseline - new Vector2(6, fontSize + 3),
                new Vector2(contentWidth + LabelScreenMargin, textSize.Y + 23))
            : new Rect2(
                baseline - new Vector2(2, fontSize + 2),
                textSize + new Vector2(4, 6));

        Rect2 labelViewport = new Rect2(
            LabelScreenMargin,
            LabelScreenMargin,
            Mathf.Max(1f, Size.X - LabelScreenMargin * 2f),
            Mathf.Max(1f, Size.Y - LabelScreenMargin * 2f));
        // If a label is larger than the viewport on an axis, the left or top edge wins, because
        // those cases are tested first.
        Vector2 labelCorrection = Vector2.Zero;
        if (labelRect.Position.X < labelViewport.Position.X)
            labelCorrection.X = labelViewport.Position.X - labelRect.Position.X;
        else if (labelRect.End.X > labelViewport.End.X)
            labelCorrection.X = labelViewport.End.X - labelRect.End.X;
        if (labelRect.Position.Y < labelViewport.Position.Y)
            labelCorrection.Y = labelViewport.Position.Y - labelRect.Position.Y;
        else if (labelRect.End.Y > labelViewport.End.Y)
            labelCorrection.Y = labelViewport.End.Y - labelRect.End.Y;
        // Corrections under 0.1 px are not counted as clamping, which avoids drawing backings over
        // rounding noise.
        bool labelWasClamped = labelCorrection.LengthSquared() > 0.01f;
        baseline += labelCorrection;
        labelRect.Position += labelCorrection;
        return new SettlementLabelLayout(
            baseline,
            labelRect,
            labelWasClamped);
    }

    /// <summary>
    /// Optional second label line for the focused settlement.
    /// Only active labels show it, so the default view stays uncluttered.
    /// </summary>
    private string? GetSettlementLabelDetail(
        GeoSettlement settlement,
        bool active,
        InstalledNode? node)
    {
        // Inactive labels get no second line, and their placement rect covers the title alone.
        if (!active)
            return null;
        // For installed nodes, the first matching state sets the line: recovering, isolated,
        // sandboxed, compromise of 0.5 or more, protected, offline, then plain load.
        if (node is not null)
        {
            int settlementIndex = _database?.IndexFromId(settlement.Id) ?? -1;
            DefenseNodeState? threat = settlementIndex >= 0 ? _simulation?.Defense.GetNodeState(settlementIndex) : null;
            if (threat?.IsRecovering == true)
                return string.Format("ОЧИСТКА {0:0.0} Ч · {1:0}%",
                    threat.RecoveryHours, threat.Compromise);
            if (threat?.Isolated == true)
                return string.Format("ИЗОЛИРОВАН · ЗАРАЖЕНИЕ {0:0}%",
                    threat.Compromise);
            if (threat?.Sandboxed == true)
                return string.Format("ПЕСОЧНИЦА · АНАЛИЗ {0:0}% · ЗАРАЖЕНИЕ {1:0}%",
                    _simulation?.Defense.AnalysisProgress ?? 0f,
                    threat.Compromise);
            if (threat is not null && threat.Compromise >= 0.5f)
                return string.Format("ЗАРАЖЕНИЕ {0:0}% · НАГРУЗКА {1:0}%",
                    threat.Compromise, node.Load * 100.0f);
            if (threat?.Protected == true)
                return string.Format("{0:0}% · ЗАЩИЩЁН",
                    node.Load * 100.0f);
            if (!node.Online)
                return "УЗЕЛ ОТКЛЮЧЁН";
            return string.Format("{0:0}% · УЗЕЛ",
                node.Load * 100.0f);
        }
        // Settlements without a node show their formatted population and upper-cased kind name
        // instead.
        return string.Format("{0} чел. · {1}",
            GeoDatabase.FormatPopulation(settlement.Population),
            GeoDatabase.KindName(settlement.Kind).ToUpperInvariant());
    }

    private void UpdatePackets(float delta)
    {
        if (_simulation is null)
            return;

        int linkCount = _simulation.ActiveLinks.Count;
        // With no active links, every carrier and cached weight is cleared. The zeroed link count
        // then forces a rebuild once links return.
        if (linkCount <= 0)
        {
            _packets.Clear();
            _packetLinkCount = 0;
            _packetDropBucket = 0;
            _packetFlowBucket = 0;
            _packetThreatBucket = 0;
            _routeFlowSignature = 0;
            _packetLinkCumulativeWeights.Clear();
            _packetTotalWeight = 0f;
            _bottleneckRouteId = 0;
            return;
        }

        // A packet rate of 1 or less gives no carriers. Above that the count is 24 plus up to 116,
        // growing with log10 of the rate. For example, a rate of 1000 gives 24 + round(3 / 6.2 ×
        // 116) = 80, and rates from about 1.6 million reach the maximum of 140.
        int desiredPacketCount = _simulation.PacketRate <= 1.0f
            ? 0
            : 24 + Mathf.RoundToInt(Mathf.Clamp(Log10(_simulation.PacketRate) / 6.2f, 0f, 1f) * 116f);
        // Buckets round the inputs coarsely, so small fluctuations do not respawn carriers: the
        // drop rate per 4 percent, output by thirds of a decade (999 gives 9), and the malicious
        // share per 1/24.
        int dropBucket = Mathf.RoundToInt(_simulation.DropPercent / 4.0f);
        int flowBucket = Mathf.RoundToInt(Log10((float)Math.Max(1.0, _simulation.Pipeline.CurrentOutputRate + 1.0)) * 3f);
        int threatBucket = Mathf.RoundToInt(_simulation.Defense.MaliciousTrafficShare * 24.0f);
        int flowRevision = _simulation.FlowRevision;
        // Any change in link count, carrier count, bucket or the simulation's FlowRevision
        // rebuilds the whole carrier set from scratch.
        if (_packetLinkCount != linkCount ||
            _packets.Count != desiredPacketCount ||
            _packetDropBucket != dropBucket ||
            _packetFlowBucket != flowBucket ||
            _packetThreatBucket != threatBucket ||
            _routeFlowSignature != flowRevision)
        {
            _packets.Clear();
            RebuildPacketLinkWeights();
            // At most 35% of carriers are drop carriers. Any positive drop rate yields at least
            // one.
            float dropFraction = Mathf.Clamp(_simulation.DropPercent / 100f, 0f, 0.35f);
            float inputRate = (float)Math.Max(0, _simulation.Pipeline.CurrentInputRate);
            float outputRate = (float)Math.Max(0, _simulation.Pipeline.CurrentOutputRate);
            // The control share rises from 8% toward 22% with input rate; an input of 250 gives
            // 15%. The acknowledgement share follows the output-to-input ratio, and equal rates
            // reach the 28% cap.
            float controlShare = Mathf.Clamp(0.08f + inputRate / (inputRate + 250f) * 0.14f, 0.08f, 0.22f);
            float acknowledgementShare = Mathf.Clamp(0.08f + outputRate / Math.Max(1f, inputRate) * 0.20f, 0.08f, 0.28f);
            int droppedCount = dropFraction <= 0f
                ? 0 : Math.Max(1, Mathf.RoundToInt(desiredPacketCount * dropFraction));
            int maliciousCount = threatBucket <= 0
                ? 0
                : Math.Max(1, Mathf.RoundToInt(desiredPacketCount * _simulation.Defense.MaliciousTrafficShare));
            for (int i = 0; i < desiredPacketCount; i++)
            {
                float kindRoll = _random.Randf();
                // The first maliciousCount carriers are malicious and the next droppedCount are
                // dropped. The rest are rolled from the control and acknowledgement shares, with
                // Payload as the remainder.
                var kind = i < maliciousCount
                    ? PacketKind.Malicious
                    : i < maliciousCount + droppedCount
                    ? PacketKind.Dropped
                    : kindRoll < controlShare ? PacketKind.Control
                    : kindRoll < controlShare + acknowledgementShare
                        ? PacketKind.Acknowledgement
                        : PacketKind.Payload;
                // Drop points fall between 34% and 86% of the link. Dropped carriers spawn before
                // their drop point, at most 0.1 past it.
                float dropAt = _random.RandfRange(0.34f, 0.86f);
                // Malicious injections follow threatened links; all other packets are distributed by route flow.
                int packetLink = kind == PacketKind.Malicious
                    ? PickThreatenedLinkIndex(i)
                    : PickLinkIndexByFlow(i);
                _packets.Add(new PacketVisual
                {
                    LinkIndex = packetLink,
                    // Dropped traffic starts anywhere before its drop point so drops appear spread across the
                    // journey instead of all at once.
                    Progress = kind == PacketKind.Dropped
                        ? _random.RandfRange(0f, dropAt + 0.1f)
                        : _random.Randf(),
                    Velocity = kind switch
                    {
                        PacketKind.Malicious => _random.RandfRange(0.13f, 0.22f),
                        PacketKind.Control => _random.RandfRange(0.11f, 0.19f),
                        _ => _random.RandfRange(0.07f, 0.15f),
                    },
                    Lane = _random.RandfRange(-2.5f, 2.5f),
                    DropAt = dropAt,
                    Carriages = kind == PacketKind.Payload ? _random.RandiRange(2, 4) : 0,
                    Reverse = kind == PacketKind.Acknowledgement || (i & 3) == 0,
                    Kind = kind,
                });
            }

            _packetLinkCount = linkCount;
            _packetDropBucket = dropBucket;
            _packetFlowBucket = flowBucket;
            _packetThreatBucket = threatBucket;
            _routeFlowSignature = flowRevision;
        }

        // A simulation speed of zero or less leaves carriers frozen in place.
        if (_simulation.Speed <= 0)
            return;

        // Speed maps 0..8 onto a multiplier from 0.65 to 1.7. Volume uses log10 of the packet rate
        // (at least 10) divided by 5, clamped to 0.55..1.45; a rate of 1000 gives 0.6.
        float speedMultiplier = Mathf.Lerp(0.65f, 1.7f, Mathf.Clamp(_simulation.Speed / 8f, 0f, 1f));
        float volumeMultiplier = Mathf.Clamp(Log10(Mathf.Max(10f, _simulation.PacketRate)) / 5f, 0.55f, 1.45f);
        foreach (PacketVisual packet in _packets)
        {
            packet.Progress += delta * packet.Velocity * speedMultiplier * volumeMultiplier;
            // Dropped carriers restart from 0 once they pass 0.12 beyond DropAt, which gives the
            // impact cross its growth window. Other kinds wrap around with PosMod.
            packet.Progress = packet.Kind == PacketKind.Dropped
                ? packet.Progress > packet.DropAt + 0.12f ? 0f : packet.Progress
                : Mathf.PosMod(packet.Progress, 1f);
        }
    }

    private int PickLinkIndexByFlow(int fallback)
    {
        if (_simulation is null || _simulation.ActiveLinks.Count == 0)
            return 0;

        // Stale or empty weights fall back to spreading carriers round-robin by their index.
        if (_packetTotalWeight <= 0f ||
            _packetLinkCumulativeWeights.Count != _simulation.ActiveLinks.Count)
            return fallback % _simulation.ActiveLinks.Count;

        // Finds the first running total at or above the pick. With link flows 5, 0.3 and 10, each
        // link weighing at least 1, the totals are 5, 6 and 16: a pick of 5.5 selects link 1 and a
        // pick of 12 selects link 2.
        float pick = _random.RandfRange(0f, _packetTotalWeight);
        int lower = 0;
        int upper = _packetLinkCumulativeWeights.Count - 1;
        while (lower < upper)
        {
            int middle = lower + (upper - lower) / 2;
            if (pick <= _packetLinkCumulativeWeights[middle])
                upper = middle;
            else
                lower = middle + 1;
        }
        return lower;
    }

    private int PickThreatenedLinkIndex(int fallback)
    {
        if (_simulation is null || _simulation.ActiveLinks.Count == 0) return 0;
        // Weights are flow (at least 1) times threat intensity. They are summed afresh for each
        // malicious carrier, costing one pass over ActiveLinks per pick.
        float total = 0f;
        foreach (NetworkLink link in _simulation.ActiveLinks)
            total += Math.Max(1f, link.FlowRate) *
                _simulation.Defense.GetLinkThreatIntensity(link.FromIndex, link.ToIndex);
        // With no meaningful threat anywhere, malicious carriers are spread by flow instead.
        if (total <= 0.001f) return PickLinkIndexByFlow(fallback);
        float pick = _random.RandfRange(0f, total);
        float cumulative = 0f;
        for (int i = 0; i < _simulation.ActiveLinks.Count; i++)
        {
            NetworkLink link = _simulation.ActiveLinks[i];
            cumulative += Math.Max(1f, link.FlowRate) *
                _simulation.Defense.GetLinkThreatIntensity(link.FromIndex, link.ToIndex);
            if (pick <= cumulative) return i;
        }
        // Reached only if rounding leaves the pick above the final running total.
        return fallback % _simulation.ActiveLinks.Count;
    }

    private void RebuildPacketLinkWeights()
    {
        _packetLinkCumulativeWeights.Clear();
        _packetTotalWeight = 0f;
        _bottleneckRouteId = 0;
        if (_simulation is null)
            return;

        // Starting from float.MinValue guarantees the first link is taken. The strict comparison
        // keeps the earliest link among equal utilisations.
        float highestUtilization = float.MinValue;
        foreach (NetworkLink link in _simulation.ActiveLinks)
        {
            _packetTotalWeight += Math.Max(1f, link.FlowRate);
            _packetLinkCumulativeWeights.Add(_packetTotalWeight);
            if (link.Utilization > highestUtilization)
            {
                highestUtilization = link.Utilization;
                _bottleneckRouteId = link.RouteId;
            }
        }
    }

    private int HitTest(Vector2 screenPosition)
    {
        if (_database is null)
            return -1;

        int best = -1;
        // Markers within 13 px are candidates. Because of <=, an equally close marker later in
        // _visible wins, which matches the draw order where later markers sit on top.
        float bestDistanceSquared = 13f * 13f;
        foreach (int index in _visible)
        {
            Vector2 position = WorldToScreen(_database.Settlements[index].Position);
            float distanceSquared = screenPosition.DistanceSquaredTo(position);
            if (distanceSquared <= bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                best = index;
            }
        }
        return best;
    }

    private long HitTestRoute(Vector2 screenPosition)
    {
        if (_simulation is null)
            return 0;
        long best = 0;
        // The route pick radius is 9 px. Below zoom 3 the straight chord is tested; above, the
        // curve is approximated by 14 segments.
        float bestDistanceSquared = 9f * 9f;
        foreach (NetworkRoute route in _simulation.Routes)
        {
            var endpoints = GetRouteScreenEndpoints(route);
            Vector2 from = endpoints.From;
            Vector2 to = endpoints.To;
            float distanceSquared;
            if (!SegmentMayBeVisible(from, to))
                continue;
            if (_zoom < 3f) distanceSquared = PointSegmentDistanceSquared(screenPosition, from, to);
            else
            {
                distanceSquared = float.MaxValue;
                Vector2 previous = GetOrganicRoutePoint(route, from, to, 0f);
                for (int segment = 1; segment <= 14; segment++)
                {
                    Vector2 current = GetOrganicRoutePoint(route, from, to,
                        segment / 14f);
                    distanceSquared = Math.Min(distanceSquared,
                        PointSegmentDistanceSquared(screenPosition, previous, current));
                    previous = current;
                }
            }
            if (distanceSquared <= bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                best = route.Id;
            }
        }
        return best;
    }
    private (Vector2 From, Vector2 To) GetRouteScreenEndpoints(NetworkRoute route)
    {
        Vector2 from = WorldToScreen(_database!.Settlements[route.FromIndex].Position);
        Vector2 to = WorldToScreen(_database!.Settlements[route.ToIndex].Position);
        return (from, to);
    }

    private void DrawOrganicRoute(
        NetworkRoute route,
        Vector2 from,
        Vector2 to,
        Color color,
        float width)
    {
        // Larger networks get coarser curves: 22 segments, or 13 from 700 routes and 9 from 2000.
        int routeCount = _simulation?.Routes.Count ?? 0;
        int segments = routeCount >= 2000 ? 9 :
            routeCount >= 700 ? 13 : 22;
        Vector2 previous = GetOrganicRoutePoint(route, from, to, 0f);
        for (int segment = 1; segment <= segments; segment++)
        {
            Vector2 current = GetOrganicRoutePoint(route, from, to, (float)segment / segments);
            DrawLine(previous, current, color, width, antialiased: true);
            previous = current;
        }
    }

    private void DrawOrganicDashedRoute(
        NetworkRoute route, Vector2 from, Vector2 to,
        Color color, float width, float dashLength)
    {
        // The dashed look is a travelling brightness wave rather than real gaps. There is about
        // one segment per 5 px, kept between 36 and 108.
        float distance = from.DistanceTo(to);
        int segments = Math.Clamp(Mathf.CeilToInt(distance / 5f), 36, 108);
        // The wave period along the path is at least 9 px; a dash length of 9 gives 20.25 px. The
        // wave scrolls at 4.2 radians per second of _pulse.
        float dashWorldLength = Math.Max(9f, dashLength * 2.25f);
        // A per-route phase offset stops neighbouring dashed routes from pulsing in step. Math.Abs
        // handles the negative Ids of planned links.
        float routeOffset = (Math.Abs(route.Id) % 997L) * 0.013f;
        Vector2 previous = GetOrganicRoutePoint(route, from, to, 0f);
        for (int segment = 1; segment <= segments; segment++)
        {
            float progress = (float)segment / segments;
            Vector2 current = GetOrganicRoutePoint(route, from, to, progress);
            float phase = progress * distance / dashWorldLength * Mathf.Tau -
                          _pulse * 4.2f + routeOffset;
            float wave = 0.5f + 0.5f * Mathf.Sin(phase);
            // Squaring the wave sharpens its bright crests. Alpha runs from 0.16 to 1 times the
            // colour's own alpha.
            float alpha = 0.16f + 0.84f * wave * wave;
            DrawLine(previous, current,
                new Color(color, color.A * alpha),
                width + wave * 0.35f, antialiased: true);
            previous = current;
        }
    }

    private Vector2 GetOrganicRoutePoint(
        NetworkRoute route, Vector2 from, Vector2 to, float progress)
    {
        progress = Mathf.Clamp(progress, 0f, 1f);
        Vector2 axis = to - from;
        float length = axis.Length();
        if (length <= 0.01f)
            return from;

        Vector2 normal = new(-axis.Y, axis.X);
        normal /= length;
        // Deterministic side and residual phase make the graph feel natural
        // without allowing a route to drift from its endpoints.
        float side = ((route.Id * 1103L + 17L) & 1L) == 0L ? 1f : -1f;
        // Bow height is 7.5% of the screen length, kept between 5 and 30 px. A 200 px route bows
        // 15 px at its midpoint, plus or minus a wobble of 2.2 px.
        float amplitude = Mathf.Clamp(length * 0.075f, 5f, 30f) * side;
        // The sine envelope is zero at both ends, so every curve passes exactly through its
        // endpoints.
        float envelope = Mathf.Sin(progress * Mathf.Pi);
        // The residual term moves slowly with _pulse, so curve points change between frames. Hit
        // testing samples the same current shape.
        float residual = Mathf.Sin(progress * Mathf.Tau * 2f +
            route.Id * 0.61f + _pulse * 0.42f);
        float roughness = Mathf.Clamp(length * 0.011f, 0.7f, 3.8f);
        return from.Lerp(to, progress) +
            normal * envelope * (amplitude + residual * roughness);
    }

    private Vector2 GetOrganicRouteTangent(
        NetworkRoute route, Vector2 from, Vector2 to, float progress)
    {
        // A central difference of ±0.012 in progress, shortened at the ends. A degenerate
        // difference falls back to the straight chord direction.
        float before = Mathf.Max(0f, progress - 0.012f);
        float after = Mathf.Min(1f, progress + 0.012f);
        Vector2 tangent = GetOrganicRoutePoint(route, from, to, after) -
            GetOrganicRoutePoint(route, from, to, before);
        return tangent.LengthSquared() > 0.001f
            ? tangent.Normalized() : (to - from).Normalized();
    }

    private static float PointSegmentDistanceSquared(Vector2 point, Vector2 from, Vector2 to)
    {
        Vector2 delta = to - from;
        float lengthSquared = delta.LengthSquared();
        if (lengthSquared <= 0.0001f)
            return point.DistanceSquaredTo(from);

        // The projection factor is clamped to 0..1, so points beyond either end measure to the
        // nearest endpoint.
        float factor = Mathf.Clamp((point - from).Dot(delta) / lengthSquared, 0f, 1f);
        Vector2 projected = from + delta * factor;
        return point.DistanceSquaredTo(projected);
    }

    private Rect2 GetBaseMapRect()
    {
        if (!_mapTransformDirty)
            return _cachedMapRect;

        // The map keeps a 10 px border and the MapAspect shape. For a 1000×500 control the limit
        // is 980×480, giving a 980×384.3 rect at y 57.8. For 820×300, height binds at 280 and the
        // width becomes 714.
        Vector2 maximum = new Vector2(Mathf.Max(1f, Size.X - 20f), Mathf.Max(1f, Size.Y - 20f));
        float width = maximum.X;
        float height = width / MapAspect;
        if (height > maximum.Y)
        {
            height = maximum.Y;
            width = height * MapAspect;
        }

        _cachedMapRect = new Rect2((Size - new Vector2(width, height)) * 0.5f, new Vector2(width, height));
        _mapTransformDirty = false;
        return _cachedMapRect;
    }

    private void InvalidateCameraGeometry()
    {
        // The rect depends only on Size, but camera changes also mark it dirty. Each pan therefore
        // recomputes the rect, the outline points and the visible query on the next draw.
        _mapTransformDirty = true;
        _outlineCacheDirty = true;
        _visibleDirty = true;
    }

    private Rect2 GetWorldBounds(float screenMargin = 0f)
    {
        // Zoom 1 shows the complete map; the visible world extent shrinks in proportion to the zoom.
        Rect2 rect = GetBaseMapRect();
        // The margin is converted to world units per axis. With a 980×384.3 rect, zoom 1, a
        // 1000×500 control and a 22 px margin, the half extents are 0.533 and 0.708, which reach
        // beyond the map.
        Vector2 scaled = rect.Size * _zoom;
        scaled.X = Mathf.Max(1f, scaled.X);
        scaled.Y = Mathf.Max(1f, scaled.Y);
        Vector2 halfViewport = (Size * 0.5f + Vector2.One * Mathf.Max(0f, screenMargin)) / scaled;
        return new Rect2(_cameraCenter - halfViewport, halfViewport * 2f);
    }

    private Vector2 WorldToScreen(Vector2 world)
    {
        Rect2 rect = GetBaseMapRect();
        // The camera center maps to the rect center, and one world unit spans the rect's pixel
        // size times zoom.
        return rect.GetCenter() + (world - _cameraCenter) * rect.Size * _zoom;
    }

    private Vector2 ScreenToWorld(Vector2 screen)
    {
        Rect2 rect = GetBaseMapRect();
        return _cameraCenter + (screen - rect.GetCenter()) / (rect.Size * _zoom);
    }

    private bool SegmentMayBeVisible(Vector2 from, Vector2 to)
    {
        // The test is conservative. It passes if either endpoint is inside the 12 px grown bounds
        // or the segment's bounding box overlaps them, so some segments that miss are still drawn.
        var bounds = new Rect2(Vector2.Zero, Size)
            .Grow(LabelScreenMargin);
        if (bounds.HasPoint(from) || bounds.HasPoint(to))
            return true;

        return new Rect2(
                from.Min(to), (to - from).Abs())
            .Intersects(bounds);
    }

    private bool IsOnScreen(Vector2 position, float margin) =>
        position.X >= -margin && position.Y >= -margin &&
        position.X <= Size.X + margin && position.Y <= Size.Y + margin;

    private static Color UtilizationColor(float utilization)
    {
        // Below 0.72 the route is cyan and below 0.90 amber. At or above 0.90 it takes the two hex
        // colours that the warning bloom also uses, split at full utilisation.
        if (utilization < 0.72f) return UiKit.Cyan;
        if (utilization < 0.90f) return UiKit.Amber;
        if (utilization < 1.0f) return new Color("#ff6845");
        return new Color("#ff334f");
    }

    /// <summary>
    /// Every caller passes a value of at least 1, so the natural-log ratio stays finite.
    /// </summary>
    private static float Log10(float value) => Mathf.Log(value) / Mathf.Log(10.0f);

    /// <summary>Visual node radius scales with each settlement's population and, for installed nodes, their level.</summary>
    private float GetSettlementRadius(GeoSettlement settlement, InstalledNode? node)
    {
        // Population maps through log10: about 5 people gives 0, and about 12.6 million gives 1.
        // For 10,000 people the factor is 0.516, a radius of 3.79 before zoom growth, and 3.34 at
        // zoom 1.
        float population = Mathf.Clamp((Log10(Mathf.Max(1f, settlement.Population)) - 0.7f) / 6.4f, 0f, 1f);
        // Zoom scales the base radius from 0.88× at zoom 1 to 1.22× at zoom 30 and beyond.
        float zoomGrowth = Mathf.Clamp((_zoom - 1f) / 29.0f, 0f, 1f);
        float baseRadius = Mathf.Lerp(1.65f, 5.8f, population) *
            Mathf.Lerp(0.88f, 1.22f, zoomGrowth);
        if (node is null)
            return baseRadius;
        // Below zoom 3, installed nodes use a smaller, zoom-independent radius of 1.15 to 2.65 px,
        // set by population alone.
        if (_zoom < 3f)
            return Mathf.Lerp(1.15f, 2.65f, population);

        // Installed relays grow with their level, so a highly upgraded location is identifiable at a glance
        // without needing to inspect the inspector panel.
        return Mathf.Max(
            baseRadius + 0.9f,
            Mathf.Clamp(4.1f + node.Level * 0.62f, 4.7f, 8f));
    }

    private void OnSimulationUpdated()
    {
        // The visible set is rebuilt only when the node count or onboarding step differs from the
        // values recorded at the last refresh.
        if (_simulation is not null &&
            (_lastNodeCount != _simulation.Nodes.Count ||
             _lastOnboardingStep != _simulation.OnboardingStep))
            _visibleDirty = true;
        if (_simulation is not null &&
            _lastRouteCount != _simulation.Routes.Count)
        {
            // When the route count changes, the Id lookup is rebuilt, and the -1 link count forces
            // the next UpdatePackets to respawn carriers.
            _lastRouteCount = _simulation.Routes.Count;
            _packetLinkCount = -1;
            RefreshRouteLookup();
        }
        _simulationVisualDirty = true;
    }
    private void RefreshRouteLookup()
    {
        _routeById.Clear();
        if (_simulation is null)
            return;
        foreach (NetworkRoute route in _simulation.Routes)
            _routeById[route.Id] = route;
    }
}
