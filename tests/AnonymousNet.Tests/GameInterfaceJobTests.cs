/*
 * Drives the whole game scene through GameHarness to check the interface: main menu, intro, pause
 * menu, speed controls, map zoom and picking, search, objective strip, alert badges and side tabs.
 * Each test presses buttons by their label, sends keys or raw mouse events, and steps frames so
 * the UI can react. It then asserts on visible texts, private fields or the NetworkSimulation
 * state. The Game collection keeps these tests from running alongside each other. Two helpers
 * reach private NetworkMapView methods by reflection to turn world positions into screen points
 * for clicks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace AnonymousNet.Tests;

/// <summary>Jobs 1-9 of issue 7: menus, intro, pause, speed, map, search, objective strip, alerts, side tabs.</summary>
[Collection("Game")]
public class GameInterfaceJobTests
{
    [Fact]
    public void ContinueRestoresTheGameSavedOnQuit()
    {
        // User data goes to a fresh temporary folder. Disposing the first harness must leave a
        // save there that the second harness's continue button can find, and the finally block
        // removes it.
        string saves = Directory.CreateTempSubdirectory("anonnet-saves-").FullName;
        StandIn.UserDataDir = saves;
        try
        {
            int day;
            using (var first = new GameHarness().NewGame())
            {
                // 120 one-hour advances move the day past 1, which the later day > 1 check needs.
                // Without it, a restored day 1 could not be told apart from a fresh game.
                for (int hour = 0; hour < 120; hour++) first.Network.Advance(1.0);
                day = first.Network.Day;
            }
            using var second = new GameHarness();
            // Continue is pressed on a fresh harness, so the day can only come from the save left
            // when the first harness was disposed.
            second.Press("ПРОДОЛЖИТЬ");
            second.Step(10);
            Assert.True(day > 1);
            Assert.Equal(day, second.Network.Day);
            Assert.Null(second.Field<Control>("_modal"));
            // The HUD shows the day as "д." plus at least two digits; for example, day 5 becomes
            // "д.05".
            Assert.Contains(second.Texts(), text => text.StartsWith($"д.{day:00}", StringComparison.Ordinal));
        }
        finally
        {
            // The path is cleared before the folder is deleted, so later tests do not write into a
            // removed directory.
            StandIn.UserDataDir = null!;
            Directory.Delete(saves, true);
        }
    }

    [Fact]
    public void TheIntroAdvancesByClickSpaceAndEnterIntoTheGame()
    {
        using var game = new GameHarness();
        game.Press("НОВАЯ ИГРА");
        Assert.Contains("Эхх... денег даже на еду не хватает.", game.Texts());
        Assert.False(game.Field<Control>("_hud").Visible);
        // The intro's click catcher is found as the one visible control with a pointing-hand
        // cursor. Single throws if the intro shows none or more than one.
        var input = game.All<Control>().Single(control => control.IsVisibleInTree() &&
            control.MouseDefaultCursorShape == Control.CursorShape.PointingHand);
        // Each click moves the intro on by one line, so two clicks reach "Что же делать...".
        Click(game, input, new Vector2(700, 400));
        Click(game, input, new Vector2(700, 400));
        Assert.Contains("Что же делать...", game.Texts());
        game.Key(Key.Space);
        game.Key(Key.Space);
        Assert.Contains(". . .", game.Texts());
        // Enter is tried only after 240 frames have passed on the ellipsis line.
        game.Step(240);
        game.Key(Key.Enter);
        Assert.Contains("Придумал. Авантюра - захвачу весь мир!", game.Texts());
        game.Key(Key.Enter);
        game.Key(Key.Enter);
        game.Step(10);
        Assert.Null(game.Field<Control>("_modal"));
        Assert.True(game.Field<Control>("_hud").Visible);
        Assert.Contains("КОНВЕЙЕР ПОТОКА", game.Texts());
        // Once the intro closes, game time runs: the hour must grow within 30 frames.
        float hour = game.Network.Hour;
        game.Step(30);
        Assert.True(game.Network.Hour > hour);
    }

    [Fact]
    public void HelpAndThePauseMenuSaveResumeAndQuit()
    {
        using var game = new GameHarness();
        game.Press("КАК ИГРАТЬ");
        Assert.Contains("Как играть", game.Texts());
        game.Press("Понятно");
        Assert.Single(game.Buttons("НОВАЯ ИГРА"));
        game.NewGame();
        game.Key(Key.Escape);
        // The first Escape only closes the side drawer, and a second Escape is needed to open the
        // pause menu, which drops the speed to 0.
        Assert.False(game.Field<bool>("_drawerOpen"));
        game.Key(Key.Escape);
        Assert.Contains("Игра приостановлена", game.Texts());
        Assert.Equal(0, game.Network.Speed);
        // Old files are removed so that HasSave can become true only through the Save button.
        foreach (string file in Directory.GetFiles(StandIn.UserDataDir)) File.Delete(file);
        game.Press("Сохранить");
        Assert.True(NetworkSimulation.HasSave);
        Assert.Contains("Сохранено", game.Texts());
        game.Press("Вернуться");
        Assert.Null(game.Field<Control>("_modal"));
        // Returning from the pause restores the speed from before it, which is 1 here.
        Assert.Equal(1, game.Network.Speed);
        // After commissioning unlocks ×3, leaving help by "Вернуться к сети" must also restore the
        // prior speed of 3, not 1.
        game.Commission();
        game.Press("×3");
        game.Key(Key.Escape);
        game.Press("Как играть");
        game.Press("Вернуться к сети");
        Assert.Equal(3, game.Network.Speed);
        game.Key(Key.Escape);
        game.Press("Выйти из игры");
        // Quitting asks the scene tree to exit with code 0.
        Assert.Equal(0, game.Tree.ExitCode());
    }

    [Fact]
    public void SpeedButtonsAndKeysAreCappedByTheUnlockedMaximum()
    {
        using var game = new GameHarness().NewGame();
        var network = game.Network;
        // Pressing "Ⅱ" at speed 1 gives 0, so it toggles the pause; Space toggles it back.
        game.Press("Ⅱ");
        Assert.Equal(0, network.Speed);
        game.Key(Key.Space);
        Assert.Equal(1, network.Speed);
        // Number keys pick speeds by position: Key1 pauses, Key2 is ×1, Key3 is ×3 and Key4 is ×8,
        // each clamped to the unlocked maximum.
        game.Key(Key.Key1);
        Assert.Equal(0, network.Speed);
        game.Key(Key.Key2);
        Assert.Equal(1, network.Speed);
        // Before commissioning the maximum is 1, so Key3 leaves the speed at 1 and the ×3 button
        // is disabled.
        game.Key(Key.Key3);
        Assert.Equal(1, network.Speed);
        Assert.True(game.Buttons("×3").Single().Disabled);
        game.Commission();
        game.Press("×3");
        Assert.Equal(3, network.Speed);
        // After commissioning the maximum is 3: Key4 gives 3, not 8, and ×8 stays disabled.
        game.Key(Key.Key4);
        Assert.Equal(3, network.Speed);
        Assert.True(game.Buttons("×8").Single().Disabled);
        game.Press("×1");
        Assert.Equal(1, network.Speed);
        game.Key(Key.Key3);
        Assert.Equal(3, network.Speed);
    }

    [Fact]
    public void TheMapZoomsResetsAndSelectsMarkersAndRoutesByClick()
    {
        using var game = new GameHarness().NewGame();
        game.CompleteOpening();
        var network = game.Network;
        var map = game.Field<NetworkMapView>("_map");
        // Resetting first makes the zoom a known 1, so each factor below can be checked exactly.
        game.Press("◎");
        Wheel(game, map, MouseButton.WheelUp, map.Size * 0.5f);
        // One wheel step multiplies the zoom by 1.22 and the label shows it to one decimal as
        // "×1.2". "+" then multiplies by 1.35, and "−" divides it back to 1.22.
        Assert.Equal(1.22f, map.Zoom, 3);
        Assert.Contains("×1.2", game.Texts());
        game.Press("+");
        Assert.Equal(1.22f * 1.35f, map.Zoom, 3);
        game.Press("−");
        Assert.Equal(1.22f, map.Zoom, 3);
        game.Press("◎");
        Assert.Equal(1f, map.Zoom);

        // Any connected node other than the selected one is used. Clicking its projected screen
        // point must select it and open the network panel.
        int target = network.Nodes.Keys.First(index => index != network.SelectedIndex);
        Click(game, map, Screen(map, network.Database.Settlements[target].Position));
        Assert.Equal(target, network.SelectedIndex);
        Assert.Contains("ДИСПЕТЧЕРСКАЯ СЕТИ", game.Texts());

        var route = network.Routes.First();
        (Vector2 From, Vector2 To) Ends() => (Screen(map, network.Database.Settlements[route.FromIndex].Position),
            Screen(map, network.Database.Settlements[route.ToIndex].Position));
        // The view zooms toward the route's midpoint, for at most 40 steps, until its ends are at
        // least 300 px apart on screen. This leaves the middle of the line well clear of both end
        // markers.
        for (int turn = 0; turn < 40 && Ends().From.DistanceTo(Ends().To) < 300f; turn++)
            Wheel(game, map, MouseButton.WheelUp, (Ends().From + Ends().To) * 0.5f);
        // The click point is the halfway point that the map's own route curve gives for parameter
        // 0.5, so it lies on the drawn line.
        var onLine = (Vector2)typeof(NetworkMapView).GetMethod("GetOrganicRoutePoint", Private)!
            .Invoke(map, new object[] { route, Ends().From, Ends().To, 0.5f })!;
        Click(game, map, onLine);
        Assert.Equal(route.Id, network.SelectedRouteId);
    }

    [Fact]
    public void SearchSelectsTheFirstMatchAndAnUnknownNameShowsTheToast()
    {
        using var game = new GameHarness().NewGame();
        var network = game.Network;
        game.Key(Key.F);
        // F opens search and gives its edit field keyboard focus.
        var search = game.Edit();
        Assert.Same(search, game.Game.GetViewport().GuiGetFocusOwner());
        // A lower-case query must select the same settlement as the database's first match for
        // "Москва". It must then hide the search field and open the network panel.
        game.Submit("москва");
        int moscow = network.Database.FindByName("Москва")[0];
        Assert.Equal(moscow, network.SelectedIndex);
        Assert.False(search.IsVisibleInTree());
        Assert.Contains("ДИСПЕТЧЕРСКАЯ СЕТИ", game.Texts());
        game.Press("⌕");
        // An unknown name shows a toast titled "Поиск" and leaves the selection unchanged.
        game.Submit("Нетакогоградаск");
        Assert.Contains("Поиск", game.Texts());
        Assert.Equal(moscow, network.SelectedIndex);
    }

    [Fact]
    public void TheObjectiveStripFocusesTheObjectiveAndCollapses()
    {
        using var game = new GameHarness().NewGame();
        var network = game.Network;
        // Tab closes the drawer that the new game opened. "ОТКРЫТЬ" on the objective strip then
        // opens the flow panel again, with a notice.
        game.Key(Key.Tab);
        game.Press("ОТКРЫТЬ");
        Assert.Contains("КОНВЕЙЕР ПОТОКА", game.Texts());
        Assert.Contains("Цель открыта", game.Texts());
        game.Commission();
        // Hours pass, at most 2000, until the bottleneck stage can be bought. That purchase
        // completes onboarding step 1, so the next objective has a map target and a "ПОКАЗАТЬ"
        // button.
        for (int hour = 0; hour < 2000 && !network.BuyPipelineStage(network.Pipeline.Bottleneck.Kind); hour++)
            network.Advance(1.0);
        game.Step(10);
        game.Press("ПОКАЗАТЬ");
        // Showing the objective selects one of the three suggested expansion settlements and zooms
        // the map to its maximum.
        Assert.Contains(network.SelectedIndex, network.GetSuggestedExpansionIndices(3));
        Assert.Equal(NetworkMapView.MaximumZoom, game.Field<NetworkMapView>("_map").Zoom);
        Assert.Contains("ДИСПЕТЧЕРСКАЯ СЕТИ", game.Texts());
        // "‹" collapses the strip and hides its show button; "ЗАДАНИЕ ›" expands it again.
        game.Press("‹");
        Assert.Empty(game.Buttons("ПОКАЗАТЬ"));
        game.Press("ЗАДАНИЕ ›");
        Assert.Single(game.Buttons("ПОКАЗАТЬ"));
    }

    [Fact]
    public void AlertBadgesOpenWhatTheyPointAt()
    {
        using var game = new GameHarness().NewGame();
        game.CompleteOpening();
        var network = game.Network;
        var route = network.Routes.First();
        // A condition of 40 raises the repair badge "!". Key1 pauses first, so the simulation does
        // not change the forced values while frames refresh the badges.
        route.Condition = 40f;
        game.Key(Key.Key1);
        game.Step(10);
        game.Press("!");
        Assert.Equal(route.Id, network.SelectedRouteId);
        Assert.Contains("Требуется ремонт", game.Texts());
        route.Condition = 100f;
        var node = network.Nodes.Values.First(value => value.SettlementIndex != network.SelectedIndex);
        node.Load = 0.95f;
        game.Key(Key.Key1);
        game.Step(10);
        // A load of 0.95 raises the "▲" badge for that node, and pressing it selects the node.
        game.Press("▲");
        Assert.Equal(node.SettlementIndex, network.SelectedIndex);
        Assert.Contains("Высокая нагрузка", game.Texts());
        // Key4 asks for the top speed, which also ends the pause. Hours then pass until the
        // mandate can grow and the "↑" badge appears.
        game.Key(Key.Key4);
        for (int hour = 0; hour < 4000 && !network.CanAdvanceMandate; hour++) network.Advance(1.0);
        game.Step(10);
        game.Press("↑");
        Assert.Contains("КОНВЕЙЕР ПОТОКА", game.Texts());
        Assert.Contains("Доступен новый масштаб", game.Texts());
    }

    [Fact]
    public void SideTabsOpenTheirPanelsAndTabOrEscCloseTheDrawer()
    {
        using var game = new GameHarness().NewGame();
        // The growth tab stays disabled until the opening is complete.
        Assert.True(game.Buttons("РОСТ").Single().Disabled);
        foreach ((string tab, string title, string content) in new[] {
                     ("СЕТЬ", "ДИСПЕТЧЕРСКАЯ СЕТИ", "ВЫБРАННЫЙ НАСЕЛЁННЫЙ ПУНКТ"), ("СЕРВИС", "СЕРВИС СЕТИ", "МАССОВЫЕ ОПЕРАЦИИ"),
                     ("ЖУРНАЛ", "ЖУРНАЛ СОБЫТИЙ", "СОСТОЯНИЕ КОНВЕЙЕРА"), ("ПОТОК", "КОНВЕЙЕР ПОТОКА", "ВВОД В ЭКСПЛУАТАЦИЮ") })
        {
            game.Press(tab);
            game.Step(10);
            Assert.Contains(title, game.Texts());
            Assert.Contains(content, game.Texts());
        }
        // Tab toggles the drawer, reopening the last panel. Escape only closes it.
        game.Key(Key.Tab);
        Assert.DoesNotContain("КОНВЕЙЕР ПОТОКА", game.Texts());
        game.Key(Key.Tab);
        Assert.Contains("КОНВЕЙЕР ПОТОКА", game.Texts());
        game.Key(Key.Escape);
        Assert.DoesNotContain("КОНВЕЙЕР ПОТОКА", game.Texts());
        game.CompleteOpening();
        Assert.StartsWith("Исследования", game.Buttons("РОСТ").Single().TooltipText);
        game.Press("РОСТ");
        game.Step(10);
        Assert.Contains("РАЗВИТИЕ КОНТУРА", game.Texts());
        Assert.Contains("ПРОВЕРЕННЫЕ ДАННЫЕ", game.Texts());
    }

    /// <summary>
    /// Binding flags for reaching NetworkMapView's private instance methods.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Calls the map's private WorldToScreen, so the result matches what is drawn at the current
    /// zoom.
    /// </summary>
    private static Vector2 Screen(NetworkMapView map, Vector2 world) =>
        (Vector2)typeof(NetworkMapView).GetMethod("WorldToScreen", Private)!.Invoke(map, new object[] { world })!;

    /// <summary>
    /// Sends a left press and release at the same control-local point, then steps 10 frames so the
    /// UI and selection can update.
    /// </summary>
    private static void Click(GameHarness game, Control control, Vector2 at)
    {
        control.SendGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        control.SendGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
        game.Step(10);
    }

    /// <summary>
    /// Sends a wheel press and release at a point; one frame is enough for the zoom to apply.
    /// </summary>
    private static void Wheel(GameHarness game, Control control, MouseButton wheel, Vector2 at)
    {
        control.SendGuiInput(new InputEventMouseButton { ButtonIndex = wheel, Pressed = true, Position = at });
        control.SendGuiInput(new InputEventMouseButton { ButtonIndex = wheel, Pressed = false, Position = at });
        game.Step();
    }
}
