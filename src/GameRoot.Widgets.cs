/*
 * Builds the Godot controls for the game's screens: a blocking modal, a fading toast, chips, tags,
 * fact and score rows, stat cards and action buttons. Each "Bound" builder wraps its update logic
 * in a closure and passes it to BindRightMetric. That method adds the closure to
 * _rightMetricRefreshers and runs it once, so the control starts filled in, and every later run of
 * that list re-reads the delegates. The static twins take fixed values and never refresh.
 * ShowModal and CloseModal share the single _modal field, and ShowToast reuses the _toast,
 * _toastTitle and _toastBody nodes together with the _toastTween field.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace AnonymousNet;

public partial class GameRoot
{
	/// <summary>
	/// Actions become buttons in list order, and each button's Pressed event goes straight to its
	/// Handler. The title is always shown, but the body and footer are skipped when they are null,
	/// empty or whitespace.
	/// </summary>
	private void ShowModal(string title, string body, IReadOnlyList<ModalAction> actions, string footer)
	{
		// At most one overlay is kept in _modal. Without this step, a second modal would leave the
		// first one in the tree with no reference to it.
		CloseModal();
		// ZIndex 100 draws the overlay above ordinary siblings, and MouseFilter Stop keeps clicks
		// from reaching the controls underneath.
		_modal = new ColorRect { Color = new Color(0.008f, 0.020f, 0.028f, 0.93f), ZIndex = 100, MouseFilter = Control.MouseFilterEnum.Stop };
		UiKit.FullRect(_modal);
		AddChild(_modal);
		var center = new CenterContainer();
		UiKit.FullRect(center);
		_modal.AddChild(center);
		var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(740, 0) };
		vbox.AddThemeConstantOverride("separation", 18);
		var heading = UiKit.Label(title, 32);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		vbox.AddChild(heading);
		if (!string.IsNullOrWhiteSpace(body))
		{
			var description = UiKit.Label(body, 15, UiKit.Muted);
			description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			description.HorizontalAlignment = HorizontalAlignment.Center;
			vbox.AddChild(description);
		}

		vbox.AddChild(UiKit.Separator());
		foreach (var item in actions)
		{
			var button = new Button { Text = item.Title };
			UiKit.SkinButton(button, item.Primary, false, false);
			button.Pressed += item.Handler;
			vbox.AddChild(button);
		}

		if (!string.IsNullOrWhiteSpace(footer))
		{
			var foot = UiKit.Caps(footer, 11, UiKit.Muted);
			foot.HorizontalAlignment = HorizontalAlignment.Center;
			foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			vbox.AddChild(foot);
		}

		var card = UiKit.Card(vbox, UiKit.Cyan, 28);
		card.CustomMinimumSize = new Vector2(820, 0);
		center.AddChild(card);
	}

	private void CloseModal()
	{
		// With no modal open, this call does nothing.
		if (_modal is null) return;
		_modal.QueueFree();
		// QueueFree only deletes at the end of the frame. Clearing the field now lets ShowModal
		// store a new overlay in the same frame.
		_modal = null;
	}

	private void ShowToast(string title, string body)
	{
		// If the toast nodes have not been built yet, the call returns quietly.
		if (_toast is null) return;
		_toastTitle!.Text = title;
		_toastBody!.Text = body;
		_toast.Visible = true;
		// A new toast restarts the timeline. Without Kill, the old tween's fade-out and hide
		// callback would still fire partway through the new toast.
		_toastTween?.Kill();
		_toast.Modulate = new Color(1, 1, 1, 0);
		// The tween fades in over 0.14 s, holds for 2.8 s, fades out over 0.24 s and then hides:
		// about 3.18 s in total.
		_toastTween = CreateTween();
		_toastTween.TweenProperty(_toast, "modulate:a", 1.0f, 0.14);
		_toastTween.TweenInterval(2.8);
		_toastTween.TweenProperty(_toast, "modulate:a", 0.0f, 0.24);
		_toastTween.TweenCallback(Callable.From(() => _toast.Visible = false));
	}

	/// <summary>
	/// The caller passes in the value label and keeps its own reference to it for later updates.
	/// This method only centres the label under a small caption.
	/// </summary>
	private static PanelContainer Chip(string caption, Label value, float width)
	{
		var inner = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, CustomMinimumSize = new Vector2(width, 0) };
		inner.AddThemeConstantOverride("separation", 0);
		var head = UiKit.Caps(caption, 9, UiKit.Muted);
		head.HorizontalAlignment = HorizontalAlignment.Center;
		value.HorizontalAlignment = HorizontalAlignment.Center;
		inner.AddChild(head);
		inner.AddChild(value);
		var panel = new PanelContainer();
		panel.AddThemeStyleboxOverride("panel", UiKit.Box(Colors.Transparent, Colors.Transparent, 0, 0, 8f));
		panel.AddChild(inner);
		return panel;
	}

	private static PanelContainer Tag(string text, Color color)
	{
		var panel = UiKit.Card(UiKit.Caps(text, 9, color), new Color(color, 0.55f), 4f);
		// This replaces the style from Card with a tinted box: the fill is the colour at 7% alpha
		// and the one-pixel border is the colour at 55% alpha.
		panel.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(color, 0.07f), new Color(color, 0.55f), 4, 1, 4f));
		return panel;
	}

	/// <summary>
	/// The refresher runs right away, so any delegate it reads must already be callable when the
	/// control is built.
	/// </summary>
	private void BindRightMetric(Action refresh)
	{
		_rightMetricRefreshers.Add(refresh);
		refresh();
	}

	private Label BoundLabel(Func<string> value, int size, Color color)
	{
		var label = UiKit.Label(string.Empty, size, color);
		BindRightMetric(() =>
		{
			var next = value();
			// The ordinal check leaves Text alone when the value has not changed, so refreshes
			// that produce the same string do not reassign the label.
			if (!string.Equals(label.Text, next, StringComparison.Ordinal)) label.Text = next;
		});
		return label;
	}

	private PanelContainer BoundTag(Func<string> value, Color color)
	{
		var label = UiKit.Caps(string.Empty, 9, color);
		BindRightMetric(() =>
		{
			var next = value();
			if (!string.Equals(label.Text, next, StringComparison.Ordinal)) label.Text = next;
		});
		var panel = UiKit.Card(label, new Color(color, 0.55f), 4f);
		panel.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(color, 0.07f), new Color(color, 0.55f), 4, 1, 4f));
		return panel;
	}

	private PanelContainer BoundStatusTag(Func<(string Text, Color TextColor)> value)
	{
		var label = UiKit.Caps(string.Empty, 9, UiKit.Muted);
		var panel = new PanelContainer();
		string currentText = string.Empty;
		// This impossible sentinel colour never matches a real colour. The first refresh therefore
		// always applies the style, even when the first text is empty.
		Color currentColor = new(-1, -1, -1, -1);
		BindRightMetric(() =>
		{
			var (text, color) = value();
			// Work is skipped only when the text matches exactly and the colour matches
			// approximately. A change in either one restyles the label and the panel.
			if (string.Equals(currentText, text, StringComparison.Ordinal) && currentColor.IsEqualApprox(color)) return;
			currentText = text;
			currentColor = color;
			label.Text = text;
			label.AddThemeColorOverride("font_color", color);
			panel.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(color, 0.07f), new Color(color, 0.55f), 4, 1, 4f));
		});
		panel.AddChild(label);
		return panel;
	}

	private Control BoundFactRow(string key, Func<string> value)
	{
		var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 20) };
		var keyLabel = UiKit.Caps(key, 9, UiKit.Muted);
		keyLabel.CustomMinimumSize = new Vector2(130, 0);
		row.AddChild(keyLabel);
		var valueLabel = BoundLabel(value, 11, UiKit.Text);
		valueLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		valueLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(valueLabel);
		return row;
	}

	private Control BoundScoreRow(Func<string> labelText, Func<float> value, Color color)
	{
		var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(0, 35) };
		vbox.AddThemeConstantOverride("separation", 3);
		var header = new HBoxContainer();
		var label = BoundLabel(labelText, 12, UiKit.Text);
		label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		header.AddChild(label);
		// The text is not clamped, but the bar is. For example, 42.35 shows "42.4%" (".0" rounds)
		// with the bar at 42.35, while 130 shows "130.0%" with a full bar.
		var percent = BoundLabel(() => $"{value():0.0}%", 12, color);
		percent.CustomMinimumSize = new Vector2(58, 0);
		percent.HorizontalAlignment = HorizontalAlignment.Right;
		header.AddChild(percent);
		vbox.AddChild(header);
		// This reads value() once to create the bar. The binding on the next line reads it again
		// straight away.
		var bar = MetricBar(value(), color);
		BindRightMetric(() => bar.Value = Mathf.Clamp(value(), 0f, 100f));
		vbox.AddChild(bar);
		return vbox;
	}

	private PanelContainer BoundStatCard(string title, Func<string> value, Color color)
	{
		var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(164, 55) };
		vbox.AddThemeConstantOverride("separation", 0);
		vbox.AddChild(UiKit.Caps(title, 9, UiKit.Muted));
		vbox.AddChild(BoundLabel(value, 18, color));
		var card = UiKit.Card(vbox, new Color(color, 0.4f), 7f);
		card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		return card;
	}

	/// <summary>
	/// Disabled is set on every refresh. The label text is touched only when a text delegate is
	/// given and its result has changed.
	/// </summary>
	private void BindButtonState(Button button, Func<bool> disabled, Func<string>? text = null)
		=> BindRightMetric(() =>
		{
			button.Disabled = disabled();
			if (text is null) return;
			var next = text();
			if (!string.Equals(button.Text, next, StringComparison.Ordinal)) button.Text = next;
		});

	private static Control FactRow(string key, string value)
	{
		var row = new HBoxContainer();
		var keyLabel = UiKit.Caps(key, 9, UiKit.Muted);
		keyLabel.CustomMinimumSize = new Vector2(130, 0);
		row.AddChild(keyLabel);
		var valueLabel = UiKit.Label(value, 11);
		valueLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		valueLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(valueLabel);
		return row;
	}

	private static Control ScoreRow(string label, float value, Color color)
	{
		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 3);
		var header = new HBoxContainer();
		header.AddChild(UiKit.Label(label, 12));
		// This empty spacer expands to push the percentage to the right edge. BoundScoreRow does
		// the same by making the label itself ExpandFill.
		header.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
		header.AddChild(UiKit.Label($"{value:0.0}%", 12, color));
		vbox.AddChild(header);
		vbox.AddChild(MetricBar(value, color));
		return vbox;
	}

	private static ProgressBar MetricBar(float value, Color color)
	{
		// The value is clamped to the 0–100 range of the bar, so -5 draws empty and 130 draws
		// full.
		var bar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = Mathf.Clamp(value, 0f, 100f), ShowPercentage = false, CustomMinimumSize = new Vector2(0, 6) };
		bar.AddThemeStyleboxOverride("background", UiKit.Box(UiKit.Background, UiKit.Border, 3, 0, 0f));
		bar.AddThemeStyleboxOverride("fill", UiKit.Box(color, color, 3, 0, 0f));
		return bar;
	}

	private static PanelContainer StatCard(string title, string value, Color color)
	{
		var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(164, 55) };
		vbox.AddThemeConstantOverride("separation", 0);
		vbox.AddChild(UiKit.Caps(title, 9, UiKit.Muted));
		vbox.AddChild(UiKit.Label(value, 18, color));
		var card = UiKit.Card(vbox, new Color(color, 0.4f), 7f);
		card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		return card;
	}

	private static Control ActionButton(string title, string subtitle, bool disabled, bool accent, Func<bool> handler)
	{
		// The title and subtitle go on two lines of the same button, and ClipText cuts off
		// whatever does not fit in the width.
		var button = new Button { Text = title + "\n" + subtitle, Disabled = disabled, ClipText = true, CustomMinimumSize = new Vector2(0, 49) };
		UiKit.SkinButton(button, accent, false, false);
		button.AddThemeFontSizeOverride("font_size", 13);
		// The bool returned by the handler is ignored here.
		button.Pressed += () => handler();
		return button;
	}

	/// <summary>
	/// Any kind not listed falls back to the muted colour.
	/// </summary>
	private static Color KindColor(SettlementKind kind) => kind switch
	{
		SettlementKind.Capital => UiKit.Amber,
		SettlementKind.AdministrativeCenter => UiKit.Cyan,
		SettlementKind.City => UiKit.Blue,
		SettlementKind.Town => UiKit.Green,
		_ => UiKit.Muted
	};

	private static void ClearChildren(Node parent)
	{
		// GetChildren returns an array, so removing children inside the loop does not disturb the
		// iteration.
		foreach (var child in parent.GetChildren())
		{
			// Detaching the child before QueueFree empties the parent at once instead of at the
			// end of the frame. New children can then be added without the old ones still taking
			// part in layout.
			parent.RemoveChild(child);
			child.QueueFree();
		}
	}
	/// <summary>
	/// This only raises the _uiDirty flag, and nothing is rebuilt here.
	/// </summary>
	private void MarkDirty() => _uiDirty = true;
}
