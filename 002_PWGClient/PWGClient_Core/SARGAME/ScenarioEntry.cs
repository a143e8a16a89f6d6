using System.IO;
using Newtonsoft.Json;

namespace Tabula.PWG.SARGAME
{
    // A scenario (a place where modules are projected): <scenarios folder>/<id>/ holds its calibration photo
    // and each module's project; the list is <scenarios folder>/scenarios.json
    public class ScenarioEntry
    {
        public string id;
        public string Name;

        [JsonIgnore] public string Folder => Path.Combine(SARGAME.Instance.ScenariosFolder, id);
        [JsonIgnore] public string CalibrationImagePath => Path.Combine(Folder, "calibration_image.jpg");

        public void Delete()
        {
            SARGAME.Instance.DeleteScenario(this);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
