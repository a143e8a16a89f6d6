using Tabula.PMCore;

namespace Tabula.PWG.SARGAME
{
    public partial class SARGAME
    {
        // the running module's model and its view, once the editor is connected
        public static Model Model { get; set; }
        public static ModelView View { get; set; }
    }
}
