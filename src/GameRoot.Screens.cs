/*
 * Builds the game's full-screen overlays: the start menu, the typed opening story, pause, help,
 * rename, victory and character dialogue screens. Each overlay is a ColorRect kept in _modal, and
 * CloseModal is called first so only one overlay exists at a time. Screens that interrupt play
 * store the current simulation speed, set it to 0, and restore it from a closure when the player
 * dismisses them. The typed text screens share one pattern: a tween raises the label's visible
 * ratio, and a full-screen click catcher either finishes the typing or closes or advances the
 * screen. Starting a new game leads from the start menu through StartFreshGame into the opening
 * story, and the story hands control back to the HUD after its last beat.
 */
using System;
using System.Linq;
using Godot;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    private void ShowStartScreen()
    {
        // The save check runs once, when the menu is built, and both the button's disabled state
        // and its click handler use this captured value.
        bool hasSave = NetworkSimulation.HasSave;
        CloseModal();
        _mainMenuOpen = true;
        // ZIndex 100 and MouseFilter.Stop keep the overlay above the map and HUD and stop clicks
        // from reaching them.
        _modal = new ColorRect { Color = new Color(0.008f, 0.020f, 0.028f, 0.91f), ZIndex = 100, MouseFilter = Control.MouseFilterEnum.Stop };
        UiKit.FullRect(_modal);
        AddChild(_modal);
        CenterContainer center = new();
        UiKit.FullRect(center);
        _modal.AddChild(center);
        VBoxContainer content = new() { CustomMinimumSize = new Vector2(560f, 0) };
        content.AddThemeConstantOverride("separation", 13);
        Label title = UiKit.Label("Anonymous//Net", 46, UiKit.Text);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(title);
        Label subtitle = UiKit.Label("веселая инкременталка. симулятор интернета", 11, UiKit.Muted);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(subtitle);
        content.AddChild(UiKit.Separator());
        Button start = new() { Text = "НОВАЯ ИГРА" };
        UiKit.SkinButton(start, true, false, false);
        start.Pressed += StartFreshGame;
        content.AddChild(start);
        Button resume = new() { Text = "ПРОДОЛЖИТЬ", Disabled = !hasSave, TooltipText = hasSave ? "" : "Сохранение пока не создано" };
        UiKit.SkinButton(resume, false, false, false);
        resume.Pressed += () =>
        {
            // If no save exists or loading fails, the handler returns with the menu still open and
            // none of the game flags changed.
            if (!hasSave || !_network.Load())
            {
                return;
            }

            // These are the same flag resets that StartFreshGame makes, so a loaded game never
            // opens with a leftover victory dialogue or menu state.
            _mainMenuOpen = false;
            _started = true;
            _victoryModalShown = false;
            _victoryDialogueActive = false;
            _victoryMenuActive = false;
            _activeTab = PanelTab.Pipeline;
            SetRightDrawerOpen(false);
            CloseModal();
        };
        content.AddChild(resume);
        Button help = new() { Text = "КАК ИГРАТЬ" };
        UiKit.SkinButton(help, false, false, true);
        help.Pressed += () =>
        {
            // The flag is cleared first because the help screen's confirm button calls
            // ShowStartScreen when no game is running, and that sets the flag again.
            _mainMenuOpen = false;
            ShowHelpScreen();
        };
        content.AddChild(help);
        Button exit = new() { Text = "ВЫЙТИ ИЗ ИГРЫ" };
        UiKit.SkinButton(exit, false, false, true);
        exit.Pressed += ExitGame;
        content.AddChild(exit);
        PanelContainer card = UiKit.Card(content, UiKit.Border with { A = 0.55f }, 30f);
        card.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.Surface with { A = 0.90f }, UiKit.Border with { A = 0.55f }, 6, 1, 30f));
        center.AddChild(card);
    }

    /// <summary>
    /// Called from the start menu and from the victory menu's new game button, so it must reset
    /// every victory flag as well as the network.
    /// </summary>
    private void StartFreshGame()
    {
        _mainMenuOpen = false;
        _network.StartNew();
        // Saving right after the reset means a save exists from the first moment of a new game.
        _network.Save();
        _started = true;
        _victoryModalShown = false;
        _victoryDialogueActive = false;
        _victoryMenuActive = false;
        _activeTab = PanelTab.Pipeline;
        SetRightDrawerOpen(false);
        CloseModal();
        StartOpeningNovel();
    }

    private void StartOpeningNovel()
    {
        // Uses the first key of Nodes as the starting town, or falls back to the selected index
        // when Nodes is empty; a negative result ends the method before any story UI is built.
        int startSettlement = _network.Nodes.Keys.FirstOrDefault(_network.SelectedIndex);
        if (startSettlement < 0)
        {
            return;
        }

        _network.SelectSettlement(startSettlement);
        _map.FocusOnSettlement(startSettlement, ObjectiveFocusZoom);
        // The HUD stays hidden for the whole story and is shown again only in AdvanceOpeningBeat
        // after the last beat.
        _hud.Visible = false;
        _introActive = true;
        _introTyping = false;
        _introBeatIndex = 0;
        // This overlay is much more transparent (alpha 0.18) than the menus, so the map and its
        // camera moves stay visible behind the story.
        _modal = new ColorRect
        {
            Color = new Color(0.008f, 0.020f, 0.028f, 0.18f),
            ZIndex = 100,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        UiKit.FullRect(_modal);
        AddChild(_modal);

        Label place = UiKit.Caps("МУХОСРАНСК · УТРО", 11, UiKit.Text with { A = 0.68f });
        place.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        place.Position = new Vector2(-150, 38);
        place.Size = new Vector2(300, 30);
        place.HorizontalAlignment = HorizontalAlignment.Center;
        _modal.AddChild(place);

        // The portrait starts fully transparent, and the tween below fades it in over 0.42 s.
        TextureRect portrait = new()
        {
            Texture = GD.Load<Texture2D>(DefaultPortraitPath),
            ExpandMode = TextureRect.ExpandModeEnum.KeepSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1f, 1f, 1f, 0f)
        };
        PlacePortraitAtBottom(portrait);
        _modal.AddChild(portrait);
        // Kept in a field so ShowOpeningBeat can change the texture for each beat.
        _introPortrait = portrait;

        VBoxContainer content = new();
        content.AddThemeConstantOverride("separation", 7);
        HBoxContainer named = new();
        named.AddThemeConstantOverride("separation", 12);
        Label speaker = UiKit.Label("Аноним", 21, UiKit.Text);
        speaker.AddThemeConstantOverride("outline_size", 4);
        speaker.AddThemeColorOverride("font_outline_color", UiKit.Background with { A = 0.90f });
        named.AddChild(speaker);
        content.AddChild(named);
        content.AddChild(UiKit.Separator());
        _introText = UiKit.Label("", 22, UiKit.Text);
        _introText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _introText.CustomMinimumSize = new Vector2(0f, 86f);
        _introText.VerticalAlignment = VerticalAlignment.Top;
        content.AddChild(_introText);
        _introContinueIndicator = UiKit.Label("▼", 15, UiKit.Cyan);
        _introContinueIndicator.HorizontalAlignment = HorizontalAlignment.Right;
        _introContinueIndicator.Visible = false;
        content.AddChild(_introContinueIndicator);

        // The box ignores the mouse so clicks pass through it to the full-screen input control,
        // which has a ZIndex of 20.
        PanelContainer box = UiKit.Card(content, Colors.Transparent, 22f);
        box.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.Background with { A = 0.78f }, Colors.Transparent, 0, 0, 22f));
        box.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        box.OffsetLeft = 62f;
        box.OffsetTop = -252f;
        box.OffsetRight = -62f;
        box.OffsetBottom = -34f;
        box.MouseFilter = Control.MouseFilterEnum.Ignore;
        _modal.AddChild(box);

        // A full-screen click catcher: a left press anywhere advances the story, and marking the
        // event as handled keeps the click from reaching anything else.
        Control input = new()
        {
            ZIndex = 20,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        UiKit.FullRect(input);
        input.GuiInput += @event =>
        {
            if (@event is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left || !mouse.Pressed)
            {
                return;
            }

            HandleOpeningAdvanceInput();
            GetViewport().SetInputAsHandled();
        };
        _modal.AddChild(input);

        // SetParallel makes the portrait fade (0.42 s) and the box fade (0.28 s) start at the same
        // moment instead of one after the other.
        Tween tween = CreateTween().SetParallel();
        tween.TweenProperty(portrait, "modulate:a", 1f, 0.42f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);
        box.Modulate = new Color(1f, 1f, 1f, 0f);
        tween.TweenProperty(box, "modulate:a", 1f, 0.28f);

        // The first beat uses _introBeatIndex, which was set to 0 above.
        ShowOpeningBeat();
    }

    private void ShowOpeningBeat()
    {
        // Works as a guard after the story ends: AdvanceOpeningBeat clears these fields, so a late
        // call does nothing.
        if (!_introActive || _introText is null || _introContinueIndicator is null)
        {
            return;
        }

        IntroBeat beat = OpeningBeats[_introBeatIndex];
        if (_introPortrait is not null)
        {
            // Only the last beat shows the confident portrait. For example, with four beats, index
            // 3 uses it and indices 0 to 2 use the default one.
            string path = _introBeatIndex == OpeningBeats.Length - 1
                ? ConfidentPortraitPath
                : DefaultPortraitPath;
            _introPortrait.Texture = GD.Load<Texture2D>(path);
            PlacePortraitAtBottom(_introPortrait);
        }
        int startSettlement = _network.Nodes.Keys.FirstOrDefault(_network.SelectedIndex);
        switch (beat.Camera)
        {
            case IntroCameraBeat.Overview:
                _map.AnimateOverview(0f, 1.8f);
                break;
            // The Pilot camera only moves when a starting town exists; any other camera value
            // leaves the map where it is.
            case IntroCameraBeat.Pilot when startSettlement >= 0:
                _map.AnimateFocusOnSettlement(startSettlement, ObjectiveFocusZoom, 0f, 1.8f);
                break;
        }
        // Killing the old tweens keeps a previous beat's typing callback or indicator pulse from
        // firing over the new beat.
        _introTextTween?.Kill();
        _introIndicatorTween?.Kill();
        _introText.Text = beat.Text;
        _introText.VisibleRatio = 0f;
        _introContinueIndicator.Visible = false;
        _introContinueIndicator.Modulate = Colors.White;
        _introTyping = true;
        _introTextTween = CreateTween();
        _introTextTween.TweenProperty(_introText, "visible_ratio", 1f, beat.TypeDuration)
            .SetTrans(Tween.TransitionType.Linear);
        // When typing ends by itself, this callback shows the continue indicator, just as a skip
        // click does.
        _introTextTween.TweenCallback(Callable.From(FinishOpeningTyping));
    }

    /// <summary>
    /// A click while text is typing only reveals the full line; the next click moves to the next
    /// beat. Every beat therefore needs one or two clicks.
    /// </summary>
    private void HandleOpeningAdvanceInput()
    {
        if (!_introActive)
        {
            return;
        }

        if (_introTyping)
        {
            // The tween is killed before its callback can run, so FinishOpeningTyping is called
            // here exactly once.
            _introTextTween?.Kill();
            if (_introText is not null)
            {
                _introText.VisibleRatio = 1f;
            }

            FinishOpeningTyping();
            return;
        }

        AdvanceOpeningBeat();
    }

    private void FinishOpeningTyping()
    {
        _introTyping = false;
        if (_introContinueIndicator is null)
        {
            return;
        }

        _introContinueIndicator.Visible = true;
        _introIndicatorTween?.Kill();
        // SetLoops with no count repeats forever: the alpha drops to 0.32 over 0.52 s and rises
        // back over 0.52 s, a 1.04 s pulse, until the tween is killed.
        _introIndicatorTween = CreateTween().SetLoops();
        _introIndicatorTween.TweenProperty(_introContinueIndicator, "modulate:a", 0.32f, 0.52f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        _introIndicatorTween.TweenProperty(_introContinueIndicator, "modulate:a", 1f, 0.52f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
    }

    private void AdvanceOpeningBeat()
    {
        // Ignores calls while text is still typing, so only HandleOpeningAdvanceInput's reveal
        // step can end the typing.
        if (!_introActive || _introTyping)
        {
            return;
        }

        // With N beats the index goes up to N−1; a click on the last beat falls through to the
        // teardown below.
        if (_introBeatIndex < OpeningBeats.Length - 1)
        {
            _introBeatIndex++;
            ShowOpeningBeat();
            return;
        }

        // Clearing the fields and _introActive makes any later ShowOpeningBeat or advance call
        // return at its guard.
        _introTextTween?.Kill();
        _introIndicatorTween?.Kill();
        _introTextTween = null;
        _introIndicatorTween = null;
        _introText = null;
        _introPortrait = null;
        _introContinueIndicator = null;
        _introActive = false;
        _introTyping = false;
        CloseModal();
        _hud.Visible = true;
        SetRightDrawerOpen(true);
        MarkDirty();
    }

    private void ShowPauseScreen()
    {
        // The speed from before the pause is captured so that Return and How to play can restore
        // it.
        int previousSpeed = _network.Speed;
        _network.SetSpeed(0);
        ShowModal(
            "Игра приостановлена",
            string.Empty,
            [
                new ModalAction("Вернуться", true, () =>
                {
                    // If the game was already at speed 0 when paused, Return restarts it at speed
                    // 1 rather than leaving it stopped.
                    _network.SetSpeed(previousSpeed == 0 ? 1 : previousSpeed);
                    CloseModal();
                }),
                new ModalAction("Сохранить", false, () =>
                {
                    _network.Save();
                    ShowToast("Сохранено", "Состояние контура записано локально.");
                }),
                new ModalAction("Как играть", false, () => ShowHelpScreen(previousSpeed)),
                new ModalAction("Выйти из игры", false, ExitGame)
            ],
            "WASD карта · 1–4 скорость · Space пауза · F поиск · Tab панели · F11 полный экран · Esc меню");
    }

    private void ShowRenameSettlement(int settlementIndex)
    {
        // Indices outside the settlement list are ignored without opening a dialogue.
        if (settlementIndex < 0 || settlementIndex >= _database.Count)
        {
            return;
        }

        CloseModal();
        GeoSettlement settlement = _database.Settlements[settlementIndex];
        string originalName = _database.GetOriginalName(settlementIndex);
        _modal = new ColorRect { Color = new Color(0.008f, 0.020f, 0.028f, 0.86f), ZIndex = 100, MouseFilter = Control.MouseFilterEnum.Stop };
        UiKit.FullRect(_modal);
        AddChild(_modal);
        CenterContainer center = new();
        UiKit.FullRect(center);
        _modal.AddChild(center);
        VBoxContainer content = new() { CustomMinimumSize = new Vector2(520f, 0) };
        content.AddThemeConstantOverride("separation", 12);
        content.AddChild(UiKit.Label("Переименовать город", 25));
        Label source = UiKit.Label("Исходное название: " + originalName, 12, UiKit.Muted);
        source.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(source);
        // The field starts with the current name, and its placeholder shows the original name once
        // the field is emptied.
        LineEdit input = new()
        {
            Text = settlement.Name,
            MaxLength = 40,
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(0f, 46f),
            PlaceholderText = originalName
        };
        input.AddThemeStyleboxOverride("normal", UiKit.Box(UiKit.Background, UiKit.Border with { A = 0.70f }, 7, 1, 12f));
        input.AddThemeStyleboxOverride("focus", UiKit.Box(UiKit.SurfaceRaised, UiKit.Cyan, 7, 1, 12f));
        input.AddThemeColorOverride("font_color", UiKit.Text);
        input.AddThemeFontSizeOverride("font_size", 17);
        content.AddChild(input);
        HBoxContainer actions = new();
        actions.AddThemeConstantOverride("separation", 8);
        Button cancel = new() { Text = "ОТМЕНА", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        UiKit.SkinButton(cancel, false, false, true);
        cancel.Pressed += CloseModal;
        actions.AddChild(cancel);
        Button reset = new()
        {
            Text = "СБРОСИТЬ",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Disabled = settlement.Name.Equals(originalName, StringComparison.Ordinal)
        };
        UiKit.SkinButton(reset, false, false, true);
        reset.Pressed += () =>
        {
            _database.ResetSettlementName(settlementIndex);
            _map.QueueRedraw();
            ShowToast("Название сброшено", originalName);
            // During a game the dialogue is rebuilt, so the field shows the restored name and
            // Reset becomes disabled; otherwise the old dialogue stays open as it is.
            if (_started)
            {
                ShowRenameSettlement(settlementIndex);
            }
        };
        actions.AddChild(reset);
        Button save = new() { Text = "СОХРАНИТЬ", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        UiKit.SkinButton(save, true, false, true);
        save.Pressed += () =>
        {
            // A name that is empty after trimming changes nothing, but the dialogue still closes,
            // just as Cancel does.
            string text = input.Text.Trim();
            if (text.Length > 0)
            {
                _database.SetCustomName(settlementIndex, text);
                _map.QueueRedraw();
                ShowToast("Название обновлено", text);
            }

            CloseModal();
        };
        // Pressing Enter in the field goes through the save button's handler by emitting its
        // Pressed signal.
        input.TextSubmitted += _ => save.EmitSignal(BaseButton.SignalName.Pressed);
        actions.AddChild(save);
        content.AddChild(actions);
        PanelContainer card = UiKit.Card(content, UiKit.Cyan, 24f);
        card.CustomMinimumSize = new Vector2(590f, 0f);
        center.AddChild(card);
        // The focus request is deferred until after the current setup work, when the newly built
        // dialogue is in the tree.
        Callable.From(() => input.GrabFocus()).CallDeferred();
    }

    private void ExitGame()
    {
        // Saving only during a game means that quitting from the start screen leaves the existing
        // save untouched.
        if (_started)
        {
            _network.Save();
        }

        GetTree().Quit();
    }

    private void ShowVictoryScreen()
    {
        _victoryModalShown = true;
        // If play was paused when victory came, Continue later resumes at speed 8 instead of
        // staying at 0.
        _victoryPreviousSpeed = _network.Speed == 0 ? 8 : _network.Speed;
        _network.SetSpeed(0);
        _victoryDialogueActive = true;
        _victoryMenuActive = false;
        // The thank-you dialogue runs first; its close callback opens the victory menu.
        ShowCharacterDialogue(
            "Аноним",
            "Спасибо за игру, Анон.",
            string.Empty,
            ShowVictoryMenu,
            ConfidentPortraitPath);
    }

    private void ShowVictoryMenu()
    {
        _victoryDialogueActive = false;
        _victoryMenuActive = true;
        ShowModal(
            "КОНЕЦ",
            "Аноним связал всю Россию. Теперь можно спокойно умереть в богатстве.",
            [
                new ModalAction("ПРОДОЛЖИТЬ", true, () =>
                {
                    _victoryMenuActive = false;
                    _network.SetSpeed(_victoryPreviousSpeed);
                    CloseModal();
                }),
                new ModalAction("НОВАЯ ИГРА", false, StartFreshGame)
            ], string.Empty);
    }

    private void ShowStoryDialogue(string speaker, string text, string footer)
    {
        // In QA mode the whole story dialogue is skipped, and the speed is not touched.
        if (_qaMode)
        {
            return;
        }

        int previousSpeed = _network.Speed;
        _network.SetSpeed(0);
        ShowCharacterDialogue(
            speaker,
            text,
            footer,
            () => _network.SetSpeed(previousSpeed),
            footer.Equals("МОСКВА ПОДКЛЮЧЕНА", StringComparison.Ordinal)
                ? ConfidentPortraitPath
                : DefaultPortraitPath);
    }

    private void ShowCharacterDialogue(
        string speaker,
        string text,
        string footer,
        Action onClosed,
        string portraitPath = DefaultPortraitPath)
    {
        CloseModal();
        _characterDialogueActive = true;
        // The HUD's prior visibility is captured so that closing the dialogue restores it and does
        // not always force it on.
        bool hudWasVisible = _hud.Visible;
        _hud.Visible = false;
        _modal = new ColorRect { Color = new Color(0.008f, 0.020f, 0.028f, 0.42f), ZIndex = 100, MouseFilter = Control.MouseFilterEnum.Stop };
        UiKit.FullRect(_modal);
        AddChild(_modal);

        TextureRect portrait = new()
        {
            Texture = GD.Load<Texture2D>(portraitPath),
            ExpandMode = TextureRect.ExpandModeEnum.KeepSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1f, 1f, 1f, 0f)
        };
        PlacePortraitAtBottom(portrait);
        _modal.AddChild(portrait);

        VBoxContainer content = new();
        content.AddThemeConstantOverride("separation", 7);
        // The footer caption is added only when it contains visible characters.
        if (!string.IsNullOrWhiteSpace(footer))
        {
            content.AddChild(UiKit.Caps(footer, 10, UiKit.Cyan));
        }

        Label name = UiKit.Label(speaker, 21, UiKit.Text);
        name.AddThemeConstantOverride("outline_size", 4);
        name.AddThemeColorOverride("font_outline_color", UiKit.Background with { A = 0.9f });
        content.AddChild(name);
        content.AddChild(UiKit.Separator());
        Label dialogue = UiKit.Label(text, 22, UiKit.Text);
        dialogue.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        dialogue.CustomMinimumSize = new Vector2(0f, 82f);
        dialogue.VisibleRatio = 0f;
        content.AddChild(dialogue);
        Label indicator = UiKit.Label("▼", 15, UiKit.Cyan);
        indicator.HorizontalAlignment = HorizontalAlignment.Right;
        indicator.Visible = false;
        content.AddChild(indicator);

        PanelContainer box = UiKit.Card(content, Colors.Transparent, 22f);
        box.AddThemeStyleboxOverride("panel", UiKit.Box(UiKit.Background with { A = 0.82f }, Colors.Transparent, 0, 0, 22f));
        box.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        box.OffsetLeft = 62f;
        box.OffsetTop = -252f;
        box.OffsetRight = -62f;
        box.OffsetBottom = -34f;
        box.MouseFilter = Control.MouseFilterEnum.Ignore;
        _modal.AddChild(box);

        // These locals are captured by the tween callback and the advance closure, so each
        // dialogue keeps its own typing state.
        bool typing = true;
        Tween? indicatorTween = null;
        Tween typingTween = CreateTween();
        // The typing time is 0.026 s per character, clamped to between 0.55 and 4.8 s. For
        // example, 100 characters take 2.6 s, 10 characters take 0.55 s instead of 0.26 s, and 300
        // characters take 4.8 s instead of 7.8 s.
        typingTween.TweenProperty(dialogue, "visible_ratio", 1f, Math.Clamp(text.Length * 0.026, 0.55, 4.8))
            .SetTrans(Tween.TransitionType.Linear);
        typingTween.TweenCallback(Callable.From(() =>
        {
            typing = false;
            indicator.Visible = true;
            indicatorTween = CreateTween().SetLoops();
            indicatorTween.TweenProperty(indicator, "modulate:a", 0.32f, 0.48f)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.InOut);
            indicatorTween.TweenProperty(indicator, "modulate:a", 1f, 0.48f)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.InOut);
        }));

        Control input = new()
        {
            ZIndex = 20,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        UiKit.FullRect(input);
        // The advance action is kept in a field, and the click handler calls it through that
        // field. The first click while typing reveals the text; the next click closes the
        // dialogue, restores the HUD, opens the right drawer and calls onClosed.
        _characterDialogueAdvance = () =>
        {
            if (typing)
            {
                // A skip kills the tween before its callback runs, so the indicator appears but
                // does not pulse.
                typingTween?.Kill();
                typing = false;
                dialogue.VisibleRatio = 1f;
                indicator.Visible = true;
                return;
            }

            _characterDialogueActive = false;
            CloseModal();
            _hud.Visible = hudWasVisible;
            SetRightDrawerOpen(true);
            onClosed();
        };
        input.GuiInput += @event =>
        {
            if (@event is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left || !mouse.Pressed)
            {
                return;
            }

            _characterDialogueAdvance?.Invoke();
            GetViewport().SetInputAsHandled();
        };
        _modal.AddChild(input);

        Tween tween = CreateTween().SetParallel();
        tween.TweenProperty(portrait, "modulate:a", 1f, 0.36f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);
        box.Modulate = new Color(1f, 1f, 1f, 0f);
        tween.TweenProperty(box, "modulate:a", 1f, 0.24f);
    }

    private static void PlacePortraitAtBottom(TextureRect portrait)
    {
        // The portrait is always 672 px wide, and its height keeps the texture's aspect ratio. For
        // example, a 1024×1536 texture gets a height of 672·1536/1024 = 1008. Math.Max keeps a
        // zero-width texture from causing a division by zero.
        float referenceWidth = Math.Max(1f, portrait.Texture.GetWidth());
        float width = 672f;
        float height = width * portrait.Texture.GetHeight() / referenceWidth;
        // With a bottom-left anchor and a negative top offset, the image grows upward from the
        // bottom edge, 18 px in from the left.
        portrait.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        portrait.OffsetLeft = 18f;
        portrait.OffsetTop = -height;
        portrait.OffsetRight = portrait.OffsetLeft + width;
        portrait.OffsetBottom = 0f;
    }

    private void ShowHelpScreen(int speedToResume = -1)
    {
        bool running = _started;
        // A value of −1 means "use the current speed". The pause menu passes its saved speed
        // instead, because the current speed is already 0 at that point.
        int previousSpeed = speedToResume < 0 ? _network.Speed : speedToResume;
        if (running)
        {
            _network.SetSpeed(0);
        }
        ShowModal(
            "Как играть",
            "Вы начинаете с одного узла в своём родном городке. Откройте «Поток» и выполните три стартовых действия. Затем подключайте города, которые соединены с вашей сетью линиями: доступные точки подсвечены жёлтым цветом. Каждый новый город приносит больше денег и открывает соседей. Если линия краснеет - выберите её и увеличьте мощность; если что-то сломалось - откройте «Сервис» и почините. Во вкладке «Рост» можно открыть автоматизацию: со временем сеть начнёт строиться, чиниться и расширяться сама. Цель - соединить все населённые пункты России.",
            [new ModalAction(running ? "Вернуться к сети" : "Понятно", true, () =>
            {
                // During a game the button resumes play, at speed 1 if the saved speed was 0; from
                // the start menu it returns to that menu.
                if (running)
                {
                    _network.SetSpeed(previousSpeed == 0 ? 1 : previousSpeed);
                    CloseModal();
                }
                else
                {
                    CloseModal();
                    ShowStartScreen();
                }
            })],
            $"ЛКМ - выбрать · колесо - масштаб · зажать ЛКМ или WASD - двигать карту · {_database.Count:N0} пунктов".Replace(",", " "));
    }
}
