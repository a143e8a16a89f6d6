/*
 * Runs the editor's sync client against an in-process GameModuleServer and checks that changes
 * flow both ways between the client's views and the module's model. Each test instance copies
 * model.json to its own temp file, starts the server on it and routes the static add and remove
 * notifications into two locked lists. Dispose then tears this down. Every test calls Connect
 * before anything else, changes one side, and polls with Until until the other side matches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tabula.GameModule;
using Tabula.PMCore;
using Tabula.SharedObjectMap;
using Xunit;
using SOM = Tabula.SharedObjectMap.SharedObjectMap;

namespace PWGClient.Tests;

// The editor's sync client against the game-module stand-in, started here on a free 127.0.0.1 port
public class SharedObjectMapTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own model file, so edits made by one test cannot
    /// leak into another.
    /// </summary>
    readonly string _model_path = Path.Combine(Path.GetTempPath(), $"gamemodule_{Guid.NewGuid():N}.json");
    readonly GameModuleServer _module;
    readonly SharedObjectMap_Client<Model, ModelView, PMCore_Client> _client = new();
    readonly List<GuidObject> _added = new(), _removed = new();

    public SharedObjectMapTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "model.json"), _model_path);
        _module = new GameModuleServer(_model_path);
        // Port 0 lets the OS pick a free port, and Connect reads the chosen one back from
        // _module.Port.
        _module.Start(0);
        Tabula.SharedObjectMap.Dispatcher.Set(null, -1);
        // The lists are locked here and when tests read them, because a notification may run while
        // a test is polling.
        SOM.notifyObjectAdded = o => { lock (_added) _added.Add(o); };
        SOM.notifyObjectRemoved = o => { lock (_removed) _removed.Add(o); };
    }

    public void Dispose()
    {
        // The client disconnects before the server stops, and the file is deleted only after the
        // server no longer uses it.
        _client.Disconnect();
        _module.Stop();
        File.Delete(_model_path);
    }

    async Task Connect()
    {
        var info = new ConnectionInfo() { rpc_port = _module.Port };
        // The 2000 ms token limits the connect attempt, and a result above zero counts as
        // connected.
        Assert.True(await _client.Connect(info, new CancellationTokenSource(2000).Token) > 0);
        Assert.Equal(10, await _client.Client.GetProtocolVersion());
        // Receiving the model fills _client.Model and _client.View, which every test reads
        // straight after Connect.
        await _client.ReceiveModel(false, true, null);
    }

    static async Task Until(Func<bool> condition)
    {
        // It checks the condition at most 500 times, 10 ms apart, which is about 5 seconds.
        for (int i = 0; i < 500 && !condition(); i++)
            await Task.Delay(10);
        // One last check makes a timeout fail the test rather than pass silently.
        Assert.True(condition());
    }

    [Fact]
    public async Task Connects_and_receives_the_model_with_its_views()
    {
        await Connect();

        var view = _client.View;
        Assert.Same(ModelView.Instance, view);
        Assert.Equal(4, view.Screen.screen_markers.Count);
        Assert.Equal(_module.Model.Screen.image_markers[1].position.x, view.Screen.image_markers[1].position.x);
        var rules = _client.Model.FindEntityByName("#RulesSettings").getView();
        Assert.Contains(rules, view.Entities);
        Assert.True(rules.GetPresetView("Default").is_readonly);
        Assert.Contains(_client.Model.Structures[0], _added);
        Assert.Equal(1920, _client.Model.GetVisualScreenSize(0).width);
        Assert.NotNull(view.Screen.CreateHomography());
    }

    [Fact]
    public async Task A_field_set_on_a_view_reaches_the_module_and_a_module_change_reaches_the_view()
    {
        await Connect();
        var marker = _client.View.Screen.image_markers[0];
        var module_marker = _module.Model.Screen.image_markers[0];

        marker.enabled = false;
        // The two position writes are grouped between CommitBegin and CommitEnd, while the enabled
        // write goes before the group, and the wait needs all three.
        marker.CommitBegin();
        marker.position.x = 123f;
        marker.position.y = 45f;
        marker.CommitEnd();
        await Until(() => !module_marker.enabled && module_marker.position.x == 123f && module_marker.position.y == 45f);

        var changed = new List<string>();
        marker.position.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        _module.SetField(module_marker.position, "x", 77f);
        await Until(() => changed.Contains("x")); // raised after the value is set
        Assert.Equal(77f, marker.position.x);
    }

    [Fact]
    public async Task CreateEntity_returns_the_new_entity_and_its_view_appears()
    {
        await Connect();

        var created = await _client.Client.CreateEntity(new Entity() { type = "ball", position = new Vector2f(10, 20) }, -1);

        Assert.True(created.__guid > 0);
        Assert.Contains(created.getView(), _client.View.Entities);
        Assert.Equal(20f, created.getView().position.y);
        Assert.Contains(created, _added);
        Assert.Contains(_module.Model.Entities, e => e.__guid == created.__guid && e.type == "ball");
    }

    [Fact]
    public async Task A_dictionary_entry_added_where_the_dictionary_is_missing_creates_it()
    {
        var module_preset = _module.Model.FindEntityByName("#RulesSettings").presets.First(p => p.name == "Custom 2");
        // The module's dictionary is cleared before connecting, so the client receives the preset
        // without it.
        module_preset.fields = null;
        await Connect();

        await _client.Model.FindEntityByName("#RulesSettings").getView().GetPresetView("Custom 2").fields_AddAsync("lives", 5);

        // Converting to Int64 keeps the check independent of which integer type the stored entry
        // has.
        Assert.Equal(5L, Convert.ToInt64(module_preset.fields["lives"]));
    }

    [Fact]
    public async Task Removing_an_object_removes_its_view()
    {
        await Connect();
        var structure_view = _client.View.Structures[0];
        var structure = (Structure)structure_view.GetModel();

        structure_view.Remove();

        await Until(() => { lock (_removed) return _removed.Contains(structure); }); // raised after the view goes
        Assert.DoesNotContain(structure_view, _client.View.Structures);
        Assert.Null(SOM.GetView(structure));
        await Until(() => !_module.Model.Structures.Any(s => s.__guid == structure.__guid));
    }

    [Fact]
    public async Task An_rpc_to_a_module_that_has_gone_fails_and_the_disconnection_is_reported()
    {
        await Connect();
        bool? connected = null;
        _client.OnConnectionChanged = c => connected = c;

        // The server stops while the client is still connected.
        _module.Stop();

        await Until(() => connected == false && !_client.IsConnected);
        Assert.Null(_client.View);
        // Any exception derived from IOException satisfies the check.
        await Assert.ThrowsAnyAsync<IOException>(() => _client.Client.GetStatistics());
    }
}
