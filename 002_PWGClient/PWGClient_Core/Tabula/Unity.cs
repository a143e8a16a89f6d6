using System.Collections.Generic;

namespace Tabula.Unity
{
    // what the display helper tool (SARGAME.UnityTool) reports: the displays and this machine's device id
    public class UnityToolData
    {
        public SystemInfo systeminfo;
        public List<Display> displays { get; set; } = new List<Display>();   // a property: the monitor chooser binds to it
    }

    public class SystemInfo
    {
        public string deviceUniqueIdentifier;
    }

    public class Display
    {
        public int index;
        public string name;
        public int system_width;
        public int system_height;
        public bool active;
        public bool primary;

        // the primary display is the one the desktop (and the editor) is on
        public bool IsCurrentScreen => primary;

        public string Description => $"{index + 1}: {name}\n{system_width} x {system_height}";
    }
}
