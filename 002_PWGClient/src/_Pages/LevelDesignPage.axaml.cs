/*
 * Drives a level-editing tab whose toolbar buttons add structures, delete the selection, toggle
 * structure locking and place entities, while a right-button press switches the cursor to a hand.
 * Structures are drawn as free polygons: AddStructureFree opens a scene click capture that
 * collects vertices into the shared editing polygon. Capture ends on a second press of the add
 * button, on button 2, or on a left click near the first vertex, and each of these paths calls
 * _create_structure. That method centers the vertices, fixes their winding, rejects
 * self-intersecting shapes and asks the server for the structure. The _polygon_active flag marks
 * an open drawing session, and both finishing paths clear it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Material.Icons;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tabula.PMCore;
using Tabula.SKRenderGraph;

namespace Tabula.PWGClient;

using Tabula;

public partial class LevelDesignPage : UserControl, ITabbedPage
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed page.
    /// </summary>
    public static LevelDesignPage? Instance;
    /// <summary>
    /// True from the start of a polygon capture until it finishes, and it decides whether the
    /// add-structure button starts drawing or finishes it.
    /// </summary>
    bool _polygon_active = false;

    public LevelDesignPage()
    {
        Instance = this;

        InitializeComponent();

        // Any press while the right button is down shows the hand cursor. A release restores the
        // default cursor only if the right button is no longer held.
        this.PointerPressed += (s, args) => {
            if (args.GetCurrentPoint(null).Properties.IsRightButtonPressed) {
                MainWindowUI.Instance.SetCursorHand();
            }
        };
        this.PointerReleased += (s, args) => {
            if (!args.GetCurrentPoint(null).Properties.IsRightButtonPressed) {
                MainWindowUI.Instance.SetCursorDefault();
            }
        };
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        // Applies the current lock flag to structures that already exist when the page loads.
        SetStructuresLockStatus();
        InfoBox_Default();
        
        base.OnLoaded(e);
    }

    /// <summary>
    /// Posts the update to the dispatcher without awaiting it, so the info box changes after this
    /// method returns. It also clears any error and hides both buttons.
    /// </summary>
    public void InfoBox_Default()
    {
        SharedObjectMap.Dispatcher.DispatchAsync(() => {
            MainWindowUI.Instance.InfoBox.IsVisible = true;
            MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.InfoOutline;
            MainWindowUI.Instance.InfoBox.Message = "Use Mouse Wheel to zoom and Right Mouse to drag.";
            MainWindowUI.Instance.InfoBox.ErrorMessage = null;
            MainWindowUI.Instance.InfoBox.IsActionButtonVisible = false;
            MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = false;
        });
    }

    public void InfoBox_CreateStructure()
    {
        SharedObjectMap.Dispatcher.DispatchAsync(() => {
            MainWindowUI.Instance.InfoBox.IsVisible = true;
            MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.InfoOutline;
            MainWindowUI.Instance.InfoBox.Message = "Draw the shape points with Left Mouse clicks and close it clicking on last point, or with a Right Mouse click.\nRemove points with a Right Click on them.";
            MainWindowUI.Instance.InfoBox.ErrorMessage = null;
            MainWindowUI.Instance.InfoBox.IsActionButtonVisible = false;
            MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = false;
        });
    }

    /// <summary>
    /// The same button both starts and finishes a drawing session, depending on _polygon_active.
    /// </summary>
    private async void bt_add_structure_Click(object? sender, RoutedEventArgs args)
    {     
        await AddStructureFree();
    }

    private async void bt_delete_click(object? sender, RoutedEventArgs args)
    {
        await MainWindowUI.Instance.DeleteSelectedObject();
    }

    private void bt_lock_structures_Click(object? sender, RoutedEventArgs args) {
        // Flips the shared flag first, then pushes the new value to every structure visual.
        MainWindowUI.Instance.AreStructuresLocked = !MainWindowUI.Instance.AreStructuresLocked;
        SetStructuresLockStatus();
    }
    private void SetStructuresLockStatus() {
        // A null result leaves nothing to update.
        List<PMStructureView>? structures = PMViewExt.GetPMViewsOfType<PMStructureView>();
        if(structures != null) {
            foreach(var structure in structures) {
                structure.Visual.IsDraggable = !MainWindowUI.Instance.AreStructuresLocked;
            }
        }
    }

    private async void bt_create_entity_Click(object? sender, RoutedEventArgs args)
    {
        var entity = await EntityCreateDialog.Show();
        if(entity == null)
            return;

        // Entities that name a license feature are checked silently, and an unlicensed one gets a
        // single message and is not created.
        if(!string.IsNullOrEmpty(entity.license_feature) && !LocalAppConfig.Instance.CheckLicenseFeature(entity.license_feature, showMessage : false, showToUserReasons : false)) {
            await ProgressDialog.ShowMessageAsync("Your license does not support this feature", "OK", false, "dialog");
            return;
        }

        // Entities without a visual are created at (0, 0) right away, with no placement click.
        if(!entity.has_visual) {
            SharedObjectMap.Dispatcher.DispatchAsync(async () => {
                if(await PMEntityView.CreateEntityOnServer(entity, 0.0f, 0.0f, -1L, true) == null) {
                    await ProgressDialog.ShowMessageAsync("Error creating Object", "OK", false, "dialog");
                }
            });

            return;
        }

        // Entities with a visual show their icon as the cursor until the next scene click supplies
        // the position.
        MainWindowUI.Instance.SetCursorIcon(entity.icon);
     
        LevelEditor.Instance?.Scene.BeginClickCapture(async (int button, SKPoint pos) =>
        {
            // Button 2 returns without ending capture, so only other buttons place the entity.
            if(button == 2)
                return;

            // Capture ends before the server call, so one click places exactly one entity.
            LevelEditor.Instance?.Scene.EndClickCapture();    
            
            SharedObjectMap.Dispatcher.DispatchAsync(async () =>
            {
                try 
                {
                    // A null result is thrown so that the catch shows the same message as a real
                    // failure, and the finally resets the cursor icon either way.
                    if(await PMEntityView.CreateEntityOnServer(entity, pos.X, pos.Y, -1L, true) == null)
                        throw new Exception("Error creating Object");
                }
                catch
                {
                    await ProgressDialog.ShowMessageAsync("Error creating Object", "OK", false, "dialog");
                }
                finally
                {
                    SharedObjectMap.Dispatcher.DispatchAsync(() => {
                        MainWindowUI.Instance.SetCursorIcon(null);
                    });
                }
            });
        });
    }

    private void bt_settings_Click(object? sender, RoutedEventArgs args)
    {
        settings_popup.IsOpen = !settings_popup.IsOpen;
    }


    async Task AddStructureFree() {

        // Start branch: existing structures become unselectable so that clicks add vertices
        // instead of picking shapes, while dragging still follows the lock flag.
        if(!_polygon_active) {
            foreach(var structure in PMViewExt.GetPMViewsOfType<PMStructureView>()) {
                structure.Visual.IsSelectable = false;
                structure.Visual.IsDraggable = !MainWindowUI.Instance.AreStructuresLocked;
            }

            LevelEditor.Instance?.Scene.UnSelectAllObjects(true);
            MainWindowUI.Instance.View.SetEditingPolygon(true);
            InfoBox_CreateStructure();

            // Button 2 appends the click and closes the shape. Button 0 closes without appending
            // when the mouse is in the scene, there are at least 3 points, and the click lies
            // within CloseShapePointDistance of the first vertex. For example, with the first
            // vertex at (100,100) and a distance of 10, a click at (105,103) is about 5.83 away
            // and closes the shape. Otherwise button 0 appends the click, and other buttons do
            // nothing.
            LevelEditor.Instance?.Scene.BeginClickCapture(async (int button, SKPoint pos) => {
                if(button == 2) {
                    await AddPolygonPoint(pos, true);
                }
                else if(button == 0) {
                    var editor = LevelEditor.Instance.Scene;
                    var points = MainWindowUI.Instance.View.Polygon.vertices;

                    if(editor.IsMouseInScene && points.Count > 2 && SKPoint.Distance(pos, new SKPoint((float)points[0].x, (float)points[0].y)) < MainWindowUI.Instance.CloseShapePointDistance) {
                        await AddPolygonPoint(pos, false);
                        return;
                    }
                    MainWindowUI.Instance.View.Polygon.vertices_Add(new Vector2i(pos.X, pos.Y));
                }
            });

            _polygon_active = true;
            MainWindowUI.Instance.IsDrawingStructure = true;
        }
        else {
            SharedObjectMap.Dispatcher.DispatchAsync(() => {
                MainWindowUI.Instance.SetCursorDefault();
                MainWindowUI.Instance.IsDrawingStructure = false;
            });

            LevelEditor.Instance?.Scene.EndClickCapture();

            var structure = await _create_structure();
            // Editing mode is turned off only after _create_structure, because that method reads
            // the editing polygon.
            MainWindowUI.Instance.View.SetEditingPolygon(false);

            _polygon_active = false;
            MainWindowUI.Instance.IsDrawingStructure = false;

            // Restores selection on all structures, which the start branch disabled.
            foreach(var structure2 in PMViewExt.GetPMViewsOfType<PMStructureView>()) {
                structure2.Visual.IsSelectable = true;
                structure2.Visual.IsDraggable = !MainWindowUI.Instance.AreStructuresLocked;
            }
            
            if(structure != null) {
                structure.Visual.Select();
            }

            InfoBox_Default();
        }
    }

    /// <summary>
    /// Finishing path used from inside the capture, and it mirrors the finish branch of
    /// AddStructureFree. When add_last_point is set, the click that closes the shape also becomes a
    /// vertex.
    /// </summary>
    async Task AddPolygonPoint(SKPoint pos, bool add_last_point) {
        if(add_last_point) {
            MainWindowUI.Instance.View.Polygon.vertices_Add(new Vector2i(pos.X, pos.Y));
        }

        SharedObjectMap.Dispatcher.DispatchAsync(() => {
            MainWindowUI.Instance.SetCursorDefault();
            MainWindowUI.Instance.IsDrawingStructure = false;
        });

        LevelEditor.Instance?.Scene.EndClickCapture();

        var structure = await _create_structure();
        MainWindowUI.Instance.View.SetEditingPolygon(false);

        _polygon_active = false;

        foreach(var structure2 in PMViewExt.GetPMViewsOfType<PMStructureView>()) {
            structure2.Visual.IsSelectable = true;
            structure2.Visual.IsDraggable = !MainWindowUI.Instance.AreStructuresLocked;
        }
        
        if(structure != null) {
            structure.Visual.Select();
        }

        InfoBox_Default();
    }

    async Task<PMStructureView?> _create_structure() {
        var poly = MainWindowUI.Instance.View.Polygon;
        // Fewer than 3 vertices cannot form an area, so nothing is sent to the server.
        if(poly.vertices.Count <= 2)
            return null;

        // For a square (0,0),(10,0),(10,10),(0,10), the center is the vertex average (5,5) and the
        // stored vertices become (-5,-5),(5,-5),(5,5),(-5,5).
        Vector2f center = new(0f, 0f);
        List<Vector2f> vertices = new();
        for(int i = 0; i < poly.vertices.Count; i++) {
            center.x += poly.vertices[i].x;
            center.y += poly.vertices[i].y;
            vertices.Add(new Vector2f(poly.vertices[i].x, poly.vertices[i].y));
        }
        center.x /= poly.vertices.Count;
        center.y /= poly.vertices.Count;

        // Assigning through the loop variable changes the list entries themselves, so the vertices
        // become relative to the center.
        foreach(Vector2f vertex in vertices) {
            vertex.x -= center.x;
            vertex.y -= center.y;
        }
        // For the centered square above, the sum is -200, so the order is kept; a positive sum
        // reverses the list so that every stored polygon has the same winding.
        if(check_clockwise(vertices) > 0) {
            vertices.Reverse();
        }

        List<SKPoint> skpoints = new List<SKPoint>();
        foreach(Vector2f vertex in vertices) {
            skpoints.Add(new SKPoint(vertex.x, vertex.y));
        }

        // A self-intersecting outline is dropped and the caller gets null.
        if(SKFreePolygon.IsPolygonAutoIntersecting(skpoints)) {
            return null;
        }

        var mw = MainWindowUI.Instance;
        var structure = new Structure();     
        // The position is the centroid, and the vertices are offsets from it.
        structure.position = center;
        structure.vertices = vertices;

        // The returned view's __guid is used to find the matching structure view before all views
        // are initialized.
        var view = await mw.CreateStructureOnServer(structure);
        var structure_view = PMViewExt.GetPMViewOfType<PMStructureView>(view.__guid);
        SharedObjectMap.SharedObjectMap.InitializeAllViews();
        return structure_view;
    }

    /// <summary>
    /// Sums (x2-x1)(y2+y1) over every edge, with the last edge wrapping back to vertex 0. The sign
    /// gives the winding and the magnitude is twice the area, e.g. 200 for the 10 by 10 square.
    /// </summary>
    float check_clockwise(List<Vector2f> vertices) {
        float inverted = 0;
        for(int i = 0; i < vertices.Count; i++) {
            Vector2f p1 = vertices[i];
            Vector2f p2 = vertices[(i + 1) % vertices.Count];
        
            float mult = (p2.x - p1.x) * (p2.y + p1.y);
            inverted += mult;
        }
        return inverted;
    }

    /// <summary>
    /// Fits the view, then runs the server call on the thread pool without awaiting it, so its
    /// result is discarded and the tab switch does not wait.
    /// </summary>
    public void OnTabSelected() {
        MainWindowUI.Instance.Fit();

        Task.Run(async () => {
            return await MainWindowUI.Instance.View.CallMethod("ConfigureCalibrator", false, true, false, true, false);
        });
    }
    /// <summary>
    /// Leaving the tab needs no cleanup.
    /// </summary>
    public void OnTabUnselected()
    {

    }
}
