/*
 * Typed wrappers over RpcClient calls to the game module. Each method sends its own name, through
 * nameof, as the remote method name, so renaming a method changes which remote call it makes.
 * CreateEntity and CreateStructure also wait for the created object to appear in the shared object
 * map.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tabula.SharedObjectMap;

namespace Tabula.PMCore
{
    // The game module's RPCs the editor awaits
    public class PMCore_Client : RpcClient
    {
        public Task<int> GetProtocolVersion() { return Call<int>(nameof(GetProtocolVersion)); }
        public Task<List<string>> GetIconList() { return Call<List<string>>(nameof(GetIconList)); }
        public Task<byte[]> GetIcon(string name) { return Call<byte[]>(nameof(GetIcon), name); }
        public Task<List<string>> GetAuthCodes() { return Call<List<string>>(nameof(GetAuthCodes)); }
        public Task<List<NamedValue>> GetStatistics() { return Call<List<NamedValue>>(nameof(GetStatistics)); }
        public Task<List<string>> GetScenes() { return Call<List<string>>(nameof(GetScenes)); }
        public Task<int> GetCurrentSceneIndex() { return Call<int>(nameof(GetCurrentSceneIndex)); }
        public Task LoadScene(int index) { return Call(nameof(LoadScene), index); }
        public Task<string> GetWindowHandle() { return Call<string>(nameof(GetWindowHandle)); }
        public Task<List<EntityCreate>> GetEntitiesToCreate(string categories) { return Call<List<EntityCreate>>(nameof(GetEntitiesToCreate), categories); }
        public Task Quit(int code) { return Call(nameof(Quit), code); }

        // the created object as the editor holds it (its view exists), or the module's answer if it has not arrived
        public async Task<Entity> CreateEntity(Entity e, long parent_guid)
        {
            var created = await Call<Entity>(nameof(CreateEntity), e, parent_guid);
            // A null answer, or one whose __guid is -1, skips the wait and is returned unchanged.
            if (created == null || created.__guid == -1) return created;
            // The cast binds before ??, so this reads as (Entity)(await ...) ?? created. A null
            // from waitForGuidObject stays null after the cast, and the module's own answer is
            // returned instead.
            return (Entity)await SharedObjectMap.SharedObjectMap.waitForGuidObject(created.__guid) ?? created;
        }

        public async Task<Structure> CreateStructure(Structure s)
        {
            var created = await Call<Structure>(nameof(CreateStructure), s);
            if (created == null || created.__guid == -1) return created;
            return (Structure)await SharedObjectMap.SharedObjectMap.waitForGuidObject(created.__guid) ?? created;
        }
    }
}
