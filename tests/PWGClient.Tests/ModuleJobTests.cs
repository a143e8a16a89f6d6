/*
 * Drives the editor against an in-process GameModuleServer on a free local port. The tests cover
 * shell commands, projection warp and region, calibration up to the licence, the level editor, the
 * inspector, module settings and presets, and the pointer test page. Connect copies model.json
 * into a fresh folder, starts the server on port 0, and points ConnectionInfo.DefaultRpcPort and a
 * process-info file at it so the editor sees a running module; it then answers the licence prompt
 * and clicks Connect. Checks on the module's side go through ModuleHas, which polls the server's
 * Model. Scene input goes through SceneDrag, which pumps the SkiaSharp scene between headless
 * mouse events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TheArtOfDev.HtmlRenderer.Avalonia;
using SkiaSharp;
using Tabula.GameModule;
using Tabula.PMCore;
using Tabula.PWG.SARGAME;
using Tabula.PWGClient;
using Tabula.SharedObjectMap;
using Xunit;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace PWGClient.Tests
{
    // The editor connected to the module stand-in (in-process, on a free 127.0.0.1 port), driven through its controls
    public class ModuleJobTests : IDisposable
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        GameModuleServer module;
        MainWindow window;
        MainView view;
        string model_path;
        /// <summary>
        /// The editor's shared UI state object, read by every test.
        /// </summary>
        static MainWindowUI UI => MainWindowUI.Instance;

        // a fresh data folder (sample packages, the module's process-info), the module, the editor, connected
        void Connect(Action before_connect = null, Func<string, string> edit_model = null)
        {
            var home = Path.Combine(Path.GetTempPath(), "sargame-jobs-" + Guid.NewGuid().ToString("N"));
            // The settings name only the stub packages folder. No store is served here.
            Directory.CreateDirectory(Path.Combine(home, "sargame", "Editor", "settings"));
            File.WriteAllText(Path.Combine(home, "sargame", "Editor", "settings", "sargame.json"),
                Newtonsoft.Json.JsonConvert.SerializeObject(new { packages_folder = Path.Combine(Repo, "stubs", "packages") }));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

            model_path = Path.Combine(home, "model.json");
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json"));
            // edit_model lets a test change the model text before the server loads it. With null,
            // the copy is left as it is.
            File.WriteAllText(model_path, edit_model?.Invoke(json) ?? json);
            module = new GameModuleServer(model_path);
            // Port 0 lets the server take a free port. DefaultRpcPort is then set to it, so the
            // editor's Connect reaches this server.
            module.Start(0);
            ConnectionInfo.DefaultRpcPort = module.Port;
            ProcessInfo.FilePath = Path.Combine(home, "process_info.json");
            // The process-info file names sample_game, so the editor treats that module as
            // running.
            ProcessInfo.Write("sample_game");

            window = new MainWindow();
            window.Show();
            view = window.GetVisualDescendants().OfType<MainView>().Single();
            // The start's no-licence message is answered by its OK button.
            Answer("OK");   // no licence
            // Waits until the editor has found a running, unconnected module, which is when the
            // Connect button appears.
            RunUntil(() => UI.IsModuleProcessRunningAndNotConnected && UI.RunningModule != null);
            before_connect?.Invoke();
            Click(view, "Connect");
            // The connection counts as complete once the Design tab is selected and the hierarchy
            // has entries.
            RunUntil(() => UI.IsConnected && view.tab_level_design.IsSelected && UI.Hierarchy?.Count > 0);
            Assert.True(UI.IsConnected);
        }

        // the module goes away: the editor sees the connection lost
        public void Dispose()
        {
            module?.Stop();
            // The editor must see the connection drop before the window is closed.
            RunUntil(() => !UI.IsConnected);
            window?.Close();
        }

        /// <summary>
        /// Unlike the Dashboard helper, this loop returns done's final value so callers can assert
        /// on it. It polls every 10 ms, for 10 s by default.
        /// </summary>
        static bool RunUntil(Func<bool> done, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            Dispatcher.UIThread.RunJobs();
            return done();
        }

        // waits until the module's own model shows it
        bool ModuleHas(Func<Model, bool> f) => RunUntil(() => { try { return f(module.Model); } catch (InvalidOperationException) { return false; } });

        /// <summary>
        /// MenuItem has its own ClickEvent, so the event is chosen by the control's type.
        /// </summary>
        static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(button is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

        // the visible button whose tooltip or text is the given one
        static void Click(Control root, string text)
        {
            Button b = null;
            // Matches on tooltip, string content or a TextBlock used as content, so both icon
            // buttons and labelled buttons are found.
            RunUntil(() => (b = root.GetVisualDescendants().OfType<Button>().FirstOrDefault(x => x.IsEffectivelyVisible &&
                (ToolTip.GetTip(x) as string == text || x.Content as string == text || (x.Content as TextBlock)?.Text == text))) != null);
            Assert.NotNull(b);
            Click(b);
            Dispatcher.UIThread.RunJobs();
        }

        // the open message/choice dialog, answered with the given button
        ProgressDialog Answer(string text)
        {
            ProgressDialog d = null;
            // The dialog is chosen by whether text is its cancel text or one of its two choice
            // texts.
            RunUntil(() => (d = window.GetVisualDescendants().OfType<ProgressDialog>().FirstOrDefault(x => x.View.CancelText == text
                || new[] { x.View.Choice1Text, x.View.Choice2Text }.Contains(text))) != null);
            Assert.NotNull(d);
            // Tag "1" or "2" marks a choice button and a null Tag marks the cancel button. For
            // example, Answer("Yes") on a dialog whose Choice1Text is "Yes" clicks the button
            // tagged "1".
            var tag = d.View.Choice1Text == text ? "1" : d.View.Choice2Text == text ? "2" : null;
            Click(d.GetLogicalDescendants().OfType<Button>().First(b => b.Tag as string == tag));
            return d;
        }

        // what the scene control would do each frame: size the surface, read the mouse, draw
        static void Pump(SKSceneUserControl c)
        {
            // The surface is sized to the control's bounds, cut down to whole pixels.
            c.Scene.CreateSurfaceIfNeeded((int)c.Bounds.Width, (int)c.Bounds.Height, false);
            c.Scene.Update();
            c.Scene.Draw();
        }

        /// <summary>
        /// Maps a scene point to window coordinates: multiply by CanvasScale, add CanvasOffset,
        /// then translate from the control to the window. With scale 0.5 and offset (10, 20), scene
        /// (192, 108) becomes (106, 74) in the control.
        /// </summary>
        Point At(SKSceneUserControl c, SKPoint scene_point)
        {
            var s = c.Scene;
            return c.TranslatePoint(new Point(scene_point.X * s.CanvasScale + s.CanvasOffset.X, scene_point.Y * s.CanvasScale + s.CanvasOffset.Y), window).Value;
        }

        /// <summary>
        /// A click is a drag that starts and ends on one point.
        /// </summary>
        void SceneClick(SKSceneUserControl c, SKPoint p, MouseButton button = MouseButton.Left) => SceneDrag(c, p, p, button);

        /// <summary>
        /// Move, press, move, release, with the scene pumped between each step, so it sees the
        /// hover before the press and the drag before the release. At is recomputed at each step,
        /// so a scale or offset changed by pumping is followed.
        /// </summary>
        void SceneDrag(SKSceneUserControl c, SKPoint from, SKPoint to, MouseButton button = MouseButton.Left)
        {
            Pump(c);
            window.MouseMove(At(c, from));
            Pump(c);
            window.MouseDown(At(c, from), button);
            Pump(c);
            window.MouseMove(At(c, to));
            Pump(c);
            window.MouseUp(At(c, to), button);
            Pump(c);
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Shell_resets_saves_selects_from_the_hierarchy_and_zooms_with_the_keyboard()
        {
            Connect();
            Assert.True(view.tab_game_settings.IsVisible && view.tab_projection.IsVisible);

            // the game reset
            Click(view, "Reset game");
            Answer("Yes");
            // ResetCount counts resets on the server. Exactly one must follow the Yes.
            Assert.True(RunUntil(() => module.ResetCount == 1));

            // the hierarchy's entity, picked on the Projection tab, is selected on Design and goes to the inspector
            view.tab_projection.IsSelected = true;
            var ball = UI.View.Entities.First(e => e.name == "Ball 1");
            view.hierarchy.SelectedItem = ball;
            // A condition that is never true makes RunUntil pump the UI for one full second.
            RunUntil(() => false, 1);
            Assert.True(view.tab_level_design.IsSelected && UI.SelectedItemForInspector == ball && ball.GetVisuals()[0].IsSelected);

            // a move, then save: the module writes it into its file
            ball.position.x = 111;
            Click(view, "Save Project");
            Assert.True(RunUntil(() => File.ReadAllText(model_path).Contains("\"x\": 111.0")));

            // Ctrl+Up zooms the visible scene
            var scene = LevelEditor.Instance.Scene;
            // Pumped before the scale is read, so the surface exists and the scale is current.
            Pump(LevelEditor.Instance);
            var scale = scene.CanvasScale;
            window.KeyPress(Key.Up, RawInputModifiers.Control, PhysicalKey.ArrowUp, null);
            Pump(LevelEditor.Instance);
            Assert.True(scene.CanvasScale > scale);

            // the module settings tab
            view.tab_game_settings.IsSelected = true;
            Assert.True(RunUntil(() => view.page_game_settings.IsEffectivelyVisible));
            // The inspector is hidden while the settings tab is shown.
            Assert.False(UI.IsInspectorVisible);
        }

        [AvaloniaFact]
        public void Projection_warp_and_region_drags_reach_the_module_and_resets_undo_them()
        {
            Connect();
            view.tab_projection.IsSelected = true;
            var editor = ScreenEditor.Instance;
            // CalibratorConfig is a five-flag array on the server. In warp mode the second and
            // fourth flags are set.
            Assert.True(ModuleHas(m => module.CalibratorConfig.SequenceEqual(new[] { false, true, false, true, false })));

            // the warp's top-left corner dragged to 10% of the screen
            SceneDrag(editor, new SKPoint(0, 0), new SKPoint(192, 108));
            Assert.True(ModuleHas(m => Math.Abs(m.OutputSurfaces[0].vertices[0].x - 0.1f) < 0.01f && Math.Abs(m.OutputSurfaces[0].vertices[0].y - 0.1f) < 0.01f));
            Click(view, "Reset projection warp");
            Answer("Yes");
            Assert.True(ModuleHas(m => m.OutputSurfaces[0].vertices[0].x == 0 && m.OutputSurfaces[0].vertices[0].y == 0));
            // The editor's own copy of the surface is reset as well, not only the module's.
            Assert.True(RunUntil(() => UI.View.OutputSurfaces[0].vertices[0].x == 0));

            // the region's bottom-right corner dragged in: the region shrinks, the reset gives it back
            Click(view, "Region");
            Assert.True(ModuleHas(m => module.CalibratorConfig.SequenceEqual(new[] { true, false, false, false, false })));
            // Moving the corner from (1920, 1080) to (960, 540) halves both sides, so width and
            // height become 0.5.
            SceneDrag(editor, new SKPoint(1920, 1080), new SKPoint(960, 540));
            Assert.True(ModuleHas(m => Math.Abs(m.OutputSurfaces[0].width - 0.5f) < 0.01f && Math.Abs(m.OutputSurfaces[0].height - 0.5f) < 0.01f));
            // The info box's message is read only once it appears. Otherwise null is compared and
            // fails.
            Assert.Equal("The region may be too small for playing", RunUntil(() => UI.InfoBox.ErrorMessage != null) ? UI.InfoBox.ErrorMessage : null);
            Click(view, "Reset projection warp");
            Answer("Yes");
            Assert.True(ModuleHas(m => m.OutputSurfaces[0].width == 1 && m.OutputSurfaces[0].height == 1));

            // zoom in, fit
            var scale = editor.Scene.CanvasScale;
            Click(view, "Zoom in");
            Pump(editor);
            Assert.NotEqual(scale, editor.Scene.CanvasScale);
            Click(view, "Fit into view");
            Pump(editor);
            // Fit into view returns the scale to within three decimal places of its value before
            // the zoom.
            Assert.Equal(scale, editor.Scene.CanvasScale, 3);
        }

        [AvaloniaFact]
        public void Calibration_stops_at_the_licence_and_the_calibrations_shapes_become_structures()
        {
            Connect(() =>
            {
                // Before connecting, the module's model is given the new scenario's id and a
                // project name.
                App.SARGAME.CreateScenario("Room");
                module.Model.ScenarioId = App.SARGAME.Scenarios.Last().id;
                module.Model.ProjectName = "calibrator";
            });
            view.tab_projection.IsSelected = true;

            // the markers step, then the licence gate
            Click(view, "Calibration");
            Answer("Continue");
            // The markers step sets the third and fifth flags.
            Assert.True(ModuleHas(m => module.CalibratorConfig.SequenceEqual(new[] { false, false, true, false, true })));
            // Pumps for a full second before pressing Start Calibration.
            RunUntil(() => false, 1);   // the markers' placement is checked every 0.5 s
            Click(view, "Start Calibration");
            // Answer returns the dialog so its message can be checked. After OK, the mode must
            // fall back to Warp.
            Assert.Equal("Not licensed!", Answer("OK").View.Message);
            Assert.True(RunUntil(() => UI.ProjectionSetupMode == MainWindowUI.ProjectionSetupModes.Warp));

            // a marker clicked while reviewing goes to the inspector, whose "Disable" disables it on the module
            UI.ProjectionSetupMode = MainWindowUI.ProjectionSetupModes.CalibrateImageMarkers;
            ScreenEditor.Instance.Scene.SelectObject(PMViewExt.GetPMViewsOfType<PMImageMarkerView>()[0].Visual);
            Click(view.inspector, "Disable");
            Assert.True(ModuleHas(m => !m.Screen.image_markers[0].enabled));

            // what follows the gate: the shapes found in the photo become the module's structures
            var image_data = new Tabula.WebServices.Arguments.ImageData() { Shapes = new List<List<object>>() { new() { new[] { 100f, 100f }, new[] { 300f, 100f }, new[] { 200f, 300f } } } };
            // One triangle of three points in the nested-list form the method takes. Wait limits
            // the call to five seconds.
            UI.View.AddStructuresFromCalibration(image_data, true).Wait(5000);
            Assert.True(ModuleHas(m => m.Structures.Count == 1 && m.Structures[0].vertices.Count == 3));
            Assert.True(RunUntil(() => UI.View.Structures.Count == 1 && PMViewExt.GetPMViewsOfType<PMStructureView>().Count == 1));
        }

        // the create dialog's tile of the given type, chosen
        void ChooseToCreate(string type)
        {
            EntityCreateDialog dialog = null;
            Assert.True(RunUntil(() => (dialog = window.GetVisualDescendants().OfType<EntityCreateDialog>().FirstOrDefault()) != null));
            // The tab holding the type is found through its items and selected first, so the tile
            // can then be found among the visual descendants.
            var tab = dialog.GetLogicalDescendants().OfType<TabItem>().First(t => t.GetLogicalDescendants().OfType<ItemsControl>().Any(i => i.Items.OfType<EntityCreate>().Any(e => e.type == type)));
            tab.IsSelected = true;
            Button tile = null;
            RunUntil(() => (tile = dialog.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => (b.DataContext as EntityCreate)?.type == type)) != null);
            Click(tile);
        }

        [AvaloniaFact]
        public void Design_creates_draws_deletes_locks_and_opens_the_object_menu()
        {
            // one more template the module offers, behind a licence feature
            Connect(edit_model: j => j.Replace("\"entities_to_create\": [", "\"entities_to_create\": [ { \"type\": \"fireworks\", \"category\": \"objects\", \"show_editor\": true, \"has_visual\": true, \"license_feature\": \"business\", \"fields\": [] },"));
            var level = LevelEditor.Instance;
            // The count before creating, so that exactly one addition can be checked.
            int entities = module.Model.Entities.Count;

            // a visual entity placed by a click, a non-visual one at once, a licensed one refused
            Click(view, "Create Object or Effect");
            ChooseToCreate("ball");
            // A ball is placed where the scene is clicked, so its x is 500.
            SceneClick(level, new SKPoint(500, 300));
            Assert.True(ModuleHas(m => m.Entities.Count == entities + 1 && m.Entities.Last().position.x == 500));
            // Two entities of type ball appear in the hierarchy: the existing one and the new one.
            Assert.True(RunUntil(() => UI.Hierarchy.OfType<EntityView>().Count(e => e.type == "ball") == 2));
            Click(view, "Create Object or Effect");
            ChooseToCreate("stars");
            Assert.True(ModuleHas(m => m.Entities.Any(e => e.type == "stars")));
            Click(view, "Create Object or Effect");
            ChooseToCreate("fireworks");
            Assert.Equal("Your license does not support this feature", Answer("OK").View.Message);
            Assert.DoesNotContain(module.Model.Entities, e => e.type == "fireworks");

            // a 4-point polygon closed on its first point becomes a structure; a crossing one is refused
            void Draw(params (float x, float y)[] points)
            {
                Click(view, "Draw Structure");
                foreach (var p in points)
                {
                    int n = UI.View.Polygon.vertices.Count;
                    SceneClick(level, new SKPoint(p.x, p.y));
                    RunUntil(() => UI.View.Polygon.vertices.Count == n + 1 || !UI.IsDrawingStructure);
                }
            }
            // The fifth point (102, 101) lies next to the first and closes the shape with four
            // vertices. Their centre x is (100 + 300) / 2 = 200.
            Draw((100, 100), (300, 100), (300, 250), (100, 250), (102, 101));
            Assert.True(ModuleHas(m => m.Structures.Count == 3 && m.Structures[2].position.x == 200 && m.Structures[2].vertices.Count == 4));
            StructureView drawn = null;     // the drawn structure ends selected
            Assert.True(RunUntil(() => UI.View.Structures.Count == 3 && UI.SelectedItem == (drawn = UI.View.Structures[2])));
            Draw((1000, 800), (1200, 1000), (1200, 800), (1000, 1000));
            // Draw Structure is clicked once more. After a second, the module must still have
            // three structures.
            Click(view, "Draw Structure");
            RunUntil(() => false, 1);
            Assert.Equal(3, module.Model.Structures.Count);
            // a triangle closed with a right click on its last point keeps all three
            Draw((1400, 250), (1700, 250));
            SceneClick(level, new SKPoint(1550, 400), MouseButton.Right);
            Assert.True(ModuleHas(m => m.Structures.Count == 4 && m.Structures[3].vertices.Count == 3));
            Assert.True(RunUntil(() => UI.View.Structures.Count == 4 && UI.SelectedItem == UI.View.Structures[3]));

            // the Delete key removes the selected structure
            window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
            // Deleting asks for confirmation first.
            Answer("Yes");
            Assert.True(ModuleHas(m => m.Structures.Count == 3));

            // locked structures do not move, unlocked ones are dragged
            Click(view, "Lock/Unlock Structures");
            // x staying at 600 shows the locked 50-unit drag did nothing. y near 540 is the
            // unlocked 40-unit drag from 520 to 560 applied to a centre at 500.
            SceneDrag(level, new SKPoint(600, 500), new SKPoint(650, 500));
            Click(view, "Lock/Unlock Structures");
            SceneDrag(level, new SKPoint(600, 520), new SKPoint(600, 560));
            Assert.True(ModuleHas(m => m.Structures[0].position.x == 600 && Math.Abs(m.Structures[0].position.y - 540) < 0.5f));

            // a right click on an entity opens its menu, closed and opened again; the item of the menu that opened runs the action on the module
            ContextMenu opened = null;
            // A class handler on ContextMenu's opened event records each menu that opens. Leaving
            // the using disposes the handler.
            using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((m, e) => opened = m))
                for (int i = 0; i < 2; i++)
                {
                    opened?.Close();
                    SceneClick(level, new SKPoint(960, 540), MouseButton.Right);
                    Assert.True(RunUntil(() => opened?.IsOpen == true));
                }
            // The first item of the menu that opened. The module records the action as entity
            // name, a dot and the action name.
            Click(opened.Items.OfType<MenuItem>().First());
            Assert.True(RunUntil(() => module.ActionsRun.Contains("Ball 1.ResetPosition")));
        }

        // a mouse press and release in the middle of a control
        void Press(Control c)
        {
            // The control's centre in window coordinates, pressed and released there.
            var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window).Value;
            window.MouseDown(p, MouseButton.Left);
            window.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        static T Find<T>(Control root, Func<T, bool> which) where T : Control
        {
            T found = null;
            RunUntil(() => (found = root.GetVisualDescendants().OfType<T>().FirstOrDefault(which)) != null);
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// A value from the module's model by entity and field name. First throws
        /// InvalidOperationException while either is missing, which ModuleHas treats as "not yet".
        /// </summary>
        static object FieldOnModule(Model m, string entity, string field) => m.Entities.First(e => e.name == entity).fields.First(f => f.name == field).value;

        [AvaloniaFact]
        public void Inspector_edits_fields_runs_actions_locks_and_adds_then_removes_a_structure_effect()
        {
            // an int and a slider field on the ball
            Connect(edit_model: j => new System.Text.RegularExpressions.Regex("\"fields\": \\[\\s*\\{\\s*\"name\": \"radius\"").Replace(j, "\"fields\": [ { \"name\": \"score\", \"type\": \"int\", \"value\": 5 }, { \"name\": \"spin\", \"type\": \"slider\", \"value\": 0.5, \"max\": 1 }, { \"name\": \"radius\"", 1));
            var ball = UI.View.Entities.First(e => e.name == "Ball 1");
            view.hierarchy.SelectedItem = ball;
            Assert.True(RunUntil(() => UI.SelectedItemForInspector == ball));

            // an int field: text that is not a number changes nothing, a number reaches the module
            var score = Find<TextBox>(view.inspector, t => (t.DataContext as FieldView)?.name == "score");
            score.Text = "abc";
            // Edits are committed on lost focus, which is raised directly here.
            score.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            // "abc" is not a number, so the ball keeps its 5.
            Assert.Equal(5L, Convert.ToInt64(ball.fields.First(f => f.name == "score").value));
            score.Text = "7";
            score.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            Assert.True(ModuleHas(m => Convert.ToInt64(FieldOnModule(m, "Ball 1", "score")) == 7));
            // a slider field has the float row
            var spin = Find<TextBox>(view.inspector, t => (t.DataContext as FieldView)?.name == "spin");
            // The slider value 0.5 is shown with two decimals.
            Assert.Equal("0.50", spin.Text);
            spin.Text = "0.25";
            spin.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            Assert.True(ModuleHas(m => Convert.ToDouble(FieldOnModule(m, "Ball 1", "spin")) == 0.25));
            // bool cards
            Click(view.inspector, "Still");
            Assert.True(ModuleHas(m => FieldOnModule(m, "Ball 1", "bouncy") is false));
            // colour, choice, file (the picker closed without a file clears it); the "Look" group folds
            Find<ColorPicker>(view.inspector, _ => true).Color = Avalonia.Media.Colors.Lime;
            Assert.True(ModuleHas(m => FieldOnModule(m, "Ball 1", "tint") as string == "#00FF00FF"));
            var trail = Find<ComboBox>(view.inspector, c => (c.DataContext as FieldView)?.name == "trail");
            // Index 2 of the trail choices is stored on the module as "smoke".
            trail.SelectedIndex = 2;
            Assert.True(ModuleHas(m => FieldOnModule(m, "Ball 1", "trail") as string == "smoke"));
            Click(Find<Button>(view.inspector, b => b.DataContext is FileFieldView));
            Assert.True(ModuleHas(m => FieldOnModule(m, "Ball 1", "sprite") as string == ""));
            // Pressing the group header's text folds the group and hides the trail combo inside
            // it.
            Press(Find<TextBlock>(view.inspector, t => t.Text == "Look"));
            Assert.True(RunUntil(() => !trail.IsEffectivelyVisible));

            // the action button runs on the module; the header's lock
            Click(view.inspector, "Reset position");
            Assert.True(RunUntil(() => module.ActionsRun.Contains("Ball 1.ResetPosition")));
            var lock_tool = Find<Viewbox>(view.inspector, v => v.Tag as string == "lock");
            Press(lock_tool);
            Assert.True(ModuleHas(m => m.Entities.First(e => e.name == "Ball 1").is_locked));
            // the header's tools have their own column, right of the name
            var tools = (Control)lock_tool.GetVisualParent();
            Assert.True(tools.Bounds.X >= ((Grid)tools.GetVisualParent()).Children[0].Bounds.Right);

            // the cursor, from the hierarchy: its X reaches the module
            view.hierarchy.SelectedItem = UI.Hierarchy.OfType<CursorView>().Single();
            // The cursor's X field is the TextBox whose DataContext is the cursor view itself.
            var cursor_x = Find<TextBox>(view.inspector, t => t.DataContext == UI.View.Cursor);
            cursor_x.Text = "100";
            cursor_x.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            Assert.True(ModuleHas(m => m.Cursor.position.x == 100));

            // a structure's flag
            var wall = UI.View.Structures[0];
            view.hierarchy.SelectedItem = wall;
            Assert.True(RunUntil(() => UI.SelectedItemForInspector == wall));
            // The checkbox is found through the label's parent, since it has no name of its own.
            var mask = Find<TextBlock>(view.inspector, t => t.Text == "Is Mask").GetVisualParent().GetVisualDescendants().OfType<CheckBox>().First();
            mask.IsChecked = true;
            Assert.True(ModuleHas(m => m.Structures[0].is_mask));

            // an effect added from the dialog, expanded, removed: the module's structure is as before
            string before = Newtonsoft.Json.JsonConvert.SerializeObject(module.Model.Structures[0]);
            // The add-effect control is found by the icon kind of its child. The glow tile in the
            // dialog that opens adds the effect.
            Press(Find<Border>(view.inspector, b => b.Child is Material.Icons.Avalonia.MaterialIcon { Kind: (Material.Icons.MaterialIconKind)5238 }));
            Click(Find<Button>(window, b => (b.DataContext as EntityCreate)?.type == "glow"));
            Assert.True(ModuleHas(m => m.Structures[0].effects.Count == 1 && m.Structures[0].effects[0].type == "glow"));
            Assert.True(RunUntil(() => wall.effects.Count == 1 && wall.effects[0].IsExpanded));
            var header = Find<TextBlock>(view.inspector, t => t.DataContext == wall.effects[0] && t.Text == wall.effects[0].Name);
            Press(header);
            // Pressing the effect's header folds it.
            Assert.False(wall.effects[0].IsExpanded);
            Press(Find<Material.Icons.Avalonia.MaterialIcon>(view.inspector, i => i.Kind == Material.Icons.MaterialIconKind.Delete));
            Assert.True(ModuleHas(m => m.Structures[0].effects.Count == 0));
            Assert.Equal(before, Newtonsoft.Json.JsonConvert.SerializeObject(module.Model.Structures[0]));

            // the Structures group's menu clears them all
            var group = Find<TextBlock>(view.hierarchy, t => t.Text == "Structures");
            // The group label's context menu is opened from code, then its Remove All item is
            // clicked.
            group.ContextMenu.Open(group);
            Click(group.ContextMenu.Items.OfType<MenuItem>().Single(i => i.Header as string == "Remove All"));
            Answer("Yes");
            Assert.True(ModuleHas(m => m.Structures.Count == 0));
            Assert.True(RunUntil(() => UI.View.Structures.Count == 0 && PMViewExt.GetPMViewsOfType<PMStructureView>().Count == 0));
        }

        [AvaloniaFact]
        public void Module_settings_show_the_guide_edit_settings_and_pick_apply_and_copy_presets()
        {
            Connect();
            view.tab_game_settings.IsSelected = true;
            var page = view.page_game_settings;
            // A local helper for the module's #RulesSettings entity.
            Entity Rules(Model m) => m.Entities.First(e => e.name == "#RulesSettings");

            // the module's guide; a general setting; a visual setting
            Assert.True(RunUntil(() => page.FindControl<HtmlPanel>("html_panel").Text?.Contains("A sample module") == true));
            page.FindControl<TabItem>("tab_settings").IsSelected = true;
            Find<CheckBox>(page, c => (c.DataContext as FieldView)?.name == "detect_input_focus").IsChecked = false;
            Assert.True(ModuleHas(m => FieldOnModule(m, "#GeneralSettings", "detect_input_focus") is false));
            page.FindControl<TabItem>("tab_visual").IsSelected = true;
            Find<ComboBox>(page, c => (c.DataContext as FieldView)?.name == "theme").SelectedValue = "neon";
            Assert.True(ModuleHas(m => FieldOnModule(m, "#VisualSettings", "theme") as string == "neon"));
            var brightness = Find<TextBox>(page, t => (t.DataContext as FieldView)?.name == "brightness");
            // The module's brightness is shown as a percentage, so 100 % here. A typed 150 is sent
            // as 1.5.
            Assert.Equal("100 %", brightness.Text);
            brightness.Text = "150";
            brightness.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
            Assert.True(ModuleHas(m => Convert.ToDouble(FieldOnModule(m, "#VisualSettings", "brightness")) == 1.5));

            // picking a preset loads its values into the rules, locally
            page.FindControl<TabItem>("tab_rules").IsSelected = true;
            // Picking Custom 1 sets lives to 5 in the editor only. After a second, the module
            // still has 3.
            Find<ComboBox>(page, c => c.Items.Contains("Custom 1")).SelectedItem = "Custom 1";
            Assert.True(RunUntil(() => Convert.ToInt64(UI.RulesSettingsEntity.fields.First(f => f.name == "lives").value) == 5));
            RunUntil(() => false, 1);
            Assert.Equal(3L, Convert.ToInt64(FieldOnModule(module.Model, "#RulesSettings", "lives")));

            // applying it sends the rules to the module
            Click(page, "Apply");
            // Apply sends the preset name together with its values, here lives 5 and speed 1.5.
            Assert.True(ModuleHas(m => Rules(m).preset == "Custom 1" && Convert.ToInt64(FieldOnModule(m, "#RulesSettings", "lives")) == 5
                && Convert.ToDouble(FieldOnModule(m, "#RulesSettings", "speed")) == 1.5));

            // copied into the second custom preset
            Click(page, "Copy");
            var popup = page.FindControl<Avalonia.Controls.Primitives.Popup>("preset_copy_popup");
            Assert.True(RunUntil(() => popup.IsOpen));
            ((Control)popup.Child).GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = "Custom 2";
            Click(((Control)popup.Child).GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Copy"));
            Assert.True(ModuleHas(m => Rules(m).presets.First(p => p.name == "Custom 2").fields.TryGetValue("lives", out var v) && Convert.ToInt64(v) == 5));
            Assert.True(RunUntil(() => UI.RulesSettingsEntity.SelectedPreset == "Custom 2" && !popup.IsOpen));

            // the module restarted and the editor reconnected: the module's presets stay as they were
            module.Stop();
            Assert.True(RunUntil(() => !UI.IsConnected));
            // A new server on the same model file. Its new free port is copied into DefaultRpcPort
            // before Connect.
            module = new GameModuleServer(model_path);
            module.Start(0);
            ConnectionInfo.DefaultRpcPort = module.Port;
            // The module's presets as loaded from its file, taken before the editor reconnects.
            var presets = Newtonsoft.Json.JsonConvert.SerializeObject(Rules(module.Model).presets);
            Click(view, "Connect");
            Assert.True(RunUntil(() => UI.IsConnected && UI.RulesSettingsEntity != null));
            view.tab_game_settings.IsSelected = true;
            // Two seconds on the settings tab give any sending of presets time to reach the
            // module.
            RunUntil(() => false, 2);
            Assert.Equal(presets, Newtonsoft.Json.JsonConvert.SerializeObject(Rules(module.Model).presets));
        }

        [AvaloniaFact]
        public void Pointer_test_page_lists_events_and_the_room_calibration_window_opens_from_the_toolbar()
        {
            Connect(() =>
            {
                App.SARGAME.CreateScenario("Room");
                module.Model.ScenarioId = App.SARGAME.Scenarios.Last().id;
                // A blank 640x480 bitmap, encoded as JPEG at quality 80, becomes the scenario's
                // calibration photo.
                using var photo = new SKBitmap(640, 480);
                File.WriteAllBytes(App.SARGAME.Scenarios.Last().CalibrationImagePath, photo.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray());
            });
            view.tab_dashboard.IsSelected = true;
            view.page_dashboard.FindControl<TabItem>("tab_pointer_test").IsSelected = true;
            var page = Find<PointerTestPage>(view, _ => true);
            // Listing of PointerPressed events is turned on before the press.
            page.event_list.PointerPressed = true;
            Press(page);
            Assert.Contains(page.event_list.events, e => e.Contains("PointerPressed"));

            Click(view, "Room Calibration");
            Assert.True(RunUntil(() => window.OwnedWindows.OfType<RoomCalibrationWindow>().Any()));
            // its points start on the screen's saved markers
            Assert.True(RunUntil(() => ImageCalibrationEditor.Instance.GetCalibrationPoints().Count == 4));
            // The first four screen markers, as points, must match the calibration points in the
            // same order.
            Assert.Equal(UI.View.Screen.image_markers.Take(4).Select(m => new SKPoint(m.position.x, m.position.y)), ImageCalibrationEditor.Instance.GetCalibrationPoints());
            window.OwnedWindows.OfType<RoomCalibrationWindow>().Single().Close();
        }
    }
}
